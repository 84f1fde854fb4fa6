using System;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Sets GH_NumberSlider objects. Accepts what SliderValueRetriever writes,
    /// { "RangeMin", "RangeMax", "Value", "DecimalPlaces" } with any key left out, or a plain
    /// number (or numeric string) for the value alone.
    /// </summary>
    public class SliderValueSetter : IValueSetter
    {
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            return string.IsNullOrEmpty(targetParameterName) && obj is GH_NumberSlider &&
                   (value is JObject || TryGetNumber(value, out _));
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            if (obj is not GH_NumberSlider slider || !string.IsNullOrEmpty(targetParameterName)) return false;

            decimal? min = null, max = null, number = null;
            int? decimals = null;
            if (value is JObject jObj)
            {
                min = GetNumber(jObj, "RangeMin");
                max = GetNumber(jObj, "RangeMax");
                number = GetNumber(jObj, "Value");
                var places = GetNumber(jObj, "DecimalPlaces");
                if (places.HasValue) decimals = (int)Math.Max(0, Math.Min(12, Math.Round(places.Value)));
                if (!min.HasValue && !max.HasValue && !number.HasValue && !decimals.HasValue)
                {
                    Log.Debug($"SliderValueSetter: No RangeMin, RangeMax, Value or DecimalPlaces in value for '{slider.NickName}'.");
                    return false;
                }
            }
            else if (TryGetNumber(value, out var n))
            {
                number = n;
            }
            else
            {
                return false;
            }

            try
            {
                var newMin = min ?? slider.Slider.Minimum;
                var newMax = max ?? slider.Slider.Maximum;
                if (newMin > newMax)
                {
                    Log.Debug($"SliderValueSetter: RangeMin {newMin} is above RangeMax {newMax} for '{slider.NickName}'.");
                    return false;
                }

                var newValue = number ?? slider.CurrentValue;
                // A value given without a new range widens the range to hold it, rather than
                // being clamped to a number nobody asked for.
                if (number.HasValue)
                {
                    if (!min.HasValue && newValue < newMin) newMin = newValue;
                    if (!max.HasValue && newValue > newMax) newMax = newValue;
                }
                newValue = Math.Max(newMin, Math.Min(newMax, newValue));

                // Without explicit DecimalPlaces the precision grows to show every given digit,
                // so 0.25 on a whole-number slider stays 0.25.
                var newDecimals = decimals ?? Math.Min(12, Math.Max(slider.Slider.DecimalPlaces,
                    Math.Max(Scale(number), Math.Max(Scale(min), Scale(max)))));

                slider.Slider.DecimalPlaces = newDecimals;
                slider.Slider.Minimum = newMin;
                slider.Slider.Maximum = newMax;
                slider.SetSliderValue(newValue);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"SliderValueSetter: Exception setting slider '{slider.NickName}': {ex.Message}");
                return false;
            }
        }

        private static decimal? GetNumber(JObject jObj, string key)
        {
            return jObj.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var token) && TryGetNumber(token, out var n)
                ? n
                : (decimal?)null;
        }

        private static bool TryGetNumber(object? value, out decimal number)
        {
            number = 0;
            if (value is JValue jv) value = jv.Value;
            try
            {
                switch (value)
                {
                    case decimal d: number = d; return true;
                    case double or float or int or long or short or byte:
                        number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                        return true;
                    case string s:
                        return decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                    default:
                        return false;
                }
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>Number of digits after the point, ignoring trailing zeros.</summary>
        private static int Scale(decimal? value)
        {
            if (!value.HasValue) return 0;
            var text = (value.Value / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
            var dot = text.IndexOf('.');
            return dot < 0 ? 0 : text.Length - dot - 1;
        }
    }
}
