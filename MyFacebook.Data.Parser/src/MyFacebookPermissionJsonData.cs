/*
 * Envelope for a permission list response; the parser unwraps the top-level "data" array into a
 * list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MyFacebook.Data.Parser
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MyFacebookPermissionJsonData
    {
        [JsonProperty(PropertyName = "data")]
        public IEnumerable<MyFacebookPermission> Items { get; set; }
    }
}
