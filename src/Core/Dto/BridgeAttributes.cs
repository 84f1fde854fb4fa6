using System;

namespace Raven.Core.Dto
{
    /// <summary>
    /// Marks a PublishedFunctions method as a tool for the language model ("LlmTool" in the
    /// bridge manifest). Its parameters must carry <see cref="RavenParamAttribute"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RavenFunctionAttribute : Attribute
    {
        public RavenFunctionAttribute(string description, bool isReversible, params string[] excludeInModes)
        {
            Description = description;
            IsReversible = isReversible;
            // params gives an empty array when no mode is listed, never null.
            ExcludeInModes = excludeInModes ?? new string[0];
        }

        public string Description { get; }

        /// <summary>True when the tool's change to the document can be taken back.</summary>
        public bool IsReversible { get; }

        /// <summary>Chat modes (for example "Ask") in which the page must not offer the tool.</summary>
        public string[] ExcludeInModes { get; }
    }

    /// <summary>
    /// Describes one parameter of a <see cref="RavenFunctionAttribute"/> method in the manifest.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RavenParamAttribute : Attribute
    {
        public RavenParamAttribute(string description, string? jsonType = null, bool required = true)
        {
            Description = description;
            JsonType = jsonType;
            Required = required;
        }

        public string Description { get; }

        /// <summary>Explicit JSON schema type; null lets the bridge derive it from the C# type.</summary>
        public string? JsonType { get; }

        public bool Required { get; }
    }

    /// <summary>
    /// Marks a PublishedFunctions method the page may call directly ("JavaScriptDirect" in the
    /// bridge manifest). Its parameters must carry <see cref="JsParamAttribute"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavaScriptCallableAttribute : Attribute
    {
        public JavaScriptCallableAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    /// <summary>
    /// Describes one parameter of a <see cref="JavaScriptCallableAttribute"/> method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class JsParamAttribute : Attribute
    {
        public JsParamAttribute(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    /// <summary>
    /// Marks a tool that edits the canvas; the bridge runs it inside one native undo record.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CanvasMutatingAttribute : Attribute { }
}
