using System;
using System.Reflection;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueRetrievers
{
    /// Value retriever for Rhino Code / Script Grasshopper components.
    /// 
    /// Attempts to extract the script source code via reflection.
    /// Returns an empty result if the source cannot be retrieved.
    public class ScriptValueRetriever : IValueRetriever
    {
        private const string ScriptComponentTypeName = "RhinoCodePluginGH.Components.ScriptComponent";

        /// <summary>
        /// The type is matched by name instead of by reference, so this assembly needs no
        /// compile-time reference to the script plugin.
        /// </summary>
        public bool CanHandle(IGH_DocumentObject component)
        {
            if (component == null) return false;

            // Walk the type hierarchy looking for the known base class name
            Type? type = component.GetType();
            while (type != null)
            {
                // StartsWith, not equality, so type names that begin with the full base name (for
                // example generic or nested variants) also match; every base type up the chain is
                // checked.
                if (type.FullName != null &&
                    type.FullName.StartsWith(ScriptComponentTypeName))
                {
                    return true;
                }
                type = type.BaseType;
            }

            return false;
        }

        public JObject RetrieveValue(IGH_DocumentObject component)
        {
            try
            {
                // Any failure ends in an empty object, so a script component never stops the whole
                // retrieval.
                string? source = GetSource(component);

                var result = new JObject();

                if (source != null)
                {
                    result["Source"] = source;
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"ScriptValueRetriever: Exception retrieving source for '{component.NickName}': {ex.Message}");
                return new JObject();
            }
        }

        /// <summary>
        /// Returns null when the method is missing, reports failure, gives a non-string, or throws.
        /// </summary>
        private static string? GetSource(IGH_DocumentObject component)
        {
            // Use reflection to call the public TryGetSource method
            // This avoids a hard compile-time dependency on RhinoCodePluginGH
            MethodInfo? tryGetSource = component.GetType().GetMethod("TryGetSource", BindingFlags.Public | BindingFlags.Instance);
            if (tryGetSource == null)
                return null;

            try
            {
                // The single slot stands for TryGetSource's out parameter; Invoke writes the out
                // value back into args[0].
                object?[] args = new object?[] { null };
                // A null return from Invoke is read as failure.
                bool success = (bool)(tryGetSource.Invoke(component, args) ?? false);
                return success ? args[0] as string : null;
            }
            catch (Exception ex)
            {
                Log.Debug($"ScriptValueRetriever: TryGetSource failed for '{component.NickName}': {ex.Message}");
                return null;
            }
        }
    }
}
