/*
 * Writes a single point as the persistent value of a Point parameter that is addressed directly.
 * The value may be a Point3d, a string parsed through GooConverter, or JSON with X/Y/Z given
 * directly or wrapped as a one-element "internal" array. TrySetValue converts it with
 * TryGetPoint3d and disconnects wires on input or floating parameters. It then replaces the
 * persistent data with that one point and expires the solution.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Raven.Core.Utils;
using System;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Specialized ValueSetter for setting persistent point values on Param_Point type parameters.
    /// This handles the specific logic needed to set point coordinates in Grasshopper.
    /// </summary>
    public class PointValueSetter : IValueSetter
    {
        /// <summary>
        /// Qualifies only for a Param_Point with no target parameter name and a value in one of the
        /// three accepted forms.
        /// </summary>
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            return string.IsNullOrEmpty(targetParameterName) && obj is Param_Point && (value is JObject || value is Point3d || value is string);
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, Grasshopper.Kernel.GH_Document doc, string targetParameterName)
        {
            var param = obj as Param_Point;
            // Repeats CanHandle's checks so a direct call with another object or a target name
            // fails cleanly.
            if (param == null || !string.IsNullOrEmpty(targetParameterName)) return false;

            if (!this.TryGetPoint3d(value, out Point3d pt))
            {
                Log.Debug($"PointValueSetter: Unable to convert value '{value}' to Point3d for '{param.NickName}'.");
                return false;
            }

            var goo = new Grasshopper.Kernel.Types.GH_Point(pt);
            try
            {
                // Remove wires on inputs/floating params,
                // clear persistent data and append the new goo for branch 0.
                if (param.Kind == GH_ParamKind.input || param.Kind == GH_ParamKind.floating)
                {
                    // Removing sources stops wired data from overriding the persistent value.
                    param.RemoveAllSources();
                }

                // Clear followed by Append at path {0} leaves exactly one item in one branch.
                param.PersistentData.Clear();
                param.PersistentData.Append(goo, new Grasshopper.Kernel.Data.GH_Path(0));
                param.OnObjectChanged(GH_ObjectEventType.DataMapping);
                param.ExpireSolution(false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"PointValueSetter: Exception while setting point for '{param.NickName}': {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Accepts multiple input forms and returns a Point3d in world coordinates.
        /// - JObject with X/Y/Z numeric properties
        /// - Rhino Point3d
        /// - String -> parse into Point3d
        /// </summary>
        private bool TryGetPoint3d(object value, out Point3d pt)
        {
            // Unset goes back with false on every failure path.
            pt = Point3d.Unset;

            // Direct Point3d
            if (value is Point3d p) { pt = p; return true; }

            // String parse
            if (value is string s)
            {
                // A null result, or one that is not a GH_Point, counts as a failed parse.
                var converted = GooConverter.TryConvert(s, typeof(GH_Point)) as GH_Point;
                if (converted != null)
                {
                    pt = converted.Value;
                    return true;
                }
                return false;
            }

            // JObject deserialization
            if (value is JObject jobj)
            {
                // The shape PointValueRetriever writes: { "internal": [ {X,Y,Z} ] } (one point).
                if (jobj.TryGetValue("internal", StringComparison.OrdinalIgnoreCase, out var list) && list is JArray arr && arr.Count == 1 && arr[0] is JObject first)
                    jobj = first;
                // After unwrapping, {"internal":[{"X":1,"Y":2,"Z":3}]} gives (1, 2, 3). An array
                // of two or more points is not unwrapped, so X/Y/Z are then looked up on the outer
                // object.
                if (TryParseFromJObject(jobj, out pt))
                    return true;
            }

            return false;
        }

        private bool TryParseFromJObject(JObject jobj, out Point3d pt)
        {
            pt = Point3d.Unset;
            var x = TryGetDouble(jobj, "X");
            var y = TryGetDouble(jobj, "Y");
            var z = TryGetDouble(jobj, "Z");
            // All three coordinates are required, so {"X":1,"Y":2} fails.
            if (x.HasValue && y.HasValue && z.HasValue)
            {
                pt = new Point3d(x.Value, y.Value, z.Value);
                return true;
            }
            return false;
        }

        private double? TryGetDouble(JObject jobj, string propName)
        {
            if (jobj.TryGetValue(propName, System.StringComparison.OrdinalIgnoreCase, out var token))
            {
                // Numeric tokens are used directly. Strings are parsed with the invariant culture,
                // so "1.5" gives 1.5 whatever the system locale. Other token types, such as
                // booleans or null, give null.
                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                    return token.Value<double>();
                if (token.Type == JTokenType.String && double.TryParse(token.Value<string>(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var x))
                    return x;
            }
            return null;
        }
    }
}
