/*
 * Reads raw WHOIS text into a WhoIsResponse by taking "key: value" lines, then rejects results
 * that fail IsCorrect by returning null. Subclasses supply the comment marker, which is used both
 * to skip whole lines and to cut trailing comments off values. IsCorrect is virtual, so readers
 * can change the acceptance rules.
 */
using System.Linq;

namespace Draridex.AlsaliaDownloader.Services.Network.WhoIsResponseReaders
{
    internal abstract class BaseReader : IWhoIsResponseReader
    {
        /// <summary>
        /// Exact, case-sensitive OrgId values that cause rejection.
        /// </summary>
        private static readonly string[] Providers = new string[] { "RIPE", "APNIC" };
        /// <summary>
        /// Net name fragments that cause rejection when a net name starts or ends with any of them.
        /// </summary>
        private static readonly string[] BadNetNames = new string[] { "IANA-NETBLOCK", "CIDR-BLOCK", "ERX-NETBLOCK" };

        const string CountryNode = "country";
        const string StatusNode = "status";
        const string OrgIdNode = "orgid";
        const string NetNameNode = "netname";
        const string PersonNode = "person";
        const string PhoneNode = "phone";
        const string AllocatedUnspecified = "ALLOCATED UNSPECIFIED";

        protected abstract string Comment { get; }

        public WhoIsResponse Parse(string rawData)
        {
            var result = new WhoIsResponse();
            // Splits on both CR and LF and drops empty pieces, so line-ending style does not
            // matter.
            var lines = rawData.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Skips lines whose first non-blank text begins with the comment marker.
            foreach (var item in lines.Where(x => !x.TrimStart().StartsWith(this.Comment)))
            {
                // Splits on every ':'. Only the second part is used, cut at the first comment
                // marker and trimmed, so an empty value or one holding only a comment gives "".
                var infoPair = item.Split(':').Select(x => x.Trim()).ToArray();
                if (infoPair.Length >= 2)
                {
                    var left = infoPair.ElementAt(0);
                    var right = infoPair.ElementAtOrDefault(1).Split(new[] { this.Comment }, System.StringSplitOptions.None).First().Trim();
                    // Keys are matched case-insensitively. A later line with the same key
                    // overwrites an earlier one, so "country: us # note" yields "US" unless
                    // another country line follows.
                    switch (left.ToLower())
                    {
                        case CountryNode:
                            result.CountryCode = right.ToUpper();
                            break;
                        case StatusNode:
                            result.Status = right;
                            break;
                        case OrgIdNode:
                            result.OrgId = right;
                            break;
                        case NetNameNode:
                            result.NetName = right;
                            break;
                    }
                }
            }
            if (!this.IsCorrect(result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Rejects an OrgId equal to a listed provider, a Status exactly equal to "ALLOCATED
        /// UNSPECIFIED", or a NetName such as "ERX-NETBLOCK-2" that starts or ends with a listed
        /// fragment. Among the remaining responses, only those with a country code pass.
        /// </summary>
        protected virtual bool IsCorrect(WhoIsResponse response)
        {
            if (!string.IsNullOrEmpty(response.OrgId) && Providers.Contains(response.OrgId))
            {
                return false;
            }
            if (string.Equals(response.Status, AllocatedUnspecified))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(response.NetName) && BadNetNames.Any(x => response.NetName.StartsWith(x) || response.NetName.EndsWith(x)))
            {
                return false;
            }
            if (string.IsNullOrEmpty(response.CountryCode))
            {
                return false;
            }
            return true;
        }
    }
}
