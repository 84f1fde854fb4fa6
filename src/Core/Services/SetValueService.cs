/*
 * Sets a value on a Grasshopper object by trying an ordered chain of value setters, and the first
 * that both accepts and succeeds wins. SetValue asks each setter whether it can handle the object,
 * value and parameter name; a setter that accepts but fails lets later ones try. On success the
 * object's top-level owner is expired so the solution reruns. SetValueOnParam adds a shortcut for
 * PersistentDataDto values on an already resolved parameter and otherwise falls back to SetValue
 * with that parameter's name.
 */
using Grasshopper.Kernel;
using Raven.Core.Dto.GraphQueries;
using Raven.Core.Services.ValueSetters;

namespace Raven.Core.Services;

public class SetValueService
{
    /// <summary>
    /// Walked in list order by both entry points, so a setter earlier in the list claims any value
    /// it accepts before later ones see it.
    /// </summary>
    private readonly List<IValueSetter> _valueSetters;
    private readonly RavenObjectStore _store;
    private readonly ComponentLocatorService _componentLocator;

    public SetValueService(RavenObjectStore store, ComponentLocatorService? componentLocator = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // A missing locator is replaced by a new one; ClusterValueSetter is the only setter given
        // the store and locator.
        _componentLocator = componentLocator ?? new ComponentLocatorService();

        // Order matters - more specific handlers should come first
        _valueSetters =
        [
            new ClusterValueSetter(_store, _componentLocator),
            new SliderValueSetter(),
            new PanelValueSetter(),
            new ToggleValueSetter(),
            new SwatchValueSetter(),
            new GraphMapperValueSetter(),
            new PointValueSetter(),
            new ConstructPointValueSetter(),
            new ScriptValueSetter(),
            new ExpressionValueSetter(),
            new ParameterModifiersValueSetter(),
            new ParameterInternalValueSetter(),
            new ContextualParameterValueSetter(),
            new PersistentParamValueSetter()
        ];
    }

    public bool SetValueOnParam(GH_Document? doc, IGH_DocumentObject? targetObj, IGH_Param? resolvedParam, object? valueToSet)
    {
        if (targetObj == null || resolvedParam == null)
        {
            Log.Debug("SetValueService.SetValueOnParam: Target object or resolved param is null.");
            return false;
        }

        // This loop acts only on ParameterInternalValueSetter and only for PersistentDataDto
        // values, calling TrySetValueOnParam on the resolved parameter without CanHandle; every
        // other case falls through to SetValue.
        foreach (var setter in _valueSetters)
        {
            if (setter is ParameterInternalValueSetter paramInternalSetter && valueToSet is PersistentDataDto)
            {
                if (paramInternalSetter.TrySetValueOnParam(targetObj, resolvedParam, valueToSet, doc))
                {
                    // The top-level object from the attributes is expired when it is active,
                    // otherwise the target itself, with true requesting a recompute.
                    var topObject = targetObj.Attributes?.GetTopLevel?.DocObject;
                    if (topObject is IGH_ActiveObject topActiveObject)
                    {
                        topActiveObject.ExpireSolution(true);
                    }
                    else if (targetObj is IGH_ActiveObject targetActiveObject)
                    {
                        targetActiveObject.ExpireSolution(true);
                    }

                    Log.Debug($"SetValueService: Successfully set value on '{targetObj.NickName}' -> '{resolvedParam.Name}' using ParameterInternalValueSetter (pre-resolved).");
                    return true;
                }
            }
        }

        // Reached when the value is not a PersistentDataDto or the shortcut failed; only the
        // parameter's Name is passed on, not the parameter instance.
        return SetValue(doc, targetObj, valueToSet, resolvedParam.Name);
    }

    /// <summary>
    /// Core logic to find an object and set its value.
    /// Returns true if the value was successfully set, false otherwise.
    /// </summary>
    public bool SetValue(GH_Document? doc, IGH_DocumentObject? targetObj, object? valueToSet, string? targetParameterName = null)
    {
        if (targetObj == null)
        {
            Log.Debug("SetValueService: Target object is null.");
            return false;
        }

        // Strip container prefix if present (e.g., "Data Dam.Data" -> "Data", "Rectangle.Base Plane" -> "Base Plane")
        if (!string.IsNullOrWhiteSpace(targetParameterName))
        {
            var lastDotIndex = targetParameterName.LastIndexOf('.');
            // Only the text after the last dot is kept, and only when something follows it: a.b.c
            // becomes c, while a trailing dot as in Base. leaves the name unchanged.
            if (lastDotIndex >= 0 && lastDotIndex < targetParameterName.Length - 1)
            {
                targetParameterName = targetParameterName.Substring(lastDotIndex + 1);
            }
        }

        foreach (var setter in _valueSetters)
        {
            // A setter that accepts but fails is logged and the loop moves on, so a later setter
            // can still succeed.
            if (setter.CanHandle(targetObj, valueToSet, targetParameterName))
            {
                if (setter.TrySetValue(targetObj, valueToSet, doc, targetParameterName))
                {
                    var topObject = targetObj.Attributes?.GetTopLevel?.DocObject;

                    if (topObject is IGH_ActiveObject topActiveObject)
                    {
                        topActiveObject.ExpireSolution(true);
                    }
                    else if (targetObj is IGH_ActiveObject targetActiveObject) // Fallback if topmost is not IGH_ActiveObject
                    {
                        targetActiveObject.ExpireSolution(true);
                    }

                    string logMessage = $"SetValueService: Successfully set value on '{targetObj.NickName}'";
                    if (!string.IsNullOrEmpty(targetParameterName))
                    {
                        logMessage += $" -> {targetParameterName}";
                    }

                    logMessage += $" using {setter.GetType().Name}.";
                    Log.Debug(logMessage);
                    return true;
                }
                else
                {
                    Log.Debug($"SetValueService: Handler '{setter.GetType().Name}' could handle '{targetObj.NickName}' but failed to set value '{valueToSet}'.");
                }
            }
        }

        // False means every setter declined or failed; no exception is thrown.
        string failMessage = $"SetValueService: No suitable handler ultimately succeeded for object '{targetObj.NickName}' (type: {targetObj.GetType().FullName}) with value '{valueToSet}'";
        if (!string.IsNullOrEmpty(targetParameterName))
        {
            failMessage += $" -> param: {targetParameterName}";
        }

        failMessage += ". Ensure a handler CanHandle and its TrySetValue returns true.";
        Log.Debug(failMessage);
        return false;
    }
}
