using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Raven.Core.Utils;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Sets GH_ColourSwatch objects. Accepts what SwatchValueRetriever writes,
    /// { "H": 0-360, "S": 0-100, "V": 0-100, "A": 0-255 } (A may be left out), a Color, or an
    /// "r,g,b" string, read through GooConverter like every other colour value.
    /// </summary>
    public class SwatchValueSetter : IValueSetter
    {
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            return string.IsNullOrEmpty(targetParameterName) && obj is GH_ColourSwatch &&
                   (value is JObject || value is Color || value is string || value is JValue);
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            if (obj is not GH_ColourSwatch swatch || !string.IsNullOrEmpty(targetParameterName)) return false;

            Color colour;
            if (value is Color c)
            {
                colour = c;
            }
            else if (GooConverter.TryConvert(value, typeof(GH_Colour)) is GH_Colour goo)
            {
                colour = goo.Value;
            }
            else
            {
                Log.Debug($"SwatchValueSetter: Unable to convert '{value}' to a colour for '{swatch.NickName}'.");
                return false;
            }

            try
            {
                swatch.SwatchColour = colour;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"SwatchValueSetter: Exception setting swatch '{swatch.NickName}': {ex.Message}");
                return false;
            }
        }
    }
}
