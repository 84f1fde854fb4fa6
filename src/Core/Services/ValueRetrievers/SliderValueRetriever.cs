/*
 * Reports a number slider's range, current value and decimal places as one JSON object, and throws
 * for any object that is not a slider.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueRetrievers
{
    public class SliderValueRetriever : IValueRetriever
    {
        public bool CanHandle(IGH_DocumentObject component)
        {
            return component is GH_NumberSlider;
        }

        public JObject RetrieveValue(IGH_DocumentObject component)
        {
            if (component is GH_NumberSlider ghSlider)
            {
                // For example, a slider from 0 to 10 at value 2.5 with 1 decimal place gives
                // {"RangeMin":0, "RangeMax":10, "Value":2.5, "DecimalPlaces":1}.
                return new JObject
                {
                    ["RangeMin"] = ghSlider.Slider.Minimum,
                    ["RangeMax"] = ghSlider.Slider.Maximum,
                    ["Value"] = ghSlider.CurrentValue,
                    ["DecimalPlaces"] = ghSlider.Slider.DecimalPlaces
                };
            }
            else
            {
                // Callers must check CanHandle first, because non-sliders throw here rather than
                // returning an empty object.
                throw new ArgumentException("Component is not a GH_NumberSlider. This should have been caught by CanHandle.", nameof(component));
            }
        }
    }
}
