using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueRetrievers
{
    /// <summary>
    /// Interface for retrieving values from different types of Grasshopper objects.
    /// Each implementation handles a specific type of parameter or component.
    /// </summary>
    public interface IValueRetriever
    {
        /// <summary>
        /// Determines if this retriever can handle the given object.
        /// </summary>
        /// <param name="component">The component to check</param>
        /// <returns>True if this retriever can read values from the object</returns>
        bool CanHandle(IGH_DocumentObject component);

        /// <summary>
        /// Retrieves the serialized value of the object.
        /// </summary>
        /// <param name="component">The object to read</param>
        /// <returns>JSON object containing the value or error</returns>
        JObject RetrieveValue(IGH_DocumentObject component);
    }
}
