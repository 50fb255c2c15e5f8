using System;
using Newtonsoft.Json;

namespace Podium_AutoCAD.Dtos
{
    /// <summary>
    /// A Podium project as listed by the projects endpoint.
    /// </summary>
    public class Project
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Time of the last change; the project list is ordered by it, newest first.
        /// </summary>
        [JsonProperty("updated")]
        public DateTime Updated { get; set; }
    }
}
