/*
 * Maps one permission entry, holding its permission name and status string; both stay null when
 * their key is missing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MyFacebook.Data.Parser
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MyFacebookPermission
    {
          [JsonProperty(PropertyName = "permission")]
        public string permission { get; set; }

          [JsonProperty(PropertyName = "status")]
          public string status { get; set; }
    }
}
