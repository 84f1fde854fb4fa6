using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Sets GH_BooleanToggle objects. Accepts what ToggleValueRetriever writes, { "Value": bool },
    /// or a plain bool, "true"/"false" (any case) or the numbers 1/0.
    /// </summary>
    public class ToggleValueSetter : IValueSetter
    {
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            return string.IsNullOrEmpty(targetParameterName) && obj is GH_BooleanToggle &&
                   (value is JObject || TryGetBool(value, out _));
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            if (obj is not GH_BooleanToggle toggle || !string.IsNullOrEmpty(targetParameterName)) return false;

            object? raw = value;
            if (value is JObject jObj)
            {
                if (!jObj.TryGetValue("Value", StringComparison.OrdinalIgnoreCase, out var token))
                {
                    Log.Debug($"ToggleValueSetter: No Value in object for '{toggle.NickName}'.");
                    return false;
                }
                raw = token;
            }

            if (!TryGetBool(raw, out var state))
            {
                Log.Debug($"ToggleValueSetter: Unable to read '{raw}' as a boolean for '{toggle.NickName}'.");
                return false;
            }

            try
            {
                toggle.Value = state;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"ToggleValueSetter: Exception setting toggle '{toggle.NickName}': {ex.Message}");
                return false;
            }
        }

        private static bool TryGetBool(object? value, out bool state)
        {
            state = false;
            if (value is JValue jv) value = jv.Value;
            switch (value)
            {
                case bool b:
                    state = b;
                    return true;
                case long or int:
                    var n = Convert.ToInt64(value);
                    if (n != 0 && n != 1) return false;
                    state = n == 1;
                    return true;
                case string s:
                    s = s.Trim();
                    if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) { state = true; return true; }
                    if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase)) { state = false; return true; }
                    return false;
                default:
                    return false;
            }
        }
    }
}
