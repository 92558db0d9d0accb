/*
 * Holds the fields of an error object. The numeric code and error_subcode are 64-bit and stay 0
 * when the JSON omits them, so a 0 cannot be told apart from an absent value.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MyFacebook.Data.Parser
{
    [JsonObject(MemberSerialization.OptIn)]
   public class MyFacebookErrorInfo
    {
        [JsonProperty(PropertyName = "type")]
        public string type { get; set; }
        [JsonProperty(PropertyName = "message")]
        public string message { get; set; }
        [JsonProperty(PropertyName = "code")]
        public Int64 code { get; set; } 
        [JsonProperty(PropertyName = "error_subcode")]
        public Int64 error_subcode { get; set; }
    }
}
