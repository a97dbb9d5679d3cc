/*
 * Describes the download of a book's front-cover page as text at high priority. Complete hands the
 * bytes received to a callback and returns that callback's Boolean result.
 */
using System;

namespace Draridex.AlsaliaDownloader.Business.Targets.Download
{
    internal class BookInfo
        : IDownloadElement
    {
        public BookInfo(Book book, Func<Byte[], Boolean> onComplete)
        {
            this.book = book;
            this.onComplete = onComplete;
        }
        public DownloadMode Mode
        {
            get
            {
                return DownloadMode.Text;
            }
        }
        public Priority Priority
        {
            get
            {
                return Priority.High;
            }
        }
        /// <summary>
        /// The link is rebuilt on each read, so every read calls GetRandomCountry again and fills
        /// the book template with that suffix and the book code.
        /// </summary>
        public Uri Link
        {
            get
            {
                return this.BuildLink();
            }
        }
        public Boolean Complete(Byte[] data)
        {
            return this.onComplete(data);
        }
        private Uri BuildLink()
        {
            return new Uri(String.Format(
                Draridex.AlsaliaDownloader.Business.Retrievers.Constants.BookLink
                , Draridex.AlsaliaDownloader.Business.Retrievers.Constants.GetRandomCountry()
                , this.book.Code));
        }

        private Book book;
        private Func<Byte[], Boolean> onComplete;
    }
}
