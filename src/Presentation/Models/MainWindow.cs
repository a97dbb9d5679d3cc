/*
 * Backs the main window of a book downloader: it checks a book by its code, downloads its pages
 * through a pool of proxy-backed web downloaders, exports chosen pages to PDF, and saves or loads
 * progress as a binary file. Initialize must run first, because it sets the dispatcher, the
 * downloaders and the configuration that every later call reads. Long operations build an
 * IProcess, hand it to AsyncExecutor with progress and maximum probes, and move State forward or
 * back in their success and failure callbacks. Events from downloaders and probing services become
 * log lines, which are written to the event logger and also added to Logs on the dispatcher
 * thread. A work counter, raised when a job starts and lowered when it ends, feeds IsWorking.
 */
using Draridex.AlsaliaDownloader.Aspects;
using Draridex.AlsaliaDownloader.Business;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Extensions;
using Draridex.AlsaliaDownloader.Infrastructure;
using Draridex.AlsaliaDownloader.Presentation.Models.Structures;
using Draridex.AlsaliaDownloader.Services;
using Draridex.AlsaliaDownloader.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Draridex.AlsaliaDownloader.Presentation.Models
{
    /// <summary>
    /// View model for the main window; the PropertyChanged weaver attribute adds
    /// INotifyPropertyChanged so that setter changes to properties such as State, CurrentBook and
    /// ReceivedBytes notify bound views.
    /// </summary>
    [NotifyPropertyChangedAspect]
    [PropertyChanged.AddINotifyPropertyChangedInterface]
    internal class MainWindow : IModel, IWorkAware
    {
        #region Enumerations

        /// <summary>
        /// Stage of the current book; None is reached on a new book or a failed check, Checking
        /// becomes Checked, and Downloading becomes Downloaded on success or returns to Checked on
        /// failure.
        /// </summary>
        public enum ModelState
        {
            None,
            Checking,
            Checked,
            Downloading,
            Downloaded,
            Saved
        }

        #endregion Enumerations

        #region Fields

        /// <summary>
        /// UI dispatcher; Logs and Pages are bound collections, so every change to them is
        /// marshalled through it.
        /// </summary>
        private Dispatcher dispatcher;
        private IExceptionManager exceptionManager;

        private IEventLogger eventLogger;
        /// <summary>
        /// Shared pool handed to every DownloaderService, so all jobs draw on the same downloaders
        /// and their event handlers.
        /// </summary>
        private IWebDownloader[] webDownloaders;
        private Configuration configuration;
        /// <summary>
        /// Guards swaps of configuration by ConfigurationChanged against CheckBook, so a check is
        /// built from a single configuration snapshot.
        /// </summary>
        private readonly object configurationLock = new object();

        /// <summary>
        /// Per-book job settings, keyed by book code and created on first request in GetJobForBook.
        /// </summary>
        private IList<JobConfiguration> configurations = new List<JobConfiguration>();

        /// <summary>
        /// Number of open work units; changed only inside the Synchronized StartWork and StopWork,
        /// and volatile so that IsWorking can read it without taking the lock.
        /// </summary>
        private volatile int workLevel;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The collections exist before Initialize, so a view can bind to them as soon as the model
        /// is constructed.
        /// </summary>
        public MainWindow()
        {
            this.Logs = new ObservableCollection<WebLog>();
            this.Pages = new ObservableCollection<IPage>();
            this.eventLogger = new Log4netEventLogger();
        }

        #endregion Constructors

        #region Properties

        public Book CurrentBook { get; private set; }

        public ModelState State { get; private set; }

        /// <summary>
        /// Running total of bytes reported by all downloaders, updated under lock(this) in
        /// OnDataRetrieved.
        /// </summary>
        public long ReceivedBytes { get; private set; }

        public IAsyncObserver AsyncObserver { get; private set; }

        public ObservableCollection<WebLog> Logs { get; private set; }

        public ObservableCollection<IPage> Pages { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Each call adds a further set of handlers to the shared ServiceFacade services, so
        /// calling it more than once would duplicate every log line.
        /// </summary>
        public void Initialize(Dispatcher dispatcher, IExceptionManager exceptionManager)
        {
            this.AsyncObserver = AsynchronousManager.GetObserver();

            // Eight downloaders that share a single proxy manager and proxy tester.
            var downloaders = Enumerable
                .Range(0, 8)
                .Select(x => new WithProxyWebDownloader(
                    ServiceFacade.WebProxyManager,
                    ServiceFacade.WebProxyTester))
                .ToArray();
            var configuration = ServiceFacade.ConfigurationProvider.GetConfiguration();

            this.dispatcher = dispatcher;
            this.exceptionManager = exceptionManager;
            this.webDownloaders = downloaders;
            this.configuration = configuration;
            this.State = ModelState.None;

            // Events from every downloader in the pool go into the same handlers, so log lines
            // from parallel downloads interleave in Logs.
            downloaders
                .ToList()
                .ForEach(w => w.DataRetrieving += (s, x) => this.OnDataRetrieving(x));

            downloaders
                .ToList()
                .ForEach(w => w.DataRetrieved += (s, x) => this.OnDataRetrieved(x));

            ServiceFacade.WebProxyTester.WebProxyProbing += (s, e) =>
                this.OnProxyProbing(e.WebProxy);

            ServiceFacade.WebProxyTester.WebProxyProbed += (s, e) =>
                this.OnProxyProbed(e.WebProxy);

            ServiceFacade.WhoIsService.HostLocationProbing += (s, e) =>
                this.OnHostLocationProbing(e);

            ServiceFacade.WhoIsService.HostLocationProbed += (s, e) =>
                this.OnHostLocationProbed(e);

            // Replaces the snapshot under configurationLock; code that reads this.configuration
            // outside that lock may see either the old or the new instance.
            ServiceFacade.ConfigurationProvider.ConfigurationChanged += (s, e) =>
            {
                lock (this.configurationLock)
                {
                    this.configuration = ServiceFacade.ConfigurationProvider.GetConfiguration();
                }
            };
        }

        /// <summary>
        /// Synchronized locks on this, the same monitor used by the lock(this) blocks, so counting
        /// does not race with log or reset updates; the returned scope lowers the count again
        /// through the StopWork callback it is given.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IWorkScope StartWork()
        {
            this.workLevel++;
            return new WorkScopeImpl(() =>
            {
                this.StopWork();
            });
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void StopWork()
        {
            this.workLevel--;
        }

        public Configuration GetConfiguration()
        {
            return this.configuration;
        }

        /// <summary>
        /// Builds the page list on the calling thread, filtered to the configured page category
        /// codes, and then replaces the contents of Pages on the dispatcher thread.
        /// </summary>
        private void RefreshPages()
        {
            var pages = this.CurrentBook.GetPages(
                this.configuration.Algorithms.PageCategories.Select(x => x.Code));

            // Invoke, not BeginInvoke, so Pages is up to date when this method returns.
            this.dispatcher.Invoke(new Action(() =>
            {
                this.Pages.Clear();
                foreach (var page in pages)
                {
                    this.Pages.Add(page);
                }
            }), new object[0]);
        }

        /// <summary>
        /// Success path of CheckBook; it balances the StartWork called there.
        /// </summary>
        private void OnCheckBookComplete()
        {
            this.State = ModelState.Checked;
            this.StopWork();
        }

        /// <summary>
        /// The work count is lowered inside ProcessException; the book is dropped so the model
        /// returns to the state it had before the check.
        /// </summary>
        private void OnCheckBookFailure(Exception reason)
        {
            this.ProcessException("CheckBook", reason);
            this.CurrentBook = null;
            this.State = ModelState.None;
        }

        /// <summary>
        /// Shared failure path: logs the stage with the extended exception text, passes the
        /// exception to the manager, and lowers the work count, so every failure callback that uses
        /// it must have been preceded by a StartWork.
        /// </summary>
        private void ProcessException(string stage, Exception ex)
        {
            this.eventLogger.LogError("{1}: {0}", ex.ToExtendedString(), stage);
            this.exceptionManager.Manage(ex);
            this.StopWork();
        }

        /// <summary>
        /// Fetches only the metadata targets for the book; the whole setup runs under
        /// configurationLock, so the storage type, the targets and the job are all taken from the
        /// same configuration.
        /// </summary>
        public void CheckBook(string bookCode, IProgressListener progressListener)
        {
            lock (this.configurationLock)
            {
                var downloader = new DownloaderService(this.webDownloaders);
                var specification = new DownloadSpecification();
                var job = this.GetJobForBook(bookCode);
                if (!String.IsNullOrEmpty(job.DownloadLocation))
                {
                    specification.AddLocation(job.DownloadLocation);
                }

                // The temporary storage type is read as a type name from configuration and
                // instantiated by reflection, so it needs a public parameterless constructor.
                var transientStorage = (ITransientStorage)Activator.CreateInstance(Type.GetType(this.configuration.Engine.TemporaryStorageType));
                var currentBook = Book.FromCode(transientStorage, bookCode);
                this.State = ModelState.Checking;
                this.CurrentBook = currentBook;
                // Each page-count change rebuilds Pages, which is how the pages found by the
                // metadata download appear in the view.
                this.CurrentBook.NumberOfPagesChanged += (s, e) => this.RefreshPages();
                downloader.HintRequest += (s, e) => { e.Hint = this.GetHintForReason(e); };
                downloader.ProceedingInfo += (s, e) => this.OnProceeding(e);
                var process = downloader.Download(specification, this.CurrentBook.Targets.GetMetadataDownloadTargets(this.configuration));
                // Progress is binary against a maximum of 1: it reads 0 until the first page
                // exists and then 1, so the listener jumps straight to complete.
                Func<double> progress = () => this.CurrentBook.GetPages().Any() ? 1 : 0;
                this.StartWork();
                AsyncExecutor.Execute(process,
                                      progressListener,
                                      progressProber: progress,
                                      maximumProber: () => 1,
                                      onSuccess: this.OnCheckBookComplete,
                                      onFailure: this.OnCheckBookFailure);
            }
        }

        /// <summary>
        /// Returns the cached job for the code, first creating one from the current configuration;
        /// the Any check prevents duplicates, so FirstOrDefault always finds an entry after the
        /// add.
        /// </summary>
        public JobConfiguration GetJobForBook(string bookCode)
        {
            if (!this.configurations.Any(x => x.BookCode == bookCode))
            {
                this.configurations.Add(new JobConfiguration(this.configuration)
                {
                    BookCode = bookCode
                });
            }

            return this.configurations.FirstOrDefault(x => x.BookCode == bookCode);
        }

        /// <summary>
        /// Downloads the page targets of the current book as the book's job defines them;
        /// CurrentBook must be set, normally by CheckBook or OpenProgress.
        /// </summary>
        public void DownloadEntireBook(IProgressListener progressListener)
        {
            var downloader = new DownloaderService(this.webDownloaders);
            var specification = new DownloadSpecification();
            var job = this.GetJobForBook(this.CurrentBook.Code);

            if (!String.IsNullOrEmpty(job.DownloadLocation))
            {
                specification.AddLocation(job.DownloadLocation);
            }
            var process = downloader.Download(specification, this.CurrentBook.Targets.GetPageTargets(job));

            this.DownloadEntireBook(process, downloader, progressListener);
        }

        /// <summary>
        /// Measures progress over the whole book: pages downloaded so far against all pages that
        /// can be downloaded.
        /// </summary>
        private void DownloadEntireBook(IProcess process, DownloaderService service, IProgressListener progressListener)
        {
            var progress = new Func<double>(() => this.CurrentBook.Informations.GetNumberOfDownloadedPages());
            var maximizer = new Func<double>(() => this.CurrentBook.Informations.GetTotalNumberOfDownloadablePages());

            this.DownloadEntireBook(process,
                                    service,
                                    progressListener,
                                    progress,
                                    maximizer);
        }

        /// <summary>
        /// Common runner for whole-book and selected-page downloads; the caller provides the
        /// probes, so this method only wires hints, logging and the state changes.
        /// </summary>
        private void DownloadEntireBook(IProcess process, DownloaderService service, IProgressListener progressListener, Func<double> progress, Func<double> maximizer)
        {
            service.HintRequest += (s, e) =>
            {
                e.Hint = this.GetHintForReason(e);
            };

            service.ProceedingInfo += (s, e) =>
                this.OnProceeding(e);

            Action complete = () =>
            {
                this.State = ModelState.Downloaded;
                this.StopWork();
            };

            // On failure the state goes back to Checked rather than None, because the book and its
            // metadata are still valid for another attempt.
            Action<Exception> failure = x =>
            {
                this.ProcessException("DownloadEntireBook", x);
                this.State = ModelState.Checked;
            };

            // State is set to Downloading and the count raised before the process starts, so
            // IsWorking is already true when the first callback arrives.
            this.State = ModelState.Downloading;
            this.StartWork();

            AsyncExecutor.Execute(process,
                                  progressListener,
                                  maximumProber: maximizer,
                                  progressProber: progress,
                                  onSuccess: complete,
                                  onFailure: failure);
        }

        /// <summary>
        /// Retry policy: for example, a timeout on trial 1 or 2 gives DoubleTimeOut, a timeout on
        /// trial 3 or any other reason up to trial 5 gives Retry, and from trial 6 on the answer is
        /// Proceed.
        /// </summary>
        private DownloadHint GetHintForReason(DownloadHintEventArgs e)
        {
            var solution = DownloadHint.Proceed;
            if (e.NumberOfTrials <= 2 && e.Reason == DownloadHintRequestReason.TimeOut)
            {
                solution = DownloadHint.DoubleTimeOut;
            }
            else if (e.NumberOfTrials <= 5)
            {
                solution = DownloadHint.Retry;
            }

            var log = FormatHint(e.Reason, e.NumberOfTrials, solution);
            this.eventLogger.LogInfo(log);

            // BeginInvoke does not wait for the UI thread, so the hint is returned to the
            // downloader without waiting on the log update.
            this.dispatcher.BeginInvoke(new Action(() =>
            {
                lock (this)
                {
                    this.Logs.Add(new WebLog
                    {
                        Message = log,
                        Importance = WebLogImportance.Failure
                    });
                }
            }), new object[0]);

            return solution;
        }

        /// <summary>
        /// The timestamp and the two-digit thread id (thread 7 shows as "07") come first, matching
        /// the layout of the other log formatters.
        /// </summary>
        private static string FormatHint(DownloadHintRequestReason reason, int trial, DownloadHint solution)
        {
            return String.Format("{3} {4} Following error occurred: {0}; "
                                 + "in trial: {1}; Solution: {2}.",
                                 reason,
                                 trial,
                                 solution,
                                 DateTime.Now,
                                 Thread.CurrentThread.ManagedThreadId.ToString("00"));
        }

        /// <summary>
        /// Exports the given pages to a PDF chosen by the user; the destination stream is owned by
        /// the export process and is disposed in whichever callback ends it.
        /// </summary>
        public void SavePages(Window owner, IProgressListener listener, IEnumerable<IPage> pages)
        {
            // The PDF generator is created by reflection from a configured type name before the
            // dialog is shown, so a bad type name fails even if the user then cancels.
            var pdfGenerator = (IPdfGenerator)Activator.CreateInstance(Type.GetType(this.configuration.Engine.PdfGenerator));

            var saveFileDialog = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = "*.pdf",
                FileName = this.CurrentBook.Code,
                Filter = "PDF Files (*.pdf)|*.pdf",
                FilterIndex = 0,
                ValidateNames = true
            };

            var result = saveFileDialog.ShowDialog(owner);
            // ShowDialog returns null or false on cancel; in both cases no file is created.
            if (!(result ?? false))
            {
                return;
            }

            var buffer = 1024 * 16;
            // A 16384-byte buffer with WriteThrough, so each write goes past the system cache.
            var destination = File.Create(saveFileDialog.FileName, buffer, System.IO.FileOptions.WriteThrough);

            var title = this.CurrentBook.Title;
            var author = this.CurrentBook.Attribution;
            var targets = this.CurrentBook.Targets.GetExportTargets(this.configuration, pages);
            var pdfProcess = pdfGenerator.Create(title, author, targets, destination);

            // Only a maximum is supplied here: the count of exportable pages among the chosen
            // ones, with no progress probe.
            var progress = new Func<double>(() => this.CurrentBook.Informations.GetTotalNumberOfExportablePages(this.configuration, pages));

            AsyncExecutor.Execute(pdfProcess,
                                  listener,
                                  progressProber: null,
                                  maximumProber: progress,
                                  onSuccess: r => this.OnSaveEntireBookAsPdfCompleted(r, destination),
                                  onFailure: ex => this.SaveEntireBookAsPdfFailure(ex, destination));
            this.StartWork();
        }

        /// <summary>
        /// Locks on the same monitor as the log appenders, so a clear does not run between their
        /// lock and their Add.
        /// </summary>
        public void ClearLogs()
        {
            lock (this)
            {
                this.Logs.Clear();
            }
        }

        /// <summary>
        /// Closing the stream here completes the file; the document handed back by the process is
        /// not used.
        /// </summary>
        private void OnSaveEntireBookAsPdfCompleted(IPdfDocument document, Stream destination)
        {
            destination.Dispose();
            GC.Collect();
            this.StopWork();
        }

        /// <summary>
        /// The stream is closed before ProcessException, so the partly written file is released
        /// even though the error is then reported.
        /// </summary>
        private void SaveEntireBookAsPdfFailure(Exception reason, Stream destination)
        {
            destination.Dispose();
            GC.Collect();
            this.ProcessException("Generate PDF", reason);
        }

        /// <summary>
        /// Exports every page in the configured categories, the same set that RefreshPages shows.
        /// </summary>
        public void SaveEntireBookAsPdf(Window owner, IProgressListener listener)
        {
            this.SavePages(owner,
                           listener,
                           this.CurrentBook.GetPages(this.configuration.Algorithms.PageCategories.Select(x => x.Code)));
        }

        /// <summary>
        /// Downloads only the given pages; progress and maximum are counted over that subset, so
        /// the listener reaches its maximum when those pages are done.
        /// </summary>
        public void DownloadPages(IList<IPage> pages, IProgressListener listener)
        {
            var downloader = new DownloaderService(this.webDownloaders);
            var specification = new DownloadSpecification();
            var job = this.GetJobForBook(this.CurrentBook.Code);

            if (!String.IsNullOrEmpty(job.DownloadLocation))
            {
                specification.AddLocation(job.DownloadLocation);
            }
            var process = downloader.Download(specification, this.CurrentBook.Targets.GetPageTargets(job, pages));
            var progress = new Func<double>(() => this.CurrentBook.Informations.GetNumberOfDownloadedPages(pages));
            var maximizer = new Func<double>(() => this.CurrentBook.Informations.GetTotalNumberOfDownloadablePages(pages));

            this.DownloadEntireBook(process, downloader, listener, progress, maximizer);
        }

        public void ClearPage(IPage page)
        {
            this.CurrentBook.ClearPage(page);
        }

        /// <summary>
        /// Shows a page in an external viewer by saving its widest loaded image as a TIFF and
        /// opening that file with whichever program the system associates with the extension.
        /// </summary>
        public void OpenPage(IPage page)
        {
            var actualPage = page as Page;
            // GetTempFileName creates an empty temporary file; the image goes to a separate path
            // with ".tiff" appended.
            var filePath = Path.GetTempFileName();
            var tiffFilePath = filePath + ".tiff";
            // The largest loaded width picks the best available resolution; Max throws
            // InvalidOperationException if the page has no loaded images.
            var width = actualPage.GetLoadedImagesWidths()
                                  .Max();

            using (var inputStream = actualPage.OpenImageStream(width))
            using (var image = System.Drawing.Image.FromStream(inputStream))
            {
                image.Save(tiffFilePath, System.Drawing.Imaging.ImageFormat.Tiff);
            }
            // The Open verb starts the associated viewer; no handle to the started process is
            // kept.
            var processInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = tiffFilePath,
                Verb = "Open"
            };
            var process = new Process
            {
                EnableRaisingEvents = false,
                StartInfo = processInfo
            };
            process.Start();
        }

        /// <summary>
        /// True while any work unit is open or a check or download is in progress.
        /// </summary>
        public bool IsWorking()
        {
            return this.workLevel != 0 || this.State == ModelState.Checking || this.State == ModelState.Downloading;
        }

        /// <summary>
        /// Null when no book is loaded; otherwise whether any page has the given state.
        /// </summary>
        public bool? ContainsPages(PageState pageState)
        {
            return this.CurrentBook?.GetPages().Any(x => x.State == pageState);
        }

        /// <summary>
        /// Each log handler follows the same pattern: format once, write to the event logger on the
        /// event's thread, then append to Logs on the dispatcher under lock(this).
        /// </summary>
        private void OnDataRetrieving(DataRetrievingEventArgs e)
        {
            var message = FormatRetrievingLog(e.Request);
            this.eventLogger.LogInfo(message);
            this.dispatcher.BeginInvoke(new Action(() =>
            {
                lock (this)
                {
                    this.Logs.Add(new WebLog
                    {
                        Message = message,
                        Importance = WebLogImportance.Info
                    });
                }
            }), new object[0]);
        }

        private void OnDataRetrieved(DataRetrievedEventArgs e)
        {
            var message = FormatRetrievedLog(e.Request, e.AmountOfData, e.Proxy);
            // Downloaders in the pool can raise this event on different threads, and the lock
            // keeps the read, add and write of the total from interleaving.
            lock (this)
            {
                this.ReceivedBytes += e.AmountOfData;
            }
            this.eventLogger.LogInfo(message);
            this.dispatcher.BeginInvoke(new Action(() =>
            {
                lock (this)
                {
                    this.Logs.Add(new WebLog
                    {
                        Message = message,
                        Importance = WebLogImportance.Success
                    });
                }
            }), new object[0]);
        }

        /// <summary>
        /// Reports a proxy test as it starts; OnProxyProbed below reports a successful one with
        /// Success importance.
        /// </summary>
        private void OnProxyProbing(IWebProxy webProxy)
        {
            var message = FormatProxyProbingLog(webProxy);
            this.eventLogger.LogInfo(message);
            this.dispatcher.BeginInvoke(new Action(() =>
            {
                lock (this)
                {
                    this.Logs.Add(new WebLog
                    {
                        Message = message,
                        Importance = WebLogImportance.Info
                    });
                }
            }), new object[0]);
        }

        private void OnProxyProbed(IWebProxy webProxy)
        {
            var message = FormatProxyProbedLog(webProxy);
            this.eventLogger.LogInfo(message);
            this.dispatcher.BeginInvoke(new Action(() =>
            {
                lock (this)
                {
                    this.Logs.Add(new WebLog
                    {
                        Message = message,
                        Importance = WebLogImportance.Success
                    });
                }
            }), new object[0]);
        }

        /// <summary>
        /// WHOIS lookup of a host's location, logged as it starts; OnHostLocationProbed logs the
        /// location it found.
        /// </summary>
        private void OnHostLocationProbing(HostLocationProbingEventArgs e)
        {
            var message = FormatHostLocationProbingLog(e.Host, e.WhoIsServer);
            this.eventLogger.LogInfo(message);
            this.dispatcher.BeginInvoke(new Action(() =>
            {
                lock (this)
                {
                    this.Logs.Add(new WebLog
                    {
                        Message = message,
                        Importance = WebLogImportance.Info
                    });
                }
            }), new object[0]);
        }

        private void OnHostLocationProbed(HostLocationProbedEventArgs e)
        {
            var message = FormatHostLocationProbedLog(e.Host, e.WhoIsServer, e.Location);
            this.eventLogger.LogInfo(message);
            this.dispatcher.BeginInvoke(new Action(() =>
            {
                lock (this)
                {
                    this.Logs.Add(new WebLog
                    {
                        Message = message,
                        Importance = WebLogImportance.Success
                    });
                }
            }), new object[0]);
        }

        private void OnProceeding(DownloadProceedEventArgs e)
        {
            var message = FormatProceedLinkLog(e.Link);
            this.eventLogger.LogInfo(message);
            this.dispatcher.BeginInvoke(new Action(() =>
            {
                lock (this)
                {
                    this.Logs.Add(new WebLog
                    {
                        Message = message,
                        Importance = WebLogImportance.Info
                    });
                }
            }), new object[0]);
        }

        /// <summary>
        /// Each formatter reads the thread id at call time, so the id is that of the thread that
        /// raised the event, not the UI thread.
        /// </summary>
        private static String FormatRetrievingLog(Uri request)
        {
            return string.Format("{1} {2} Retriving data from '{0}'...",
                request,
                DateTime.Now,
                Thread.CurrentThread.ManagedThreadId.ToString("00"));
        }

        /// <summary>
        /// A null proxy is written as an empty string, giving '' in the message.
        /// </summary>
        private static String FormatRetrievedLog(Uri request, long amount, String proxy)
        {
            return string.Format(
                "{3} {4} Retrived {0} bytes via proxy '{2}' from '{1}'.",
                amount,
                request,
                proxy ?? string.Empty,
                DateTime.Now,
                Thread.CurrentThread.ManagedThreadId.ToString("00"));
        }

        /// <summary>
        /// The proxy location is the last argument but is placed at the end of the message as {4}.
        /// </summary>
        private static String FormatProxyProbingLog(IWebProxy webProxy)
        {
            return string.Format(
                "{2} {3} Probing proxy '{0}:{1}' ({4})...",
                webProxy.Address,
                webProxy.Port,
                DateTime.Now,
                Thread.CurrentThread.ManagedThreadId.ToString("00"),
                webProxy.Location);
        }

        private static String FormatProxyProbedLog(IWebProxy webProxy)
        {
            return string.Format(
                "{2} {3} Proxy '{0}:{1}' ({4}) was probed successfully.",
                webProxy.Address,
                webProxy.Port,
                DateTime.Now,
                Thread.CurrentThread.ManagedThreadId.ToString("00"),
                webProxy.Location);
        }

        private static String FormatHostLocationProbingLog(String host, String whoIsServer)
        {
            return string.Format(
                "{2} {3} Probing host '{0}' location via '{1}'...",
                host,
                whoIsServer,
                DateTime.Now,
                Thread.CurrentThread.ManagedThreadId.ToString("00"));
        }

        /// <summary>
        /// The message includes the host and the location it resolved to.
        /// </summary>
        private static String FormatHostLocationProbedLog(String host, String whoIsServer, String location)
        {
            return string.Format(
                "{2} {3} Host '{0}' was probed successully. Location is '{1}'.",
                host,
                location,
                DateTime.Now,
                Thread.CurrentThread.ManagedThreadId.ToString("00"));
        }

        /// <summary>
        /// Same layout as the others: timestamp, thread id and then the link.
        /// </summary>
        private static String FormatProceedLinkLog(Uri link)
        {
            return string.Format("{0} {2} Proceeding link '{1}'...",
                DateTime.Now,
                link,
                Thread.CurrentThread.ManagedThreadId.ToString("00"));
        }

        /// <summary>
        /// Resets to an empty model under lock(this), so log appenders do not add lines during the
        /// reset.
        /// </summary>
        public void CreateNewBookRequest()
        {
            lock (this)
            {
                this.CurrentBook = null;
                this.Pages.Clear();
                this.Logs.Clear();
                this.State = ModelState.None;
            }
        }

        /// <summary>
        /// Loads a book saved by SaveProgressAs and puts the model into Checked, ready to download
        /// or export without another check.
        /// </summary>
        public void OpenProgress(Window owner)
        {
            var openFileDialog = new OpenFileDialog
            {
                AddExtension = true,
                DefaultExt = "*.bin",
                Filter = "Binary Files (*.bin)|*.bin",
                FilterIndex = 0,
                ValidateNames = true,
            };

            var result = openFileDialog.ShowDialog(owner);
            if (!(result ?? false))
            {
                return;
            }

            // The binder refuses any type that is not part of a saved book, so a file from elsewhere
            // cannot make other objects.
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new BookSerializationBinder() };

            // Held across the load so that log appenders and resets wait until the book is in
            // place.
            lock (this)
            {
                using (var sourceStream = File.OpenRead(openFileDialog.FileName))
                {
                    this.Logs.Clear();
                    // The cast fails if the file holds a root object other than a Book.
                    this.CurrentBook = (Book)formatter.Deserialize(sourceStream);
                    this.State = ModelState.Checked;
                    // The page-count handler is attached to the loaded instance so that later
                    // changes refresh Pages; the explicit RefreshPages fills the list at once.
                    this.CurrentBook.NumberOfPagesChanged += (s, e) => this.RefreshPages();
                    this.RefreshPages();
                }
            }

            // Dropping the references before GC.Collect lets the dialog and the formatter be
            // reclaimed together with temporary deserialization objects.
            openFileDialog = null;
            formatter = null;
            GC.Collect();
        }

        /// <summary>
        /// Writes the whole current book, including its downloaded state, to a binary file that
        /// OpenProgress can read back.
        /// </summary>
        public void SaveProgressAs(Window owner)
        {
            var saveFileDialog = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = "*.bin",
                FileName = this.CurrentBook.Code,
                Filter = "Binary Files (*.bin)|*.bin",
                FilterIndex = 1,
                ValidateNames = true
            };
            var result = saveFileDialog.ShowDialog(owner);
            if (!(result ?? false))
            {
                return;
            }

            // The dialog counts filter entries from one, so case 1 is the single binary filter;
            // any other index writes nothing.
            switch (saveFileDialog.FilterIndex)
            {
                case 1:
                    // Serializes the book with a 1 MiB write-through buffer; the using block
                    // closes the file even if serialization throws.
                    var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    using (var destinationStream = File.Create(saveFileDialog.FileName, 1024 * 1024, System.IO.FileOptions.WriteThrough))
                    {
                        formatter.Serialize(destinationStream, this.CurrentBook);
                        formatter = null;
                    }
                    break;

                default: break;
            }
            saveFileDialog = null;
            GC.Collect();
        }

        #endregion Methods
    }
}
