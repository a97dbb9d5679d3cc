/*
 * Offers the countries a download location can be set to and writes the choice back to the job
 * configuration. The constructor reads DownloadLocation and fills AvailableLocations once; a
 * changed ChosenLocation reaches the configuration only when Persist runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Extensions;
using Draridex.AlsaliaDownloader.Presentation.Models.Structures;

namespace Draridex.AlsaliaDownloader.Presentation.Models
{
    public class BookCheckDetails
    {
        private JobConfiguration configuration;

        public BookCheckDetails(IBookCheckConfiguration bookAlgorithms, JobConfiguration configuration)
        { 
            this.configuration = configuration;
            
            // TwoLetterISOLanguageName gives a three-letter code for languages without a
            // two-letter one, so those cultures are left out before each is turned into its
            // region.
            var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Where(culture => culture.TwoLetterISOLanguageName.Length == 2).Select(culture => new RegionInfo(culture.Name));
            
            this.ChosenLocation = this.configuration.DownloadLocation;
            this.AvailableLocations = new ObservableCollection<LocationOption>();
            // The empty first entry offers no country, with an empty code and name.
            this.AvailableLocations.Add(new LocationOption { CountryCode = String.Empty, Name = String.Empty });
            foreach (var region in cultures.Distinct(x => x.TwoLetterISORegionName).OrderBy(x => x.EnglishName))
            {
                this.AvailableLocations.Add(new LocationOption { CountryCode = region.TwoLetterISORegionName, Name = region.EnglishName });
            }
        }

        public ObservableCollection<LocationOption> AvailableLocations { get; set; }
        public string ChosenLocation { get; set; }

        public void Persist()
        {
            this.configuration.DownloadLocation = this.ChosenLocation;
        }
    }
}
