/*
 * Downloads every element of an IDownloadable through a pool of IWebDownloader instances, each
 * with its own cookie. Download returns a pausable process that runs GetData as an iterator inside
 * an AsynchronousManager. GetData repeatedly asks CalculateNeededData for a batch of elements not
 * yet in flight and queues one DownloadItem per element. DownloadItem borrows a downloader,
 * fetches a cookie first when that downloader has none, and downloads through DownloadFromUrl.
 * Cookie requests and downloads both pass through Wrap, which retries failures, raises
 * ProceedingInfo and asks HintRequest handlers how to handle timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Draridex.AlsaliaDownloader.Business;
using Draridex.AlsaliaDownloader.Extensions;
using Draridex.AlsaliaDownloader.Infrastructure;
using Draridex.AlsaliaDownloader.Utils;
using Spring.Pool.Support;

namespace Draridex.AlsaliaDownloader.Services
{
    public class DownloaderService
    {
        private readonly IWebDownloader[] webDownloaders;
        /// <summary>
        /// One cookie per downloader, starting at WebCookie.None; it is reset to None when Complete
        /// rejects an item's data, so the next use of that downloader fetches a fresh cookie.
        /// </summary>
        private readonly IDictionary<IWebDownloader, WebCookie> webCookies;
        private readonly SimplePool pool;

        public DownloaderService(IWebDownloader[] webDownloaders)
        {
            this.webDownloaders = webDownloaders;
            // ToDictionary throws on a repeated key, so the array must hold distinct downloader
            // instances.
            webCookies = webDownloaders.ToDictionary(x => x, x => WebCookie.None);
            pool = new SimplePool(
                new QueuedExecutorPoolableFactory<IWebDownloader>(this.webDownloaders), this.webDownloaders.Length);
        }

        public event EventHandler<DownloadProceedEventArgs> ProceedingInfo;

        protected virtual void OnProceedingInfo(Uri link)
        {
            if (ProceedingInfo != null)
            {
                ProceedingInfo(this, new DownloadProceedEventArgs(link));
            }
        }

        public event EventHandler<DownloadHintEventArgs> HintRequest;

        protected virtual DownloadHint OnHintRequest(
            DownloadHintRequestReason reason, int numberOfTrials)
        {
            var eventArgs = new DownloadHintEventArgs(reason, numberOfTrials);
            if (HintRequest != null)
            {
                HintRequest(this, eventArgs);
            }

            return eventArgs.Hint;
        }

        /// <summary>
        /// The returned ActionProcess hands its ITaskListener to the private overload, where
        /// CalculateNeededData checks that listener for pause requests.
        /// </summary>
        public IProcess Download(DownloadSpecification specification, IDownloadable target)
        {
            var process = new ActionProcess(x => Download(specification, target, x));
            process.CanBePaused = true;
            return process;
        }

        /// <summary>
        /// A new AsynchronousManager for each run drives the GetData iterator through the
        /// IAsynchronousContext it supplies.
        /// </summary>
        private void Download(
            DownloadSpecification specification, IDownloadable target, ITaskListener listener)
        {
            var asynchronousManager = new AsynchronousManager();
            asynchronousManager.Execute<IDownloadElement>(
                x => GetData(x, specification, target, listener));
        }

        /// <summary>
        /// Downloads one element with a borrowed downloader and reports whether Complete accepted
        /// the data; any exception counts as failure, and the finally block returns the downloader
        /// to the pool on every path.
        /// </summary>
        private bool DownloadItem(
            DownloadSpecification specification, IDownloadable target, IDownloadElement item)
        {
            var webDownloader = AcquireDownloader();
            try
            {
                // A downloader with no cookie gets one from the cookie request link before its
                // first download, and again after a rejected result.
                if (webCookies[webDownloader].Equals(WebCookie.None))
                {
                    ChangeWebCookie(
                        specification.GetAllowedLocations(), 
                        webDownloader, 
                        target.CookieRequestLink);
                }

                var itemSpecification = 
                    new DownloadItemSpecification(item.Link, item.Mode);
                foreach (var location in specification.GetAllowedLocations())
                {
                    itemSpecification.AddLocation(location);
                }

                var data = DownloadFromUrl(
                    webDownloader, itemSpecification, target.CookieRequestLink);
                // DownloadFromUrl returns null after four failed attempts, and that null is still
                // handed to Complete.
                var result = item.Complete(data);
                if (!result)
                {
                    webCookies[webDownloader] = WebCookie.None;
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                ReleaseDownloader(webDownloader);
            }
        }

        /// <summary>
        /// Each pass queues one batch and then yields 1 after the first batch, otherwise half the
        /// batch size, or 1 for a single item. The loop ends when CalculateNeededData returns an
        /// empty batch.
        /// </summary>
        private IEnumerator<int> GetData(
            IAsynchronousContext context,
            DownloadSpecification specification,
            IDownloadable target,
            ITaskListener listener)
        {
            // Links that are queued or downloading right now; this list is also the lock object
            // shared with queued work and with CalculateNeededData.
            var repository = new List<Uri>();
            // Passed to CalculateNeededData as reserved, where it lowers the budget for new
            // lower-priority work.
            var lowerPriorityRepository = new List<Uri>();
            var isFirstPass = true;
            // Set after CalculateNeededData has waited for all queued work; in that mode an empty
            // batch ends the loop instead of causing another wait.
            var closing = false;
            while (true)
            {
                var currentItems = CalculateNeededData(
                    context, target, listener, repository, lowerPriorityRepository, closing);
                // Null means queued work has all finished while the target still lists elements;
                // loop again in closing mode to re-check them.
                if (currentItems == null)
                {
                    closing = true;
                    continue;
                }

                if (currentItems.Length == 0)
                {
                    break;
                }
                
                closing = false;
                foreach (var currentItem in currentItems)
                {
                    lock (repository)
                    {
                        // Added before queuing, so the next CalculateNeededData call skips this
                        // link even if its download has not started yet.
                        repository.Add(currentItem.Link);
                        // This list is never pruned; only its overlap with repository is used.
                        if (currentItem.Priority != Priority.High)
                        {
                            lowerPriorityRepository.Add(currentItem.Link);
                        }
                    }
                    context.Queue(() =>
                        {
                            DownloadItem(specification, target, currentItem);
                            // Removed whatever DownloadItem returned, so the element becomes
                            // eligible again if the target still lists it.
                            lock (repository)
                            {
                                repository.Remove(currentItem.Link);
                            }
                        });
                }

                if (isFirstPass)
                {
                    yield return 1;
                    isFirstPass = false;
                }
                else
                {
                    // Example: a batch of 8 yields 4, a batch of 5 yields 2 by integer division,
                    // and a batch of 1 yields 1 rather than 0.
                    if (currentItems.Length > 1)
                    {
                        yield return currentItems.Length / 2;
                    }
                    else
                    {
                        yield return currentItems.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the next batch under a lock on repository, which is the same list GetData locks,
        /// so the set of links in flight cannot change during the calculation.
        /// </summary>
        private IDownloadElement[] CalculateNeededData(
            IAsynchronousContext context,
            IDownloadable target,
            ITaskListener listener,
            IEnumerable<Uri> repository,
            IEnumerable<Uri> reserved,
            bool closing)
        {
            var all = GetElementsToDownload(target).ToArray();
            IDownloadElement[] needed = Enumerable.Empty<IDownloadElement>().ToArray();
            lock (repository)
            {
                // Example: 20 elements give limit 8, and with 3 lower-priority links in flight
                // common is 5; with 10 such links in flight, 8 - 10 = -2 is clamped to 0.
                var limit = all.Count() <= 16 ? 16 : 8;
                var common = limit - reserved.Intersect(repository).Count();
                if (common < 0)
                {
                    common = 0;
                }

                // Links already in flight are skipped, and common is passed to IfNoMoreThen
                // together with the non-high-priority predicate.
                needed = all
                    .Where(x => !repository.Contains(x.Link))
                    .IfNoMoreThen(x => x.Priority != Priority.High, common)
                    .ToArray();
            }

            // Nothing new can be taken although elements remain, so wait for all queued work and
            // return null, which makes GetData retry with closing set.
            if (!closing && !needed.Any() && all.Any())
            {
                context.WaitAllCompleted();
                return null;
            }

            // A pause request breaks the context and returns an empty batch, which ends the loop
            // in GetData.
            if (listener.WasPauseRequest()) context.Break();
            return needed.Any() && !listener.WasPauseRequest() ? needed : new IDownloadElement[0];
        }

        private IWebDownloader AcquireDownloader()
        {
            return (IWebDownloader) pool.BorrowObject();
        }

        private void ReleaseDownloader(IWebDownloader webDownloader)
        {
            pool.ReturnObject(webDownloader);
        }

        /// <summary>
        /// Elements come out in descending Priority value, and each priority group is passed
        /// through Randomize first.
        /// </summary>
        private IEnumerable<IDownloadElement> GetElementsToDownload(IDownloadable target)
        {
            var groups = target
                .GetElements()
                .GroupBy(item => item.Priority)
                .Select(g => new { Priority = g.Key, Items = g.Randomize() });
            return groups
                .OrderByDescending(x => x.Priority)
                .SelectMany(x => x.Items);
        }

        /// <summary>
        /// Fetches a cookie from url and stores it for this downloader; the retried function
        /// ignores its flag, so a retry never re-enters ChangeWebCookie.
        /// </summary>
        private void ChangeWebCookie(
            IEnumerable<string> locations, IWebDownloader webDownloader, Uri url)
        {
            var specification = new DownloadItemSpecification(url, DownloadMode.Text);
            Func<bool, WebCookie> function =
                x => webDownloader.GetImage(specification, WebCookie.None).Cookie;
            foreach (var location in locations)
            {
                specification.AddLocation(location);
            }

            webCookies[webDownloader] = Wrap(webDownloader, specification, function) ?? WebCookie.None;
        }

        private byte[] DownloadFromUrl(
            IWebDownloader webDownloader, DownloadItemSpecification specification, Uri cookieRequestUrl)
        {
            // needNewCookie is true on every attempt after a non-WebException failure, so the
            // cookie is fetched again before each such retry; webCookies is read on every attempt
            // so the refreshed value is used.
            Func<bool, byte[]> function = needNewCookie =>
                {
                    if (needNewCookie)
                    {
                        ChangeWebCookie(
                            specification.GetAllowedLocations(), webDownloader, cookieRequestUrl);
                    }

                    switch (specification.Mode)
                    {
                        case DownloadMode.Binary:
                            return webDownloader.GetImage(
                                specification, webCookies[webDownloader]).Data;
                        case DownloadMode.Text:
                            return System.Text.Encoding.UTF8.
                                GetBytes(webDownloader.GetText(
                                    specification, webCookies[webDownloader]).Data);
                        // Wrap's general handler catches this, so an unknown mode is retried with
                        // new cookies until the trials run out and null is returned.
                        default:
                            throw new NotSupportedException();
                    }
                };
            return Wrap(webDownloader, specification, function);
        }

        /// <summary>
        /// Makes at most 4 attempts; after the fourth failure returns default(T), which is null for
        /// byte[] and WebCookie. ChangeWebCookie stores a null cookie as WebCookie.None.
        /// </summary>
        private T Wrap<T>(
            IWebDownloader webDownloader, 
            DownloadItemSpecification specification, Func<bool, T> function)
        {
            var trial = 1;
            const int MaximumTrial = 4;
            // Stays false through WebExceptions, but once any other exception occurs it remains
            // true for every later attempt.
            var needNewCookie = false;
            OnProceedingInfo(specification.Url);
            webDownloader.ResetTimeOut();
            while (true)
            {
                // Any hint other than DoubleTimeOut just leads to another attempt, so Proceed,
                // which is kept for canceled and protocol errors, and Retry act the same here.
                var hint = DownloadHint.Proceed;
                try
                {
                    return function(needNewCookie);
                }
                catch (WebException exception)
                {
                    switch (exception.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.Timeout:
                            {
                                // Handlers receive the number of the trial that failed; with no
                                // handler attached, the default Hint of the event args is used.
                                hint = OnHintRequest(
                                    DownloadHintRequestReason.TimeOut, trial);
                                break;
                            }
                        case WebExceptionStatus.ConnectFailure:
                            {
                                hint = DownloadHint.Retry;
                                break;
                            }
                        case WebExceptionStatus.ConnectionClosed:
                            {
                                hint = DownloadHint.Retry;
                                break;
                            }
                        case WebExceptionStatus.ReceiveFailure:
                            {
                                hint = DownloadHint.Retry;
                                break;
                            }
                        case WebExceptionStatus.RequestCanceled:
                        case WebExceptionStatus.ProtocolError:
                        case WebExceptionStatus.ServerProtocolViolation:
                            break;
                        default:
                            hint = DownloadHint.Retry;
                            break;
                    }

                    trial++;
                }
                catch (Exception)
                {
                    trial++;
                    needNewCookie = true;
                    hint = DownloadHint.Retry;
                }

                // Example: failures at trials 1 through 4 raise trial to 5, which exceeds
                // MaximumTrial and ends the loop.
                if (trial > MaximumTrial)
                {
                    return default(T);
                }

                switch (hint)
                {
                    case DownloadHint.DoubleTimeOut:
                        // Example: a 10-second timeout becomes 20 seconds, and the doubling builds
                        // up across attempts within one call.
                        webDownloader.SetTimeOut(
                            TimeSpan.FromMilliseconds(
                                webDownloader.GetTimeOut().TotalMilliseconds * 2));
                        break;
                }
            }
        }

        #region Static

        /// <summary>
        /// Reads the stream in 10 KB chunks, keeping each buffer with its actual read count, then
        /// joins them; an empty stream gives a zero-length array. Disposing the BufferedStream also
        /// closes the stream that was passed in.
        /// </summary>
        private static byte[] ReadStreamToEnd(Stream stream)
        {
            const int BufferSize = 1024 * 10;
            var bytes = new List<byte[]>();
            var readCounts = new List<int>();
            using (var input = new BufferedStream(stream, BufferSize))
            {
                while (true)
                {
                    var buffer = new byte[BufferSize];
                    var count = input.Read(buffer, 0, buffer.Length);
                    if (count == 0)
                    {
                        break;
                    }

                    bytes.Add(buffer);
                    readCounts.Add(count);
                }
            }

            var size = readCounts.Sum();
            var data = new byte[size];
            // Each chunk is copied at the sum of the earlier counts; for example, counts 10240 and
            // 3000 give size 13240, with the second chunk copied to offset 10240.
            for (int i = 0; i < readCounts.Count; i++)
            {
                var sum = readCounts.Take(i).Sum();
                var count = readCounts.Skip(i).Take(1).Sum();
                Array.Copy(bytes[i], 0, data, sum, count);
            }

            return data;
        }

        #endregion
    }
}
