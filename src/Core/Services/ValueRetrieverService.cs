using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Expressions;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Raven.Core.Services.ValueRetrievers;

namespace Raven.Core.Services
{
    public class ValueRetrieverService
    {
        private readonly List<IValueRetriever> _orderedRetrievers;

        /// <summary>
        /// Each component is handled by the first retriever in this list whose CanHandle accepts
        /// it, so specific types must come before general ones.
        /// </summary>
        public ValueRetrieverService()
        {
            // The order of retrievers is important for specificity.
            // Add more specific retrievers before more general ones.
            _orderedRetrievers = new List<IValueRetriever>
            {
                new SliderValueRetriever(),
                new PanelValueRetriever(),
                new ToggleValueRetriever(),
                new SwatchValueRetriever(),
                new ConstructPointValueRetriever(),
                new PointValueRetriever(),
                new ScriptValueRetriever(),
                new ExpressionValueRetriever(),
                new GenericValueRetriever() // GenericValueRetriever should be near the end, but before any last-resort handlers.
            };
        }

        /// <summary>
        /// Retrieves the value of a component using the appropriate retriever.
        /// </summary>
        /// <param name="component">The Grasshopper component.</param>
        /// <returns>A JObject containing the component parameters.</returns>
        public JObject RetrieveInternal(IGH_DocumentObject component)
        {
            // A null component gives an empty object instead of an exception.
            if (component == null)
            {
                Log.Debug("[ValueRetrieverService] Component is null. Returning empty JObject.");
                return new JObject();
            }

            foreach (var retriever in _orderedRetrievers)
            {
                if (retriever.CanHandle(component))
                {
                    // If a retriever throws, the loop carries on to later retrievers that can also
                    // handle the component, ending with the generic one.
                    try
                    {
                        return retriever.RetrieveValue(component);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[ValueRetrieverService] Error using retriever {retriever.GetType().Name} for {component.Name} ({component.InstanceGuid}): {ex.Message}. Falling back.");
                        // Don't immediately give up, let it fall through to GenericValueRetriever if it's the next one.
                    }
                }
            }

            // Should ideally not be reached if GenericValueRetriever is always last and can handle any IGH_Component
            Log.Debug($"[ValueRetrieverService] No suitable retriever found for component {component.Name} ({component.InstanceGuid}, Type: {component.GetType().FullName}). This should not happen if GenericValueRetriever is last.");
            // An empty object means nothing could handle the component, or every retriever that
            // could threw.
            return new JObject();
        }
    }
}
