/*
 * Json.NET shapes for extra book information. With opt-in serialization, only members marked
 * JsonProperty are read or written, each under the JSON key it names. The outer object's
 * JsonBookInfo member fills General, which holds two URLs, a flags object and a seller list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Draridex.AlsaliaDownloader.Business.Structures
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class JsonBookModule
    {
        [JsonProperty("id")]
        public string Code { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class JsonBookExtraInfo
    {
        [JsonProperty("JsonBookInfo")]
        public JsonBookExtraInfoGeneral General { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class JsonBookExtraInfoGeneral
    {
        [JsonProperty("AboutUrl")]
        public string AboutUrl { get; set; }

        [JsonProperty("PreviewUrl")]
        public string PreviewUrl { get; set; }

        [JsonProperty("allowed_syndication_flags")]
        public JsonBookExtraInfoGeneralFlags Flags { get; set; }

        [JsonProperty("BuyLinks")]
        public IList<JsonBookSeller> Sellers { get; set; }
    }
}
