using Grasshopper.Kernel;
using Raven.Core.Utils;
using System;
using System.Linq;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Generic persistent parameter setter using GooConverter.
    /// - If TargetParameterName == null and obj is IGH_Param, updates that param directly.
    /// - Otherwise, assumes obj is a component and finds a param by TargetParameterName.
    /// Used for numbers, text, booleans, curves (param types), and hint conversions.
    /// </summary>
    public class PersistentParamValueSetter : IValueSetter
    {
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            // Without a name only a parameter itself can be the target; with a name only a
            // component is accepted, so a named lookup on a bare parameter is declined.
            if (string.IsNullOrEmpty(targetParameterName)) return obj is IGH_Param;
            return obj is IGH_Component;
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, Grasshopper.Kernel.GH_Document doc, string targetParameterName)
        {
            // Resolve the target parameter
            IGH_Param targetParam = null;
            if (string.IsNullOrEmpty(targetParameterName))
            {
                if (obj is IGH_Param p) targetParam = p;
            }
            else if (obj is IGH_Component comp)
            {
                // Inputs are searched before outputs, so a name shared by both resolves to the
                // input.
                targetParam = this.FindParamByName(comp, targetParameterName, isInput: true);
                if (targetParam == null)
                    targetParam = this.FindParamByName(comp, targetParameterName, isInput: false);
            }

            if (targetParam == null) return false;

            // Check that the target param exposes PersistentData
            var persistentDataProp = targetParam.GetType().GetProperty("PersistentData");
            if (persistentDataProp == null)
            {
                Log.Debug($"PersistentParamValueSetter: '{targetParam.NickName}' ({targetParam.GetType().Name}) has no PersistentData property.");
                return false;
            }

            var persistentData = persistentDataProp.GetValue(targetParam);
            if (persistentData == null)
            {
                Log.Debug($"PersistentParamValueSetter: PersistentData is null on '{targetParam.NickName}'.");
                return false;
            }

            // Convert incoming value to appropriate IGH_Goo using the param type as a semantic hint
            var typeHint = targetParam.Type; // e.g. typeof(GH_Curve)
            // The parameter's own goo type guides conversion, so the same text can become a number
            // for one parameter and a curve for another.
            var converted = GooConverter.TryConvert(value, typeHint);
            if (converted == null)
            {
                Log.Debug($"PersistentParamValueSetter: Failed to convert value '{value}' to IGH_Goo (hint: {typeHint?.Name}) for parameter '{targetParam.NickName}'.");
                return false;
            }

            try
            {
                // Clear guidance: single-value setters prefer replacing sources and setting persistent data
                if (targetParam.Kind == GH_ParamKind.input || targetParam.Kind == GH_ParamKind.floating)
                {
                    // remove any sources/wires to ensure the persistent value doesn't revert
                    targetParam.RemoveAllSources();
                }

                // Clear and append on PersistentData using reflection (generic GH_Structure)
                var clearMethod = persistentData.GetType().GetMethod("Clear", System.Type.EmptyTypes);
                if (clearMethod == null)
                {
                    Log.Debug($"PersistentParamValueSetter: No Clear() method on PersistentData of '{targetParam.NickName}'.");
                    return false;
                }

                clearMethod.Invoke(persistentData, null);

                // The Append overload is picked by its GH_Path second argument because the element
                // type is only known at run time.
                var appendMethod = persistentData.GetType().GetMethods()
                    .FirstOrDefault(m => m.Name == "Append" &&
                                         m.GetParameters().Length == 2 &&
                                         m.GetParameters()[1].ParameterType == typeof(Grasshopper.Kernel.Data.GH_Path));

                if (appendMethod == null)
                {
                    Log.Debug($"PersistentParamValueSetter: No Append(T, GH_Path) method on PersistentData of '{targetParam.NickName}'.");
                    return false;
                }

                // The whole structure is replaced by a single item on path {0}, so any earlier
                // multi-item or multi-branch data is lost.
                appendMethod.Invoke(persistentData, new object[] { converted, new Grasshopper.Kernel.Data.GH_Path(0) });

                // Mark the document for update / produce new data
                targetParam.OnObjectChanged(Grasshopper.Kernel.GH_ObjectEventType.DataMapping);
                targetParam.ExpireSolution(false);

                return true;
            }
            catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.InvalidCastException)
            {
                Log.Debug($"PersistentParamValueSetter: Type mismatch setting persistent data for '{targetParam.NickName}': {tie.InnerException.Message}");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"PersistentParamValueSetter: Exception setting persistent data for '{targetParam.NickName}': {ex.Message}");
                return false;
            }
        }

        private IGH_Param FindParamByName(IGH_Component component, string name, bool isInput)
        {
            var coll = isInput ? component.Params.Input : component.Params.Output;
            return coll.FirstOrDefault(p => string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(p.NickName, name, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
