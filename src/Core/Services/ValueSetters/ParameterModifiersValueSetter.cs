/*
 * Applies Grasshopper parameter modifiers to a single parameter: data mapping (none, flatten or
 * graft), simplify, reverse, an expression and reparameterize. The input is either a
 * ParamModifiersDto or a JSON object with the same keys. TrySetValue first resolves the target,
 * either by a tolerant name lookup on a component or by using the parameter object itself. It then
 * turns the value into a DTO through ExtractModifiers and hands each requested modifier to its own
 * Try method in a fixed order. Expression and reparameterize are reached through reflection,
 * probing properties, fields and methods by name. The solution is expired only when at least one
 * modifier took effect.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json.Linq;
using Raven.Core.Dto.GraphQueries;
using System;
using System.Linq;
using System.Reflection;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// ValueSetter for ParameterModifiersDto that targets specific parameters within components.
    /// Supports Mapping (DataMapping), Simplify, Reverse, Expression and Reparameterize operations on component parameters.
    /// </summary>
    public class ParameterModifiersValueSetter : IValueSetter
    {
        /// <summary>
        /// Only DTO or JObject values qualify; a component also needs a parameter name to choose
        /// one of its inputs or outputs, while a parameter object is its own target.
        /// </summary>
        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            if (!(value is ParamModifiersDto || value is JObject)) return false;
            if (obj is IGH_Component) return !string.IsNullOrEmpty(targetParameterName);
            if (obj is IGH_Param) return true;
            return false;
        }

        /// <summary>
        /// Returns true only when at least one modifier was applied, so a value naming no
        /// modifiers, or one whose modifiers all fail, returns false and expires nothing. For
        /// example {"Mapping":"graft","Reverse":true} sets DataMapping and Reverse and returns
        /// true.
        /// </summary>
        public bool TrySetValue(IGH_DocumentObject obj, object value, Grasshopper.Kernel.GH_Document doc, string targetParameterName)
        {
            IGH_Param targetParam = null;
            IGH_Component component = obj as IGH_Component;

            if (component != null)
            {
                if (string.IsNullOrEmpty(targetParameterName)) return false;
                // Inputs are searched before outputs, and exact names are tried before
                // whitespace-stripped or prefix matches.
                targetParam = this.FindParameterByName(component, targetParameterName);
                if (targetParam == null)
                {
                    Log.Debug($"ParameterModifiersValueSetter: Parameter '{targetParameterName}' not found on component '{component.NickName}'.");
                    return false;
                }
            }
            else if (obj is IGH_Param param)
            {
                targetParam = param;
                // When the top-level object is a component it is kept for the log messages;
                // otherwise component stays null and the object's own nickname is logged instead.
                var top = param.Attributes?.GetTopLevel?.DocObject;
                component = top as IGH_Component;
            }
            else
            {
                return false;
            }

            try
            {
                // The DTO is returned as it is, or recognised JSON keys are copied into a new one;
                // null means the value was neither kind.
                var modifiers = this.ExtractModifiers(value);
                if (modifiers == null)
                {
                    Log.Debug($"ParameterModifiersValueSetter: Could not extract modifiers from value for parameter '{targetParameterName}'.");
                    return false;
                }

                // The modifiers run in the order mapping, simplify, reverse, expression,
                // reparameterize, and each is independent. A failing one is logged by its Try
                // method and the others still run, so changed records whether any took effect.
                bool changed = false;

                // Mapping
                if (!string.IsNullOrEmpty(modifiers.Mapping))
                {
                    // An unrecognised mapping string leaves DataMapping as it was and does not set
                    // changed.
                    if (this.TrySetDataMapping(targetParam, modifiers.Mapping))
                        changed = true;
                }

                // Simplify
                if (modifiers.Simplify.HasValue)
                {
                    if (this.TrySetSimplify(targetParam, modifiers.Simplify.Value))
                        changed = true;
                }

                // Reverse
                if (modifiers.Reverse.HasValue)
                {
                    if (this.TrySetReverse(targetParam, modifiers.Reverse.Value))
                        changed = true;
                }

                // Expression
                bool expressionSpecified = modifiers.ExpressionSpecified;
                // For DTO input, the DTO's own ExpressionSpecified flag decides whether the
                // expression is touched at all.
                string exprValue = modifiers.Expression;
                if (value is JObject jobj)
                {
                    // For JSON input, a present "Expression" key overrides that flag, so
                    // {"Expression": null} or {"Expression": ""} clears the expression; an absent
                    // key leaves the values taken from the extracted DTO.
                    if (TryGetExpressionFromJObject(jobj, out bool jsonExprSpecified, out string jsonExpr))
                    {
                        expressionSpecified = jsonExprSpecified;
                        exprValue = jsonExpr;
                    }
                }

                if (expressionSpecified)
                {
                    // Specified but null or empty means clear; a non-empty string sets the
                    // expression.
                    if (string.IsNullOrEmpty(exprValue))
                    {
                        if (this.TryClearExpression(targetParam))
                            changed = true;
                    }
                    else
                    {
                        if (this.TrySetExpression(targetParam, exprValue))
                            changed = true;
                    }
                }

                // Reparameterize
                if (modifiers.Reparameterize.HasValue)
                {
                    // Asking for Reparameterize=false can only succeed through a writable bool
                    // property; the method-based routes in TryReparameterize only switch it on.
                    if (this.TryReparameterize(targetParam, modifiers.Reparameterize.Value))
                        changed = true;
                }

                if (changed)
                {
                    // ExpireSolution(false) marks the parameter's data stale without starting a
                    // new solution from here.
                    targetParam.ExpireSolution(false);
                    var compName = component != null ? component.NickName : obj.NickName;
                    // With no target name, the log uses the parameter's nickname, or its name when
                    // the nickname is null.
                    var paramName = string.IsNullOrEmpty(targetParameterName) ? (targetParam.NickName ?? targetParam.Name) : targetParameterName;
                    Log.Debug($"ParameterModifiersValueSetter: Successfully applied modifiers to parameter '{paramName}' on component '{compName}'.");
                }

                return changed;
            }
            catch (Exception ex)
            {
                // Exceptions that escape the per-modifier try blocks, for example from
                // ExtractModifiers, land here. Modifiers applied before the exception stay
                // applied, and the solution is not expired.
                var compName = component != null ? component.NickName : obj.NickName;
                Log.Error($"ParameterModifiersValueSetter: Exception setting modifiers for parameter '{targetParameterName}' on component '{compName}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Find a parameter by name (nickname or full name) on a component, performing a tolerant
        /// comparison by also ignoring whitespace differences (for example: "Start Point" vs "StartPoint").
        /// </summary>
        private IGH_Param FindParameterByName(IGH_Component component, string parameterName)
        {
            // Exact case-insensitive match first
            foreach (var param in component.Params.Input)
            {
                // First pass: an exact case-insensitive match on nickname or name, with the first
                // hit winning.
                if (string.Equals(param.NickName, parameterName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(param.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return param;
                }
            }

            foreach (var param in component.Params.Output)
            {
                if (string.Equals(param.NickName, parameterName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(param.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return param;
                }
            }

            // Lenient match ignoring whitespace differences
            string stripped = StripWhitespace(parameterName);
            // A name made only of whitespace strips to empty, and an empty string would
            // prefix-match everything, so the lenient pass is skipped and null is returned.
            if (!string.IsNullOrEmpty(stripped))
            {
                foreach (var param in component.Params.Input)
                {
                    // Null or empty names strip to empty and are excluded by the checks below, so
                    // they never match.
                    var pNick = StripWhitespace(param.NickName);
                    var pName = StripWhitespace(param.Name);
                    // A prefix match is accepted as well as equality. For example "start" matches
                    // a parameter named "Start Point" because "StartPoint" begins with it. With a
                    // short name, the earliest parameter whose name begins with it is returned.
                    if (!string.IsNullOrEmpty(pNick) && (pNick.Equals(stripped, StringComparison.OrdinalIgnoreCase) || pNick.StartsWith(stripped, StringComparison.OrdinalIgnoreCase)))
                        return param;
                    if (!string.IsNullOrEmpty(pName) && (pName.Equals(stripped, StringComparison.OrdinalIgnoreCase) || pName.StartsWith(stripped, StringComparison.OrdinalIgnoreCase)))
                        return param;
                }

                // Outputs are tried only after no input matched in either pass.
                foreach (var param in component.Params.Output)
                {
                    var pNick = StripWhitespace(param.NickName);
                    var pName = StripWhitespace(param.Name);
                    if (!string.IsNullOrEmpty(pNick) && (pNick.Equals(stripped, StringComparison.OrdinalIgnoreCase) || pNick.StartsWith(stripped, StringComparison.OrdinalIgnoreCase)))
                        return param;
                    if (!string.IsNullOrEmpty(pName) && (pName.Equals(stripped, StringComparison.OrdinalIgnoreCase) || pName.StartsWith(stripped, StringComparison.OrdinalIgnoreCase)))
                        return param;
                }
            }

            // TrySetValue logs this null and returns false.
            return null;
        }

        private ParamModifiersDto ExtractModifiers(object value)
        {
            if (value is ParamModifiersDto dto) return dto;
            if (value is JObject jObj)
            {
                // JSON keys match case-insensitively; missing keys stay null and unknown keys are
                // ignored, so {"reverse": true} yields a DTO with only Reverse set.
                var d = new ParamModifiersDto();
                if (jObj.TryGetValue("Mapping", System.StringComparison.OrdinalIgnoreCase, out var mToken)) d.Mapping = mToken.Value<string>();
                // A JSON null here yields null, so that modifier is treated as not requested.
                if (jObj.TryGetValue("Simplify", System.StringComparison.OrdinalIgnoreCase, out var sToken)) d.Simplify = sToken.Value<bool?>();
                if (jObj.TryGetValue("Reverse", System.StringComparison.OrdinalIgnoreCase, out var rToken)) d.Reverse = rToken.Value<bool?>();
                if (jObj.TryGetValue("Expression", System.StringComparison.OrdinalIgnoreCase, out var eToken)) d.Expression = eToken.Value<string>();
                if (jObj.TryGetValue("Reparameterize", System.StringComparison.OrdinalIgnoreCase, out var rpToken)) d.Reparameterize = rpToken.Value<bool?>();
                return d;
            }
            // Any other value type yields null, which TrySetValue treats as failure.
            return null;
        }

        /// <summary>
        /// Separates an absent "Expression" key, which returns false with the outputs left false
        /// and null, from a present one. An explicit JSON null counts as present and comes back as
        /// specified with a null expression.
        /// </summary>
        private bool TryGetExpressionFromJObject(JObject jObj, out bool specified, out string expression)
        {
            specified = false;
            expression = null;

            if (jObj.TryGetValue("Expression", System.StringComparison.OrdinalIgnoreCase, out var token))
            {
                specified = true;
                // JSON null is mapped to null directly instead of going through Value<string>.
                expression = token.Type == JTokenType.Null ? null : token.Value<string>();
                return true;
            }
            return false;
        }

        private bool TrySetDataMapping(IGH_Param param, string mappingValue)
        {
            // An empty mapping counts as a no-op success; TrySetValue calls this only with a
            // non-empty value.
            if (string.IsNullOrEmpty(mappingValue)) return true;
            try
            {
                // Lower-casing makes the match case-insensitive, so "Flatten" and "FLATTEN" both
                // work, while any other text is rejected without touching DataMapping.
                switch (mappingValue.ToLowerInvariant())
                {
                    case "none":
                        param.DataMapping = GH_DataMapping.None;
                        break;
                    case "flatten":
                        param.DataMapping = GH_DataMapping.Flatten;
                        break;
                    case "graft":
                        param.DataMapping = GH_DataMapping.Graft;
                        break;
                    default:
                        Log.Debug($"ParameterModifiersValueSetter: Invalid DataMapping value '{mappingValue}'. Valid values are: None, Flatten, Graft.");
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"ParameterModifiersValueSetter: Failed to set DataMapping '{mappingValue}': {ex.Message}");
                return false;
            }
        }

        private bool TrySetSimplify(IGH_Param param, bool simplify)
        {
            try
            {
                // An exception from the setter is logged and turned into false, so the remaining
                // modifiers still run.
                param.Simplify = simplify;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"ParameterModifiersValueSetter: Failed to set Simplify '{simplify}': {ex.Message}");
                return false;
            }
        }

        private bool TrySetReverse(IGH_Param param, bool reverse)
        {
            try
            {
                param.Reverse = reverse;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"ParameterModifiersValueSetter: Failed to set Reverse '{reverse}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sets the expression by reflection. A writable Expression property anywhere in the type
        /// hierarchy is tried first, then a non-public field named m_expression or expression.
        /// Either way, the matching UseExpression flag is then switched on if present.
        /// </summary>
        private bool TrySetExpression(IGH_Param param, string expression)
        {
            // Empty input is a success without change; clearing goes through TryClearExpression
            // instead.
            if (string.IsNullOrEmpty(expression)) return true;
            try
            {
                // Try property
                var type = param.GetType();
                var prop = FindPropertyInHierarchy(type, "Expression");
                if (prop != null && prop.CanWrite)
                {
                    // The text is written before the flag, and any exception from setting the flag
                    // is swallowed, so the stored expression still counts as success.
                    prop.SetValue(param, expression);

                    // try to set UseExpression if available
                    var useProp = FindPropertyInHierarchy(type, "UseExpression");
                    if (useProp != null && useProp.CanWrite)
                    {
                        try { useProp.SetValue(param, true); } catch { }
                    }
                    return true;
                }

                // Fallback to field
                var field = FindField(type, "m_expression", "expression");
                // This fallback is used only when no writable Expression property exists.
                if (field != null)
                {
                    field.SetValue(param, expression);

                    // try set UseExpression field if found
                    var useField = FindField(type, "m_useExpression", "useExpression");
                    if (useField != null)
                    {
                        try { useField.SetValue(param, true); } catch { }
                    }
                    return true;
                }

                // Neither route is available, so nothing has changed.
                Log.Debug($"ParameterModifiersValueSetter: Parameter '{param.NickName}' of type '{type.FullName}' does not expose 'Expression' via property or field.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"ParameterModifiersValueSetter: Failed to set Expression '{expression}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Mirrors TrySetExpression, but writes an empty string to the same property or field and
        /// sets the UseExpression flag to false.
        /// </summary>
        private bool TryClearExpression(IGH_Param param)
        {
            try
            {
                var type = param.GetType();
                var prop = FindPropertyInHierarchy(type, "Expression");
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(param, string.Empty);

                    var useProp = FindPropertyInHierarchy(type, "UseExpression");
                    if (useProp != null && useProp.CanWrite)
                    {
                        try { useProp.SetValue(param, false); } catch { }
                    }
                    return true;
                }

                var field = FindField(type, "m_expression", "expression");
                if (field != null)
                {
                    field.SetValue(param, string.Empty);
                    var useField = FindField(type, "m_useExpression", "useExpression");
                    if (useField != null) { try { useField.SetValue(param, false); } catch { } }
                    return true;
                }

                Log.Debug($"ParameterModifiersValueSetter: Parameter '{param.NickName}' of type '{type.FullName}' does not expose 'Expression' for clearing.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error($"ParameterModifiersValueSetter: Failed to clear Expression: {ex.Message}");
                return false;
            }
        }

        private static PropertyInfo FindPropertyInHierarchy(System.Type type, string name)
        {
            // One call finds public instance properties, inherited ones included. Private
            // properties of base classes are not returned that way, so the loop asks each class in
            // the chain for its own non-public declarations, nearest class first.
            var p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null) return p;
            for (System.Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                p = t.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null) return p;
            }
            return null;
        }

        private static FieldInfo FindField(System.Type type, params string[] candidateNames)
        {
            // Walks from the concrete type up to, but not including, object, trying the candidates
            // in the given order at each level, so a field on a derived class wins over one in a
            // base class. IgnoreCase also lets a field such as m_Expression match. Only non-public
            // instance fields are considered.
            for (System.Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var n in candidateNames)
                {
                    var f = t.GetField(n, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (f != null) return f;
                }
            }
            return null;
        }

        private static string StripWhitespace(string input)
        {
            // Null and empty both become empty, which the lookup treats as no name.
            if (string.IsNullOrEmpty(input)) return string.Empty;
            return new string(input.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Tries a public writable bool property under one of four names, set to the requested
        /// value. Only when switching on, it then tries a public parameterless method under one of
        /// three names, then the same on Param_Curve. Returns false when no route applies.
        /// </summary>
        private bool TryReparameterize(IGH_Param param, bool reparameterize)
        {
            try
            {
                var type = param.GetType();

                // Try a boolean property first (common API variants)
                var prop = type.GetProperty("Reparameterize", BindingFlags.Public | BindingFlags.Instance)
                           ?? type.GetProperty("Reparametrize", BindingFlags.Public | BindingFlags.Instance)
                           ?? type.GetProperty("Normalized", BindingFlags.Public | BindingFlags.Instance)
                           ?? type.GetProperty("NormalizeDomain", BindingFlags.Public | BindingFlags.Instance);

                // A property that is not bool or not writable is skipped, and the code falls
                // through to the methods.
                if (prop != null && prop.PropertyType == typeof(bool) && prop.CanWrite)
                {
                    prop.SetValue(param, reparameterize);
                    return true;
                }

                // The methods below can only switch reparameterization on.
                if (!reparameterize) return false;

                // Try method calls
                var method = type.GetMethod("Reparameterize", BindingFlags.Public | BindingFlags.Instance)
                             ?? type.GetMethod("Reparametrize", BindingFlags.Public | BindingFlags.Instance)
                             ?? type.GetMethod("NormalizeDomain", BindingFlags.Public | BindingFlags.Instance);

                // Methods that take parameters are not invoked. If a name has several public
                // overloads, GetMethod throws AmbiguousMatchException, which the outer catch logs
                // and turns into false.
                if (method != null && method.GetParameters().Length == 0)
                {
                    method.Invoke(param, null);
                    return true;
                }

                // Attempt cast to Param_Curve for common curve params
                if (param is Param_Curve pc)
                {
                    try
                    {
                        // Exceptions in this Param_Curve attempt are swallowed, and the method
                        // then falls through to false.
                        var m = typeof(Param_Curve).GetMethod("Reparameterize", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)
                                ?? typeof(Param_Curve).GetMethod("NormalizeDomain", BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                        if (m != null && m.GetParameters().Length == 0)
                        {
                            m.Invoke(pc, null);
                            return true;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"ParameterModifiersValueSetter: Failed to reparameterize '{param.NickName}': {ex.Message}");
                return false;
            }

            // Reached when no property, method or Param_Curve route applied.
            return false;
        }
    }
}
