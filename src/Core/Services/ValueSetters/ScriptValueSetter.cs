using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Raven.Core.Services.ValueRetrievers;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Sets the source text of script components (types named
    /// RhinoCodePluginGH.Components.ScriptComponent*, matched by name like ScriptValueRetriever).
    /// Accepts what the retriever writes, { "Source": string }, or a plain string. A source given
    /// as an array of lines is joined with newlines and a warning is queued for the edit report;
    /// GraphEditorService collects the queue through <see cref="DrainWarnings"/>.
    /// </summary>
    public class ScriptValueSetter : IValueSetter
    {
        private static readonly ScriptValueRetriever Retriever = new ScriptValueRetriever();

        private static readonly object WarningsLock = new object();
        private static readonly List<string> PendingWarnings = new List<string>();

        /// <summary>Returns the queued warnings and empties the queue.</summary>
        public static IEnumerable<string> DrainWarnings()
        {
            lock (WarningsLock)
            {
                var drained = PendingWarnings.ToList();
                PendingWarnings.Clear();
                return drained;
            }
        }

        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            return string.IsNullOrEmpty(targetParameterName) && IsScriptComponent(obj) &&
                   (value is JObject || value is string || value is JValue);
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            if (!IsScriptComponent(obj) || !string.IsNullOrEmpty(targetParameterName)) return false;

            JToken? sourceToken = value switch
            {
                JObject jObj => jObj.TryGetValue("Source", StringComparison.OrdinalIgnoreCase, out var t) ? t : null,
                JToken token => token,
                string text => new JValue(text),
                _ => null
            };

            var source = ReadSource(obj, sourceToken);
            if (source == null) return false;

            // Called by reflection, the twin of the retriever's TryGetSource, so this assembly
            // needs no compile-time reference to the script plug-in.
            var trySetSource = obj.GetType().GetMethod("TrySetSource", BindingFlags.Public | BindingFlags.Instance,
                null, new[] { typeof(string) }, null);
            if (trySetSource == null)
            {
                Log.Debug($"ScriptValueSetter: '{obj.NickName}' has no TrySetSource(string).");
                return false;
            }

            try
            {
                return trySetSource.Invoke(obj, new object[] { source }) is bool ok && ok;
            }
            catch (Exception ex)
            {
                Log.Error($"ScriptValueSetter: Exception setting source for '{obj.NickName}': {ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// A string is taken as is; an array of strings is joined with newlines (with a warning);
        /// anything else is rejected with a warning.
        /// </summary>
        private static string? ReadSource(IGH_DocumentObject obj, JToken? token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                Log.Debug($"ScriptValueSetter: No Source given for '{obj.NickName}'.");
                return null;
            }

            if (token.Type == JTokenType.String)
                return token.Value<string>();

            if (token is JArray lines && lines.All(l => l.Type == JTokenType.String))
            {
                AddWarning($"Script Warning ('{obj.NickName}'): Source was given as an array of {lines.Count} line(s); they were joined with newlines. Pass Source as one string.");
                return string.Join("\n", lines.Select(l => l.Value<string>()));
            }

            AddWarning($"Script Warning ('{obj.NickName}'): Source must be a string, got {token.Type}; the script was not changed.");
            return null;
        }

        private static void AddWarning(string warning)
        {
            lock (WarningsLock)
            {
                PendingWarnings.Add(warning);
            }
        }

        private static bool IsScriptComponent(IGH_DocumentObject obj) => Retriever.CanHandle(obj);
    }
}
