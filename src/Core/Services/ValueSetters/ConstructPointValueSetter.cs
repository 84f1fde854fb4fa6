using System;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types; // For GH_Number
using Rhino.Geometry; // For Point3d
using Newtonsoft.Json.Linq; // For parsing Rhino Point objects from JSON

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Sets the value of a ConstructPoint component.
    /// A ConstructPoint component typically has 3 input parameters for X, Y, and Z.
    /// This setter will attempt to populate these parameters based on a provided
    /// Point3d, a JSON string representing a point, or a JSON object.
    /// </summary>
    public class ConstructPointValueSetter : IValueSetter
    {
        private const string ConstructPointTypeNameFragment = "ConstructPoint";

        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            // A target name means a single input was addressed, which this setter does not
            // support.
            if (!string.IsNullOrEmpty(targetParameterName))
            {
                // This setter only handles setting the whole point, not individual components via a target name.
                return false;
            }

            if (!(obj is IGH_Component component)) return false;

            // Check component name or nickname as an initial filter
            if (!(component.Name.IndexOf(ConstructPointTypeNameFragment, StringComparison.OrdinalIgnoreCase) >= 0 ||
                  component.NickName.IndexOf(ConstructPointTypeNameFragment, StringComparison.OrdinalIgnoreCase) >= 0 ||
                  component.GetType().Name.IndexOf(ConstructPointTypeNameFragment, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return false;
            }

            // Check if the value is a type we know how to parse into X,Y,Z
            bool isSupportedValueType = value is JObject || value is string || value is Point3d;

            // Additionally, ensure it has at least 3 input parameters (typical for a point constructor)
            return component.Params.Input.Count >= 3 && isSupportedValueType;
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            if (!(obj is IGH_Component component) || !string.IsNullOrEmpty(targetParameterName))
            {
                return false;
            }

            if (!TryExtractXYZ(value, out double x, out double y, out double z))
            {
                Log.Debug($"ConstructPointValueSetter: Could not extract XYZ from value '{value}' for '{component.NickName}'.");
                return false;
            }

            double[] coords = { x, y, z };

            try
            {
                int setCount = 0;
                for (int i = 0; i < 3; i++)
                {
                    // Guards against components with fewer than three inputs, though CanHandle
                    // already requires at least three.
                    if (i >= component.Params.Input.Count) break;

                    IGH_Param param = component.Params.Input[i];

                    // If the parameter is a persistent number parameter, we can set its data
                    if (param is GH_PersistentParam<GH_Number> persistentParam)
                    {
                        // Persistent data holds the value only while no source is wired, so the
                        // wires of this input are removed first; other inputs keep theirs.
                        param.RemoveAllSources(); // Disconnect any wires
                        setCount++;
                        persistentParam.SetPersistentData(new GH_Number(coords[i]));
                        persistentParam.OnObjectChanged(GH_ObjectEventType.DataMapping); // Notify UI of change
                        persistentParam.ExpireSolution(false); // Expire this parameter's data immediately
                    }
                }
                // Expire without recompute; the component only re-solves on the next solution run.
                component.ExpireSolution(false);
                // No input took a value: the point was not set.
                return setCount > 0;
            }
            catch (Exception ex)
            {
                Log.Error($"ConstructPointValueSetter: Exception while setting XYZ for '{component.NickName}': {ex.Message}");
                return false;
            }
        }

        private bool TryExtractXYZ(object value, out double x, out double y, out double z)
        {
            // Out values start at zero so every early false return leaves them defined.
            x = y = z = 0d;

            // Case 1: Value is a Rhino.Geometry.Point3d
            if (value is Point3d pt3d)
            {
                x = pt3d.X; y = pt3d.Y; z = pt3d.Z;
                return true;
            }

            // Case 2: Value is a Newtonsoft.Json.Linq.JObject (e.g. {"X":1.0, "Y":2.0, "Z":3.0})
            if (value is JObject jobj)
            {
                // Non-short-circuit '&' so all three lookups run and assign x, y and z; the result
                // is still true only when X, Y and Z are all present and numeric.
                if (TryGetDouble(jobj, "X", out x) & TryGetDouble(jobj, "Y", out y) & TryGetDouble(jobj, "Z", out z))
                {
                    return true;
                }
                return false; // All XYZ properties must be present for a JObject representation of a point
            }

            // Case 3: Value is a string such as "{1, 2, 3}" or "1,2,3"
            if (value is string s)
            {
                return ParseStringXYZ(s, out x, out y, out z);
            }

            return false;
        }

        private bool TryGetDouble(JObject obj, string propName, out double val)
        {
            val = 0d;
            // Property names match case-insensitively, so {"x":1} is accepted as well as {"X":1}.
            if (obj.TryGetValue(propName, StringComparison.OrdinalIgnoreCase, out JToken? token))
            {
                // Only Float, Integer or numeric String tokens count; a null, bool or nested
                // object makes the whole point fail.
                if (token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer))
                {
                    val = token.Value<double>();
                    return true;
                }
                // Attempt to parse if it's a string (e.g. "X":"10.0")
                if (token != null &&
                    token.Type == JTokenType.String &&
                    double.TryParse(token.Value<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out double k))
                {
                    val = k;
                    return true;
                }
            }
            return false;
        }

        private bool ParseStringXYZ(string s, out double x, out double y, out double z)
        {
            x = y = z = 0d;
            string stringToParse = s.Trim();
            // Braces are stripped only as a matched pair, so "{1,2,3}" and "1,2,3" both parse,
            // while "{1,2,3" leaves '{' in the first part and fails.
            if (stringToParse.StartsWith("{") && stringToParse.EndsWith("}"))
            {
                stringToParse = stringToParse.Substring(1, stringToParse.Length - 2);
            }
            var components = stringToParse.Split(',');
            // Extra parts after the third are ignored, so "1,2,3,4" yields (1, 2, 3); fewer than
            // three parts fails.
            if (components.Length < 3) return false;

            // Invariant culture means ',' is only ever the separator and '.' the decimal point, so
            // "1.5, 2, 3" gives (1.5, 2, 3) on any machine locale.
            bool xOk = double.TryParse(components[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out x);
            bool yOk = double.TryParse(components[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out y);
            bool zOk = double.TryParse(components[2].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out z);
            return xOk && yOk && zOk;
        }
    }
}
