using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using System; // Required for Type, StringComparison
using System.Reflection; // Required for PropertyInfo and BindingFlags

namespace Raven.Core.Services.ValueRetrievers;

/// <summary>
/// Retrieves information specifically for an Expression component.
/// It uses reflection to read its public Expression property.
/// </summary>
public class ExpressionValueRetriever : IValueRetriever
{
    // Constant for detecting the Expression component.
    // Using this prefix to match any variant like Component_Expression_Double within the same namespace.
    private const string ExpressionComponentTypeNamePrefix = "MathComponents.ExpressionComponents.Component_Expression";

    /// <summary>
    /// The prefix match is ordinal and case-sensitive; a type with no full name is rejected.
    /// </summary>
    public bool CanHandle(IGH_DocumentObject component)
    {
        if (component == null)
        {
            return false;
        }
        // Check if the runtime type name of the component starts with the expected prefix.
        string fullTypeName = component.GetType().FullName;
        return fullTypeName != null && fullTypeName.StartsWith(ExpressionComponentTypeNamePrefix);
    }

    public JObject RetrieveValue(IGH_DocumentObject component)
    {
        try
        {
            // Attempt to find and get the value of the "Expression" property using reflection.
            PropertyInfo propertyInfo = component.GetType().GetProperty("Expression", BindingFlags.Public | BindingFlags.Instance);

            if (propertyInfo != null) // Property was found
            {
                // A property that exists but is not a string yields null, and the Expression key
                // is still written.
                string expressionValue = propertyInfo.GetValue(component) as string;
                return new JObject
                {
                    ["Expression"] = expressionValue
                };
            }
            else // Property "Expression" was not found (null)
            {
                Log.Debug($"ExpressionValueRetriever: Could not find 'Expression' property on '{component.NickName}'.");
                // A missing property gives an empty object, not null, so callers can always merge
                // the result.
                return new JObject(); // Return empty on error to avoid breaking overall retrieval.
            }
        }
        catch (Exception ex)
        {
            Log.Error($"ExpressionValueRetriever: Exception retrieving expression for '{component.NickName}': {ex.Message}");
            return new JObject(); // Return empty on error.
        }
    }
}
