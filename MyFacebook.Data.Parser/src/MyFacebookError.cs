/*
 * Internal envelope for a top-level "error" key, used by the parser to reach the nested details.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MyFacebook.Data.Parser
{
    [JsonObject(MemberSerialization.OptIn)]
    class MyFacebookError
    {
        [JsonProperty(PropertyName = "error")]
        public MyFacebookErrorInfo error { get; set; }
    }
}
