/*
 * Describes the JSON update feed that UpdateManager deserializes: a version string, one installer
 * entry and a list of files, each entry being a name plus a hash string.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dalriria.Updater
{
    [Serializable]
    public class FeedClass
    {
        [JsonProperty(PropertyName = "feed_url")] public string FeedUrl { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }


        [JsonProperty(PropertyName = "installer")]
        public FileNameHash Installer;

        [JsonProperty(PropertyName = "files")] public List<FileNameHash> Files;
    }

    [Serializable]
    public class FileNameHash
    {
        [JsonProperty(PropertyName = "name")] public string Name { get; set; }
        /// <summary>
        /// Utils compares this against the lowercase hexadecimal MD5 of the downloaded file.
        /// </summary>
        [JsonProperty(PropertyName = "hash")] public string Hash { get; set; }
    }
}
