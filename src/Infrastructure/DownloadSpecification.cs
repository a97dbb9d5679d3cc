/*
 * Holds the allowed location strings for a whole download run; DownloaderService copies them into
 * each DownloadItemSpecification and into cookie requests.
 */
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace Draridex.AlsaliaDownloader.Infrastructure
{
    public sealed class DownloadSpecification
    {
        private readonly IList<string> allowedLocations = new List<string>();
        
        public void AddLocation(string location)
        {
            if (!this.allowedLocations.Contains(location))
            {
                this.allowedLocations.Add(location);
            }
        }

        public bool HasAllowedLocations()
        {
            return this.allowedLocations.Any();
        }

        /// <summary>
        /// Returns the field itself rather than a copy, so later AddLocation calls show through to
        /// callers holding the sequence.
        /// </summary>
        public IEnumerable<string> GetAllowedLocations()
        {
            return this.allowedLocations;
        }
    }
}
