/*
 * Describes the text request that returns a page's info, built from the same info template the
 * description retriever uses. Complete passes this element and the page id along with the bytes,
 * so the callback can read TaskId and tell which task and page the response belongs to.
 */
using System;

namespace Draridex.AlsaliaDownloader.Business.Targets.Download
{
    internal class PageSignature : IDownloadElement
    {
        /// <summary>
        /// The page is kept by reference; its Flags and Id are read each time Priority, Link or
        /// Complete is used.
        /// </summary>
        public PageSignature(Guid taskId, Book book, IPage page, Func<PageSignature, String, Byte[], Boolean> onComplete)
        {
            this.taskId = taskId;
            this.book = book;
            this.page = page;
            this.onComplete = onComplete;
        }

        public Guid TaskId
        {
            get
            {
                return this.taskId;
            }
        }
        public DownloadMode Mode
        {
            get
            {
                return DownloadMode.Text;
            }
        }
        /// <summary>
        /// Ranks one step below PageImage for the same flags: Low for pages flagged Discovered,
        /// Normal otherwise.
        /// </summary>
        public Priority Priority
        {
            get
            {
                return ((this.page.Flags & PageFlags.Discovered) == PageFlags.Discovered) ?
                    Priority.Low : Priority.Normal;
            }
        }
        public Uri Link
        {
            get
            {
                return this.BuildLink();
            }
        }
        public Boolean Complete(Byte[] data)
        {
            return this.onComplete(this, this.page.Id, data);
        }
        private Uri BuildLink()
        {
            return new Uri(String.Format(
                Draridex.AlsaliaDownloader.Business.Retrievers.Constants.InfoLink
                , Draridex.AlsaliaDownloader.Business.Retrievers.Constants.GetRandomCountry()
                , this.book.Code
                , this.page.Id));
        }

        private Guid taskId;
        private Book book;
        private IPage page;
        private Func<PageSignature, String, Byte[], Boolean> onComplete;
    }
}
