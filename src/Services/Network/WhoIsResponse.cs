/*
 * Plain holder for four text fields of a WHOIS lookup result, with no logic.
 */
namespace Draridex.AlsaliaDownloader.Services.Network
{
	internal class WhoIsResponse
	{
		public string NetName { get; set; }

		public string OrgId { get; set; }

		public string Status { get; set; }

		public string CountryCode { get; set; }
	}
}
