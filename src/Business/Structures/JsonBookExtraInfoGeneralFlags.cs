/*
 * Maps the JSON field allow_disabling_chrome to a Boolean; opt-in serialization ignores every
 * other member.
 */
using Newtonsoft.Json;

namespace Draridex.AlsaliaDownloader.Business.Structures
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class JsonBookExtraInfoGeneralFlags
    {
        [JsonProperty("allow_disabling_chrome")]
        public bool AllowDisablingChrome { get; set; }
    }
}
