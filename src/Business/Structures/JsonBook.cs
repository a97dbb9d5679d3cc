/*
 * Plain Newtonsoft.Json data classes describing a paged book. JsonBookInfo holds book-level
 * metadata and page geometry, JsonBook lists the pages under a shared prefix, and each JsonPage
 * may carry links whose regions point to another page id or to an address. With
 * MemberSerialization.OptIn, only members marked JsonProperty are read or written. The attribute
 * strings give the JSON keys, and several differ from the C# names (W, H, pid, src, uf, h).
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Draridex.AlsaliaDownloader.Business.Structures
{
    /// <summary>
    /// Rectangle on a page, read from the short keys X, Y, W and H rather than the property names.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class JsonBookLinkRegion
    {
        [JsonProperty("X")]
        public int X { get; set; }
        [JsonProperty("Y")]
        public int Y { get; set; }
        [JsonProperty("W")]
        public int Width { get; set; }
        [JsonProperty("H")]
        public int Height { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    class JsonBookInfo
    {
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("subtitle")]
        public string Subtitle { get; set; }
        [JsonProperty("attribution")]
        public string Attribution { get; set; }
        /// <summary>
        /// Page size as the JSON reports it; MaxWidth and MaxHeight carry a separate maximum image
        /// resolution under their own keys.
        /// </summary>
        [JsonProperty("page_width")]
        public int Width { get; set; }
        [JsonProperty("page_height")]
        public int Height { get; set; }
        [JsonProperty("max_resolution_image_width")]
        public int MaxWidth { get; set; }
        [JsonProperty("max_resolution_image_height")]
        public int MaxHeight { get; set; }
        [JsonProperty("font_height")]
        public int FontHeight { get; set; }
        [JsonProperty("first_content_page")]
        public int FirstContentPage { get; set; }
        [JsonProperty("fullview")]
        public bool FullView { get; set; }
        [JsonProperty("disable_twopage")]
        public bool DisableTwoPage { get; set; }
        [JsonProperty("table_of_contents_page_id")]
        public string TableOfContentsPage { get; set; }
        /// <summary>
        /// Nothing initializes these nested members, so a JSON object without the key leaves them
        /// null.
        /// </summary>
        [JsonProperty("modules")]
        public IList<JsonBookModule> Modules { get; set; }
        [JsonProperty("additional_info")]
        public JsonBookExtraInfo ExtraInfo { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    class JsonBook
    {
        /// <summary>
        /// The JSON key is the singular "page" although it holds the whole list of pages.
        /// </summary>
        [JsonProperty("page")]
        public IList<JsonPage> Pages { get; set; }
        [JsonProperty("prefix")]
        public string Prefix { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    class JsonPage
    {
        [JsonProperty("pid")]
        public string Id { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("src")]
        public string Source { get; set; }
        /// <summary>
        /// Maps the short key "uf"; the property name is kept as it stands.
        /// </summary>
        [JsonProperty("uf")]
        public string FeedBack { get; set; }
        [JsonProperty("flags")]
        public int Flags { get; set; }
        [JsonProperty("order")]
        public int Order { get; set; }
        [JsonProperty("h")]
        public int Height { get; set; }
        /// <summary>
        /// This key is capitalized ("Links"), unlike the other page keys.
        /// </summary>
        [JsonProperty("Links")]
        public IList<JsonBookLink> Links { get; set; }
    }
}
