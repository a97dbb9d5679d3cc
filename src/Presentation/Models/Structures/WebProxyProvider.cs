/*
 * Pairs a display name with an implementation identifier string for a web proxy provider choice.
 */
namespace Draridex.AlsaliaDownloader.Presentation.Models.Structures
{
    public struct WebProxyProvider
    {
        public string Name { get; set; }
        public string Implementation { get; set; }
    }
}
