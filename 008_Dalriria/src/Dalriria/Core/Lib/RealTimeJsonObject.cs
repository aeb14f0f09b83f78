using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dalriria.Core.Lib
{
    /// <summary>
    /// just json class to data binding 
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RealTimeJsonObject
    {
        //Socket json template

        [JsonProperty]
        public string bucket_id { get; set; }

        [JsonProperty]
        public string[] bucket_ids { set; get; }

        [JsonProperty]
        public string file_id { set; get; }

        [JsonProperty]
        public int progress { set; get; }

        [JsonProperty]
        public Array files { get; set; }

        /// <summary>
        /// Values arrive as Json.NET tokens rather than plain CLR types, so callers must convert
        /// each entry before use.
        /// </summary>
        [JsonProperty]
        public Dictionary<string, dynamic> response { get; set; }

        /// <summary>
        /// Key names go on the wire exactly as spelled, so renaming a property changes the JSON
        /// contract with the socket peer.
        /// </summary>
        [JsonProperty]
        public string uploadID { set; get; }

        [JsonProperty]
        public string uploadKey { set; get; }

        [JsonProperty]
        public string access_token { get; set; }

        /// <summary>
        /// Convert the json object to a string
        /// </summary>
        /// <returns>the converted string</returns>
        public string ToJsonString()
        {
            // Only [JsonProperty] members are written; properties left unset are written as null.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Deserialize the jsonstring into the json object
        /// </summary>
        /// <param name="jsonString">the json string to assign to</param>
        /// <returns>the json object</returns>
        public static RealTimeJsonObject Deserialize(string jsonString)
        {
            // A null input string throws, and missing keys leave their properties at default
            // values.
            return JsonConvert.DeserializeObject<RealTimeJsonObject>(jsonString);
        }
    }
}
