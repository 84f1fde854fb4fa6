using Grasshopper.Kernel;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Interface for setting values to Grasshopper parameters and components.
    /// Implements the same pattern as IValueRetriever but for the setting direction.
    /// </summary>
    public interface IValueSetter
    {
        /// <summary>
        /// Checks if this setter can handle the given parameter.
        /// </summary>
        /// <param name="obj">The GH parameter or component</param>
        /// <param name="value">Value to be set (for context)</param>
        /// <param name="targetParameterName">Specific parameter name (e.g., "x", "y", "z")</param>
        /// <returns>True if this setter can handle the parameter</returns>
        bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName);

        /// <summary>
        /// Attempts to set the value on the given Grasshopper object.
        /// </summary>
        /// <param name="obj">The GH parameter or component</param>
        /// <param name="value">Value to set (string, number, etc.)</param>
        /// <param name="doc">Grasshopper document</param>
        /// <param name="targetParameterName">Specific parameter name (e.g., "x", "y", "z")</param>
        /// <returns>True if successfully set</returns>
        bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName);
    }
}
