/*
 * Envelope for an album list response whose albums sit in a top-level "data" array, which the
 * parser unwraps into a list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MyFacebook.Data.Parser
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MyFacebookAlbumsJsonData
    {
        [JsonProperty(PropertyName = "data")]
        public IEnumerable<MyFacebookAlbum> Items { get; set; }
    }
}
