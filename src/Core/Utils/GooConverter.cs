/*
 * Turns loosely typed values, including Newtonsoft JSON tokens and free-form strings, into
 * Grasshopper Goo wrappers. TryConvert is the entry point: it unwraps JValue and JArray tokens,
 * sends JObjects to a key-based reader, routes strings and other tokens through
 * TryParseStringInternal, and matches .NET primitives, points, vectors and guids against an
 * optional Goo type hint. JObjects are read by their Value, Expression, UserText, X/Y/Z or H/S/V/A
 * keys. Colours from HSV data or "r,g,b" text go through CreateColorSafely, which returns text if
 * building the colour throws.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;
using Rhino.Geometry;

namespace Raven.Core.Utils;

/// <summary>
/// Converts .NET objects into Grasshopper Goo, optionally hinting a Goo type.
/// Handles JSON-derived tokens (e.g., Newtonsoft.Json.Linq.JToken) and forgiving string parsing.
/// </summary>
public static class GooConverter
{
    /// <summary>
    /// Try to convert a .NET object (or JToken) into an IGH_Goo instance.
    /// Strings are parsed forgivingly (numbers, booleans, points, vectors, guids, colors).
    /// </summary>
    /// <param name="netValue">The value to convert.</param>
    /// <param name="gooTypeHint">Optional Goo type to prefer.</param>
    /// <returns>The converted Goo, or null if no conversion applies.</returns>
    public static IGH_Goo TryConvert(object netValue, Type gooTypeHint = null)
    {
        // Null input yields null rather than an empty Goo.
        if (netValue == null) return null;

        // Already a Goo
        if (netValue is IGH_Goo goo) return goo;

        // JValue wraps primitives; unwrap and recurse
        if (netValue is JValue jv)
            return TryConvert(jv.Value, gooTypeHint);

        // Handle a JObject that represents a single Goo-like input
        if (netValue is JObject jo)
            return TryConvertJObject(jo, gooTypeHint);

        // JArray with first element (or as values) - take first as hint
        if (netValue is JArray ja)
        {
            // Only the first element is converted, so [3, 4] gives 3; an empty array gives null.
            if (ja.Count > 0)
                return TryConvert(ja[0], gooTypeHint);
            return null;
        }

        // Generic JToken handling: prefer string parse to honor hint
        if (netValue is JToken token && !(netValue is JValue))
            return TryParseStringInternal(token.ToString(), gooTypeHint);

        // Strings go through forgiving parser
        if (netValue is string s)
            return TryParseStringInternal(s, gooTypeHint);

        // Numeric .NET types (we still consider gooTypeHint when given)
        if (gooTypeHint == null || gooTypeHint == typeof(GH_Number))
        {
            // With no hint, int and long values become GH_Number here, so the GH_Integer branch
            // below only receives them under a GH_Integer hint.
            if (netValue is double d) return new GH_Number(d);
            if (netValue is float f) return new GH_Number(f);
            if (netValue is decimal m) return new GH_Number((double)m);
            if (netValue is int i) return new GH_Number(i);
            if (netValue is long l) return new GH_Number(l);
        }

        if (gooTypeHint == null || gooTypeHint == typeof(GH_Integer))
        {
            if (netValue is int i2) return new GH_Integer(i2);
            // Only values inside the int range are cast; a larger one such as 3000000000 falls
            // through to the number below instead of wrapping to a negative integer.
            if (netValue is long l2 && l2 >= int.MinValue && l2 <= int.MaxValue) return new GH_Integer((int)l2); // constructor accepts int
        }

        if (gooTypeHint == null || gooTypeHint == typeof(GH_Boolean))
        {
            if (netValue is bool b) return new GH_Boolean(b);
        }

        if (gooTypeHint == null || gooTypeHint == typeof(GH_Point))
        {
            if (netValue is Point3d pt) return new GH_Point(pt);
            // PointF has no Z, so the point lies on the XY plane.
            if (netValue is System.Drawing.PointF pf) return new GH_Point(new Point3d(pf.X, pf.Y, 0));
        }

        // Vectors convert only under an explicit GH_Vector hint; without a hint a Vector3d falls
        // through to the string Goo below.
        if (gooTypeHint == typeof(GH_Vector))
        {
            if (netValue is Vector3d vec) return new GH_Vector(vec);
        }

        if (gooTypeHint == null || gooTypeHint == typeof(GH_Guid))
        {
            if (netValue is Guid g) return new GH_Guid(g);
        }

        // Fallback: convert to string Goo if no better match
        if (gooTypeHint == null || gooTypeHint == typeof(GH_String))
            return new GH_String(netValue.ToString());

        // Last-resort: simple primitives
        if (netValue is double d2) return new GH_Number(d2);
        // This block is reached only when a hint matched none of the branches above. For example,
        // a double 2.5 with a GH_Colour hint gives GH_Number 2.5, and a long 3000000000 with a
        // GH_Integer hint gives GH_Number 3000000000.
        if (netValue is float f2) return new GH_Number(f2);
        if (netValue is decimal m2) return new GH_Number((double)m2);
        if (netValue is int i3) return new GH_Number(i3);
        if (netValue is long l3) return new GH_Number(l3);
        if (netValue is bool b2) return new GH_Boolean(b2);

        // Reached for a non-primitive value under a hint other than GH_String, such as a Guid with
        // a GH_Number hint.
        return null;
    }

    // -------- internals --------

    private static IGH_Goo TryConvertJObject(JObject jo, Type gooTypeHint)
    {
        // If object has {"Value": ...}, convert inner value first
        if (jo.TryGetValue("Value", StringComparison.OrdinalIgnoreCase, out var valTok))
        {
            // The inner token goes back through TryConvert with the same hint, so {"Value": "1,2"}
            // under a GH_Point hint gives the point (1,2,0); a null result lets the remaining keys
            // be tried.
            var inner = TryConvert(valTok, gooTypeHint);
            if (inner != null) return inner;
        }

        // Common Expression/UserText => string
        if (jo.TryGetValue("Expression", StringComparison.OrdinalIgnoreCase, out var exprTok))
        {
            var s = exprTok.Value<string>();
            // An empty or missing Expression string falls on to the next keys.
            if (!string.IsNullOrEmpty(s)) return new GH_String(s);
        }

        if (jo.TryGetValue("UserText", StringComparison.OrdinalIgnoreCase, out var ut))
        {
            var s = ut.Value<string>();
            // Unlike Expression, an empty UserText still returns an empty GH_String.
            if (s != null) return new GH_String(s);
        }

        // Vector (X,Y,Z)
        if (gooTypeHint == typeof(GH_Vector) &&
            jo.TryGetValue("X", StringComparison.OrdinalIgnoreCase, out var xTok) &&
            jo.TryGetValue("Y", StringComparison.OrdinalIgnoreCase, out var yTok))
        {
            // X and Y are required; a missing Z defaults to 0.
            var x = xTok.Value<double>();
            var y = yTok.Value<double>();
            double z = 0;
            if (jo.TryGetValue("Z", StringComparison.OrdinalIgnoreCase, out var zTok))
                z = zTok.Value<double>();
            return new GH_Vector(new Vector3d(x, y, z));
        }

        // Point (X,Y[,Z])
        if (gooTypeHint == null || gooTypeHint == typeof(GH_Point))
        {
            // Without a hint, an object with X and Y and none of the keys above becomes a point,
            // never a vector.
            if (jo.TryGetValue("X", StringComparison.OrdinalIgnoreCase, out var x) &&
                jo.TryGetValue("Y", StringComparison.OrdinalIgnoreCase, out var y))
            {
                double xx = x.Value<double>();
                double yy = y.Value<double>();
                double zz = 0;
                if (jo.TryGetValue("Z", StringComparison.OrdinalIgnoreCase, out var z))
                    zz = z.Value<double>();
                return new GH_Point(new Point3d(xx, yy, zz));
            }
        }

        // Colour from HSVA JObject
        bool hasH = jo.TryGetValue("H", StringComparison.OrdinalIgnoreCase, out var hTok);
        bool hasS = jo.TryGetValue("S", StringComparison.OrdinalIgnoreCase, out var sTok);
        bool hasV = jo.TryGetValue("V", StringComparison.OrdinalIgnoreCase, out var vTok);

        // Alpha key may be upper or lower case
        bool hasA = jo.ContainsKey("A") || jo.ContainsKey("a");

        // Without a GH_Colour hint, an H/S/V object is read as a colour only if an "A" or "a" key
        // is present too.
        bool hintAllowsColour = gooTypeHint == typeof(GH_Colour);

        if (hasH && hasS && hasV && (hintAllowsColour || hasA))
        {
            double h = Clamp(hTok.Value<double>(), 0, 360);
            double s = sTok.Value<double>();
            double v = vTok.Value<double>();
            // Alpha defaults to 255, fully opaque.
            double a = 255.0;

            // This lookup ignores case, so a lower-case "a" key is read here as well.
            if (jo.TryGetValue("A", StringComparison.OrdinalIgnoreCase, out var aTok))
                a = aTok.Value<double>();

            // Normalize percentages: if S or V between 0-1, scale to 0-100
            if (s >= 0 && s <= 1) s *= 100.0;
            // Values from 0 to 1 count as fractions: S 0.5 becomes 50, and S 1 becomes 100 rather
            // than staying 1 percent.
            if (v >= 0 && v <= 1) v *= 100.0;

            // Alpha may come as 0–1 too
            if (a >= 0 && a <= 1) a *= 255.0;

            // Final clamps
            s = Clamp(s, 0, 100);
            // After scaling and clamping, {H:120, S:0.5, V:1, A:1} ends with S 50, V 100 and A
            // 255.
            v = Clamp(v, 0, 100);
            a = Clamp(a, 0, 255);

            var c = HSVAToColor(h, s, v, a);
            // Only the channel bytes are passed on; CreateColorSafely rebuilds the colour and
            // falls back to text if that throws.
            return CreateColorSafely(c.R, c.G, c.B, c.A);
        }

        // Not understood
        Log.Debug("GooConverter: Could not extract value from JObject with keys [" +
          string.Join(", ", jo.Properties().Select(p => p.Name)) + "], gooTypeHint=" +
          (gooTypeHint?.Name ?? "null"));
        return null;
    }
    /// <summary>
    /// Limits value to [min, max]; NaN passes through unchanged because both comparisons are false.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }


    /// <summary>
    /// Convert HSVA to Color. Accepts:
    /// H: 0–360
    /// S: 0–100
    /// V: 0–100
    /// A: 0–255
    /// </summary>
    private static Color HSVAToColor(double h, double s, double v, double a)
    {
        // normalize ranges
        h = Clamp(h, 0, 360) / 360.0;
        // The inputs are clamped again here, so each normalized value lies between 0 and 1.
        s = Clamp(s, 0, 100) / 100.0;
        v = Clamp(v, 0, 100) / 100.0;

        // Hue is split into six 60-degree sectors, and f_aux is the position within the sector.
        // The modulo maps H 360 (h = 1) back to sector 0 with f_aux 0, the same colour as H 0.
        int i = Convert.ToInt32(Math.Floor(h * 6.0)) % 6;
        double f_aux = h * 6.0 - Math.Floor(h * 6.0);
        double p = v * (1.0 - s);
        double q = v * (1.0 - f_aux * s);
        double t = v * (1.0 - (1.0 - f_aux) * s);

        double rF, gF, bF;
        // For H 120, S 50 and V 100, h*6 is 2, so this is sector 2 with f_aux 0. That gives p 0.5
        // and t 0.5, so the channels are (0.5, 1, 0.5), which round to RGB (128, 255, 128).
        switch (i)
        {
            case 0: rF = v; gF = t; bF = p; break;
            case 1: rF = q; gF = v; bF = p; break;
            case 2: rF = p; gF = v; bF = t; break;
            case 3: rF = p; gF = q; bF = v; break;
            case 4: rF = t; gF = p; bF = v; break;
            default: rF = v; gF = p; bF = q; break;
        }

        // Color.FromArgb throws for any channel outside 0–255. The clamps keep each channel in
        // range, and alpha is only rounded because it is already on the 0–255 scale.
        return Color.FromArgb(
            Convert.ToInt32(Math.Round(a)),
            Convert.ToInt32(Math.Round(rF * 255.0)),
            Convert.ToInt32(Math.Round(gF * 255.0)),
            Convert.ToInt32(Math.Round(bF * 255.0))
        );
    }

    /// <summary>
    /// Forgiving parse from strings into a Goo type.
    /// Tries number, integer, boolean, point, vector, guid, colour-from-"r,g,b".
    /// </summary>
    private static IGH_Goo TryParseStringInternal(string value, Type gooTypeHint = null)
    {
        // With a hint, the matching parser runs first. Point, vector, boolean and guid hints
        // return that parser's result even when it is null. A failed number, integer or colour
        // parse, or an unlisted hint type, falls through to auto-detection.
        if (gooTypeHint != null)
        {
            // Type-specific parsing based on hint
            if (gooTypeHint == typeof(GH_Point))
                return TryParsePointFromString(value);

            if (gooTypeHint == typeof(GH_Vector))
                return TryParseVectorFromString(value);

            // NumberStyles.Any here allows thousands separators, so "1,000" under a GH_Number hint
            // is 1000.
            if (gooTypeHint == typeof(GH_Number) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
                return new GH_Number(number);

            if (gooTypeHint == typeof(GH_Integer) && int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var integer))
                return new GH_Integer(integer);

            if (gooTypeHint == typeof(GH_Boolean))
                return TryParseBooleanFromString(value);

            if (gooTypeHint == typeof(GH_Guid))
                return TryParseGuidFromString(value);

            // Text stays text, even when it reads as a number or a boolean.
            if (gooTypeHint == typeof(GH_String))
                return new GH_String(value);

            if (gooTypeHint == typeof(GH_Colour))
            {
                // Only exactly three comma-separated byte values count, so "255, 128, 0" gives an
                // opaque orange. Text like "300,0,0" or "1,2,3,4" falls through to auto-detection.
                var parts = value.Split(',');
                if (parts.Length == 3 &&
                    byte.TryParse(parts[0].Trim(), out var r) &&
                    byte.TryParse(parts[1].Trim(), out var g) &&
                    byte.TryParse(parts[2].Trim(), out var b))
                {
                    // The three-argument call leaves alpha at 255.
                    return CreateColorSafely(r, g, b);
                }
            }
        }

        // Auto-detection fallback
        IGH_Goo result = TryParseIntegerFromString(value);
        // Order matters: integer before number keeps "5" a GH_Integer rather than GH_Number 5, and
        // both come before boolean, so "1" and "0" become integers, not booleans.
        if (result != null) return result;

        result = TryParseNumberFromString(value);
        if (result != null) return result;

        result = TryParseBooleanFromString(value);
        if (result != null) return result;

        // Text such as "1,2,3" or "{1,2}" that fails every numeric parse becomes a point here.
        result = TryParsePointFromString(value);
        if (result != null) return result;

        result = TryParseVectorFromString(value);
        if (result != null) return result;

        // Auto-detection always ends in a Goo: text that matches none of the parsers becomes a
        // GH_String.
        result = TryParseGuidFromString(value);
        if (result != null) return result;

        // Fallback: string Goo
        return new GH_String(value);
    }

    private static GH_Integer TryParseIntegerFromString(string value)
    {
        // Without thousands separators, so "1,2,3" is left for the point parse.
        if (int.TryParse(value, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var integer))
            return new GH_Integer(integer);
        return null;
    }

    private static GH_Number TryParseNumberFromString(string value)
    {
        // With thousands separators off, "1,5" fails here too. Invariant culture reads "1.5" as
        // 1.5 whatever the machine's locale.
        if (double.TryParse(value, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
            return new GH_Number(number);
        return null;
    }

    private static GH_Boolean TryParseBooleanFromString(string value)
    {
        // Matching ignores case and surrounding spaces, so "Yes", " 1 " and "FALSE" all parse.
        var lower = value.Trim().ToLowerInvariant();
        if (lower == "true" || lower == "yes" || lower == "1") return new GH_Boolean(true);
        if (lower == "false" || lower == "no" || lower == "0") return new GH_Boolean(false);
        if (bool.TryParse(value, out var b)) return new GH_Boolean(b);
        return null;
    }

    private static GH_Point TryParsePointFromString(string value)
    {
        var trimmed = value.Trim();
        // Braces are stripped only as a matching pair, so "{1,2,3}" parses but "{1,2,3" does not.
        if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
            trimmed = trimmed.Substring(1, trimmed.Length - 2);

        var parts = trimmed.Split(',');
        // Each part is parsed untrimmed, but NumberStyles.Any allows the spaces in "1, 2, 3".
        // Three parts give a full point and two give Z 0; any other count or a non-numeric part
        // gives null.
        if (parts.Length == 3 &&
            double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var x) &&
            double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var y) &&
            double.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var z))
        {
            return new GH_Point(new Point3d(x, y, z));
        }
        else if (parts.Length == 2 &&
                 double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out x) &&
                 double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out y))
        {
            return new GH_Point(new Point3d(x, y, 0));
        }
        return null;
    }

    private static GH_Vector TryParseVectorFromString(string value)
    {
        // Uses the same syntax as the point parser and is called directly for a GH_Vector hint.
        var trimmed = value.Trim();
        if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
            trimmed = trimmed.Substring(1, trimmed.Length - 2);

        var parts = trimmed.Split(',');
        if (parts.Length == 3 &&
            double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var x) &&
            double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var y) &&
            double.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var z))
        {
            return new GH_Vector(new Vector3d(x, y, z));
        }
        else if (parts.Length == 2 &&
                 double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out x) &&
                 double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out y))
        {
            return new GH_Vector(new Vector3d(x, y, 0));
        }
        return null;
    }

    private static GH_Guid TryParseGuidFromString(string value)
    {
        // Guid.TryParse accepts the standard formats, with or without hyphens and braces.
        if (Guid.TryParse(value, out var guid))
            return new GH_Guid(guid);
        return null;
    }

    /// <summary>
    /// Safely create a GH_Colour with multiple fallback strategies.
    /// </summary>
    private static IGH_Goo CreateColorSafely(byte r, byte g, byte b, byte a = 255)
    {
        // If building the colour throws, the values survive as text in A,R,G,B order, e.g.
        // "Color(255,255,128,0)", so the caller gets a Goo instead of an exception.
        try
        {
            var color = System.Drawing.Color.FromArgb(a, r, g, b);
            return new GH_Colour(color);
        }
        catch (System.TypeLoadException tle)
        {
            // Only the log message differs from the general catch below; both return the same text
            // Goo.
            Log.Debug("System.Drawing.Color loading failed: " + tle.Message);
            return new GH_String($"Color({a},{r},{g},{b})");
        }
        catch (Exception ex)
        {
            Log.Debug("Color creation failed: " + ex.Message);
            return new GH_String($"Color({a},{r},{g},{b})");
        }
    }
}
