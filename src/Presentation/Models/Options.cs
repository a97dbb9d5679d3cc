/*
 * Holds the settings and web proxies that the Options window edits. Initialize reads the
 * configuration and the lists of choices, and it takes a copy of the program's proxy manager.
 * Every proxy action then works on that copy and refreshes WebProxies from it. Persist writes the
 * edited values back to the configuration, saves it and merges the copy into the program's
 * manager; until then nothing reaches the program. StartWork and StopWork keep a count of running
 * jobs that the window's commands read through IsWorking.
 */
using Draridex.AlsaliaDownloader.Aspects;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Infrastructure;
using Draridex.AlsaliaDownloader.Presentation.Models.Structures;
using Draridex.AlsaliaDownloader.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace Draridex.AlsaliaDownloader.Presentation.Models
{
    /// <summary>
    /// The settings and the web proxies the Options window edits. Proxies are edited on a copy of
    /// the manager; Persist saves the settings and merges the copy back.
    /// </summary>
    [NotifyPropertyChangedAspect]
    [PropertyChanged.AddINotifyPropertyChangedInterface]
    internal class Options : IModel, IWorkAware
    {
        #region Fields

        /// <summary>
        /// Read in Initialize, and the same object is written and saved by Persist.
        /// </summary>
        private Configuration configuration;
        /// <summary>
        /// A copy, so adding, banning or testing proxies changes nothing in the program until
        /// Persist merges it back.
        /// </summary>
        private IWebProxyManager webProxyManager;

        /// <summary>
        /// Number of open work scopes; volatile so IsWorking can read it without the lock.
        /// </summary>
        private volatile int workLevel;

        #endregion Fields

        #region Properties

        public ObservableCollection<int> AvailableResolutions { get; private set; }

        public int Resolution { get; set; }

        public ObservableCollection<CheckDiscoveredAlgorithm> AvailableCheckDiscoveredAlgorithms { get; private set; }

        public CheckDiscoveredAlgorithm CheckDiscoveredAlgorithm { get; set; }

        public ObservableCollection<MissingPageExportForm> AvailableMissingPageExportForms { get; private set; }

        public MissingPageExportForm MissingPagePdfExportForm { get; set; }

        public MissingPageExportForm MissingPageImageExportForm { get; set; }

        public ObservableCollection<PageCategoryElement> PageCategories { get; private set; }

        public bool AutoBanWebProxies { get; set; }

        public int BanProxyBelow { get; set; }

        /// <summary>
        /// Implementation type names with their descriptions.
        /// </summary>
        public IDictionary<string, string> AvailableTemporaryStorages { get; private set; }

        public string TemporaryStorage { get; set; }

        public IDictionary<string, string> AvailablePdfGenerators { get; private set; }

        public string PdfGenerator { get; set; }

        public IWebProxy[] WebProxies { get; private set; }

        public ObservableCollection<WebProxyProvider> WebProxyProviders { get; private set; }

        #endregion Properties

        #region Methods

        public void Initialize(Dispatcher dispatcher, IExceptionManager exceptionManager)
        {
            var configuration = ServiceFacade.ConfigurationProvider.GetConfiguration();
            // The same configuration object viewed through two interfaces to get the lists of
            // available choices.
            IBookAlgorithmsConfiguration algorithms = configuration;
            IBookExportConfiguration export = configuration;
            var locator = ServiceFacade.ServiceLocator;

            this.configuration = configuration;
            // Copied here so the window's proxy edits stay apart from the program's manager.
            this.webProxyManager = ServiceFacade.WebProxyManager.Copy();

            this.AvailableResolutions = new ObservableCollection<int>(algorithms.GetAvailableResolutions());
            this.Resolution = configuration.Algorithms.DefaultDownloadResolution;
            this.AvailableCheckDiscoveredAlgorithms = new ObservableCollection<CheckDiscoveredAlgorithm>(algorithms.GetAvailableCheckDiscoveredAlgorithms());
            this.CheckDiscoveredAlgorithm = configuration.Algorithms.CheckDiscoveredAlgorithm;
            this.AvailableMissingPageExportForms = new ObservableCollection<MissingPageExportForm>(export.GetAvailableMissingPageExportAlgorithms());
            this.MissingPagePdfExportForm = configuration.Algorithms.MissingPagePdfExportForm;
            this.MissingPageImageExportForm = configuration.Algorithms.MissingPageImageExportForm;
            this.PageCategories = new ObservableCollection<PageCategoryElement>(configuration.Algorithms.PageCategories);
            this.AutoBanWebProxies = configuration.Connections.AutoBanWebProxies;
            this.BanProxyBelow = configuration.Connections.BanProxyBelow;

            // Keys are implementation names and values their descriptions; ToDictionary throws if
            // a name appears twice.
            this.AvailableTemporaryStorages = locator.GetAvailableServiceImplementations(typeof(ITransientStorage))
                .ToDictionary(x => x, x => locator.GetDescriptionFromImplementation(x));
            this.TemporaryStorage = configuration.Engine.TemporaryStorageType;
            this.AvailablePdfGenerators = locator.GetAvailableServiceImplementations(typeof(IPdfGenerator))
                .ToDictionary(x => x, x => locator.GetDescriptionFromImplementation(x));
            this.PdfGenerator = configuration.Engine.PdfGenerator;

            // Each provider keeps its description for display and its implementation name, which
            // ImportWebProxies instantiates later.
            this.WebProxyProviders = new ObservableCollection<WebProxyProvider>(
                locator.GetAvailableServiceImplementations(typeof(IWebProxyProvider))
                    .Select(x => new WebProxyProvider { Name = locator.GetDescriptionFromImplementation(x), Implementation = x }));

            // Fills WebProxies from the copy before the window binds to it.
            this.RefreshWebProxies();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public IWorkScope StartWork()
        {
            // Synchronized methods lock on the instance, so overlapping jobs count correctly. Two
            // tests started together raise the level to 2, and it only returns to 0 after both
            // scopes run their actions.
            this.workLevel++;
            // The action given to the scope is what decrements the level.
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

        public bool IsWorking()
        {
            // Any nonzero count means some job is still running.
            return this.workLevel != 0;
        }

        public void AddWebProxy(string webProxy)
        {
            // A hand-typed proxy is given both the binary and the text type.
            this.webProxyManager.AddWebProxy(webProxy, WebProxyType.Binary | WebProxyType.Text);
            this.RefreshWebProxies();
        }

        public void ImportWebProxies(IEnumerable<string> webProxies)
        {
            // The sequence is read once, into an array, before it is added.
            this.webProxyManager.AddWebProxies(webProxies.ToArray(), WebProxyType.Binary | WebProxyType.Text);
            this.RefreshWebProxies();
        }

        /// <summary>
        /// Reads the provider's list, which can take long, and adds it with the provider's type.
        /// </summary>
        public void ImportWebProxies(WebProxyProvider provider)
        {
            // A new provider instance is made from its implementation name on every import.
            var instance = (IWebProxyProvider)ServiceFacade.ServiceLocator.Instantiate(provider.Implementation);

            // The proxies take the provider's own supported type instead of both types.
            this.webProxyManager.AddWebProxies(instance.GetWebProxies(), instance.GetSupportedProxyType());
            this.RefreshWebProxies();
        }

        public void RemoveWebProxy(IWebProxy webProxy)
        {
            this.webProxyManager.RemoveWebProxy(webProxy);
            this.RefreshWebProxies();
        }

        public void BanWebProxy(IWebProxy webProxy)
        {
            this.webProxyManager.BanWebProxy(webProxy);
            this.RefreshWebProxies();
        }

        public void UnbanWebProxy(IWebProxy webProxy)
        {
            this.webProxyManager.UnbanWebProxy(webProxy);
            this.RefreshWebProxies();
        }

        public void TestWebProxy(IWebProxy webProxy)
        {
            this.webProxyManager.TestWebProxy(webProxy, ServiceFacade.WebProxyTester);
            this.RefreshWebProxies();
        }

        public void TestAllWebProxies()
        {
            // Tests run one after another on the calling thread, and the list is refreshed once at
            // the end.
            foreach (var webProxy in this.webProxyManager.GetAllWebProxies())
            {
                this.webProxyManager.TestWebProxy(webProxy, ServiceFacade.WebProxyTester);
            }

            this.RefreshWebProxies();
        }

        /// <summary>
        /// Saves the settings and merges the edited proxies into the program's manager.
        /// </summary>
        public void Persist()
        {
            // Every edited value is copied onto the configuration read in Initialize, so settings
            // not shown here keep their values.
            this.configuration.Algorithms.DefaultDownloadResolution = this.Resolution;
            this.configuration.Algorithms.CheckDiscoveredAlgorithm = this.CheckDiscoveredAlgorithm;
            this.configuration.Algorithms.MissingPagePdfExportForm = this.MissingPagePdfExportForm;
            this.configuration.Algorithms.MissingPageImageExportForm = this.MissingPageImageExportForm;
            // A new list, so later edits of the bound collection do not change the saved
            // configuration.
            this.configuration.Algorithms.PageCategories = this.PageCategories.ToList();
            this.configuration.Connections.AutoBanWebProxies = this.AutoBanWebProxies;
            this.configuration.Connections.BanProxyBelow = this.BanProxyBelow;
            this.configuration.Engine.TemporaryStorageType = this.TemporaryStorage;
            this.configuration.Engine.PdfGenerator = this.PdfGenerator;

            // The settings are saved first, and then the edited proxies are merged into the
            // program's manager.
            ServiceFacade.ConfigurationProvider.PersistConfiguration(this.configuration);
            ServiceFacade.WebProxyManager.Merge(this.webProxyManager);
        }

        private void RefreshWebProxies()
        {
            // Replaces the whole array, so a binding to WebProxies sees a new value after each
            // action.
            this.WebProxies = this.webProxyManager.GetAllWebProxies();
        }

        #endregion Methods
    }
}
