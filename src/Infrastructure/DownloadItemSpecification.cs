/*
 * Describes one item to fetch: its URL, its DownloadMode, and a list of allowed location strings
 * without duplicates. DownloaderService copies this list from the run-wide DownloadSpecification
 * before each download and passes it to IWebDownloader calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Draridex.AlsaliaDownloader.Business;

// ReSharper disable once CheckNamespace
namespace Draridex.AlsaliaDownloader.Infrastructure
{
    public sealed class DownloadItemSpecification
    {
        private readonly IList<string> allowedLocations = new List<string>();

        public DownloadItemSpecification(Uri url, DownloadMode mode)
        {
            Url = url;
            Mode = mode;
        }

        public Uri Url { get; private set; }

        public DownloadMode Mode { get; private set; }

        /// <summary>
        /// A linear Contains check drops duplicates and keeps the order in which each location
        /// first arrives.
        /// </summary>
        public void AddLocation(string location)
        {
            if (!allowedLocations.Contains(location))
            {
                allowedLocations.Add(location);
            }
        }

        public bool HasAllowedLocations()
        {
            return allowedLocations.Any();
        }

        public IEnumerable<string> GetAllowedLocations()
        {
            return allowedLocations;
        }
    }
}
