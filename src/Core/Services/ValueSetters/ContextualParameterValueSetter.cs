using System;
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Raven.Core.Utils;

namespace Raven.Core.Services.ValueSetters
{
    public class ContextualParameterValueSetter : IValueSetter
    {
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            // Only handle if no specific target is named, as we're setting the parameter's own data assignment.
            return string.IsNullOrEmpty(targetParameterName) && obj is IGH_ContextualParameter;
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            if (!(obj is IGH_ContextualParameter contextualParam) || !string.IsNullOrEmpty(targetParameterName))
            {
                return false;
            }

            try
            {
                List<IGH_Goo> gooList = new List<IGH_Goo>();

                // Strings are IEnumerable of chars, so they are excluded to be treated as one
                // value rather than split into characters.
                if (value is IEnumerable enumerableValue && !(value is string)) // Handle collections, but not strings
                {
                    foreach (var item in enumerableValue)
                    {
                        // Items that fail conversion are dropped silently; a mixed list assigns
                        // only the convertible ones.
                        var goo = GooConverter.TryConvert(item, null); // Attempt to convert each item
                        if (goo != null)
                        {
                            gooList.Add(goo);
                        }
                    }
                }
                else // Single value
                {
                    var singleGoo = GooConverter.TryConvert(value, null);
                    if (singleGoo != null)
                    {
                        gooList.Add(singleGoo);
                    }
                    // If singleGoo is null, gooList remains empty and nothing is assigned.
                }

                // Empty input, null, or a collection with no convertible item returns false and
                // leaves the existing assignment untouched.
                if (gooList.Count > 0)
                {
                    contextualParam.AssignContextualData(gooList); // Pass List<IGH_Goo> directly
                 
                    // If it's a component, it might need to expire its solution.
                    if (contextualParam is IGH_ActiveObject activeObject)
                    {
                        // Expire without recompute; the new data is used on the next solution run.
                        activeObject.ExpireSolution(false); // Default, non-recompute
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                string paramName = obj?.NickName ?? "Unnamed Contextual Param";
                Console.WriteLine($"ContextualParameterValueSetter: Exception setting value for '{paramName}': {ex.Message}");
                return false;
            }
        }
    }
}
