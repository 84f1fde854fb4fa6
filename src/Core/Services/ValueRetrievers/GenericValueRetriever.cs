/*
 * Turns the stored (persistent) data of any Grasshopper parameter into a JSON object, and returns
 * an empty object for anything that is not a parameter. RetrieveValue reads the parameter's data
 * tree through dynamic binding, flattens it, and converts each item with ExtractValueFromGoo. A
 * single converted item is stored under "Value" and several under "Values". Binding failures and
 * other exceptions leave the result empty, and other exceptions are also logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace Raven.Core.Services.ValueRetrievers
{
    public class GenericValueRetriever : IValueRetriever
    {
        /// <summary>
        /// Accepts every object, including non-parameters, for which RetrieveValue simply returns
        /// an empty object.
        /// </summary>
        public bool CanHandle(IGH_DocumentObject component)
        {
            return true;
        }

        public JObject RetrieveValue(IGH_DocumentObject component)
        {
            var result = new JObject();
            
            if (component is IGH_Param param)
            {
                try
                {
                    // The members are resolved at runtime against the concrete parameter type; if
                    // it lacks them, the RuntimeBinderException caught below ends the method with
                    // an empty result.
                    dynamic dynParam = param;
                    
                    if (dynParam.PersistentDataCount > 0)
                    {
                        var data = dynParam.PersistentData as IGH_Structure;
                        if (data != null)
                        {
                            var values = new List<JToken>();
                            
                            var allData = data.AllData(false);
                            // Items that convert to null, whether null goo or an empty ToString,
                            // are dropped, so they never count towards the single-or-many decision
                            // below.
                            foreach (var item in allData ?? Enumerable.Empty<IGH_Goo>())
                            {
                                var val = ExtractValueFromGoo(item);
                                if (val != null)
                                {
                                    values.Add(val);
                                }
                            }

                            // For example, one number 3.5 gives {"Value": 3.5}, items 1 and 2 give
                            // {"Values": [1, 2]}, and no convertible items give {}.
                            if (values.Count == 1)
                            {
                                result["Value"] = values[0];
                            }
                            else if (values.Count > 1)
                            {
                                result["Values"] = new JArray(values);
                            }
                        }
                    }
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    // Not a dynamic-friendly type, skip
                }
                catch (Exception ex)
                {
                    // Values are written to result only after the loop finishes, so an exception
                    // here still returns an empty object.
                    Log.Error($"[GenericValueRetriever] Error retrieving persistent data for {param.Name} ({param.InstanceGuid}): {ex.Message}");
                }
            }

            return result;
        }
        
        /// <summary>
        /// Maps known goo types to JSON: numbers, integers, booleans and strings become primitives,
        /// points and vectors become X/Y/Z objects, colours become R/G/B/A byte values from 0 to
        /// 255, and GUIDs become strings. Any other type falls back to its ToString text, and null
        /// or empty text yields null.
        /// </summary>
        private static JToken ExtractValueFromGoo(IGH_Goo goo)
        {
            if (goo == null) return null;
            
            switch (goo)
            {
                case GH_Number ghNum:
                    return ghNum.Value;
                case GH_Integer ghInt:
                    return ghInt.Value;
                case GH_Boolean ghBool:
                    return ghBool.Value;
                case GH_String ghStr:
                    return ghStr.Value;
                case GH_Point ghPoint:
                    Point3d pt = ghPoint.Value;
                    return new JObject { ["X"] = pt.X, ["Y"] = pt.Y, ["Z"] = pt.Z };
                case GH_Vector ghVec:
                    return new JObject { ["X"] = ghVec.Value.X, ["Y"] = ghVec.Value.Y, ["Z"] = ghVec.Value.Z };
                case GH_Colour ghColor:
                    System.Drawing.Color col = ghColor.Value;
                    return new JObject { ["R"] = col.R, ["G"] = col.G, ["B"] = col.B, ["A"] = col.A };
                case GH_Guid ghGuid:
                    return ghGuid.Value.ToString();
                default:
                    string str = goo.ToString();
                    if (!string.IsNullOrEmpty(str))
                    {
                        return str;
                    }
                    return null;
            }
        }
    }
}
