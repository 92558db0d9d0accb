/*
 * Maps one album JSON object onto typed properties with Newtonsoft.Json and compares albums by
 * identity fields. Opt-in serialization means only the attributed properties are read or written,
 * and other JSON keys are ignored.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MyFacebook.Data.Parser
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MyFacebookAlbum: IEquatable<MyFacebookAlbum>
    {
        [JsonProperty(PropertyName = "id")]
        public string id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string name { get; set;}

        [JsonProperty(PropertyName = "privacy")]
        public string privacy { get; set; }

        [JsonProperty(PropertyName = "count")]
        public Int64 count { get; set; }

        [JsonProperty(PropertyName = "can_upload")]
        public bool can_upload { get; set; }

        [JsonProperty(PropertyName = "created_time")]
        [JsonConverter(typeof(IsoDateTimeConverter))]
        public DateTime created_time { get; set; }

        /// <summary>
        /// Equality uses only id, name and privacy, with ordinal string comparison, so albums that
        /// differ only in count, upload flag or creation time are equal.
        /// </summary>
        public bool Equals(MyFacebookAlbum other)
        {
            if (id == other.id && name == other.name && privacy == other.privacy)
                return true;

            return false;
        }
    }
}
