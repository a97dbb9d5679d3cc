/*
 * Builds the download and export work units for one book by wiring the book, its pages and
 * callbacks from the creator into metadata, page and export target objects. Each download target
 * gets a fresh Guid task id. Page targets decide whether a page still needs work by combining the
 * isRequired callback with the isCollected check for that task id. The overloads that take a page
 * list limit the work to the book's own pages that also appear in that list. Both export methods
 * are synchronized on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draridex.AlsaliaDownloader.Business.Targets.Download;
using Draridex.AlsaliaDownloader.Business.Targets.Export;
using Draridex.AlsaliaDownloader.Business.Configurations;

namespace Draridex.AlsaliaDownloader.Business
{
    public class BookTargets
    {
        private readonly Book book;
        /// <summary>
        /// These callbacks come from the creator. BookTargets never calls onBookComplete or
        /// onPageSignatureComplete itself; it only hands them to the target objects.
        /// </summary>
        private readonly Func<byte[], bool> onBookComplete;
        private readonly Func<PageSignature, string, byte[], bool> onPageSignatureComplete;
        private readonly Func<IPage, bool> isRequired;
        private readonly Func<IPage, Guid, bool> isCollected;

        internal BookTargets(Book book
            , Func<byte[], bool> onBookComplete
            , Func<PageSignature, string, byte[], bool> onPageSignatureComplete
            , Func<IPage, bool> isRequired
            , Func<IPage, Guid, bool> isCollected)
        {
            this.book = book;
            this.onBookComplete = onBookComplete;
            this.onPageSignatureComplete = onPageSignatureComplete;
            this.isRequired = isRequired;
            this.isCollected = isCollected;
        }

        public IDownloadable GetMetadataDownloadTargets(IBookCheckConfiguration configuration)
        {
            return new BookMetadataTargets(
                  configuration.GetCheckDiscoveredAlgorithm()
                , Guid.NewGuid()
                , this.book
                , this.onBookComplete
                , this.onPageSignatureComplete);
        }

        public IDownloadable GetPageTargets(IBookDownloadConfiguration configuration)
        {
            return new PageTargets(
                  configuration.GetDownloadDiscoveredAlgorithm()
                , Guid.NewGuid()
                , this.book
                , () => this.book.GetPages().ToArray()
                , configuration.GetDownloadResolution()
                , this.IsRequired
                , this.GetPageDownloadDetails
                , this.onPageSignatureComplete);
        }

        public IDownloadable GetPageTargets(
            IBookDownloadConfiguration configuration, 
            IList<IPage> pages)
        {
            return new PageTargets(
                  configuration.GetDownloadDiscoveredAlgorithm()
                , Guid.NewGuid()
                , this.book
                , () => this.book.GetPages().Intersect(pages).ToArray()
                , configuration.GetDownloadResolution()
                , this.IsRequired
                , this.GetPageDownloadDetails
                , this.onPageSignatureComplete);
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent export calls on one BookTargets run
        /// one at a time, and the page snapshot is taken inside the lock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public IExportable GetExportTargets(IBookExportConfiguration configuration)
        {
            return new BookImageTargets(
                  configuration.GetMissingPageExportPdfAlgorithm()
                , this.book
                , this.book.GetPages().ToArray());
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public IExportable GetExportTargets(
            IBookExportConfiguration configuration
            , IEnumerable<IPage> pages)
        {
            return new BookImageTargets(
                  configuration.GetMissingPageExportPdfAlgorithm()
                , this.book
                , this.book.GetPages().Intersect(pages).ToArray());
        }

        /// <summary>
        /// A page needs work in a task only if the required callback accepts it and it was not
        /// already collected under that task id. isCollected is not called when isRequired returns
        /// false.
        /// </summary>
        private bool IsRequired(IPage page, Guid taskId)
        {
            return this.isRequired(page)
                && (!this.isCollected(page, taskId));
        }

        private IEnumerable<IDownloadElement> GetPageDownloadDetails(IPage page, int resolution)
        {
            return page.GetDownloadElements(resolution);
        }
    }
}
