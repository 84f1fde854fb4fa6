/*
 * Reports a colour swatch's colour as JSON: H in degrees 0–360, S and V as percentages 0–100, each
 * rounded to two decimals, and A as the raw 0–255 alpha. CanHandle and RetrieveValue test the same
 * type, so the exception is reached only when a caller skips CanHandle.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueRetrievers
{
    /// <summary>
    /// Retrieves values from GH_ColourSwatch components.
    /// </summary>
    public class SwatchValueRetriever : IValueRetriever
    {
        public bool CanHandle(IGH_DocumentObject component)
        {
            return component is GH_ColourSwatch;
        }

        public JObject RetrieveValue(IGH_DocumentObject component)
        {
            if (component is GH_ColourSwatch swatch)
            {
                // Extract HSVA values from the color
                var (h, s, v, a) = ColorToHSVA(swatch.SwatchColour);

                return new JObject
                {
                    ["H"] = Math.Round(h, 2),  // Round to 2 decimal places for readability
                    ["S"] = Math.Round(s, 2),
                    ["V"] = Math.Round(v, 2),
                    ["A"] = Math.Round(a, 0)   // Alpha as 0-255 is typically whole numbers
                };
            }
            
            throw new ArgumentException("Component is not a GH_ColourSwatch. This should have been caught by CanHandle.", nameof(component));
        }

        /// <summary>
        /// Standard RGB-to-HSV conversion on channels scaled to 0–1. Example: pure red (255,0,0)
        /// gives max = r = 1 and delta = 1, so h = 0, s = 100 and v = 100.
        /// </summary>
        private static (double h, double s, double v, double a) ColorToHSVA(System.Drawing.Color color)
        {
            double r = color.R / 255.0;
            double g = color.G / 255.0;
            double b = color.B / 255.0;
            double a = color.A; // Keep alpha as 0-255

            double max = Math.Max(r, Math.Max(g, b));
            double min = Math.Min(r, Math.Min(g, b));
            double delta = max - min;

            // Calculate Hue (0-360)
            double h = 0;
            // Greys (delta 0) keep hue 0, avoiding division by zero.
            if (delta != 0)
            {
                if (max == r)
                {
                    // C# % keeps the sign, so g < b gives a negative hue. Example: (255,0,128)
                    // gives roughly −30.1, which the wrap below turns into 329.9.
                    h = 60 * (((g - b) / delta) % 6);
                }
                else if (max == g)
                {
                    h = 60 * (((b - r) / delta) + 2);
                }
                else if (max == b)
                {
                    h = 60 * (((r - g) / delta) + 4);
                }
                
                if (h < 0) h += 360; // Ensure positive hue
            }

            // Calculate Saturation (0-100)
            double s = max == 0 ? 0 : (delta / max) * 100;

            // Calculate Value/Brightness (0-100)
            double v = max * 100;

            return (h, s, v, a);
        }
    }
}
