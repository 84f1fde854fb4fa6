using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Raven.Core.Dto.GraphQueries;
using Raven.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Handles setting values using Parameter Internal format (PersistentDataDto).
    /// Converts .NET primitives into IGH_Goo objects and sets them via SetPersistentData().
    /// </summary>
    /// <remarks>
    /// This setter handles data in Parameter Internal format - the format Grasshopper components use internally.
    /// For example, a Param_Integer stores GH_Integer goo objects in its PersistentData structure.
    /// </remarks>
    public class ParameterInternalValueSetter : IValueSetter
    {
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            return !string.IsNullOrEmpty(targetParameterName) &&
                   obj is IGH_Component &&
                   value is PersistentDataDto;
        }

        /// <summary>
        /// This entry point takes a parameter already resolved by the caller, so no name lookup or
        /// component check takes place.
        /// </summary>
        public bool TrySetValueOnParam(IGH_DocumentObject obj, IGH_Param resolvedParam, object value, GH_Document doc)
        {
            if (value is not PersistentDataDto persistentData) return false;

            return ApplyPersistentData(obj, resolvedParam, persistentData);
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            // This setter handles component parameters (targetParameterName matters).
            // For non-parameter objects (Panels, Scribbles), delegate to other setters.
            if (obj is not IGH_Component component || string.IsNullOrEmpty(targetParameterName))
            {
                return false; // Not a component, or no parameter target - delegate to other setters
            }
            
            // Only handle PersistentDataDto (Parameter Internal format)
            if (value is not PersistentDataDto persistentData)
            {
                return false; // Not Parameter Internal format, let other setters handle it
            }
            
            // Find the input parameter by name
            var targetParam = FindParamByName(component, targetParameterName, isInput: true);
            // Inputs are searched first, so an input and an output sharing a name always resolve
            // to the input.
            if (targetParam == null)
            {
                // Also check output parameters (unusual but possible)
                targetParam = FindParamByName(component, targetParameterName, isInput: false);
            }
            
            if (targetParam == null)
            {
                Log.Debug($"ParameterInternalValueSetter: Parameter '{targetParameterName}' not found on component '{component.NickName}'.");
                return false;
            }
            return ApplyPersistentData(obj, targetParam, persistentData);
        }

        private bool ApplyPersistentData(IGH_DocumentObject obj, IGH_Param targetParam, PersistentDataDto persistentData)
        {
            
            try
            {
                // Step 1: Remove existing wire connections
                // Connected wires would overwrite the persistent data during the solution,
                // so they are removed before the data is set.
                if (targetParam.Kind == GH_ParamKind.floating || targetParam.Kind == GH_ParamKind.input)
                {
                    // Floating and input parameters lose their wires, which would otherwise feed
                    // values during the solution in place of the persistent data; outputs keep
                    // theirs.
                    targetParam.RemoveAllSources();
                }
                
                // Step 2: Handle referenced geometry (ReferenceIDs)
                if (persistentData.ReferenceIDs != null && persistentData.ReferenceIDs.Count > 0)
                {
                    // When reference IDs are present, any Value or Values in the same DTO are
                    // ignored and only the referenced objects are set.
                    return TrySetReferencedGeometry(targetParam, persistentData.ReferenceIDs);
                }
                
                // Step 3: Extract values from PersistentDataDto
                var values = ExtractValuesFromPersistentData(persistentData);
                // An empty DTO returns false after the wires have already been removed, so a
                // failed write can still leave the input disconnected.
                if (values == null || values.Count == 0)
                {
                    Log.Debug($"ParameterInternalValueSetter: No values to set from PersistentDataDto for parameter '{targetParam.NickName}'.");
                    return false;
                }
                
                // Step 4: Convert primitive values to IGH_Goo objects using GooConverter
                var targetGooType = targetParam.Type; // Get the expected IGH_Goo type (e.g., GH_Integer for Param_Integer)
                var gooValues = new List<IGH_Goo>();
                
                foreach (var val in values)
                {
                    // Values that fail conversion are skipped, so a partial set is written when
                    // only some values convert.
                    var goo = GooConverter.TryConvert(val, targetGooType);
                    if (goo != null)
                    {
                        gooValues.Add(goo);
                    }
                    else
                    {
                        Log.Debug($"ParameterInternalValueSetter: Failed to convert value '{val}' to IGH_Goo for parameter '{targetParam.NickName}'.");
                    }
                }
                
                // This returns false only when every value fails to convert, and the wires are
                // already gone at this point.
                if (gooValues.Count == 0)
                {
                    Log.Debug($"ParameterInternalValueSetter: No values could be converted to IGH_Goo for parameter '{targetParam.NickName}'.");
                    return false;
                }
                
                // Step 5: Set the persistent data on the parameter
                bool success = TrySetPersistentData(targetParam, gooValues);
                
                if (success)
                {
                    // Step 6: Notify Grasshopper that object changed for proper canvas updates
                    targetParam.OnObjectChanged(GH_ObjectEventType.PersistentData);
                    
                    // Step 7: Expire solution to trigger recomputation
                    // Even though wires are removed, we still need to expire to ensure the parameter's
                    // SetPersistentData() data is used in the next solution pass
                    targetParam.ExpireSolution(false);
                    
                    Log.Debug($"ParameterInternalValueSetter: Successfully set {gooValues.Count} value(s) on parameter '{targetParam.NickName}' of component '{obj.NickName}'.");
                }
                
                return success;
            }
            catch (Exception ex)
            {
                Log.Error($"ParameterInternalValueSetter: Exception setting Internal value for parameter '{targetParam.NickName}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Extracts values from a PersistentDataDto.
        /// Simple: if Value is non-null, use it as a single value. Values collection contains all values.
        /// </summary>
        private List<object>? ExtractValuesFromPersistentData(PersistentDataDto data)
        {
            var values = new List<object>();
            
            // If Value is set (even for DataTree, contains first item), add it
            // Unwrap nested PersistentDataDto if present (happens when setData creates nested structure)
            if (data.Value != null && (data.Values == null || data.Values.Count == 0))
            {
                // Value is used only without Values: when both are filled, Values already holds
                // the first item that Value repeats.
                values.Add(UnwrapNestedPersistentDataValue(data.Value));
            }
            
            // Add all Values items
            if (data.Values != null && data.Values.Count > 0)
            {
                foreach (var val in data.Values)
                {
                    // Null entries in Values are kept, and each one is passed on to the converter.
                    values.Add(val != null ? UnwrapNestedPersistentDataValue(val) : val);
                }
            }
            
            // Null instead of an empty list lets the caller treat "nothing supplied" as one case.
            return values.Count > 0 ? values : null;
        }
        
        /// <summary>
        /// Unwraps nested PersistentDataDto from JSON serialization.
        /// When PersistentDataDtos are serialized and deserialized, they may nest as {Value: {Value: ..., Count: ..., Type: ...}, Count: ..., Type: ...}
        /// This method extracts the inner Value if the structure indicates nesting.
        /// </summary>
        private static object UnwrapNestedPersistentDataValue(object value)
        {
            // Check if this is a JObject representation of a PersistentDataDto
            if (value is JObject jObj && jObj.TryGetValue("Value", StringComparison.OrdinalIgnoreCase, out var innerValue))
            {
                // If it has Count or Type metadata, it's likely a nested PersistentDataDto
                if (jObj.ContainsKey("Count") || jObj.ContainsKey("count") || 
                    jObj.ContainsKey("Type") || jObj.ContainsKey("type"))
                {
                    // The object is unwrapped only when it has both a Value key and a Count or
                    // Type key; a plain object with only Value is passed on unchanged.
                    Log.Debug($"ParameterInternalValueSetter: Unwrapped nested PersistentDataDto — extracted inner Value from keys [{string.Join(", ", jObj.Properties().Select(p => p.Name))}]");
                    // Only one level is unwrapped; a Value that is itself nested is returned still
                    // wrapped.
                    return innerValue;
                }
            }
            
            // Not a nested PersistentDataDto — return as-is
            return value;
        }

        private bool TrySetReferencedGeometry(IGH_Param targetParam, List<string> referenceIds)
        {
            // Handle referenced geometry using ReferenceIDs
            // This is for GUIDs pointing to objects that already exist in the Grasshopper document
            // (e.g., geometry from Rhino document that was previously referenced)
            // Clears and sets referenced objects using reflection
            
            try
            {
                var persistentDataProp = targetParam.GetType().GetProperty("PersistentData");
                if (persistentDataProp == null)
                {
                    Log.Debug($"ParameterInternalValueSetter: Parameter '{targetParam.NickName}' does not support persistent data.");
                    return false;
                }

                var persistentData = persistentDataProp.GetValue(targetParam);
                if (persistentData == null)
                {
                    return false;
                }
                
                // Clear existing data
                var clearMethod = persistentData.GetType().GetMethod("Clear");
                // The existing data is cleared before any ID is checked, so a list made only of
                // invalid IDs still empties the parameter and then returns false.
                clearMethod?.Invoke(persistentData, null);
                
                // Set referenced objects by GUID
                int count = 0;
                foreach (var refIdStr in referenceIds)
                {
                    // Unparsable text and the empty GUID are skipped instead of failing the whole
                    // list.
                    if (!Guid.TryParse(refIdStr, out Guid refId) || refId == Guid.Empty)
                    {
                        Log.Debug($"ParameterInternalValueSetter: Invalid reference ID '{refIdStr}'.");
                        continue;
                    }
                    
                    // Try to create Goo with reference ID
                    // For geometric goos, we can set ReferenceID
                    var gooObj = TryCreateReferencedGoo(targetParam.Type, refId);
                    if (gooObj != null && TryAppendToData(persistentData, gooObj))
                    {
                        count++;
                    }
                }
                
                if (count > 0)
                {
                    targetParam.OnObjectChanged(GH_ObjectEventType.PersistentData);
                    targetParam.ExpireSolution(false);
                    Log.Debug($"ParameterInternalValueSetter: Set {count} referenced objects on parameter '{targetParam.NickName}'.");
                    return true;
                }
                
                Log.Debug($"ParameterInternalValueSetter: Failed to set any referenced geometry on parameter '{targetParam.NickName}'.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"ParameterInternalValueSetter: Exception setting referenced geometry: {ex.Message}");
                return false;
            }
        }

        private IGH_Goo? TryCreateReferencedGoo(Type gooType, Guid referenceId)
        {
            try
            {
                // Try to create goo with ReferenceID constructor
                var constructor = gooType.GetConstructor(new[] { typeof(Guid) });
                if (constructor != null)
                {
                    // A constructor taking a Guid is preferred; when the type has none, the
                    // parameterless constructor is tried next.
                    return constructor.Invoke(new object[] { referenceId }) as IGH_Goo;
                }
                
                // Fallback: try to create and set ReferenceID property
                var defaultConstructor = gooType.GetConstructor(Type.EmptyTypes);
                if (defaultConstructor != null)
                {
                    // The fallback only works for geometric goo, because ReferenceID is set
                    // through IGH_GeometricGoo; any other type yields null.
                    var gooObj = defaultConstructor.Invoke(null) as IGH_GeometricGoo;
                    if (gooObj != null)
                    {
                        gooObj.ReferenceID = referenceId;
                        return gooObj;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"ParameterInternalValueSetter: Failed to create referenced Goo of type '{gooType.Name}': {ex.Message}");
            }
            
            return null;
        }

        private bool TrySetPersistentData(IGH_Param targetParam, List<IGH_Goo> gooValues)
        {
            // Uses reflection to call SetPersistentData on the concrete parameter type,
            // falling back to direct PersistentData manipulation.
            
            var paramType = targetParam.GetType();
            bool success = false;
            // This flag keeps the data from being cleared twice when one strategy throws and the
            // next one runs.
            bool clearedPersistentData = false;
            void ClearPersistentDataIfPresent()
            {
                if (clearedPersistentData)
                {
                    return;
                }

                var persistentDataPropForClear = paramType.GetProperty("PersistentData");
                if (persistentDataPropForClear == null)
                {
                    return;
                }

                var persistentDataForClear = persistentDataPropForClear.GetValue(targetParam);
                if (persistentDataForClear == null)
                {
                    return;
                }

                persistentDataForClear.GetType().GetMethod("Clear")?.Invoke(persistentDataForClear, null);
                clearedPersistentData = true;
            }
            
            // Strategy 0 (Priority): For multiple values, try SetPersistentData with a generic (enumerable) parameter FIRST
            if (gooValues.Count > 1)
            {
                // The enumerable overload is tried first so that every value is stored in one
                // call; the array and append strategies below are the fallbacks.
                var enumerableMethod = paramType.GetMethods()
                    .FirstOrDefault(m => m.Name == "SetPersistentData" && 
                                         m.GetParameters().Length == 1 &&
                                         m.GetParameters()[0].ParameterType.IsGenericType);
                
                if (enumerableMethod != null)
                {
                    try
                    {
                        ClearPersistentDataIfPresent();
                        // The list is passed as List<IGH_Goo>; if the overload's generic argument
                        // does not accept it, Invoke throws and the code falls through to the next
                        // strategy.
                        enumerableMethod.Invoke(targetParam, new object[] { gooValues });
                        success = true;
                        Log.Debug($"ParameterInternalValueSetter: Used SetPersistentData (enumerable) for '{targetParam.NickName}'");
                        return success; // Success - return immediately
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"ParameterInternalValueSetter: SetPersistentData (enumerable) failed: {ex.Message}");
                        // Fall through to try other methods
                    }
                }
            }
            
            // Strategy 1: Try SetPersistentData with a single IGH_Goo (the only value)
            if (gooValues.Count == 1)
            {
                // Several values never come here, since this would store only gooValues[0]; they
                // go on to the array and append strategies below.
                var setMethod = paramType.GetMethod("SetPersistentData", new[] { typeof(IGH_Goo) });
                if (setMethod != null)
                {
                    try
                    {
                        ClearPersistentDataIfPresent();
                        setMethod.Invoke(targetParam, new object[] { gooValues[0] });
                        success = true;
                        Log.Debug($"ParameterInternalValueSetter: Used SetPersistentData for '{targetParam.NickName}'");
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"ParameterInternalValueSetter: SetPersistentData failed: {ex.Message}");
                    }
                }
            }
            
            // Strategy 2: Try array-based SetPersistentData (Type[])
            if (!success && gooValues.Count > 0)
            {
                var arrayMethod = paramType.GetMethods()
                    .FirstOrDefault(m => m.Name == "SetPersistentData" && 
                                         m.GetParameters().Length == 1 &&
                                         m.GetParameters()[0].ParameterType.IsArray);
                
                if (arrayMethod != null)
                {
                    try
                    {
                        ClearPersistentDataIfPresent();
                        // The array's element type comes from the first goo, so values of a
                        // different concrete type make SetValue throw and this strategy fails.
                        var arrayType = gooValues[0].GetType();
                        var typedArray = Array.CreateInstance(arrayType, gooValues.Count);
                        for (int i = 0; i < gooValues.Count; i++)
                        {
                            typedArray.SetValue(gooValues[i], i);
                        }
                        arrayMethod.Invoke(targetParam, new object[] { typedArray });
                        success = true;
                        Log.Debug($"ParameterInternalValueSetter: Used SetPersistentData (array) for '{targetParam.NickName}'");
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"ParameterInternalValueSetter: SetPersistentData (array) failed: {ex.Message}");
                    }
                }
            }
            
            // Strategy 3: Direct PersistentData manipulation
            if (!success)
            {
                var persistentDataProp = paramType.GetProperty("PersistentData");
                if (persistentDataProp != null)
                {
                    var persistentData = persistentDataProp.GetValue(targetParam);
                    if (persistentData != null)
                    {
                        var clearMethod = persistentData.GetType().GetMethod("Clear");
                        // Clearing here does not depend on the flag, so data left by a strategy
                        // that failed part way is also removed.
                        clearMethod?.Invoke(persistentData, null);
                        
                        foreach (var goo in gooValues)
                        {
                            // One appended value is enough to count as success, even when the
                            // others fail.
                            if (TryAppendToData(persistentData, goo))
                            {
                                success = true;
                            }
                        }
                    }
                }
            }
            
            if (!success)
            {
                Log.Debug($"ParameterInternalValueSetter: All methods to set persistent data failed for parameter '{targetParam.NickName}' of type '{paramType.FullName}'");
            }
            
            return success;
        }

        private bool TryAppendToData(object persistentData, IGH_Goo gooValue)
        {
            var appendMethods = persistentData.GetType().GetMethods()
                .Where(m => m.Name == "Append")
                .ToArray();
            
            foreach (var appendMethod in appendMethods)
            {
                var parameters = appendMethod.GetParameters();
                try
                {
                    // The two-argument Append is given path {0}, so every value lands on the first
                    // branch.
                    if (parameters.Length == 2 && parameters[1].ParameterType == typeof(Grasshopper.Kernel.Data.GH_Path))
                    {
                        appendMethod.Invoke(persistentData, new object[] { gooValue, new Grasshopper.Kernel.Data.GH_Path(0) });
                        // The first overload that succeeds ends the loop; overloads that do not
                        // fit are skipped, and ones that throw are logged before the next is
                        // tried.
                        return true;
                    }
                    else if (parameters.Length == 1)
                    {
                        appendMethod.Invoke(persistentData, new object[] { gooValue });
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug($"ParameterInternalValueSetter: Append method {appendMethod} failed: {ex.Message}");
                }
            }
            
            return false;
        }

        /// <summary>
        /// Finds a parameter by name on a Grasshopper component.
        /// Parameters have both Name (persistent) and NickName (customizable).
        /// Since we don't know which, we check both.
        /// </summary>
        private IGH_Param? FindParamByName(IGH_Component component, string name, bool isInput)
        {
            // Name and NickName are both compared without case, and the first parameter that
            // matches either one wins.
            return isInput
                ? component.Params.Input.FirstOrDefault(p => 
                    string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase))
                : component.Params.Output.FirstOrDefault(p => 
                    string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
