/*
 * Maps one seller entry of a JSON payload onto a class, reading the JSON keys Seller and Url into
 * Name and Address.
 */
using Newtonsoft.Json;

namespace Draridex.AlsaliaDownloader.Business.Structures
{
    /// <summary>
    /// Opt-in serialization: only the properties marked with JsonProperty are read or written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class JsonBookSeller
    {
        [JsonProperty("Seller")]
        public string Name { get; set; }

        [JsonProperty("Url")]
        public string Address { get; set; }

        [JsonProperty("TrackingUrl")]
        public string TrackingUrl { get; set; }

        [JsonProperty("IsPublisher")]
        public bool IsPublisher { get; set; }

        [JsonProperty("Price")]
        public string Price { get; set; }
    }
}
