using System;
using System.Collections.Generic;
using System.Linq;
using Draridex.AlsaliaDownloader.Business.Configurations;

namespace Draridex.AlsaliaDownloader.Business
{
    /// <summary>
    /// Counts over a book's pages. Pages passed in are matched to the book's own by Id, so the
    /// counts follow the pages' current states.
    /// </summary>
    public class BookInformations
    {
        private readonly Book book;

        internal BookInformations(Book book)
        {
            this.book = book;
        }

        public int GetNumberOfDownloadedPages()
        {
            return this.book.GetPages().Count(IsDownloaded);
        }

        public int GetNumberOfDownloadedPages(IEnumerable<IPage> pages)
        {
            return this.GetOwnPages(pages).Count(IsDownloaded);
        }

        public int GetTotalNumberOfDownloadablePages()
        {
            return this.book.GetPages().Count(IsDownloadable);
        }

        public int GetTotalNumberOfDownloadablePages(IEnumerable<IPage> pages)
        {
            return this.GetOwnPages(pages).Count(IsDownloadable);
        }

        /// <summary>
        /// The number of images the PDF export yields: the downloaded pages when missing pages are
        /// left out, otherwise every page once any of them is downloaded.
        /// </summary>
        public int GetTotalNumberOfExportablePages(IBookExportConfiguration configuration, IEnumerable<IPage> pages)
        {
            var ownPages = this.GetOwnPages(pages);
            var downloaded = ownPages.Count(page => IsDownloaded(page) && page.GetLoadedImagesWidths().Any());

            if (configuration.GetMissingPageExportPdfAlgorithm() == MissingPageExportForm.DontInclude)
            {
                return downloaded;
            }

            return (downloaded > 0) ? ownPages.Length : 0;
        }

        public bool IsCompleted()
        {
            var pages = this.book.GetPages();

            return pages.Any() && pages.Where(IsDownloadable).All(IsDownloaded);
        }

        private IPage[] GetOwnPages(IEnumerable<IPage> pages)
        {
            var ids = new HashSet<String>(pages.Select(page => page.Id));

            return this.book.GetPages().Where(page => ids.Contains(page.Id)).ToArray();
        }

        private static bool IsDownloaded(IPage page)
        {
            return page.State == PageState.Downloaded;
        }

        private static bool IsDownloadable(IPage page)
        {
            // A page that a reply listed without a source is only asked for again when the
            // download settings say so; until it is signed it counts like a missing page.
            return (page.State != PageState.Missing) && !((page.State == PageState.Created) && page.IsDiscovered());
        }
    }
}
