/*
 * Loads three named sections from a configuration repository into one object and serves them to
 * callers through several narrow interfaces, each implemented explicitly, so a consumer sees only
 * the getters of the interface it holds. Most getters read the loaded sections. Others return
 * fixed answers: the download-discovered algorithm is always Disabled, and the resolution list is
 * a constant. Persist writes the same three sections back under the same keys that From reads, so
 * a load followed by a save round-trips the settings.
 */
namespace Draridex.AlsaliaDownloader.Business.Configurations
{
    using System.Linq;

    using Infrastructure;

    public class Configuration
        : IBookDownloadConfiguration
        , IBookCheckConfiguration
        , IBookAlgorithmsConfiguration
        , IBookExportConfiguration
        , IConnectivityConfiguration
    {
        /// <summary>
        /// Each section is read by its string key. These keys must match those in Persist, or saved
        /// settings will not be found on the next load.
        /// </summary>
        public static Configuration From(IConfigurationRepository configurationRepository)
        {
            var configuration = new Configuration();

            configuration.Algorithms = configurationRepository.GetSection<AlgorithmsSection>("Algorithms");
            configuration.Connections = configurationRepository.GetSection<ConnectionsSection>("Connections");
            configuration.Engine = configurationRepository.GetSection<EngineSection>("Engine");

            return configuration;
        }

        public AlgorithmsSection Algorithms { get; private set; }

        public ConnectionsSection Connections { get; private set; }

        public EngineSection Engine { get; private set; }

        /// <summary>
        /// The three sections are saved as they stand, including any edits made through the
        /// returned section objects since loading.
        /// </summary>
        public void Persist(IConfigurationRepository configurationRepository)
        {
            configurationRepository.SetSection<AlgorithmsSection>("Algorithms", this.Algorithms);
            configurationRepository.SetSection<ConnectionsSection>("Connections", this.Connections);
            configurationRepository.SetSection<EngineSection>("Engine", this.Engine);
        }

        int IBookDownloadConfiguration.GetDownloadResolution()
        {
            return this.Algorithms.DefaultDownloadResolution;
        }

        /// <summary>
        /// The stored algorithms section is not consulted here. Whatever the user saved, this
        /// returns Disabled, the same as the IBookAlgorithmsConfiguration getter below.
        /// </summary>
        DownloadDiscoveredAlgorithm IBookDownloadConfiguration.GetDownloadDiscoveredAlgorithm()
        {
            return DownloadDiscoveredAlgorithm.Disabled;
        }

        CheckDiscoveredAlgorithm IBookCheckConfiguration.GetCheckDiscoveredAlgorithm()
        {
            return this.Algorithms.CheckDiscoveredAlgorithm;
        }

        /// <summary>
        /// Keeps only each category's Code, in list order. An empty category list gives an empty
        /// array.
        /// </summary>
        string[] IBookCheckConfiguration.GetPageCategoriesToAutoDiscover()
        {
            return this.Algorithms.PageCategories.Select(x => x.Code).ToArray();
        }

        int[] IBookAlgorithmsConfiguration.GetAvailableResolutions()
        {
            // A new array is built on every call, so a caller can change its copy without
            // affecting later callers.
            return new int[] { 100, 400, 800, 1000, 1600, 2400, 3200, 4800 };
        }

        CheckDiscoveredAlgorithm[] IBookAlgorithmsConfiguration.GetAvailableCheckDiscoveredAlgorithms()
        {
            // Lists every value declared in the enum, in order of their underlying values, so a
            // new enum member appears here without further code.
            return System.Enum.GetValues(typeof(CheckDiscoveredAlgorithm)).OfType<CheckDiscoveredAlgorithm>().ToArray();
        }

        CheckDiscoveredAlgorithm IBookAlgorithmsConfiguration.GetCheckDiscoveredAlgorithm()
        {
            return this.Algorithms.CheckDiscoveredAlgorithm;
        }

        DownloadDiscoveredAlgorithm IBookAlgorithmsConfiguration.GetDownloadDiscoveredAlgorithm()
        {
            return DownloadDiscoveredAlgorithm.Disabled;
        }

        MissingPageExportForm IBookExportConfiguration.GetMissingPageExportImageAlgorithm()
        {
            return this.Algorithms.MissingPageImageExportForm;
        }

        MissingPageExportForm IBookExportConfiguration.GetMissingPageExportPdfAlgorithm()
        {
            return this.Algorithms.MissingPagePdfExportForm;
        }

        MissingPageExportForm[] IBookExportConfiguration.GetAvailableMissingPageExportAlgorithms()
        {
            return System.Enum.GetValues(typeof(MissingPageExportForm)).OfType<MissingPageExportForm>().ToArray();
        }

        /// <summary>
        /// BanProxyBelow counts only when auto-ban is switched on. For example, with
        /// AutoBanWebProxies false and BanProxyBelow 5, the result is null.
        /// </summary>
        int? IConnectivityConfiguration.GetAutoBanThreshold()
        {
            if (this.Connections.AutoBanWebProxies)
                return this.Connections.BanProxyBelow;
            return null;
        }
    }
}
