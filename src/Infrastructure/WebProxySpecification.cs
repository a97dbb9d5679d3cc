using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace Draridex.AlsaliaDownloader.Infrastructure
{
    /// <summary>
    /// The proxy type and the locations a web proxy must match to serve one request.
    /// </summary>
    public sealed class WebProxySpecification
    {
        private readonly IList<string> allowedLocations = new List<string>();

        public WebProxyType Type { get; set; }

        public void AddLocation(string location)
        {
            // Duplicates are ignored; insertion order is kept.
            if (!this.allowedLocations.Contains(location))
            {
                this.allowedLocations.Add(location);
            }
        }

        public bool HasAllowedLocations()
        {
            return this.allowedLocations.Any();
        }

        public IEnumerable<string> GetAllowedLocations()
        {
            return this.allowedLocations;
        }
    }
}
