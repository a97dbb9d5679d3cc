/*
 * Holds the download settings for a single job. They are seeded from a shared download
 * configuration and can then be edited. IBookDownloadConfiguration is implemented again here so
 * that consumers of a job read the job's own values instead of the shared ones.
 */
namespace Draridex.AlsaliaDownloader.Presentation.Models.Structures
{
    using Business.Configurations;

    public class JobConfiguration
        : IBookDownloadConfiguration
    {
        private IBookDownloadConfiguration configuration;

        public JobConfiguration(IBookDownloadConfiguration configuration)
        {
            this.configuration = configuration;

            // The resolution is copied once. Later changes to the shared configuration do not
            // reach an existing job, and the discovered-pages algorithm keeps its enum default
            // until set.
            this.UsedResolution = configuration.GetDownloadResolution();
            this.DownloadLocation = string.Empty;
        }

        public string BookCode { get; set; }

        public string DownloadLocation { get; set; }

        public int UsedResolution { get; set; }

        public DownloadDiscoveredAlgorithm DownloadDiscoveredPagesAlgorithm { get; set; }

        int IBookDownloadConfiguration.GetDownloadResolution()
        {
            return this.UsedResolution;
        }

        DownloadDiscoveredAlgorithm IBookDownloadConfiguration.GetDownloadDiscoveredAlgorithm()
        {
            return this.DownloadDiscoveredPagesAlgorithm;
        }
    }
}
