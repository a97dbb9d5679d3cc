/*
 * Holds one country's two-letter code and English display name for the location list.
 */
namespace Draridex.AlsaliaDownloader.Presentation.Models.Structures
{
    public struct LocationOption
    {
        public string CountryCode { get; set; }
        public string Name { get; set; }
    }
}
