/*
 * Reads only the "id" field from a creation response; opt-in serialization drops any other keys.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MyFacebook.Data.Parser
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MyFacebookCreatedItem
    {
        [JsonProperty(PropertyName = "id")]
        public string id { get; set; }
    }
}
