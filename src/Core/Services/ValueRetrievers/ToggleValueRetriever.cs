/*
 * Reports a boolean toggle's state as a JSON object with a single "Value" field. Other objects
 * raise ArgumentException, which CanHandle is meant to screen out.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueRetrievers
{
    /// <summary>
    /// Retrieves values from GH_BooleanToggle components.
    /// </summary>
    public class ToggleValueRetriever : IValueRetriever
    {
        public bool CanHandle(IGH_DocumentObject component)
        {
            return component is GH_BooleanToggle;
        }

        public JObject RetrieveValue(IGH_DocumentObject component)
        {
            if (component is GH_BooleanToggle toggle)
            {
                // The bool becomes a JSON true or false, not a string.
                return new JObject
                {
                    ["Value"] = toggle.Value
                };
            }
            
            throw new ArgumentException("Component is not a GH_BooleanToggle. This should have been caught by CanHandle.", nameof(component));
        }
    }
}
