/*
 * Reads a user's id, name and locale as strings from JSON; opt-in serialization ignores any other
 * keys in the object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MyFacebook.Data.Parser
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MyFacebookUser
    {
        [JsonProperty(PropertyName = "id")]
        public string id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string name { get; set; }

        [JsonProperty(PropertyName = "locale")]
        public string locale { get; set; }
    }
}
