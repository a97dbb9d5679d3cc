/*
 * Starts one web server on loopback ports 18100 to 18199 for the tests in the web collection and
 * stops it on dispose. All WebRequest traffic goes through its first port as the default proxy.
 * The static helpers build what each test needs: a temporary folder holding config.xml and
 * WebProxies.xml, a configuration and proxy manager read from it, and eight downloaders sharing
 * that manager. Check and Download wrap DownloaderService processes and pass them to Run. Run
 * executes them on AsyncExecutor, blocks until success or failure and returns any failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Draridex.AlsaliaDownloader.Business;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Infrastructure;
using Draridex.AlsaliaDownloader.Presentation.Models.Structures;
using Draridex.AlsaliaDownloader.Presentation.Models;
using Draridex.AlsaliaDownloader.Services;
using Draridex.AlsaliaDownloader.Services.WebProxies;
using Xunit;

namespace Draridex.AlsaliaDownloader.Tests
{
    /// <summary>
    /// Tests marked Collection("web") share one WebFixture, and xUnit does not run them in parallel
    /// with each other.
    /// </summary>
    [CollectionDefinition("web")]
    public class WebCollection : ICollectionFixture<WebFixture>
    {
    }

    /// <summary>
    /// The web stand-in on loopback ports, and the program's download chain over it as the main
    /// window's model builds it.
    /// </summary>
    public class WebFixture : IDisposable
    {
        /// <summary>
        /// The server takes ports 18100 to 18199. The first is the default proxy, and the other 99
        /// are listed for the proxy manager.
        /// </summary>
        public const int FirstPort = 18100;
        public const int Ports = 100;

        public WebFixture()
        {
            this.Server = new WebServer.WebServer(FirstPort, Ports);
            this.Server.Start(true);
            // DefaultWebProxy is process-wide, so from here on every WebRequest without its own
            // proxy goes to the first port.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", FirstPort);
        }

        public WebServer.WebServer Server { get; private set; }

        public void Dispose()
        {
            this.Server.Stop();
        }

        /// <summary>
        /// A folder with an empty config.xml and a WebProxies.xml listing the stand-in's ports,
        /// the first half in Poland and the second in Germany.
        /// </summary>
        public static string NewFolder()
        {
            // A GUID in N form, 32 hex digits, makes each folder unique, so tests never share
            // proxy lists or settings.
            var folder = Path.Combine(Path.GetTempPath(), "alsalia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "config.xml"), "<Configuration />");
            // Of ports 18101 to 18199, the 49 below 18150 get PL and the 50 from 18150 up get DE.
            new XDocument(new XElement("WebProxies", Enumerable.Range(FirstPort + 1, Ports - 1).Select(port =>
                new XElement("WebProxy",
                    new XElement("Address", "127.0.0.1"),
                    new XElement("Port", port),
                    new XElement("Location", port < FirstPort + (Ports / 2) ? "PL" : "DE")))))
                .Save(Path.Combine(folder, "WebProxies.xml"));
            return folder;
        }

        public static Configuration NewConfiguration(string folder)
        {
            return Configuration.From(new XmlConfigurationRepository(Path.Combine(folder, "config.xml")));
        }

        public static DefaultWebProxyManager NewManager(string folder)
        {
            // The manager reads its connectivity settings from the same folder's config.xml,
            // through a Configuration separate from the test's own.
            return new DefaultWebProxyManager(Path.Combine(folder, "WebProxies.xml"))
            {
                ConnectivityConfiguration = NewConfiguration(folder)
            };
        }

        /// <summary>
        /// Eight downloaders over one proxy manager, as the main window's model makes them.
        /// </summary>
        public static WithProxyWebDownloader[] NewDownloaders(DefaultWebProxyManager manager)
        {
            // One tester is shared by all eight downloaders, just as they share the manager.
            var tester = new DefaultWebProxyTester();
            return Enumerable.Range(0, 8).Select(x => new WithProxyWebDownloader(manager, tester)).ToArray();
        }

        /// <summary>
        /// Runs the process through AsyncExecutor and waits for its end; gives the failure, if any.
        /// </summary>
        public static Exception Run(IProcess process, Func<double> progress, Func<double> maximum, bool pauseAtOnce = false)
        {
            // Both callbacks set the event, and failure is written before Set, so it is visible
            // once WaitOne returns.
            var done = new ManualResetEvent(false);
            Exception failure = null;
            var listener = new Listener { PauseAtOnce = pauseAtOnce };
            AsyncExecutor.Execute(process, listener, progress, maximum, () => done.Set(), x => { failure = x; done.Set(); });
            // Two minutes without an end fails the test instead of hanging it.
            Assert.True(done.WaitOne(TimeSpan.FromMinutes(2)), "The process did not end.");
            return failure;
        }

        /// <summary>
        /// Runs a process with a result through AsyncExecutor, which follows its own progress.
        /// </summary>
        public static Exception Run<T>(IProcess<T> process, Func<double> maximum)
        {
            var done = new ManualResetEvent(false);
            Exception failure = null;
            // No progress function is passed here. The completion callback receives the process's
            // result, which is dropped.
            AsyncExecutor.Execute(process, new Listener(), null, maximum, x => done.Set(), x => { failure = x; done.Set(); });
            Assert.True(done.WaitOne(TimeSpan.FromMinutes(2)), "The process did not end.");
            return failure;
        }

        public static Book Check(IWebDownloader[] downloaders, Configuration configuration, string code, string location)
        {
            var book = Book.FromCode(new MemoryTransientStorage(), code);
            var specification = new DownloadSpecification();
            // Only a given location is added; null leaves the specification empty.
            if (location != null)
            {
                specification.AddLocation(location);
            }

            var process = new DownloaderService(downloaders).Download(specification, book.Targets.GetMetadataDownloadTargets(configuration));
            // Progress is 0 until the front page reply has added pages, then 1, against a maximum
            // of 1.
            Assert.Null(Run(process, () => book.GetPages().Any() ? 1 : 0, () => 1));
            return book;
        }

        public static void Download(IWebDownloader[] downloaders, Book book, IDownloadable targets, JobConfiguration job, Func<double> progress)
        {
            var specification = new DownloadSpecification();
            if (!String.IsNullOrEmpty(job.DownloadLocation))
            {
                specification.AddLocation(job.DownloadLocation);
            }

            var process = new DownloaderService(downloaders).Download(specification, targets);
            // The maximum is the book's downloadable page count, and the caller supplies the
            // progress.
            Assert.Null(Run(process, progress, () => book.Informations.GetTotalNumberOfDownloadablePages()));
        }

        /// <summary>
        /// Only the pause request does anything. The progress calls are ignored, since tests wait
        /// on the end callbacks instead.
        /// </summary>
        private class Listener : IProgressListener
        {
            public event EventHandler PauseRequest;

            public bool PauseAtOnce { get; set; }

            public void SetProgress(double progress)
            {
            }

            public void SetProgressLimits(double min, double max)
            {
            }

            public void SetPausable()
            {
                // With PauseAtOnce, a pause is requested as soon as the executor reports that the
                // process can pause.
                if (this.PauseAtOnce)
                {
                    this.PauseRequest(this, EventArgs.Empty);
                }
            }

            public void SetComplete()
            {
            }
        }
    }
}
