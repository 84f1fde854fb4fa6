/*
 * Rewrites a math expression component from a JSON object or plain string, then rebuilds its
 * inputs. CanHandle checks the request, and TrySetValue pulls the expression text out of the
 * value. TrySetValue then removes every existing input and adds one input per variable that
 * ParseVariablesFromExpression finds. Last, it writes the text into the component's public
 * Expression property through reflection and recomputes. Inputs are rebuilt before the property is
 * written, so a missing property still leaves the new inputs in place even though the call returns
 * false.
 */
using System;
using System.Reflection;
using System.Linq; // Required for Where, Distinct, ToList
using System.Collections.Generic; // Required for List
using System.Text.RegularExpressions; // Required for Regex
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueSetters
{
    public class ExpressionValueSetter : IValueSetter
    {
        /// <summary>
        /// Matched with StartsWith against the runtime type's full name, so any type whose full
        /// name begins with this text is accepted too.
        /// </summary>
        private const string ExpressionComponentTypeName = "MathComponents.ExpressionComponents.Component_Expression";
        /// <summary>
        /// An assembly-qualified name: Type.GetType can resolve it only when that assembly can be
        /// found, and returns null otherwise.
        /// </summary>
        private const string VariantParameterTypeName = "MathComponents.ExpressionComponents.VariantParameter, MathComponents";

        /// <summary>
        /// Identifiers in this set are treated as built-ins and never become inputs; the set
        /// compares without regard to case, so "sin" and "PI" are dropped as well.
        /// </summary>
        private static readonly HashSet<string> KnownFunctionsAndConstants = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Pi", "E", "Abs", "Sin", "Cos", "Tan", "ASin", "ACos", "ATan", "Log", "Ln", "Exp", "Sqrt", "Pow",
            "Round", "Floor", "Ceiling", "Integer", "Sign", "Deg", "Rad", "Cot", "Sec", "Csc", "Factorial",
            "Gamma", "LogGamma", "Erf", "Erfc", "Format", "Length", "Item", "If", "Min", "Max", "Sum", "Average"
        };

        /// <summary>
        /// Only whole-component requests are accepted: a named target parameter, a non-matching
        /// type or a value other than JObject or string all give false.
        /// </summary>
        public bool CanHandle(IGH_DocumentObject obj, object? value, string? targetParameterName)
        {
            if (!string.IsNullOrEmpty(targetParameterName))
            {
                return false;
            }

            string? objTypeName = obj?.GetType().FullName;
            if (objTypeName == null || !objTypeName.StartsWith(ExpressionComponentTypeName))
            {
                return false;
            }

            return value is JObject || value is string;
        }

        /// <summary>
        /// Returns each distinct identifier that is not a known function or constant, compared
        /// without case. For "x*Sin(y)+2", the regex matches x, Sin and y (2 cannot start a match),
        /// Sin is dropped, and x and y remain.
        /// </summary>
        private List<string> ParseVariablesFromExpression(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return new List<string>();
            }

            // Regex to find all valid variable names (letters, numbers, underscore, starting with letter/underscore)
            var regex = new Regex(@"\b[a-zA-Z_][a-zA-Z0-9_]*\b");
            var matches = regex.Matches(expression);
            // Case-insensitive set, so "X" and "x" yield a single input.
            var allPotentialVars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in matches)
            {
                allPotentialVars.Add(m.Value);
            }

            // Drop numeric matches and known function names or constants.
            return allPotentialVars.Where(v => !double.TryParse(v, out _) && !KnownFunctionsAndConstants.Contains(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Repeats CanHandle's type and target checks, so a direct call with an unsuited object
        /// still returns false rather than throwing.
        /// </summary>
        public bool TrySetValue(IGH_DocumentObject obj, object? value, GH_Document? doc, string? targetParameterName)
        {
            string? objTypeName = obj?.GetType().FullName;
            if (objTypeName == null || !objTypeName.StartsWith(ExpressionComponentTypeName) || !string.IsNullOrEmpty(targetParameterName))
            {
                return false;
            }

            string? expressionString = null;

            if (value is JObject jsonObj)
            {
                // "Value" is checked before "Expression", so when both are string properties,
                // "Value" wins; keys match without case.
                if (jsonObj.TryGetValue("Value", StringComparison.OrdinalIgnoreCase, out JToken? exprToken) && exprToken.Type == JTokenType.String)
                {
                    expressionString = exprToken.Value<string>();
                }
                else if (jsonObj.TryGetValue("Expression", StringComparison.OrdinalIgnoreCase, out exprToken) && exprToken.Type == JTokenType.String)
                {
                    expressionString = exprToken.Value<string>();
                }
                else
                {
                    Log.Debug($"ExpressionValueSetter: 'Value' or 'Expression' property not found or not a string in JObject for '{obj.NickName}'.");
                    return false;
                }
            }
            else if (value is string strValue)
            {
                expressionString = strValue;
            }
            else
            {
                Log.Debug($"ExpressionValueSetter: Value type '{value?.GetType().FullName ?? "null"}' is not supported for expression '{obj.NickName}'. Expected JObject or string.");
                return false;
            }

            if (expressionString == null)
            {
                Log.Debug($"ExpressionValueSetter: Expression string is null for '{obj.NickName}'. Original value type: {value?.GetType().FullName}");
                return false;
            }

            try
            {
                // Inputs are rebuilt only for components whose inputs list exists; other objects
                // go straight to the property write.
                if (obj is IGH_Component component && component.Params?.Input != null)
                {
                    var parsedVariables = ParseVariablesFromExpression(expressionString);

                    // Clear existing input parameters from the canvas
                    foreach (var existingParam in component.Params.Input.ToList()) // ToList to avoid collection modification issues
                    {
                        // The loop walks a ToList snapshot, because unregistering removes items
                        // from the live list being enumerated.
                        component.Params.UnregisterParameter(existingParam, true); // Use UnregisterParameter
                    }
                    component.Params.OnParametersChanged(); // Notify system of change

                    // Add new parameters based on parsed variables
                    var variantParamType = Type.GetType(VariantParameterTypeName);
                    // When the type cannot be loaded, the old inputs stay removed and no new ones
                    // are added, but the expression is still written below.
                    if (variantParamType != null)
                    {
                        foreach (var varName in parsedVariables)
                        {
                            // Create a VariantParameter instance
                            var paramInstance = Activator.CreateInstance(variantParamType) as IGH_Param;
                            if (paramInstance != null)
                            {
                                paramInstance.Name = varName;
                                paramInstance.NickName = varName;
                                component.Params.RegisterInputParam(paramInstance);
                            }
                            else
                            {
                                Log.Debug($"ExpressionValueSetter: Failed to create instance of '{VariantParameterTypeName}' for variable '{varName}'.");
                            }
                        }
                        // The second change notice is raised only when at least one variable was
                        // found; for an expression with no variables, the notice at the top of the
                        // rebuild is the only one.
                        if (parsedVariables.Any())
                        {
                            component.Params.OnParametersChanged(); // Call again to finalize param changes
                        }
                    }
                    else
                    {
                        Log.Debug($"ExpressionValueSetter: Could not load type '{VariantParameterTypeName}'. Dynamic inputs cannot be created.");
                    }
                }

                // Reflection reaches a public instance property named Expression, so the component
                // type needs no compile-time reference.
                PropertyInfo? exprProperty = obj.GetType().GetProperty("Expression", BindingFlags.Public | BindingFlags.Instance);
                if (exprProperty != null)
                {
                    exprProperty.SetValue(obj, expressionString);
                    // Recompute is true here, unlike the input rebuild, so the new expression is
                    // evaluated right away.
                    obj.ExpireSolution(recompute: true); // Recompute to apply expression
                    return true;
                }
                else
                {
                    Log.Debug($"ExpressionValueSetter: Could not find 'Expression' property on '{obj.NickName}'.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception during the rebuild or property write gives false, and input
                // changes made before it are not undone.
                Log.Error($"ExpressionValueSetter: Exception setting expression for '{obj.NickName}': {ex.Message}");
                return false;
            }
        }
    }
}
