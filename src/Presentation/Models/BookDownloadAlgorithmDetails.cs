/*
 * A bindable view model for a job's download options. The constructor copies resolution, the
 * discovered-pages algorithm and the download location from a JobConfiguration, and it fills lists
 * of choices for each. Edits stay in this object until Persist writes them back.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Extensions;
using Draridex.AlsaliaDownloader.Presentation.Models.Structures;

namespace Draridex.AlsaliaDownloader.Presentation.Models
{
	public class BookDownloadAlgorithmDetails
	{
		private JobConfiguration configuration;

		public BookDownloadAlgorithmDetails(IBookAlgorithmsConfiguration bookAlgorithms, JobConfiguration configuration)
		{
			this.configuration = configuration;

			// The resolution choices come from the algorithms configuration. The current value is
			// copied as-is, even if it is not in this list.
			AvailableResolutions = new ObservableCollection<int>(bookAlgorithms.GetAvailableResolutions());
			CurrentResolution = this.configuration.UsedResolution;

			AvailableDownloadDiscoveredPagesAlgorithms = new ObservableCollection<DownloadDiscoveredAlgorithm>();
			AvailableDownloadDiscoveredPagesAlgorithms.Add(DownloadDiscoveredAlgorithm.Disabled);
			AvailableDownloadDiscoveredPagesAlgorithms.Add(DownloadDiscoveredAlgorithm.Enabled);
			CurrentDownloadDiscoveredPagesAlgorithm = this.configuration.DownloadDiscoveredPagesAlgorithm;

			// A deferred query, enumerated only when the location list is filled below. One
			// RegionInfo is built per specific culture.
			IEnumerable<RegionInfo> availableRegions = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
				.Where(culture => culture.TwoLetterISOLanguageName.Length == 2)
				.Select(culture => new RegionInfo(culture.Name));
			this.ChosenLocation = this.configuration.DownloadLocation;

			this.AvailableLocations = new ObservableCollection<LocationOption>();
			// The empty first entry stands for "no location".
			this.AvailableLocations.Add(new LocationOption() { CountryCode = string.Empty, Name = string.Empty });
			// Several cultures map to the same region (en-US and es-US both give US). The regions
			// go through the Distinct overload keyed on the two-letter region code and are sorted
			// by English name.
			foreach (var region in availableRegions.Distinct(x => x.TwoLetterISORegionName).OrderBy(x => x.EnglishName))
			{
				this.AvailableLocations.Add(new LocationOption() { CountryCode = region.TwoLetterISORegionName, Name = region.EnglishName });
			}
		}

		public ObservableCollection<int> AvailableResolutions { get; set; }

		public int CurrentResolution { get; set; }

		public ObservableCollection<DownloadDiscoveredAlgorithm> AvailableDownloadDiscoveredPagesAlgorithms { get; set; }

		public DownloadDiscoveredAlgorithm CurrentDownloadDiscoveredPagesAlgorithm { get; set; }

		public ObservableCollection<LocationOption> AvailableLocations { get; set; }

		public string ChosenLocation { get; set; }

		/// <summary>
		/// Writes all three choices back to the shared JobConfiguration. Nothing checks them
		/// against the available lists first.
		/// </summary>
		public void Persist()
		{
			this.configuration.UsedResolution = this.CurrentResolution;
			this.configuration.DownloadDiscoveredPagesAlgorithm = this.CurrentDownloadDiscoveredPagesAlgorithm;
			this.configuration.DownloadLocation = ChosenLocation;
		}
	}
}
