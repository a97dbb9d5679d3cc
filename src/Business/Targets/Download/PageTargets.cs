/*
 * Produces, for one download task, the requests for a book's pages: signature requests for pages
 * that still need their info, then each page's own elements from the details callback at the
 * chosen resolution. Pages, the required test and the details arrive as callbacks, so the sequence
 * reflects their state when it is enumerated, not when the object is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draridex.AlsaliaDownloader.Business.Configurations;

namespace Draridex.AlsaliaDownloader.Business.Targets.Download
{
    internal class PageTargets
        : IDownloadable
    {
        public PageTargets(
            DownloadDiscoveredAlgorithm algorithm,
            Guid taskId,
            Book book,
            Func<IEnumerable<IPage>> pages,
            Int32 resolution,
            Func<IPage, Guid, Boolean> required,
            Func<IPage, Int32, IEnumerable<IDownloadElement>> details,
            Func<PageSignature, String, Byte[], Boolean> onComplete)
        {
            this.algorithm = algorithm;
            this.taskId = taskId;
            this.book = book;
            this.pages = pages;
            this.resolution = resolution;
            this.required = required;
            this.details = details;
            this.onComplete = onComplete;
        }
        public IEnumerable<IDownloadElement> GetElements()
        {
            // The page list is fetched and copied each time enumeration starts, so pages added or
            // removed while the yielded elements are handled do not disturb this loop.
            foreach (IPage page in this.pages().ToArray())
            {
                if (page.State == PageState.Created && !page.IsDiscovered())
                {
                    yield return new PageSignature(this.taskId, this.book, page, this.onComplete);
                }

                // A Created page that the task requires gets a signature request here only when
                // the algorithm is Enabled, even if the page is already discovered.
                if (this.required(page, this.taskId))
                {
                    if (page.State == PageState.Created)
                    {
                        if (this.algorithm == DownloadDiscoveredAlgorithm.Enabled)
                        {
                            yield return new PageSignature(this.taskId, this.book, page, this.onComplete);
                        }
                    }
                }

                // Runs for every page whatever its state, including pages that got no signature
                // request.
                foreach (IDownloadElement item in this.details(page, this.resolution))
                {
                    yield return item;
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

        private DownloadDiscoveredAlgorithm algorithm;
        private Guid taskId;
        private Book book;
        private Func<IEnumerable<IPage>> pages;
        private int resolution;
        private Func<IPage, Guid, Boolean> required;
        private Func<IPage, Int32, IEnumerable<IDownloadElement>> details;
        private Func<PageSignature, String, Byte[], Boolean> onComplete;
    }
}
