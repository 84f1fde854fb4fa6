using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.Core.Services
{
    /// <summary>
    /// Extracts Grasshopper runtime messages for the active document.
    /// </summary>
    public class RuntimeMessageService
    {
        private readonly RavenObjectStore _store;

        public RuntimeMessageService(RavenObjectStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Returns formatted runtime error and warning strings for the document.
        /// </summary>
        public (string errors, string warnings) GetRuntimeMessages(GH_Document doc)
        {
            if (doc == null)
                return (string.Empty, string.Empty);

            var errorList = new List<string>();
            var warningList = new List<string>();

            // Track which components have errors and their dependencies
            var componentsWithErrors = new HashSet<Guid>();
            // Maps each component to the top-level objects wired into its inputs; only direct,
            // one-step parents are recorded.
            var componentDependencies = new Dictionary<Guid, List<Guid>>();
            var activeObjects = new List<IGH_ActiveObject>();

            // Only GH_ActiveObject instances are scanned, so passive objects such as groups or
            // scribbles never contribute errors or dependencies.
            foreach (var obj in doc.Objects.OfType<GH_ActiveObject>())
            {
                activeObjects.Add(obj);

                // Check if this component has errors
                var errors = obj.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                // A component counts as erroring only if at least one error text is non-blank, so
                // an empty message list does not hide its downstream nodes.
                if (errors != null && errors.Count > 0)
                {
                    var hasErrors = errors.Any(msg => !string.IsNullOrWhiteSpace(msg));
                    if (hasErrors)
                    {
                        componentsWithErrors.Add(obj.InstanceGuid);
                    }
                }

                // Track dependencies - which components feed into this one
                if (obj is IGH_Component component)
                {
                    // Plain parameters are not IGH_Component, so they get no entry and are always
                    // treated as root errors by IsSourceErrorNode.
                    componentDependencies[obj.InstanceGuid] = new List<Guid>();

                    // Check all input parameters for sources (upstream components)
                    foreach (var param in component.Params.Input)
                    {
                        if (param.Sources != null)
                        {
                            foreach (var source in param.Sources)
                            {
                                // GetTopLevel resolves an output parameter to its owning
                                // component, so the dependency points at the component whose error
                                // state was recorded.
                                var sourceComponent = source.Attributes?.GetTopLevel?.DocObject;
                                if (sourceComponent != null)
                                {
                                    componentDependencies[obj.InstanceGuid].Add(sourceComponent.InstanceGuid);
                                }
                            }
                        }
                    }
                }
            }

            // Find source error nodes (error components with no upstream error components)
            var sourceErrorComponents = new HashSet<Guid>();
            foreach (var componentGuid in componentsWithErrors)
            {
                // With A -> B -> C where A and C err but B does not, C is still reported because
                // only direct parents are checked.
                if (IsSourceErrorNode(componentGuid, componentsWithErrors, componentDependencies))
                {
                    sourceErrorComponents.Add(componentGuid);
                }
            }

            foreach (var obj in activeObjects)
            {
                // Only report messages for source error nodes (errors)
                if (sourceErrorComponents.Contains(obj.InstanceGuid))
                {
                    var errors = obj.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                    if (errors != null && errors.Count > 0)
                    {
                        foreach (var error in errors)
                        {
                            if (!string.IsNullOrWhiteSpace(error))
                            {
                                // Falls back to the InstanceGuid text when the store has no
                                // numeric ID for the object, so every line still names its source.
                                var id = _store.GetId(obj.InstanceGuid);
                                var idPart = id.HasValue ? id.Value.ToString() : obj.InstanceGuid.ToString();
                                errorList.Add($"{error} (Component: {obj.Name}/{obj.NickName}, ID: {idPart})");
                            }
                        }
                    }
                }

                // Get all warning messages (warnings are reported for all components regardless)
                var warnings = obj.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
                if (warnings != null && warnings.Count > 0)
                {
                    foreach (var warning in warnings)
                    {
                        if (!string.IsNullOrWhiteSpace(warning))
                        {
                            var id = _store.GetId(obj.InstanceGuid);
                            var idPart = id.HasValue ? id.Value.ToString() : obj.InstanceGuid.ToString();
                            warningList.Add($"{warning} (Component: {obj.Name}/{obj.NickName}, ID: {idPart})");
                        }
                    }
                }
            }

            // Join messages
            var errorText = errorList.Count > 0 ? string.Join(" | ", errorList) : string.Empty;
            var warningText = warningList.Count > 0 ? string.Join(" | ", warningList) : string.Empty;

            return (errorText, warningText);
        }

        /// <summary>
        /// Returns structured per-node runtime messages for the active document.
        /// </summary>
        public List<NodeRuntimeMessage> GetRuntimeMessagesStructured(GH_Document doc, bool sourceErrorsOnly)
        {
            var messages = new List<NodeRuntimeMessage>();
            if (doc == null)
                return messages;

            var componentsWithErrors = new HashSet<Guid>();
            var componentDependencies = new Dictionary<Guid, List<Guid>>();
            var activeObjects = new List<IGH_ActiveObject>();

            foreach (var obj in doc.Objects.OfType<GH_ActiveObject>())
            {
                activeObjects.Add(obj);

                // Check if this component has errors
                var errors = obj.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                if (errors != null && errors.Count > 0)
                {
                    var hasErrors = errors.Any(msg => !string.IsNullOrWhiteSpace(msg));
                    if (hasErrors)
                    {
                        componentsWithErrors.Add(obj.InstanceGuid);
                    }
                }

                // Track dependencies - which components feed into this one
                if (obj is IGH_Component component)
                {
                    componentDependencies[obj.InstanceGuid] = new List<Guid>();

                    // Check all input parameters for sources (upstream components)
                    foreach (var param in component.Params.Input)
                    {
                        if (param.Sources != null)
                        {
                            foreach (var source in param.Sources)
                            {
                                var sourceComponent = source.Attributes?.GetTopLevel?.DocObject;
                                if (sourceComponent != null)
                                {
                                    componentDependencies[obj.InstanceGuid].Add(sourceComponent.InstanceGuid);
                                }
                            }
                        }
                    }
                }
            }

            // Find source error nodes
            var sourceErrorComponents = new HashSet<Guid>();
            foreach (var componentGuid in componentsWithErrors)
            {
                if (IsSourceErrorNode(componentGuid, componentsWithErrors, componentDependencies))
                {
                    sourceErrorComponents.Add(componentGuid);
                }
            }

            foreach (var obj in activeObjects)
            {
                // Get all error and warning messages
                var errors = obj.RuntimeMessages(GH_RuntimeMessageLevel.Error) ?? new List<string>();
                var warnings = obj.RuntimeMessages(GH_RuntimeMessageLevel.Warning) ?? new List<string>();

                bool hasErrors = errors.Any(m => !string.IsNullOrWhiteSpace(m));
                bool hasWarnings = warnings.Any(m => !string.IsNullOrWhiteSpace(m));

                // If sourceErrorsOnly is true, only include source error nodes (nodes with errors and no erroring upstream nodes)
                // Rationale: errors cascade downstream, so we only report the root cause (source error nodes)
                bool passesSourceFilter = !sourceErrorsOnly || sourceErrorComponents.Contains(obj.InstanceGuid);

                if (hasErrors || hasWarnings)
                {
                    var nodeMsg = new NodeRuntimeMessage
                    {
                        Id = _store.GetId(obj.InstanceGuid),
                        InstanceGuid = obj.InstanceGuid.ToString(),
                        Name = obj.Name,
                        NickName = obj.NickName
                    };

                    // Add errors only if source error filter passed
                    if (hasErrors && passesSourceFilter)
                    {
                        foreach (var error in errors)
                        {
                            if (!string.IsNullOrWhiteSpace(error))
                            {
                                nodeMsg.Errors.Add(error);
                            }
                        }
                    }

                    // Add warnings only if source error filter passed
                    // Rationale: A downstream node can have a warning even if not a source error
                    // If we're in "sourceErrorsOnly" mode, exclude warnings from downstream nodes
                    // Only report warnings from actual source error nodes (the root problem nodes)
                    if (hasWarnings && passesSourceFilter)
                    {
                        foreach (var warning in warnings)
                        {
                            if (!string.IsNullOrWhiteSpace(warning))
                            {
                                nodeMsg.Warnings.Add(warning);
                            }
                        }
                    }

                    // Only add to results if there are messages to report
                    if (nodeMsg.Errors.Count > 0 || nodeMsg.Warnings.Count > 0)
                    {
                        messages.Add(nodeMsg);
                    }
                }
            }

            return messages;
        }

        /// <summary>
        /// Checks if a component with errors is a source of the error by examining if any upstream (source) 
        /// components within the same document also have errors.
        /// Returns true only if no upstream components have errors.
        /// </summary>
        private bool IsSourceErrorNode(Guid componentGuid, HashSet<Guid> componentsWithErrors, Dictionary<Guid, List<Guid>> componentDependencies)
        {
            // Objects without an entry (anything that isn't a component) have no known parents and
            // count as roots.
            if (!componentDependencies.ContainsKey(componentGuid))
                return true;

            var sources = componentDependencies[componentGuid];
            foreach (var sourceGuid in sources)
            {
                // If any upstream component has an error, this is not a source error
                if (componentsWithErrors.Contains(sourceGuid))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Structured runtime message for a single node.
        /// </summary>
        public class NodeRuntimeMessage
        {
            public int? Id { get; set; }
            public string InstanceGuid { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string NickName { get; set; } = string.Empty;
            public List<string> Errors { get; set; } = new List<string>();
            public List<string> Warnings { get; set; } = new List<string>();
        }
    }
}
