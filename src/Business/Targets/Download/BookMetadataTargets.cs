using System;
using System.Collections.Generic;
using System.Linq;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Infrastructure;

namespace Draridex.AlsaliaDownloader.Business.Targets.Download
{
    /// <summary>
    /// The work of checking a book: its front page while it has no pages, then, with the
    /// discovered algorithm Enabled, the info of every page not yet discovered. Each enumeration
    /// reads the book's pages again.
    /// </summary>
    internal class BookMetadataTargets
        : IDownloadable
    {
        public BookMetadataTargets(
            CheckDiscoveredAlgorithm algorithm,
            Guid taskId,
            Book book,
            Func<Byte[], Boolean> onBookComplete,
            Func<PageSignature, String, Byte[], Boolean> onPageSignatureComplete)
        {
            this.algorithm = algorithm;
            this.taskId = taskId;
            this.book = book;
            this.onBookComplete = onBookComplete;
            this.onPageSignatureComplete = onPageSignatureComplete;
        }
        public IEnumerable<IDownloadElement> GetElements()
        {
            IPage[] pages = this.book.GetPages();

            if (!pages.Any())
            {
                // A refused front page ends the check: the book cannot be found.
                if (this.refused)
                {
                    throw new NotFoundException();
                }

                yield return new BookInfo(this.book, this.OnBookComplete);
                yield break;
            }

            if (this.algorithm != CheckDiscoveredAlgorithm.Enabled)
            {
                yield break;
            }

            foreach (IPage page in pages)
            {
                if (page.State == PageState.Created && !page.IsDiscovered())
                {
                    yield return new PageSignature(this.taskId, this.book, page, this.onPageSignatureComplete);
                }
            }
        }
        public Uri CookieRequestLink
        {
            get
            {
                return new Uri(Business.Retrievers.Constants.CookieLink);
            }
        }
        private Boolean OnBookComplete(Byte[] data)
        {
            Boolean result = this.onBookComplete(data);
            this.refused = !result;
            return result;
        }

        private CheckDiscoveredAlgorithm algorithm;
        private Guid taskId;
        private Book book;
        private Func<Byte[], Boolean> onBookComplete;
        private Func<PageSignature, String, Byte[], Boolean> onPageSignatureComplete;
        private volatile Boolean refused;
    }
}
