/*
 * A clickable link on a page: the region it covers plus a target page id or a url, with only the
 * attributed members mapped from JSON.
 */
using Newtonsoft.Json;

namespace Draridex.AlsaliaDownloader.Business.Structures
{
    [JsonObject(MemberSerialization.OptIn)]
    class JsonBookLink
    {
        [JsonProperty("region")]
        public JsonBookLinkRegion Region { get; set; }
        [JsonProperty("target_pid")]
        public string TargetPageId { get; set; }
        [JsonProperty("url")]
        public string Address { get; set; }
    }
}
