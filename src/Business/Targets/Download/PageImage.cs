/*
 * Describes the binary download of one page image at a given width. Its link puts the book code,
 * page id, signature and width into the page-image template. Complete passes the width along with
 * the bytes, so the callback knows which size arrived.
 */
using System;

namespace Draridex.AlsaliaDownloader.Business.Targets.Download
{
    internal class PageImage
        : IDownloadElement
    {
        public PageImage(Book book, Page page, String signature, Int32 width, Func<int, Byte[], Boolean> onComplete)
        {
            this.book = book;
            this.page = page;
            this.signature = signature;
            this.width = width;
            this.onComplete = onComplete;
        }
        public DownloadMode Mode
        {
            get
            {
                return DownloadMode.Binary;
            }
        }
        /// <summary>
        /// Pages already flagged Discovered download at Normal priority and all others at High. The
        /// test only needs the Discovered bit to be set and ignores other bits.
        /// </summary>
        public Priority Priority
        {
            get
            {
                return ((this.page.Flags & PageFlags.Discovered) == PageFlags.Discovered) ?
                    Priority.Normal : Priority.High;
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
            return this.onComplete(this.width, data);
        }
        private Uri BuildLink()
        {
            return new Uri(String.Format(
                Draridex.AlsaliaDownloader.Business.Retrievers.Constants.PageLink
                , Draridex.AlsaliaDownloader.Business.Retrievers.Constants.GetRandomCountry()
                , this.book.Code
                , this.page.Id
                , this.signature
                , this.width));
        }

        private Book book;
        private Page page;
        private String signature;
        private Int32 width;
        private Func<int, Byte[], Boolean> onComplete;
    }
}
