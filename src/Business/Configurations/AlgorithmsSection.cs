/*
 * Holds algorithm settings, and the constructor supplies the defaults: resolution 1000,
 * discovered-page checking disabled, and three page category codes. The two missing-page export
 * forms keep their enum's default value.
 */
using System.Collections.Generic;

namespace Draridex.AlsaliaDownloader.Business.Configurations
{
    public class AlgorithmsSection
    {
        public AlgorithmsSection()
        {
            this.DefaultDownloadResolution = 1000;
            this.CheckDiscoveredAlgorithm = CheckDiscoveredAlgorithm.Disabled;
            // When XmlConfigurationRepository.Parse reads this section, it runs this constructor
            // first. A stored PageCategories element therefore replaces this whole list, and
            // without that element the list stays as it is here.
            this.PageCategories = new List<PageCategoryElement>(new []
                { new PageCategoryElement { Code = "PP" }
                , new PageCategoryElement { Code = "PA" }
                , new PageCategoryElement { Code = "PT" }
                });
        }

        public int DefaultDownloadResolution { get; set; }

        public CheckDiscoveredAlgorithm CheckDiscoveredAlgorithm { get; set; }

        public MissingPageExportForm MissingPagePdfExportForm { get; set; }

        public MissingPageExportForm MissingPageImageExportForm { get; set; }

        public List<PageCategoryElement> PageCategories { get; set; }
    }
}
