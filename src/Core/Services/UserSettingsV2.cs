/*
 * JsonProperty pins each property to a fixed camelCase key, so renaming a C# property does not
 * change the stored JSON.
 */
using System;
using Newtonsoft.Json;

namespace Raven.Core.Services
{
    // The persisted user-settings record (schema version 2), serialized with
    // plain Newtonsoft.Json.
    public class UserSettingsV2
    {
        [JsonProperty("customInstructions")]
        public string CustomInstructions { get; set; } = string.Empty;

        [JsonProperty("selectedSubgroupIds")]
        public string[] SelectedSubgroupIds { get; set; } = Array.Empty<string>();

        [JsonProperty("autoProfile")]
        public bool AutoProfile { get; set; } = true;

        /// <summary>
        /// This has no initializer, so it stays null when the key is absent.
        /// </summary>
        [JsonProperty("selectedProfileId")]
        public string SelectedProfileId { get; set; }

        [JsonProperty("selectedProfileTitle")]
        public string SelectedProfileTitle { get; set; }

        /// <summary>
        /// Newtonsoft leaves a property at its initializer value when its key is missing, so older
        /// JSON without modelMode reads as "fast".
        /// </summary>
        [JsonProperty("modelMode")]
        public string ModelMode { get; set; } = "fast";

        [JsonProperty("allowScriptComponents")]
        public bool AllowScriptComponents { get; set; } = true;
    }
}
