using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.WebChat.WebView
{
    /// <summary>
    /// One node of a JSON schema in the bridge manifest. Unset members stay null and are left out
    /// of the serialized manifest.
    /// </summary>
    public class JsonSchemaProperty
    {
        public string? Type { get; set; }
        public string? Description { get; set; }
        public string[]? Enum { get; set; }
        public JsonSchemaProperty? Items { get; set; }
        public Dictionary<string, JsonSchemaProperty>? Properties { get; set; }
        public List<string>? Required { get; set; }
    }

    /// <summary>
    /// The parameter object of one published function. The collections exist from construction,
    /// so the bridge can add to them directly.
    /// </summary>
    public class JsonSchemaParameters
    {
        public JsonSchemaParameters()
        {
            Properties = new Dictionary<string, JsonSchemaProperty>();
            Required = new List<string>();
        }

        public string Type { get; set; } = "object";
        public Dictionary<string, JsonSchemaProperty> Properties { get; }
        public List<string> Required { get; }
    }

    /// <summary>
    /// One entry of the manifest passed to window.__registerPublished.
    /// </summary>
    public class RichFunctionManifestItem
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>"LlmTool" or "JavaScriptDirect".</summary>
        public string FunctionType { get; set; } = string.Empty;
        public JsonSchemaParameters? Parameters { get; set; }
        public string[]? ExcludeInModes { get; set; }
    }

    /// <summary>
    /// A call from the page: {"id": n, "name": "...", "args": [...]}, arguments by position.
    /// </summary>
    public class RpcRequest
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Empty when the page sends no args; a JSON null is ignored so the empty default stays.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public JToken[] Args { get; set; } = Array.Empty<JToken>();
    }
}
