/*
 * Applies a batch of node edits and deletions to a Grasshopper document and returns a compact JSON
 * report of what was created, updated, deleted and substituted. PerformEdit runs a fixed pipeline:
 * deletions, creation or reuse of canvas objects keyed by integer IDs kept in RavenObjectStore,
 * node and parameter properties, a solve, wiring, selective layout and a final solve. The steps
 * share per-call state through dictionaries handed down the pipeline, chiefly processedNodes,
 * which maps each DTO ID to its canvas object and is how later steps find targets and sources.
 * Parameter names resolve through a cascade of exact, positional and fuzzy strategies, and every
 * substitution is recorded as a text signal and summarized in the result message.
 */
using static Grasshopper.Instances;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Core.Dto;
using Raven.Core.Dto.GraphQueries;
using Raven.Core.Services.ValueSetters;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Raven.Core.Services
{
    /// <summary>
    /// Service that handles graph editing operations from EditScript nodes.
    /// </summary>
    public class GraphEditorService
    {
        /// <summary>
        /// Maps integer node IDs to instance GUIDs and also holds tags, group IDs and stored layout
        /// positions. Every lookup of an existing node by ID goes through it, and entries are
        /// added, remapped or removed as nodes are created, reused and deleted during an edit.
        /// </summary>
        private readonly RavenObjectStore _store;
        /// <summary>
        /// Turns a requested component name into a type GUID plus an optional message; a message
        /// starting with "Component fallback" means a different component than the one named was
        /// matched.
        /// </summary>
        private readonly ComponentLocatorService _componentLocator;
        /// <summary>
        /// Computes target positions for touched nodes in LayoutProcessedNodes; the static
        /// RelayoutDocument builds its own layout service instead of using this one.
        /// </summary>
        private readonly CanvasLayoutService _canvasLayoutService;
        /// <summary>
        /// Writes Internal values, modifiers and cluster contents; its boolean result decides
        /// whether an error, a warning or a fallback path follows in the calling step.
        /// </summary>
        private readonly SetValueService _setValueService;

        /// <summary>
        /// One machine-readable status line plus the node IDs worth inspecting for it. Signal texts
        /// are compared ordinally in DeduplicateSignals and parsed back by the FormatLegacy
        /// regexes, so their word order and quoting must stay in step with those patterns.
        /// </summary>
        private sealed class EditSignal
        {
            public EditSignal(string text, params int[] inspectNodeIds)
            {
                Text = text ?? string.Empty;
                // Only positive IDs are kept and repeats dropped, in first-seen order; for example
                // (3, 0, 3, -2, 7) gives [3, 7]. A null array yields an empty list rather than
                // null, so readers never need a null check.
                InspectNodeIds = inspectNodeIds?
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList() ?? new List<int>();
            }

            public string Text { get; }
            public List<int> InspectNodeIds { get; }
        }

        /// <summary>
        /// Constructs a GraphEditorService with required dependencies.
        /// </summary>
        /// <param name="store">The persistent object store.</param>
        /// <param name="componentLocator">The component locator.</param>
        /// <param name="canvasLayoutService">The canvas layout service.</param>
        /// <param name="setValueService">The value setter façade.</param>
        public GraphEditorService(
            RavenObjectStore store,
            ComponentLocatorService componentLocator,
            CanvasLayoutService canvasLayoutService,
            SetValueService setValueService)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _componentLocator = componentLocator ?? throw new ArgumentNullException(nameof(componentLocator));
            _canvasLayoutService = canvasLayoutService ?? throw new ArgumentNullException(nameof(canvasLayoutService));
            _setValueService = setValueService ?? throw new ArgumentNullException(nameof(setValueService));
        }

        /// <summary>
        /// Static view of one snippet node taken from its DTO: which subgraph IDs belong to it and,
        /// once EnsureSnippetRelays has run, which store IDs its boundary relays received under
        /// each declared input and output name.
        /// </summary>
        private sealed class SnippetDefinition
        {
            public SnippetDefinition(NodeDto definition)
            {
                Definition = definition ?? throw new ArgumentNullException(nameof(definition));
                NormalizedGroupId = string.Empty;
                // Null subgraph entries are skipped and duplicate IDs collapse in the set;
                // EnsureSnippetRelays later adds the relay IDs to this same set.
                SubgraphNodeIds = definition.Subgraph?
                    .Where(n => n != null)
                    .Select(n => n.ID)
                    .ToHashSet() ?? new HashSet<int>();
            }

            public NodeDto Definition { get; }
            public string NormalizedGroupId { get; }
            public HashSet<int> SubgraphNodeIds { get; }
            /// <summary>
            /// Relay name lookups here and in SnippetContext ignore case, so "Pts" and "pts"
            /// resolve to the same relay entry.
            /// </summary>
            public Dictionary<string, int> InputRelayIds { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, int> OutputRelayIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Live canvas state for one snippet during a single edit: its group, the member objects
        /// found or created, indexes over them by GUID and by store ID, and its boundary relays
        /// keyed by name. ConnectProcessedNodes reads the input and output relay maps to route
        /// wires across the snippet edge.
        /// </summary>
        private sealed class SnippetContext
        {
            public SnippetContext(NodeDto definition)
            {
                Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            }

            public NodeDto Definition { get; }
            public GH_Group Group { get; set; }
            public List<IGH_DocumentObject> Members { get; } = new();
            public HashSet<Guid> MemberGuids { get; } = new();
            public HashSet<int> MemberIds { get; } = new();
            public Dictionary<int, IGH_DocumentObject> MembersById { get; } = new();
            public Dictionary<string, IGH_Param> RelaysByName { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, IGH_Param> InputRelays { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, IGH_Param> OutputRelays { get; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, int> RelaySimpleIds { get; } = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Placeholder relay IDs count downward from -1000, so they stay out of the positive
            /// range that PerformEdit reports as created, updated, deleted or orphaned.
            /// </summary>
            private int _nextRelaySimpleId = -1000;

            public void AddMember(IGH_DocumentObject member, RavenObjectStore store)
            {
                if (member == null)
                {
                    return;
                }

                // MemberGuids is the duplicate guard: a second call with the same object changes
                // nothing, which lets EnsureSnippetRelays re-add every relay at the end without
                // doubling entries in Members.
                if (!MemberGuids.Add(member.InstanceGuid))
                {
                    return;
                }

                Members.Add(member);
                // Assigns a store ID on first sight, so joining a snippet also registers the
                // object in RavenObjectStore.
                var simpleId = store.GetOrAssignId(member.InstanceGuid);
                MemberIds.Add(simpleId);
                MembersById[simpleId] = member;
            }

            /// <summary>
            /// Returns a stable placeholder per relay name within this context: the first new name
            /// gets -1000, the next -1001, and asking again for an earlier name returns its cached
            /// value instead of a fresh one.
            /// </summary>
            public int EnsureRelaySimpleId(string name)
            {
                if (RelaySimpleIds.TryGetValue(name, out var existing))
                {
                    return existing;
                }

                var id = _nextRelaySimpleId--;
                RelaySimpleIds[name] = id;
                return id;
            }

            /// <summary>
            /// Overwrites the cached ID once the store has assigned a real one, so later
            /// EnsureRelaySimpleId calls for this name return the stored ID.
            /// </summary>
            public void UpdateRelaySimpleId(string name, int id)
            {
                RelaySimpleIds[name] = id;
            }

            /// <summary>
            /// Output relays carry data out of the snippet. A null or blank name returns null
            /// before the lookup, since a null key would make TryGetValue throw.
            /// </summary>
            public IGH_Param GetOutputRelay(string paramName)
            {
                if (string.IsNullOrWhiteSpace(paramName))
                {
                    return null;
                }

                return OutputRelays.TryGetValue(paramName, out var relay) ? relay : null;
            }

            /// <summary>
            /// Same lookup as GetOutputRelay, over the relays that carry data into the snippet.
            /// </summary>
            public IGH_Param GetInputRelay(string paramName)
            {
                if (string.IsNullOrWhiteSpace(paramName))
                {
                    return null;
                }

                return InputRelays.TryGetValue(paramName, out var relay) ? relay : null;
            }
        }

        /// <summary>
        /// Performs graph edits on the specified Grasshopper document.
        /// </summary>
        /// <param name="doc">The Grasshopper document to edit.</param>
        /// <param name="nodes">The node definitions to apply.</param>
        /// <param name="deletions">The deletion definitions to apply.</param>
        /// <param name="parentClusterIdForSubgraph">The parent cluster ID for subgraph context resolution. Used to resolve connections from subgraph nodes to parent cluster relay nodes (ID < 0).</param>
        /// <returns>A compact JSON string that encodes edit metadata for the host node.</returns>
        public string PerformEdit(GH_Document doc, IEnumerable<NodeDto> nodes, IEnumerable<DeletionDto> deletions, int? parentClusterIdForSubgraph = null)
            => PerformEdit(doc, nodes, deletions, parentClusterIdForSubgraph, relayoutEntireGraph: false);

        /// <summary>
        /// Performs graph edits on the specified Grasshopper document.
        /// </summary>
        /// <param name="doc">The Grasshopper document to edit.</param>
        /// <param name="nodes">The node definitions to apply.</param>
        /// <param name="deletions">The deletion definitions to apply.</param>
        /// <param name="parentClusterIdForSubgraph">The parent cluster ID for subgraph context resolution. Used to resolve connections from subgraph nodes to parent cluster relay nodes (ID < 0).</param>
        /// <param name="relayoutEntireGraph">When true, recomputes layout for the entire graph. When false, relays out only touched nodes (newly created + connection-modified). Set to true when performing large edits intentionally.</param>
        /// <returns>A compact JSON string that encodes edit metadata for the host node.</returns>
        public string PerformEdit(GH_Document doc, IEnumerable<NodeDto> nodes, IEnumerable<DeletionDto> deletions, int? parentClusterIdForSubgraph, bool relayoutEntireGraph)
        {
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }

            // Accumulators filled by every pipeline step. errorMessages drives the status and the
            // message text, while the signal lists hold one-line machine-readable records for
            // fallbacks, type swaps and failures.
            var errorMessages = new List<string>();
            var failureSignals = new List<EditSignal>();
            var componentFallbackSignals = new List<EditSignal>();
            var paramFallbackSignals = new List<EditSignal>();
            var typeSwapSignals = new List<EditSignal>();
            var deletedNodeIds = new List<int>();

            // Clean up stale mappings before processing
            _store.Cleanup();

            // Store processed nodes by their DTO ID for cross-referencing in connections
            var processedNodes = new Dictionary<int, IGH_DocumentObject>();
            // IDs of objects created in this call, recorded after creation so placeholder IDs are
            // already replaced by store IDs; used to split created from updated nodes and to force
            // layout of new nodes.
            var trulyNewNodeIds = new HashSet<int>();
            var snippetDefinitions = new List<SnippetDefinition>();
            // snippetContexts is keyed by snippet ID and snippetMemberLookup by member ID, so a
            // connection can tell both which snippet a source ID names and whether the current
            // node lives inside that same snippet.
            var snippetContexts = new Dictionary<int, SnippetContext>();
            var snippetMemberLookup = new Dictionary<int, SnippetContext>();

            // The worklist drops duplicate positive IDs (first one wins) and expands snippet
            // members, so every later step iterates over it rather than the raw node list.
            var nodeWorklist = PrepareNodeWorklist(nodes, snippetDefinitions);

            // STEP 1: Process deletions first (before creating new nodes)
            ProcessDeletions(doc, deletions, errorMessages, deletedNodeIds, failureSignals);

            // STEP 2: Process nodes - phase 1: create the components
            if (nodeWorklist.Count > 0)
            {
                // Each worklist entry takes one of three paths: a properties-only edit of an
                // existing node, reuse of a mapped node whose type matches, or creation of a new
                // instance.
                foreach (var nodeDto in nodeWorklist)
                {
                    // Skip Name/ID processing for properties-only edits (no name provided)
                    if (string.IsNullOrWhiteSpace(nodeDto.Name) && nodeDto.ID > 0)
                    {
                        // Properties-only edit: find existing component by ID
                        var existingGuid = _store.GetGuid(nodeDto.ID);
                        // A properties-only edit needs both a store mapping and a live canvas
                        // object; failing either falls through to the error below.
                        if (existingGuid.HasValue)
                        {
                            var existingComp = doc.FindObject(existingGuid.Value, true);
                            if (existingComp != null)
                            {
                                // Pre-clear input sources that will be connected to avoid stale connections
                                // This handles the case where connections with default ParamName (empty -> "first input/output")
                                // don't get cleared because Raven was only clearing sources for matching ParamName
                                if (nodeDto.Inputs != null)
                                {
                                    // Only inputs that carry a Connections list are cleared,
                                    // losing all their sources at once, so wiring in
                                    // ConnectProcessedNodes rebuilds them from the DTO; inputs
                                    // without a Connections list keep their wires.
                                    foreach (var paramDto in nodeDto.Inputs)
                                    {
                                        if (paramDto?.Connections != null)
                                        {
                                            var inputParam = FindParamByNameOrNickName(existingComp, paramDto.Name, true, errorMessages);
                                            if (inputParam != null)
                                            {
                                                inputParam.RemoveAllSources();
                                            }
                                        }
                                    }
                                }

                                // Apply node-level properties only (parameter modifiers/internals are handled separately; merge is not supported)
                                ApplyNodeLevelProperties(doc, existingComp, nodeDto, errorMessages, failureSignals);

                                // Registering the existing object under its DTO ID lets parameter
                                // processing and wiring find it; it is not added to
                                // trulyNewNodeIds, so the payload reports it as updated.
                                processedNodes[nodeDto.ID] = existingComp;
                                continue; // Skip to next node
                            }
                        }
                        // Reached when the ID has no mapping or the mapped object is gone from the
                        // canvas; the node then takes no part in any later step.
                        errorMessages.Add($"Node Error (ID {nodeDto.ID}): Name is empty and no existing component found with this ID on the canvas.");
                        AddNodeFailure(failureSignals, nodeDto.ID, nodeDto.Name, "component_not_found");
                        continue;
                    }

                    // Name resolution may succeed with a substitute type; the message then tells a
                    // fallback apart from an exact match.
                    var (actualComponentTypeGuidNullable, message) = _componentLocator.GetComponentGuid(nodeDto.Name);

                    if (!actualComponentTypeGuidNullable.HasValue)
                    {
                        var failureMessage = !string.IsNullOrWhiteSpace(message) ? message : $"Component type '{nodeDto.Name}' not found";
                        errorMessages.Add($"Node Error (ID {nodeDto.ID} '{nodeDto.Name}'): {failureMessage}");
                        AddNodeFailure(failureSignals, nodeDto.ID, nodeDto.Name, "component_not_found");
                        continue;
                    }

                    // Fallback text is the only way the locator reports a substitution. The
                    // matched name is cut out of the message, and the requested name is reused
                    // when it cannot be parsed.
                    if (!string.IsNullOrWhiteSpace(message) && message.StartsWith("Component fallback"))
                    {
                        var matchedComponentName = ExtractMatchedComponentName(message);
                        componentFallbackSignals.Add(new EditSignal($"component_fallback {nodeDto.ID} {QuoteExact(nodeDto.Name)} -> {QuoteExact(matchedComponentName ?? nodeDto.Name)}", nodeDto.ID));
                    }

                    var componentTypeGuid = actualComponentTypeGuidNullable.Value;

                    bool shouldAttemptCreation;
                    // Returns the reusable existing object, or null with shouldAttemptCreation set
                    // when a new instance is needed; every null return in that method also sets
                    // the flag, and a non-null return leaves it false.
                    var componentObject = TryHandleExistingComponentOrPrepareForCreation(
                        doc, nodeDto, componentTypeGuid, errorMessages, out shouldAttemptCreation);

                    if (shouldAttemptCreation && componentObject == null)
                    {
                        // Creation maps the new object to the DTO ID, or assigns a store ID and
                        // writes it back into nodeDto.ID when the DTO ID was a placeholder, so the
                        // ID used in the lines below is already the final one.
                        componentObject = TryCreateAndMapComponent(doc, nodeDto, componentTypeGuid, errorMessages, failureSignals);
                        if (componentObject != null)
                        {
                            // Only genuinely created objects count as new; reused ones are
                            // reported as updated.
                            trulyNewNodeIds.Add(nodeDto.ID);
                        }
                    }

                    // A failed creation leaves the node out of processedNodes, which removes it
                    // from parameter processing, wiring and layout in later steps; the failure is
                    // already in errorMessages.
                    if (componentObject != null)
                    {
                        // Apply parameter properties immediately if they are provided with the Input,
                        // so that they are present when the component emits its own Completed event during doc.NewSolution().
                        ApplyNodeLevelProperties(doc, componentObject, nodeDto, errorMessages, failureSignals);
                        processedNodes[nodeDto.ID] = componentObject;
                    }
                }
            }

            // STEP 2.25: Build snippet contexts (relays + groups) before connecting nodes
            if (snippetDefinitions.Count > 0)
            {
                // Runs after creation so members and relays resolve to live objects, and before
                // wiring so ConnectProcessedNodes can route boundary connections through the
                // relays.
                BuildSnippetContexts(doc, snippetDefinitions, processedNodes, snippetContexts, snippetMemberLookup);
            }

            // STEP 2.5: Process parameter properties (AFTER components are created, but BEFORE solution)
            // This ensures saved values (via Internal) on disconnected parameters exist when the component calculates its solution.
            ProcessParameterProperties(doc, nodeWorklist, processedNodes, errorMessages, paramFallbackSignals, failureSignals);

            // STEP 3: Solve Grasshopper network so that components are Initialized and have their Params populated
            doc.NewSolution(false);

            // STEP 3.5: Capture pre-wire connection state for existing nodes to avoid heavy relayout when only params/metadata changed
            var preWireConnections = CaptureConnectionState(processedNodes, trulyNewNodeIds);

            // STEP 4: Wire connections
            ConnectProcessedNodes(doc, nodeWorklist, processedNodes, snippetContexts, snippetMemberLookup, errorMessages, paramFallbackSignals, typeSwapSignals, failureSignals, parentClusterIdForSubgraph);

            // STEP 5.25: Apply snippet definitions (group membership + relay layout)
            if (snippetDefinitions.Count > 0)
            {
                // Membership is computed from context.Members, which includes the relays added
                // while building contexts; the group is then mapped to the snippet ID and laid
                // out.
                ApplySnippetDefinitions(doc, snippetDefinitions, snippetContexts, processedNodes, errorMessages);
            }

            // STEP 5.5: Detect which existing nodes had connection changes
            var nodesWithConnectionChanges = DetectConnectionChanges(processedNodes, trulyNewNodeIds, preWireConnections);

            // STEP 6: Determine which nodes need layout
            // - relayoutEntireGraph=true: relayout all nodes (intentional large edits)
            // - relayoutEntireGraph=false: only relayout touched nodes (newly created + connection-modified)
            var nodesToLayout = new Dictionary<int, IGH_DocumentObject>();
            // A node is laid out only if it is new or its set of neighbouring objects changed
            // during wiring; an existing node whose only change is a value or a nickname is left
            // out of nodesToLayout.
            foreach (var kvp in processedNodes)
            {
                if (trulyNewNodeIds.Contains(kvp.Key) || nodesWithConnectionChanges.Contains(kvp.Key))
                {
                    nodesToLayout[kvp.Key] = kvp.Value;
                }
                // Existing nodes without connection changes are not added - they'll keep their Raven layout position
            }

            // STEP 7: Layout nodes (layout service + Raven persistence)
            LayoutProcessedNodes(doc, nodeWorklist, nodesToLayout, trulyNewNodeIds, errorMessages, relayoutEntireGraph);

            // STEP 8: Final solve
            doc.NewSolution(false);

            // STEP 8.5: Build compact status metadata for the host MCP node
            var componentFallbackSignalsDeduped = DeduplicateSignals(componentFallbackSignals);
            // Deduplication is by exact text, so two identical fallbacks for the same node and
            // parameter collapse to one entry in the message and in the overflow counts below.
            var paramFallbackSignalsDeduped = DeduplicateSignals(paramFallbackSignals);
            // Any entry in errorMessages, including warnings such as conversion notes drained in
            // ApplyNodeLevelProperties, makes the status partial.
            var hasErrors = errorMessages.Any();
            var hasComponentFallbacks = componentFallbackSignalsDeduped.Any();
            var hasParamFallbacks = paramFallbackSignalsDeduped.Any();
            // Every processed component and param adds its incoming and outgoing wire counts. A
            // wire between two processed objects is thus counted from both ends and halved in the
            // payload: A feeding B adds 1 at A's output and 1 at B's input, giving 2, reported as
            // 1.
            var totalConnections = 0;
            var orphanedNodeIds = new List<int>();
            foreach (var kvp in processedNodes)
            {
                var obj = kvp.Value;
                if (obj is IGH_Component component)
                {
                    totalConnections += component.Params.Input.Sum(p => p.SourceCount);
                    totalConnections += component.Params.Output.Sum(p => p.Recipients.Count);

                    var hasInputs = component.Params.Input.Any(p => p.SourceCount > 0);
                    var hasOutputs = component.Params.Output.Any(p => p.Recipients.Count > 0);
                    // A component with no input parameters at all is treated as a data source and
                    // never flagged as orphaned, even when its outputs are unused.
                    var isDataComponent = component.Params.Input.Count == 0;

                    // Only positive IDs are checked, so objects kept under negative IDs, such as
                    // snippet relays, never appear in the orphan list.
                    if (kvp.Key > 0 && !hasInputs && !hasOutputs && !isDataComponent)
                    {
                        orphanedNodeIds.Add(kvp.Key);
                    }
                }
                else if (obj is IGH_Param param)
                {
                    totalConnections += param.SourceCount + param.Recipients.Count;
                    // A standalone param, including a relay, counts as orphaned when it has
                    // neither sources nor recipients.
                    if (kvp.Key > 0 && param.SourceCount == 0 && param.Recipients.Count == 0)
                    {
                        orphanedNodeIds.Add(kvp.Key);
                    }
                }
            }

            // Each ID list keeps positive values only and is sorted ascending, so placeholder IDs
            // never reach the payload.
            var createdNodeIds = trulyNewNodeIds
                .Where(id => id > 0)
                .Distinct()
                .OrderBy(id => id)
                .ToList();
            // Updated means processed but not created in this call, which covers both
            // properties-only edits and reused nodes.
            var updatedNodeIds = processedNodes.Keys
                .Where(id => id > 0 && !trulyNewNodeIds.Contains(id))
                .Distinct()
                .OrderBy(id => id)
                .ToList();
            var deletedIds = deletedNodeIds
                .Where(id => id > 0)
                .Distinct()
                .OrderBy(id => id)
                .ToList();
            var orphanIds = orphanedNodeIds
                .Distinct()
                .OrderBy(id => id)
                .ToList();

            // The message opening depends on the mix of problems: errors plus fallbacks, errors
            // only, or fallbacks only; with none of them a fixed success sentence is used.
            string statusMessage = null;
            if (hasErrors || hasComponentFallbacks || hasParamFallbacks)
            {
                var msgBuilder = new StringBuilder();
                if (hasErrors && (hasComponentFallbacks || hasParamFallbacks))
                {
                    msgBuilder.Append("EditScript graph edit returned errors and warnings: ");
                }
                else if (hasErrors)
                {
                    msgBuilder.Append("EditScript graph edit returned errors: ");
                }
                else
                {
                    msgBuilder.Append("EditScript graph edit applied with warnings: ");
                }

                if (hasErrors)
                {
                    msgBuilder.Append("Errors: ");
                    foreach (var error in errorMessages)
                    {
                        msgBuilder.Append(error).Append("; ");
                    }
                }

                if (hasComponentFallbacks)
                {
                    msgBuilder.Append("Component fallbacks: ");
                    int componentFallbackIndex = 0;
                    // At most ten component fallbacks are listed and the rest reported as a count;
                    // for example 13 deduplicated entries print ten followed by ", ...and 3 more".
                    foreach (var summary in componentFallbackSignalsDeduped.Take(10))
                    {
                        if (componentFallbackIndex > 0)
                        {
                            msgBuilder.Append(", ");
                        }
                        msgBuilder.Append(FormatLegacyComponentFallback(summary));
                        componentFallbackIndex++;
                    }
                    if (componentFallbackSignalsDeduped.Count > 10)
                    {
                        msgBuilder.Append($", ...and {componentFallbackSignalsDeduped.Count - 10} more");
                    }
                    msgBuilder.Append(". May create unintended node, use Component Search if unsure. ");
                }

                if (hasParamFallbacks)
                {
                    msgBuilder.Append("Param fallbacks: ");
                    int fallbackIndex = 0;
                    // Empty formatted strings are filtered before Take(10), while the overflow
                    // count below uses the full deduplicated count.
                    foreach (var summary in paramFallbackSignalsDeduped
                        .Select(FormatLegacyParamFallback)
                        .Where(m => !string.IsNullOrWhiteSpace(m))
                        .Take(10))
                    {
                        if (fallbackIndex > 0)
                        {
                            msgBuilder.Append("; ");
                        }
                        msgBuilder.Append(summary);
                        fallbackIndex++;
                    }
                    if (paramFallbackSignalsDeduped.Count > 10)
                    {
                        msgBuilder.Append($"; ...and {paramFallbackSignalsDeduped.Count - 10} more");
                    }
                    msgBuilder.Append(". Use graph navigation tools if unsure. ");
                }

                if (hasErrors)
                {
                    msgBuilder.Append("For error debugging, consider tracing data flow through the script. ");
                }

                // The joined errors only go to the debug log; the message built above already
                // lists each error followed by "; ".
                var aggregated = string.Join(" | ", errorMessages);
                if (hasErrors)
                {
                    Log.Debug("[GraphEditorService] EditScript issues: " + aggregated);
                }

                statusMessage = msgBuilder.ToString();
            }
            else
            {
                statusMessage = "EditScript graph edit applied.";
            }

            // Anonymous object serialized by Json.NET. total_connections halves the wire count
            // from the loop above, and type_swaps and the orphan fields are null when empty, which
            // Json.NET writes as JSON null under default settings.
            var payload = new
            {
                action = "EditScript",
                status = hasErrors ? "partial" : "success",
                message = statusMessage,
                created_count = createdNodeIds.Count,
                updated_count = updatedNodeIds.Count,
                deleted_count = deletedIds.Count,
                created_ids = createdNodeIds,
                updated_ids = updatedNodeIds,
                deleted_ids = deletedIds,
                total_connections = totalConnections / 2,
                // Each entry names a requested source output that was replaced by another output of
                // a type the target accepts.
                type_swaps = typeSwapSignals.Any() ? DeduplicateSignals(typeSwapSignals).Select(s => s.Text).ToList() : null,
                orphaned_node_ids = orphanIds.Any() ? orphanIds : null,
                orphan_warning = orphanIds.Any()
                    ? $"{orphanIds.Count} node(s) have 0 connections (IDs: {string.Join(", ", orphanIds.Take(5))}). Consider using ScriptNavSearch to inspect these nodes or delete them if unintended."
                    : null
            };

            Log.Debug($"[GraphEditorService] EditScript response: status={payload.status}, created_ids=[{string.Join(",", createdNodeIds)}], updated_ids=[{string.Join(",", updatedNodeIds)}], deleted_ids=[{string.Join(",", deletedIds)}]");
            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>
        /// Recomputes the layout for every object on the document and applies the resulting positions.
        /// </summary>
        /// <param name="doc">The Grasshopper document to lay out.</param>
        public static void RelayoutDocument(GH_Document doc)
        {
            // Unlike PerformEdit, this lays out every object in the document in one pass and does
            // not read or write stored positions.
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }

            // A fresh layout service is used because the method is static and has no access to the
            // injected one.
            var layoutService = new CanvasLayoutService();

            // Attributes are created first so the layout service can read a pivot for every
            // object.
            foreach (var docObj in doc.Objects)
            {
                if (docObj.Attributes == null)
                {
                    docObj.CreateAttributes();
                }
            }

            // Throwaway IDs numbered 1 to N in document order; they are local to this call and
            // never written to the store.
            var nodesById = new Dictionary<int, IGH_DocumentObject>();
            var nextId = 0;
            foreach (var docObj in doc.Objects)
            {
                nodesById[++nextId] = docObj;
            }

            // No ravenPositionedGuids set, so every object gets a new position regardless of
            // stored Raven positions.
            var layoutPositions = layoutService.recomputeLayoutAll(
                Enumerable.Empty<NodeDto>(), doc, nodesById,
                ravenPositionedGuids: null, mode: LayoutMode.Incremental);

            // ToDictionary needs unique instance GUIDs; a repeated GUID throws ArgumentException.
            var guidToComponent = doc.Objects.ToDictionary(o => o.InstanceGuid, o => o);

            // Positions are applied to the canvas only; unlike LayoutProcessedNodes nothing is
            // saved with SetRavenPosition, so stored positions keep their old values.
            foreach (var kvp in layoutPositions)
            {
                if (guidToComponent.TryGetValue(kvp.Key, out var component))
                {
                    if (component.Attributes == null)
                    {
                        component.CreateAttributes();
                    }
                    component.Attributes.Pivot = new PointF(kvp.Value.X, kvp.Value.Y);
                    component.Attributes.ExpireLayout();
                }
            }

            doc.NewSolution(false);
        }

        /// <summary>
        /// Deletes each requested node by ID, first from the top-level document and then from
        /// cluster inner documents. A miss still clears the ID mapping and tag, so the store keeps
        /// no entry for a node that is gone, and is reported as an error with a delete_missing
        /// signal.
        /// </summary>
        private void ProcessDeletions(GH_Document doc, IEnumerable<DeletionDto> deletions, List<string> errorMessages, List<int> deletedNodeIds, List<EditSignal> failureSignals)
        {
            if (deletions == null)
            {
                return;
            }

            foreach (var deletion in deletions)
            {
                if (deletion == null)
                {
                    continue;
                }

                var deleted = false;
                // The ID must have a store mapping and the object must still be on the canvas; a
                // mapping to a removed object falls through to the cluster search.
                var guid = _store.GetGuid(deletion.Id);
                if (guid.HasValue)
                {
                    var docObj = doc.FindObject(guid.Value, true);
                    if (docObj != null)
                    {
                        doc.RemoveObject(docObj, true);
                        _store.RemoveById(deletion.Id);
                        _store.ClearTag(deletion.Id);
                        deleted = true;
                        // Only positive IDs reach the payload's deleted list, though the store
                        // entry is cleared for any ID.
                        if (deletion.Id > 0)
                        {
                            deletedNodeIds.Add(deletion.Id);
                        }
                    }
                }

                if (!deleted)
                {
                    // Node may live inside a cluster's inner document
                    deleted = ProcessDeletionsInClusters(doc, deletion, errorMessages);
                    if (deleted && deletion.Id > 0)
                    {
                        deletedNodeIds.Add(deletion.Id);
                    }
                }

                if (!deleted)
                {
                    // Stale or unknown IDs are purged from the store even though nothing was
                    // removed from a canvas.
                    _store.RemoveById(deletion.Id);
                    _store.ClearTag(deletion.Id);
                    errorMessages.Add($"Delete Error (ID {deletion.Id}): Node not found on canvas.");
                    AddDeleteFailure(failureSignals, deletion.Id, "delete_missing");
                }
            }
        }

        /// <summary>
        /// Depth-first search through cluster inner documents for the object mapped to the deletion
        /// ID. It returns true on the first removal and descends into nested clusters within each
        /// cluster before moving on to the next sibling cluster.
        /// </summary>
        private bool ProcessDeletionsInClusters(GH_Document doc, DeletionDto deletion, List<string> errorMessages)
        {
            // ToList snapshots the cluster list so removals during the recursive search cannot
            // disturb this enumeration.
            foreach (var cluster in doc.Objects.OfType<GH_Cluster>().ToList())
            {
                GH_Document clusterDoc = null;
                // Any exception from reading the inner document is swallowed and the cluster is
                // skipped, the same as a null result.
                try
                {
                    clusterDoc = cluster.Document(null);
                }
                catch
                {
                }

                if (clusterDoc == null)
                {
                    continue;
                }

                // The same store GUID is searched in each inner document, since one store ID space
                // covers both the top level and cluster contents.
                var guid = _store.GetGuid(deletion.Id);
                if (guid.HasValue)
                {
                    var docObj = clusterDoc.FindObject(guid.Value, true);
                    if (docObj != null)
                    {
                        // As in top-level deletion, the ID mapping and tag are cleared.
                        clusterDoc.RemoveObject(docObj, false);
                        _store.RemoveById(deletion.Id);
                        _store.ClearTag(deletion.Id);
                        Log.Debug($"[GraphEditorService] Deleted node ID {deletion.Id} from cluster '{cluster.NickName}' inner document");
                        return true;
                    }
                }

                // Nested clusters are searched before the next sibling cluster of this document.
                if (ProcessDeletionsInClusters(clusterDoc, deletion, errorMessages))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the list that every later step iterates. Null entries are dropped, a positive ID
        /// is kept only the first time it appears, and every ID at or below zero is kept. For
        /// example IDs 5, 5, -1, -1 yield 5, -1, -1, with the second 5 discarded whole, including
        /// its inputs and outputs.
        /// </summary>
        private List<NodeDto> PrepareNodeWorklist(IEnumerable<NodeDto> nodes, List<SnippetDefinition> snippetDefinitions)
        {
            var result = new List<NodeDto>();
            var seenIds = new HashSet<int>();

            if (nodes == null)
            {
                return result;
            }

            foreach (var nodeDto in nodes)
            {
                if (nodeDto == null)
                {
                    continue;
                }

                // Snippet DTOs are not placed in the worklist themselves; their subgraph members
                // are, under the same first-ID-wins rule, and the snippet ID is reserved so a
                // later plain node with that ID is dropped.
                if (IsSnippetNode(nodeDto))
                {
                    snippetDefinitions.Add(new SnippetDefinition(nodeDto));
                    seenIds.Add(nodeDto.ID);

                    if (nodeDto.Subgraph != null)
                    {
                        foreach (var member in nodeDto.Subgraph)
                        {
                            // Members with IDs at or below zero still pass through the seen check
                            // here, unlike top-level nodes, so a second member with the same
                            // placeholder ID is dropped.
                            if (member == null || !seenIds.Add(member.ID))
                            {
                                continue;
                            }

                            result.Add(member);
                        }
                    }

                    continue;
                }

                // IDs at or below zero are placeholders for new nodes, each created on its own.
                if (nodeDto.ID <= 0 || seenIds.Add(nodeDto.ID))
                {
                    result.Add(nodeDto);
                }
            }

            return result;
        }

        private static bool IsSnippetNode(NodeDto node)
        {
            return false;
        }

        /// <summary>
        /// Decides whether a DTO with a positive ID reuses the canvas object mapped to it. Reuse
        /// needs a live object whose component type GUID matches, or whose name is equivalent to
        /// the requested one; otherwise the caller is told to create a new instance.
        /// </summary>
        private IGH_DocumentObject TryHandleExistingComponentOrPrepareForCreation(
            GH_Document doc,
            NodeDto nodeDto,
            Guid actualComponentTypeGuid,
            List<string> errorMessages,
            out bool shouldAttemptCreation)
        {
            shouldAttemptCreation = false;

            // An ID at or below zero is never looked up in the store; such DTOs go straight to
            // creation.
            if (nodeDto.ID <= 0)
            {
                shouldAttemptCreation = true;
                return null;
            }

            var existingComponentInstanceGuid = _store.GetGuid(nodeDto.ID);

            if (!existingComponentInstanceGuid.HasValue)
            {
                shouldAttemptCreation = true;
                return null;
            }

            var foundObject = doc.FindObject(existingComponentInstanceGuid.Value, true);
            if (foundObject == null)
            {
                // A mapping to an object no longer on the canvas is dropped so creation can claim
                // the ID afresh.
                _store.RemoveById(nodeDto.ID);
                Log.Debug($"[GraphEditorService] Node Info (ID {nodeDto.ID} '{nodeDto.Name}'): Cleared stale ID mapping. Attempting to create new for DTO.");
                shouldAttemptCreation = true;
                return null;
            }

            // Types are compared by component type GUID; the name check below also accepts a
            // namespace-prefixed request such as "A.Foo" for an object named "Foo".
            var typesMatch = foundObject.ComponentGuid == actualComponentTypeGuid;
            if (!typesMatch)
            {
                var foundObjectName = foundObject.Name ?? foundObject.NickName;
                // Don't throw error for type mismatches in subgraphs
                // The script node might have a stale mapping, but we should create a new instance instead of crashing
                if (!string.IsNullOrEmpty(foundObjectName) && AreComponentNamesEquivalent(foundObjectName, nodeDto.Name))
                {
                    typesMatch = true;
                }
            }

            if (typesMatch)
            {
                // Reused objects get the same input pre-clear as properties-only edits: every
                // input the DTO lists with a Connections list loses all its sources before wiring.
                if (nodeDto.Inputs != null)
                {
                    foreach (var paramDto in nodeDto.Inputs)
                    {
                        if (paramDto?.Connections != null)
                        {
                            var inputParam = FindParamByNameOrNickName(foundObject, paramDto.Name, true, errorMessages);
                            if (inputParam != null)
                            {
                                inputParam.RemoveAllSources();
                            }
                        }
                    }
                }

                return foundObject;
            }

            // Type mismatch - create new instance instead of throwing error
            Log.Debug($"[GraphEditorService] Type mismatch for DTO ID {nodeDto.ID} ('{nodeDto.Name}'). " +
                $"Existing canvas object '{foundObject.Name}'. Keeping existing object and creating new instance for DTO.");
            shouldAttemptCreation = true;
            return null;
        }

        /// <summary>
        /// Creates a new canvas object for a DTO and binds it to an integer ID. A requested ID
        /// above zero must be mappable or the object is removed again; a placeholder ID is replaced
        /// in the DTO itself by a store-assigned ID, which is how later steps find the new object.
        /// </summary>
        private IGH_DocumentObject TryCreateAndMapComponent(
            GH_Document doc,
            NodeDto nodeDto,
            Guid actualComponentTypeGuid,
            List<string> errorMessages,
            List<EditSignal> failureSignals)
        {
            // Clusters are built directly rather than through the component server; their contents
            // are filled later by ApplyNodeLevelProperties from the DTO subgraph.
            if (AreComponentNamesEquivalent(nodeDto.Name, "Cluster"))
            {
                try
                {
                    Log.Debug($"[GraphEditorService] Creating GH_Cluster for DTO ID {nodeDto.ID} ('{nodeDto.Name}')...");

                    var cluster = new GH_Cluster();

                    doc.AddObject(cluster, true);

                    Log.Debug($"[GraphEditorService] Added cluster to outer doc. InstanceGuid={cluster.InstanceGuid}");

                    if (nodeDto.ID > 0)
                    {
                        if (!_store.MapSpecificId(cluster.InstanceGuid, nodeDto.ID, doc))
                        {
                            errorMessages.Add($"Node Error (ID {nodeDto.ID} '{nodeDto.Name}'): Failed to map created cluster to requested ID.");
                            AddNodeFailure(failureSignals, nodeDto.ID, nodeDto.Name, "component_create_failed");
                            // On a failed mapping the object is removed so no unmapped instance
                            // stays on the canvas.
                            doc.RemoveObject(cluster, false);
                            return null;
                        }
                    }
                    else
                    {
                        // Writing the assigned ID back into the DTO lets processedNodes and
                        // trulyNewNodeIds in PerformEdit use it for this node.
                        nodeDto.ID = _store.GetOrAssignId(cluster.InstanceGuid);
                    }

                    if (cluster.Attributes == null)
                    {
                        cluster.CreateAttributes();
                    }

                    if (cluster.Attributes != null)
                    {
                        cluster.Attributes.ExpireLayout();
                    }

                    return cluster;
                }
                catch (Exception ex)
                {
                    errorMessages.Add($"Node Error (ID {nodeDto.ID} '{nodeDto.Name}'): Failed to construct GH_Cluster directly: {ex.Message}");
                    AddNodeFailure(failureSignals, nodeDto.ID, nodeDto.Name, "cluster_build_failed");
                    return null;
                }
            }
            else
            {
                Log.Debug($"[GraphEditorService] Creating component '{nodeDto.Name}' using GUID: {actualComponentTypeGuid}");
                // EmitObject builds an instance from the resolved type GUID; a null result is
                // reported as a creation failure and nothing is added to the document.
                var componentObject = ComponentServer.EmitObject(actualComponentTypeGuid);

                if (componentObject == null)
                {
                    errorMessages.Add($"Node Error (ID {nodeDto.ID} '{nodeDto.Name}'): Failed to create new component of type '{nodeDto.Name}'.");
                    AddNodeFailure(failureSignals, nodeDto.ID, nodeDto.Name, "component_create_failed");
                    return null;
                }

                Log.Debug($"[GraphEditorService] Created component instance. Type: {componentObject.GetType().FullName}, Name: {componentObject.Name}, ComponentGuid: {(componentObject as IGH_Component)?.ComponentGuid}");

                doc.AddObject(componentObject, true);

                // Default Graph Mapper to Bezier if not explicitly set in DTO
                try
                {
                    // Detection accepts either the display name or the runtime type name, both
                    // matched case-insensitively.
                    bool isGraphMapper = componentObject?.Name?.Equals("Graph Mapper", StringComparison.OrdinalIgnoreCase) == true ||
                                        componentObject?.GetType()?.Name?.IndexOf("GraphMapper", StringComparison.OrdinalIgnoreCase) >= 0;
                                        
                    if (isGraphMapper)
                    {
                        // A Graph key in the node's Internal, matched case-insensitively, means
                        // the caller chose a graph, so no default is applied.
                        bool hasGraphInternal = nodeDto?.Internal?.TryGetValue("Graph", StringComparison.OrdinalIgnoreCase, out _) == true;
                        if (!hasGraphInternal)
                        {
                            // The structured form is tried first and the bare string second; any
                            // exception in this block is swallowed so a failed default never
                            // blocks creation or ID mapping.
                            var success = _setValueService.SetValue(doc, componentObject, new JObject(new JProperty("Graph", "Bezier")));
                            if (!success)
                            {
                                _setValueService.SetValue(doc, componentObject, "Bezier");
                            }
                        }
                    }
                }
                catch { }

                if (nodeDto.ID > 0)
                {
                    if (!_store.MapSpecificId(componentObject.InstanceGuid, nodeDto.ID, doc))
                    {
                        errorMessages.Add($"Node Error (ID {nodeDto.ID} '{nodeDto.Name}'): Failed to map created component to requested ID.");
                        AddNodeFailure(failureSignals, nodeDto.ID, nodeDto.Name, "component_create_failed");
                        doc.RemoveObject(componentObject, false);
                        return null;
                    }
                }
                else
                {
                    nodeDto.ID = _store.GetOrAssignId(componentObject.InstanceGuid);
                }

                return componentObject;
            }
        }

        /// <summary>
        /// Applies node-level settings that do not depend on solved parameters: tag, description,
        /// and either cluster contents or node Internal values. Failures become messages and
        /// signals rather than exceptions, and the method ends by moving conversion warnings
        /// collected by ScriptValueSetter into errorMessages.
        /// </summary>
        private void ApplyNodeLevelProperties(GH_Document doc, IGH_DocumentObject component, NodeDto nodeDto, List<string> errorMessages, List<EditSignal> failureSignals)
        {
            if (!string.IsNullOrEmpty(nodeDto.Tag))
            {
                // The tag is stored against the object's store ID, assigning one if it has none
                // yet.
                var simpleId = _store.GetOrAssignId(component.InstanceGuid);
                _store.SetTag(simpleId, nodeDto.Tag);
                // A relay is named by its Tag: cluster boundary relays are matched by NickName.
                if (component is GH_Relay) component.NickName = nodeDto.Tag;
            }

            if (!string.IsNullOrEmpty(nodeDto.Description))
            {
                component.Description = nodeDto.Description;
            }

            // A cluster with a non-empty subgraph takes the whole DTO; its Internal is then not
            // applied separately, because the else branch is skipped.
            if (component is GH_Cluster && nodeDto.Subgraph != null && nodeDto.Subgraph.Count > 0)
            {
                // SetValueService knows how to build the cluster contents using nodeDto.Subgraph via SubgraphBuilder.
                if (!_setValueService.SetValue(doc, component, nodeDto))
                {
                    errorMessages.Add($"Node Info (ID {nodeDto.ID} '{nodeDto.Name}'): Failed to build cluster definition using SetValueService.");
                    AddNodeFailure(failureSignals, nodeDto.ID, nodeDto.Name, "cluster_build_failed");
                }
            }
            else if (nodeDto.Internal != null && nodeDto.Internal.Count > 0)
            {
                if (!_setValueService.SetValue(doc, component, nodeDto.Internal))
                {
                    // If it failed, maybe it's a component where Internal should go to an input parameter (fallback)
                    bool fallbackSuccess = false;
                    // The fallback needs at least one input parameter; non-component objects go
                    // straight to the warning below.
                    if (component is IGH_Component gComponent && gComponent.Params.Input.Count > 0)
                    {
                        // Try setting on the first input parameter that doesn't have connections in this DTO
                        try
                        {
                            // Internal is reinterpreted as persistent data; any exception from the
                            // conversion or the setter is caught below and leaves fallbackSuccess
                            // false.
                            var persistentData = nodeDto.Internal.ToObject<PersistentDataDto>();
                            if (persistentData != null)
                            {
                                // Inputs the DTO wires or gives their own Internal are excluded,
                                // so the node-level value lands on an otherwise unused input. For
                                // inputs A, B and C with A connected and B given an Internal, the
                                // value goes to C; if all are excluded, input 0 is used.
                                var dtoInputsWithConnections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                if (nodeDto.Inputs != null)
                                {
                                    foreach (var inp in nodeDto.Inputs)
                                    {
                                        if (inp.Connections != null && inp.Connections.Count > 0)
                                        {
                                            dtoInputsWithConnections.Add(inp.Name);
                                        }
                                        if (inp.Internal != null)
                                        {
                                            dtoInputsWithConnections.Add(inp.Name);
                                        }
                                    }
                                }

                                var fallbackInput = gComponent.Params.Input.FirstOrDefault(p => 
                                    !dtoInputsWithConnections.Contains(p.Name) && 
                                    !dtoInputsWithConnections.Contains(p.NickName)) 
                                    ?? gComponent.Params.Input[0];

                                fallbackSuccess = _setValueService.SetValueOnParam(doc, component, fallbackInput, persistentData);
                                
                                if (fallbackSuccess)
                                {
                                    Log.Debug($"GraphEditorService: Node-level Internal on '{nodeDto.Name}' (ID {nodeDto.ID}) applied to input '{fallbackInput.Name}' via fallback.");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Debug($"GraphEditorService: Fallback Internal set failed for '{nodeDto.Name}' (ID {nodeDto.ID}): {ex.Message}");
                        }
                    }

                    if (!fallbackSuccess)
                    {
                        errorMessages.Add($"Node Warning (ID {nodeDto.ID} '{nodeDto.Name}'): Internal not set, this action is not supported or not implemented for this component. Did you mean to set the Internal on a parameter?");
                        AddNodeFailure(failureSignals, nodeDto.ID, nodeDto.Name, "internal_failed");
                    }
                }
            }

            // Warnings are drained after each node, so each one is attached to this call's
            // messages once and makes the edit status partial.
            var conversionWarnings = Raven.Core.Services.ValueSetters.ScriptValueSetter.DrainWarnings();
            foreach (var warning in conversionWarnings)
            {
                errorMessages.Add(warning);
            }
        }

        /// <summary>
        /// Colour given to newly created snippet groups; ApplySnippetGroupMetadata later replaces
        /// it with GetSnippetGroupColor.
        /// </summary>
        private Color GetDefaultGroupColor()
        {
            return Color.FromArgb(150, 56, 129, 184);
        }

        /// <summary>
        /// For each snippet, collects existing member objects into a new context, indexes relays
        /// already among the members by display name, and then creates or reuses one relay per
        /// declared input and output.
        /// </summary>
        private void BuildSnippetContexts(
            GH_Document doc,
            IEnumerable<SnippetDefinition> snippetDefinitions,
            Dictionary<int, IGH_DocumentObject> processedNodes,
            Dictionary<int, SnippetContext> snippetContexts,
            Dictionary<int, SnippetContext> snippetMemberLookup)
        {
            if (snippetDefinitions == null)
            {
                return;
            }

            foreach (var snippet in snippetDefinitions)
            {
                if (snippet?.Definition == null)
                {
                    continue;
                }

                // One context per snippet ID; a later snippet with the same ID replaces the
                // earlier context in the map.
                var context = new SnippetContext(snippet.Definition);
                snippetContexts[snippet.Definition.ID] = context;

                // ToList copies the ID set because EnsureSnippetRelays adds to SubgraphNodeIds.
                // Members resolve through processedNodes first and then the store, so members not
                // edited in this call still join.
                foreach (var memberId in snippet.SubgraphNodeIds.ToList())
                {
                    var docObj = ResolveDocumentObject(memberId, processedNodes, doc);
                    // Groups are never members, so a nested group ID is ignored here.
                    if (docObj == null || docObj is GH_Group)
                    {
                        continue;
                    }

                    context.AddMember(docObj, _store);
                    snippetMemberLookup[memberId] = context;

                    if (IsRelayNode(docObj) && docObj is IGH_Param relayParam)
                    {
                        // Existing relays are indexed by trimmed NickName, falling back to Name,
                        // so a relay already named "Pts" is reused for a declared input "Pts"
                        // instead of a second one being created.
                        var nickname = GetRelayDisplayName(relayParam);
                        if (!string.IsNullOrWhiteSpace(nickname))
                        {
                            context.RelaysByName[nickname] = relayParam;
                        }
                    }
                }

                EnsureSnippetRelays(doc, snippet, context, processedNodes, snippetMemberLookup);
            }
        }

        /// <summary>
        /// Picks the relay name for a declared snippet parameter: trimmed Nickname, else trimmed
        /// Name, else empty, which RegisterRelay skips. A parameter with Nickname " P " and Name
        /// "Points" yields "P".
        /// </summary>
        private static string NormalizeSnippetParamName(ParamDto param)
        {
            if (param == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(param.Nickname))
            {
                return param.Nickname.Trim();
            }

            if (!string.IsNullOrWhiteSpace(param.Name))
            {
                return param.Name.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Looks up an object for an ID from this call's processed nodes first, then from the store
        /// mapping; an unmapped ID or a mapping to a removed object yields null.
        /// </summary>
        private IGH_DocumentObject ResolveDocumentObject(int nodeId, Dictionary<int, IGH_DocumentObject> processedNodes, GH_Document doc)
        {
            if (processedNodes.TryGetValue(nodeId, out var existing) && existing != null)
            {
                return existing;
            }

            var guid = _store.GetGuid(nodeId);
            if (!guid.HasValue)
            {
                return null;
            }

            return doc.FindObject(guid.Value, true);
        }

        /// <summary>
        /// Makes sure each declared snippet input and output has one relay, registers it under a
        /// per-name store ID, and records it in both the definition's ID maps and the context's
        /// direction maps. Relays also enter processedNodes, so wiring and layout treat them like
        /// edited nodes.
        /// </summary>
        private void EnsureSnippetRelays(
            GH_Document doc,
            SnippetDefinition snippet,
            SnippetContext context,
            Dictionary<int, IGH_DocumentObject> processedNodes,
            Dictionary<int, SnippetContext> snippetMemberLookup)
        {
            // Handles one name: reuse or create the relay, fix its nickname, settle its store ID,
            // and file it as input or output. A name declared both as input and output shares one
            // relay, which then appears in both direction maps.
            void RegisterRelay(string name, bool isInput, Dictionary<string, int> relayIds)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }

                IGH_Param relay;
                if (!context.RelaysByName.TryGetValue(name, out var existingRelay))
                {
                    relay = CreateRelayForSnippet(doc, snippet.Definition, name);
                    context.RelaysByName[name] = relay;
                    context.AddMember(relay, _store);
                }
                else
                {
                    relay = existingRelay;
                }

                // A relay indexed by its Name because its NickName was blank gets the name as its
                // nickname here; a difference in case alone does not trigger a rename.
                if (!string.Equals(relay.NickName, name, StringComparison.OrdinalIgnoreCase))
                {
                    TrySetParamNickname(relay, name);
                }

                var relayObj = relay as IGH_DocumentObject;
                if (relayObj == null)
                {
                    return;
                }

                // The placeholder ID comes from the context, so the same name keeps the same ID
                // within this edit.
                var simpleId = context.EnsureRelaySimpleId(name);
                var existingId = _store.GetId(relayObj.InstanceGuid);

                // If the relay is already stored under another ID, that mapping and every index
                // entry for it are removed before remapping, so one relay is not reachable under
                // two IDs.
                if (existingId.HasValue && existingId.Value != simpleId)
                {
                    _store.RemoveById(existingId.Value);
                    context.MemberIds.Remove(existingId.Value);
                    if (snippetMemberLookup != null && snippetMemberLookup.ContainsKey(existingId.Value))
                    {
                        snippetMemberLookup.Remove(existingId.Value);
                    }
                    context.MembersById.Remove(existingId.Value);
                }

                // When the placeholder cannot be mapped, the store assigns an ID instead and the
                // context remembers it for this name.
                if (!_store.MapSpecificId(relayObj.InstanceGuid, simpleId, doc))
                {
                    simpleId = _store.GetOrAssignId(relay.InstanceGuid);
                    context.UpdateRelaySimpleId(name, simpleId);
                }

                relayIds[name] = simpleId;
                // Adding the relay to processedNodes under its ID makes it a valid source or
                // target in ConnectProcessedNodes and a candidate for layout.
                processedNodes[simpleId] = relayObj;
                snippetMemberLookup[simpleId] = context;

                context.MemberIds.Add(simpleId);
                context.MembersById[simpleId] = relayObj;
                snippet.SubgraphNodeIds.Add(simpleId);

                if (isInput)
                {
                    context.InputRelays[name] = relay;
                }
                else
                {
                    context.OutputRelays[name] = relay;
                }
            }

            if (snippet.Definition.Inputs != null)
            {
                foreach (var input in snippet.Definition.Inputs)
                {
                    var inputName = NormalizeSnippetParamName(input);
                    RegisterRelay(inputName, true, snippet.InputRelayIds);
                }
            }

            if (snippet.Definition.Outputs != null)
            {
                foreach (var output in snippet.Definition.Outputs)
                {
                    var outputName = NormalizeSnippetParamName(output);
                    RegisterRelay(outputName, false, snippet.OutputRelayIds);
                }
            }

            // Relays found among the subgraph members but not declared still become members;
            // AddMember ignores those already added.
            foreach (var relay in context.RelaysByName.Values)
            {
                context.AddMember(relay, _store);
            }
        }

        /// <summary>
        /// Adds a new relay to the document, names it, and places it 120 units left of the
        /// snippet's canvas location, or of the origin when none is given. For a snippet at (400,
        /// 300) the relay starts at (280, 300) until ArrangeSnippetRelays moves it.
        /// </summary>
        private IGH_Param CreateRelayForSnippet(GH_Document doc, NodeDto snippetNode, string relayName)
        {
            var relay = new GH_Relay();
            doc.AddObject(relay, true);

            // Attribute creation failures are swallowed; the pivot is then set only if attributes
            // exist.
            try
            {
                relay.CreateAttributes();
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(relayName))
            {
                TrySetParamNickname(relay, relayName);
            }

            var origin = snippetNode.CanvasLocation;
            var originX = origin?.X ?? 0f;
            var originY = origin?.Y ?? 0f;

            if (relay.Attributes != null)
            {
                relay.Attributes.Pivot = new PointF(originX - 120f, originY);
                relay.Attributes.ExpireLayout();
            }

            relay.ExpireSolution(true);
            return relay;
        }

        /// <summary>
        /// For each snippet with a built context: resolve or create its group, map the group to the
        /// snippet ID, rebuild membership from live members, lay members out, then apply tag,
        /// description and colour. A failed group mapping is reported but the group is still
        /// populated and styled.
        /// </summary>
        private void ApplySnippetDefinitions(
            GH_Document doc,
            IEnumerable<SnippetDefinition> snippetDefinitions,
            Dictionary<int, SnippetContext> snippetContexts,
            Dictionary<int, IGH_DocumentObject> processedNodes,
            List<string> errorMessages)
        {
            if (snippetDefinitions == null)
            {
                return;
            }

            foreach (var snippet in snippetDefinitions)
            {
                if (snippet?.Definition == null)
                {
                    continue;
                }

                if (!snippetContexts.TryGetValue(snippet.Definition.ID, out var context))
                {
                    continue;
                }

                var group = ResolveSnippetGroup(doc, snippet, context);
                if (group == null)
                {
                    errorMessages.Add($"Snippet Error (ID {snippet.Definition.ID} '{snippet.Definition.Tag ?? snippet.Definition.Name}'): Unable to create snippet group.");
                    continue;
                }

                context.Group = group;

                // Mapping the group to the snippet ID lets later edits find it through
                // ResolveSnippetGroup; on success the group also becomes the processed node for
                // that ID.
                if (!_store.MapSpecificId(group.InstanceGuid, snippet.Definition.ID, doc))
                {
                    errorMessages.Add($"Snippet Error (ID {snippet.Definition.ID} '{snippet.Definition.Tag ?? snippet.Definition.Name}'): Failed to map snippet ID to group.");
                }
                else
                {
                    processedNodes[snippet.Definition.ID] = group;
                }

                var desiredMembers = new List<IGH_DocumentObject>();
                var desiredGuids = new HashSet<Guid>();

                foreach (var member in context.Members)
                {
                    if (member == null)
                    {
                        continue;
                    }

                    // Members are resolved again on the canvas, so objects removed since context
                    // building are dropped and duplicate GUIDs collapse.
                    var resolved = doc.FindObject(member.InstanceGuid, true);
                    if (resolved == null || !desiredGuids.Add(resolved.InstanceGuid))
                    {
                        continue;
                    }

                    desiredMembers.Add(resolved);
                }

                UpdateSnippetGroupMembership(group, desiredMembers);
                LayoutSnippetObjects(doc, snippet, context, errorMessages);
                ApplySnippetGroupMetadata(group, snippet.Definition);
            }
        }

        /// <summary>
        /// Finds the snippet's group by normalized group ID, then by the object mapped to the
        /// snippet ID, and creates a new group as a last resort. A group ID that maps to a missing
        /// group is removed from the store, and the group returned is given a group ID in the
        /// store.
        /// </summary>
        private GH_Group ResolveSnippetGroup(GH_Document doc, SnippetDefinition snippet, SnippetContext context)
        {
            GH_Group group = null;

            if (!string.IsNullOrEmpty(snippet.NormalizedGroupId))
            {
                var existingGroupGuid = _store.GetGroupGuid(snippet.NormalizedGroupId);
                if (existingGroupGuid.HasValue)
                {
                    group = doc.FindObject(existingGroupGuid.Value, true) as GH_Group;
                    if (group == null)
                    {
                        _store.RemoveGroupById(snippet.NormalizedGroupId);
                    }
                }
            }

            if (group == null)
            {
                var snippetGuid = _store.GetGuid(snippet.Definition.ID);
                if (snippetGuid.HasValue)
                {
                    // The cast yields null when the snippet ID maps to something other than a
                    // group, which leads to creating a new group.
                    group = doc.FindObject(snippetGuid.Value, true) as GH_Group;
                }
            }

            if (group == null)
            {
                group = new GH_Group();
                group.Colour = GetDefaultGroupColor();
                doc.AddObject(group, true);
            }

            if (!string.IsNullOrEmpty(snippet.NormalizedGroupId))
            {
                if (!_store.MapGroupId(group.InstanceGuid, snippet.NormalizedGroupId, doc))
                {
                    _store.GetOrAssignGroupId(group.InstanceGuid);
                }
            }
            else
            {
                _store.GetOrAssignGroupId(group.InstanceGuid);
            }

            context.Group = group;

            return group;
        }

        /// <summary>
        /// Brings the group's member list to exactly the desired objects with minimal changes:
        /// members not desired are removed, missing ones added, shared ones untouched. For current
        /// {A, B} and desired {B, C}, A is removed and C added.
        /// </summary>
        private void UpdateSnippetGroupMembership(GH_Group group, List<IGH_DocumentObject> desiredMembers)
        {
            if (group == null)
            {
                return;
            }

            var desiredGuidSet = new HashSet<Guid>(desiredMembers.Select(m => m.InstanceGuid));
            // The HashSet constructor fully enumerates the lazy GetGroupMemberGuids iterator
            // before RemoveObject changes the group.
            var keptGuids = new HashSet<Guid>(GetGroupMemberGuids(group));

            foreach (var guid in keptGuids.ToList())
            {
                if (!desiredGuidSet.Contains(guid))
                {
                    group.RemoveObject(guid);
                    keptGuids.Remove(guid);
                }
            }

            foreach (var member in desiredMembers)
            {
                if (keptGuids.Add(member.InstanceGuid))
                {
                    group.AddObject(member.InstanceGuid);
                }
            }

            group.ExpireCaches();
            group.Attributes?.ExpireLayout();
        }

        /// <summary>
        /// Lays out non-relay members in depth columns when there are any, then positions the
        /// boundary relays on either side of them.
        /// </summary>
        private void LayoutSnippetObjects(GH_Document doc, SnippetDefinition snippet, SnippetContext context, List<string> errorMessages)
        {
            if (context == null)
            {
                return;
            }

            // With a null subgraph an empty list is used, so the compact layout matches no member
            // and returns early, while relays are still arranged.
            var subgraph = snippet.Definition.Subgraph ?? new List<NodeDto>();

            var nonRelayMembers = context.Members
                .Where(m => m != null && !IsRelayNode(m))
                .Distinct()
                .ToList();

            foreach (var member in nonRelayMembers)
            {
                // Attributes are created up front because the compact layout reads pivots to pick
                // the origin and to order rows.
                if (member.Attributes == null)
                {
                    try
                    {
                        member.CreateAttributes();
                    }
                    catch
                    {
                    }
                }
            }

            if (nonRelayMembers.Count > 0)
            {
                ApplyCompactSnippetLayout(snippet, context, subgraph, nonRelayMembers);
            }

            ArrangeSnippetRelays(snippet, context);
        }

        /// <summary>
        /// Arranges snippet members in columns by dependency depth, where depth is the longest
        /// chain of in-snippet sources feeding a node. Columns are 120 units apart and rows 48;
        /// within a column nodes follow their order in the subgraph list, then current Y.
        /// </summary>
        private void ApplyCompactSnippetLayout(
            SnippetDefinition snippet,
            SnippetContext context,
            List<NodeDto> subgraph,
            List<IGH_DocumentObject> nonRelayMembers)
        {
            // orderIndex records each DTO's first position in the subgraph list for row ordering.
            var dtoById = subgraph.ToDictionary(d => d.ID, d => d);
            var orderIndex = new Dictionary<int, int>();
            for (int i = 0; i < subgraph.Count; i++)
            {
                var dto = subgraph[i];
                if (!orderIndex.ContainsKey(dto.ID))
                {
                    orderIndex[dto.ID] = i;
                }
            }

            // Members are matched to DTOs by store ID; members without a subgraph DTO, such as
            // relays created for the boundary, are not placed here.
            var memberEntries = nonRelayMembers
                .Select(m => (SimpleId: _store.GetOrAssignId(m.InstanceGuid), Object: m))
                .Where(t => dtoById.ContainsKey(t.SimpleId))
                .ToList();

            if (memberEntries.Count == 0)
            {
                return;
            }

            var simpleIdSet = new HashSet<int>(memberEntries.Select(t => t.SimpleId));
            var memoDepth = new Dictionary<int, int>();
            var visiting = new HashSet<int>();

            // Memoized depth: 0 for a node with no in-snippet sources, otherwise one more than its
            // deepest in-snippet source. For A feeding B and B feeding C, depths are 0, 1 and 2.
            // Connections from the snippet itself and from IDs outside the member set are ignored.
            int Depth(int simpleId)
            {
                if (memoDepth.TryGetValue(simpleId, out var cached))
                {
                    return cached;
                }

                if (!dtoById.TryGetValue(simpleId, out var dto))
                {
                    memoDepth[simpleId] = 0;
                    return 0;
                }

                // A node met again while its own depth is still being computed is part of a cycle;
                // it counts as 0 here so recursion stops.
                if (!visiting.Add(simpleId))
                {
                    memoDepth[simpleId] = 0;
                    return 0;
                }

                int depth = 0;
                if (dto.Inputs != null)
                {
                    foreach (var input in dto.Inputs)
                    {
                        if (input?.Connections == null)
                        {
                            continue;
                        }

                        foreach (var conn in input.Connections)
                        {
                            if (!conn.ComponentID.HasValue)
                            {
                                continue;
                            }

                            var sourceId = conn.ComponentID.Value;
                            if (sourceId == snippet.Definition.ID)
                            {
                                continue;
                            }

                            if (simpleIdSet.Contains(sourceId))
                            {
                                depth = Math.Max(depth, Depth(sourceId) + 1);
                            }
                        }
                    }
                }

                visiting.Remove(simpleId);
                memoDepth[simpleId] = depth;
                return depth;
            }

            // Entries missing from orderIndex sort after every listed one through int.MaxValue;
            // equal indexes fall back to current Y.
            int CompareEntries((int SimpleId, IGH_DocumentObject Object) a, (int SimpleId, IGH_DocumentObject Object) b)
            {
                int idxA = orderIndex.TryGetValue(a.SimpleId, out var tmpA) ? tmpA : int.MaxValue;
                int idxB = orderIndex.TryGetValue(b.SimpleId, out var tmpB) ? tmpB : int.MaxValue;

                if (idxA != idxB)
                {
                    return idxA.CompareTo(idxB);
                }

                float yA = a.Object.Attributes?.Pivot.Y ?? 0f;
                float yB = b.Object.Attributes?.Pivot.Y ?? 0f;
                return yA.CompareTo(yB);
            }

            float originX;
            float originY;

            // A declared snippet location anchors the top-left of the layout; otherwise the
            // smallest current X and Y among members are used, so the block stays near where it
            // was.
            if (snippet.Definition.CanvasLocation != null)
            {
                originX = snippet.Definition.CanvasLocation.X ?? 0f;
                originY = snippet.Definition.CanvasLocation.Y ?? 0f;
            }
            else
            {
                originX = nonRelayMembers.Min(m => m.Attributes?.Pivot.X ?? 0f);
                originY = nonRelayMembers.Min(m => m.Attributes?.Pivot.Y ?? 0f);
            }

            const float columnSpacing = 120f;
            const float rowSpacing = 48f;

            // Members are bucketed by depth and the buckets visited in ascending order; the column
            // index counts occupied depths only.
            var grouped = new Dictionary<int, List<(int SimpleId, IGH_DocumentObject Object)>>();
            foreach (var entry in memberEntries)
            {
                int depth = Depth(entry.SimpleId);
                if (!grouped.TryGetValue(depth, out var list))
                {
                    list = new List<(int, IGH_DocumentObject)>();
                    grouped[depth] = list;
                }
                list.Add(entry);
            }

            var depthOrder = grouped.Keys.OrderBy(d => d).ToList();

            int columnIndex = 0;
            foreach (var depth in depthOrder)
            {
                var columnEntries = grouped[depth];
                columnEntries.Sort(CompareEntries);

                // Each column restarts at originY; for example the third entry of the second
                // column lands at (originX + 120, originY + 96).
                float x = originX + columnIndex * columnSpacing;
                float y = originY;

                foreach (var entry in columnEntries)
                {
                    var member = entry.Object;
                    if (member.Attributes == null)
                    {
                        try
                        {
                            member.CreateAttributes();
                        }
                        catch
                        {
                        }
                    }

                    if (member.Attributes != null)
                    {
                        member.Attributes.Pivot = new PointF(x, y);
                        member.Attributes.ExpireLayout();
                    }

                    y += rowSpacing;
                }

                columnIndex++;
            }
        }

        /// <summary>
        /// Places input relays in a column 160 units left of the leftmost member pivot and output
        /// relays 160 units right of the rightmost, both starting at the topmost member Y and
        /// stepping 42 units. Declared order comes first; relays not named in the declaration
        /// follow, sorted by current Y.
        /// </summary>
        private void ArrangeSnippetRelays(SnippetDefinition snippet, SnippetContext context)
        {
            if (snippet == null || context == null)
            {
                return;
            }

            var inputOrder = snippet.Definition.Inputs?
                .Select(NormalizeSnippetParamName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList() ?? new List<string>();

            var outputOrder = snippet.Definition.Outputs?
                .Select(NormalizeSnippetParamName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList() ?? new List<string>();

            // The non-relay members, whose bounds place the relay columns.
            var memberNodes = context.Members
                .Where(m => m != null && !IsRelayNode(m) && m.Attributes != null)
                .ToList();

            // Without laid-out members the snippet location is the base and the output column sits
            // 400 units to its right. For members spanning X 100 to 340 with top Y 50, inputs go
            // to X -60 and outputs to X 500, at Y 50, 92, 134.
            float baseX = memberNodes.Any()
                ? memberNodes.Min(m => m.Attributes.Pivot.X)
                : (snippet.Definition.CanvasLocation?.X ?? 0f);
            float columnMaxX = memberNodes.Any()
                ? memberNodes.Max(m => m.Attributes.Pivot.X)
                : (baseX + 240f);

            float baseY = memberNodes.Any()
                ? memberNodes.Min(m => m.Attributes.Pivot.Y)
                : (snippet.Definition.CanvasLocation?.Y ?? 0f);

            float inputColumnX = baseX - 160f;
            float outputColumnX = columnMaxX + 160f;
            const float spacing = 42f;

            // Declared names are matched case-insensitively, the same as the relay maps
            // themselves.
            var inputOrderSet = new HashSet<string>(inputOrder, StringComparer.OrdinalIgnoreCase);
            var orderedRelays = new List<IGH_Param>();

            foreach (var name in inputOrder)
            {
                if (context.InputRelays.TryGetValue(name, out var relay) && relay != null)
                {
                    orderedRelays.Add(relay);
                }
            }

            orderedRelays.AddRange(context.InputRelays
                .Where(kvp => !inputOrderSet.Contains(kvp.Key))
                .Select(kvp => kvp.Value)
                .Where(r => r != null)
                .OrderBy(r => r.Attributes?.Pivot.Y ?? baseY));

            var outputOrderSet = new HashSet<string>(outputOrder, StringComparer.OrdinalIgnoreCase);
            var outputRelaysOrdered = new List<IGH_Param>();

            foreach (var name in outputOrder)
            {
                if (context.OutputRelays.TryGetValue(name, out var relay) && relay != null)
                {
                    outputRelaysOrdered.Add(relay);
                }
            }

            outputRelaysOrdered.AddRange(context.OutputRelays
                .Where(kvp => !outputOrderSet.Contains(kvp.Key))
                .Select(kvp => kvp.Value)
                .Where(r => r != null)
                .OrderBy(r => r.Attributes?.Pivot.Y ?? baseY));

            PositionRelayColumn(orderedRelays, inputColumnX, baseY, spacing);
            PositionRelayColumn(outputRelaysOrdered, outputColumnX, baseY, spacing);
        }

        private static void PositionRelayColumn(IEnumerable<IGH_Param> relays, float x, float startY, float spacing)
        {
            var y = startY;
            foreach (var relay in relays)
            {
                // Relays without attributes are skipped without taking a slot, so the next relay
                // moves up into that row.
                if (relay?.Attributes == null)
                {
                    continue;
                }

                relay.Attributes.Pivot = new PointF(x, y);
                relay.Attributes.ExpireLayout();
                (relay as IGH_ActiveObject)?.ExpireSolution(true);
                y += spacing;
            }
        }

        /// <summary>
        /// Sets a param's nickname and fills an empty Name with the same text. It first sets a
        /// MutableNickName property through reflection where a writable one exists; every step
        /// swallows exceptions, so the method never reports failure.
        /// </summary>
        private static void TrySetParamNickname(IGH_Param param, string nickname)
        {
            if (param == null)
            {
                return;
            }

            try
            {
                var mutableProp = param.GetType().GetProperty("MutableNickName");
                if (mutableProp != null && mutableProp.CanWrite)
                {
                    mutableProp.SetValue(param, true);
                }
            }
            catch
            {
            }

            try
            {
                param.NickName = nickname ?? string.Empty;

                if (string.IsNullOrWhiteSpace(param.Name))
                {
                    try
                    {
                        param.Name = nickname ?? string.Empty;
                    }
                    catch
                    {
                    }
                }

                param.Attributes?.ExpireLayout();
                (param as IGH_ActiveObject)?.ExpireSolution(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the snippet's tag to the group nickname and its description to the group
        /// description; the literal "none", in any case, clears either. A null tag or description
        /// leaves the current value, and a given canvas location moves the group pivot, with a
        /// missing X or Y keeping the current coordinate.
        /// </summary>
        private void ApplySnippetGroupMetadata(GH_Group group, NodeDto snippetNode)
        {
            if (group == null || snippetNode == null)
            {
                return;
            }

            if (snippetNode.Tag != null)
            {
                group.NickName = string.Equals(snippetNode.Tag, "none", StringComparison.OrdinalIgnoreCase) ? string.Empty : snippetNode.Tag;
            }

            if (snippetNode.Description != null)
            {
                var effectiveDesc = string.Equals(snippetNode.Description, "none", StringComparison.OrdinalIgnoreCase) ? string.Empty : snippetNode.Description;
                group.Description = effectiveDesc ?? string.Empty;
            }

            // The colour is reset on every call, replacing the default colour given when the group
            // was created.
            group.Colour = GetSnippetGroupColor();

            if (snippetNode.CanvasLocation != null)
            {
                if (group.Attributes == null)
                {
                    try
                    {
                        group.CreateAttributes();
                    }
                    catch
                    {
                    }
                }

                if (group.Attributes != null)
                {
                    var currentPivot = group.Attributes.Pivot;
                    var x = snippetNode.CanvasLocation.X ?? currentPivot.X;
                    var y = snippetNode.CanvasLocation.Y ?? currentPivot.Y;
                    group.Attributes.Pivot = new PointF(x, y);
                    group.Attributes.ExpireLayout();
                }
            }

            group.ExpireCaches();
            try
            {
                group.ExpirePreview(true);
            }
            catch
            {
            }
        }

        private static Color GetSnippetGroupColor()
        {
            return Color.FromArgb(100, 32, 64, 160);
        }

        /// <summary>
        /// Relay names used as keys: trimmed NickName, else trimmed Name, else empty.
        /// </summary>
        private static string GetRelayDisplayName(IGH_Param relay)
        {
            if (relay == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(relay.NickName))
            {
                return relay.NickName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(relay.Name))
            {
                return relay.Name.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Treats an object as a relay if it is a GH_Relay or its runtime type name contains
        /// "Relay" in any case, so other relay-like types also match.
        /// </summary>
        private static bool IsRelayNode(IGH_DocumentObject obj)
        {
            if (obj == null)
            {
                return false;
            }

            try
            {
                return obj is GH_Relay || (obj.GetType().Name?.IndexOf("Relay", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lazily yields each member GUID of a group once, skipping Guid.Empty: first those in
        /// ObjectIDs, then extra ones returned by a parameterless Objects method found through
        /// reflection, whose items may be GUIDs or document objects. Reflection errors are
        /// swallowed, leaving the ObjectIDs results.
        /// </summary>
        private static IEnumerable<Guid> GetGroupMemberGuids(GH_Group group)
        {
            if (group == null)
            {
                yield break;
            }

            var seen = new HashSet<Guid>();
            if (group.ObjectIDs != null)
            {
                foreach (var id in group.ObjectIDs)
                {
                    if (id == Guid.Empty)
                    {
                        continue;
                    }

                    if (seen.Add(id))
                    {
                        yield return id;
                    }
                }
            }

            // Extras are buffered in a list because C# does not allow yield return inside a try
            // block that has a catch clause.
            var extraMembers = new List<Guid>();
            try
            {
                var objectsMethod = group.GetType().GetMethod("Objects", Type.EmptyTypes);
                if (objectsMethod != null)
                {
                    var membersSource = objectsMethod.Invoke(group, Array.Empty<object>());
                    if (membersSource is System.Collections.IEnumerable enumerable)
                    {
                        foreach (var item in enumerable)
                        {
                            var guid = Guid.Empty;

                            if (item is Guid g)
                            {
                                guid = g;
                            }
                            else if (item is IGH_DocumentObject docObj)
                            {
                                guid = docObj.InstanceGuid;
                            }

                            if (guid != Guid.Empty && seen.Add(guid))
                            {
                                extraMembers.Add(guid);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            foreach (var guid in extraMembers)
            {
                yield return guid;
            }
        }

        /// <summary>
        /// Processes parameter-level properties (nickname, modifiers, internal values) for all nodes.
        /// </summary>
        private void ProcessParameterProperties(GH_Document doc, IEnumerable<NodeDto> nodes,
            Dictionary<int, IGH_DocumentObject> processedNodes, List<string> errorMessages,
            List<EditSignal> paramFallbacks, List<EditSignal> failureSignals)
        {
            if (nodes == null) return;

            // Nodes missing from processedNodes failed earlier and are skipped; inputs and outputs
            // are handled by the same per-parameter method with a direction flag.
            foreach (var nodeDto in nodes)
            {
                if (!processedNodes.TryGetValue(nodeDto.ID, out var targetComponent))
                    continue; // Already handled in phase 1 for error logging

                // Process input parameters
                if (nodeDto.Inputs != null)
                {
                    foreach (var paramDto in nodeDto.Inputs)
                    {
                        ProcessSingleParameterProperties(doc, targetComponent, paramDto, true, errorMessages, paramFallbacks, failureSignals);
                    }
                }

                // Process output parameters
                if (nodeDto.Outputs != null)
                {
                    foreach (var paramDto in nodeDto.Outputs)
                    {
                        ProcessSingleParameterProperties(doc, targetComponent, paramDto, false, errorMessages, paramFallbacks, failureSignals);
                    }
                }
            }
        }

        /// <summary>
        /// Data counts as set when it has a single Value, a non-empty Values list or non-empty
        /// reference IDs; an empty Values list alone is not enough. The argument must not be null.
        /// </summary>
        private bool HasPersistentDataToSet(PersistentDataDto data)
        {
            if (data.Value != null) return true;
            if (data.Values != null && data.Values.Count > 0) return true;
            if (data.ReferenceIDs != null && data.ReferenceIDs.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Processes properties for a single parameter.
        /// </summary>
        private void ProcessSingleParameterProperties(GH_Document doc, IGH_DocumentObject targetComponent,
            ParamDto paramDto, bool isInput, List<string> errorMessages,
            List<EditSignal> paramFallbacks, List<EditSignal> failureSignals)
        {
            // A DTO connection on the parameter suppresses its Internal value, which is only
            // applied to parameters the DTO leaves unwired; nickname, description and modifiers
            // still apply.
            bool hasConnections = paramDto.Connections != null && paramDto.Connections.Count > 0;
            bool hasInternalToSet = !hasConnections && paramDto.Internal != null && HasPersistentDataToSet(paramDto.Internal);
            // A nickname equal to the Name is not a change, so "Points" with nickname "Points"
            // does not count as a property.
            bool hasProperties = (!string.IsNullOrEmpty(paramDto.Nickname) && paramDto.Nickname != paramDto.Name) ||
                                !string.IsNullOrEmpty(paramDto.Description) ||
                                paramDto.Modifiers != null ||
                                hasInternalToSet;

            // Returning early avoids the name lookup, so a parameter with nothing to set never
            // produces a fallback signal or a not-found error here.
            if (!hasProperties) return;

            // Objects with no store mapping are reported under ID 0, which EditSignal drops from
            // the inspect list.
            var nodeId = _store.GetId(targetComponent.InstanceGuid) ?? 0;
            // The lookup may substitute a different parameter and record a fallback; the
            // properties then land on that substitute.
            var targetParam = FindParamByNameOrNickName(targetComponent, paramDto.Name, isInput, errorMessages, paramFallbacks);

            if (targetParam == null)
            {
                errorMessages.Add($"Parameter Properties Error (Component '{targetComponent.NickName}'): {(isInput ? "Input" : "Output")} parameter '{paramDto.Name}' not found.");
                AddParamFailure(failureSignals, nodeId, isInput, paramDto.Name, "target_param_missing");
                return;
            }

            // Apply nickname
            if (!string.IsNullOrEmpty(paramDto.Nickname) && paramDto.Nickname != paramDto.Name)
            {
                try { targetParam.NickName = paramDto.Nickname; }
                catch (Exception ex) { errorMessages.Add($"Parameter Properties Error (Component '{targetComponent.NickName}', Param '{paramDto.Name}'): Failed to set nickname '{paramDto.Nickname}': {ex.Message}"); AddParamFailure(failureSignals, nodeId, isInput, paramDto.Name, "param_properties_failed"); }
            }

            // Apply description
            if (!string.IsNullOrEmpty(paramDto.Description))
            {
                try { targetParam.Description = paramDto.Description; }
                catch (Exception ex) { errorMessages.Add($"Parameter Properties Error (Component '{targetComponent.NickName}', Param '{paramDto.Name}'): Failed to set description '{paramDto.Description}': {ex.Message}"); AddParamFailure(failureSignals, nodeId, isInput, paramDto.Name, "param_properties_failed"); }
            }

            if (paramDto.Modifiers != null)
            {
                // Modifiers are routed through SetValueService by the requested parameter name
                // rather than by the resolved param.
                if (!_setValueService.SetValue(doc, targetComponent, paramDto.Modifiers, paramDto.Name))
                {
                    errorMessages.Add($"Parameter Properties Error (Component '{targetComponent.NickName}', Param '{paramDto.Name}'): Failed to apply parameter modifiers using SetValueService.");
                    AddParamFailure(failureSignals, nodeId, isInput, paramDto.Name, "param_properties_failed");
                }
            }

            if (hasInternalToSet)
            {
                // Internal values: apply when there are no in-canvas connections for this parameter in the DTO.
                if (!_setValueService.SetValueOnParam(doc, targetComponent, targetParam, paramDto.Internal))
                {
                    errorMessages.Add($"Parameter Properties Error (Component '{targetComponent.NickName}', Param '{paramDto.Name}'): Failed to set Internal values.");
                    AddParamFailure(failureSignals, nodeId, isInput, paramDto.Name, "internal_failed");
                }
            }
        }

        /// <summary>
        /// Processes connections between nodes.
        /// </summary>
        private void ConnectProcessedNodes(GH_Document doc, IEnumerable<NodeDto> nodes,
            Dictionary<int, IGH_DocumentObject> processedNodes, Dictionary<int, SnippetContext> snippetContexts,
            Dictionary<int, SnippetContext> snippetMemberLookup,
            List<string> errorMessages, List<EditSignal> paramFallbacks, List<EditSignal> typeSwapSignals,
            List<EditSignal> failureSignals, int? parentClusterIdForSubgraph = null)
        {
            if (nodes == null) return;

            // Boundary routing through snippet relays is attempted only when at least one snippet
            // context exists.
            var hasSnippetRelays = snippetContexts != null && snippetContexts.Count > 0;

            // Wiring walks the worklist node by node: first each input's connections, where the
            // node is the target, then each output's connections, where it is the source. Every
            // path skips adding a source that is already a source of the same param, so repeated
            // edits do not duplicate wires.
            foreach (var nodeDto in nodes)
            {
                SnippetContext snippetContext = null;
                // snippetContext is the snippet the current node belongs to, or null; it decides
                // which side of a boundary relay is used below.
                snippetMemberLookup?.TryGetValue(nodeDto.ID, out snippetContext);

                if (!processedNodes.TryGetValue(nodeDto.ID, out var targetObject))
                    continue;

                // Process input connections
                if (nodeDto.Inputs != null)
                {
                    foreach (var inputDto in nodeDto.Inputs)
                    {
                        // A miss triggers a solve and a second lookup, the same pattern used for
                        // source and output params below, since components may populate parameters
                        // only during a solve.
                        var targetParam = FindParamByNameOrNickName(targetObject, inputDto.Name, true, errorMessages, paramFallbacks);
                        if (targetParam == null)
                        {
                            doc.NewSolution(false);
                            targetParam = FindParamByNameOrNickName(targetObject, inputDto.Name, true, errorMessages, paramFallbacks);
                            if (targetParam == null)
                            {
                                errorMessages.Add($"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}'): Target parameter '{inputDto.Name}' not found.");
                                AddParamFailure(failureSignals, nodeDto.ID, true, inputDto.Name, "target_param_missing");
                                continue;
                            }
                        }

                        if (inputDto.Connections != null && inputDto.Connections.Any())
                        {
                            foreach (var connectionDto in inputDto.Connections)
                            {
                                // Sources must be positive IDs, so a connection naming a
                                // placeholder ID such as -1 is rejected rather than resolved.
                                if (!connectionDto.ComponentID.HasValue || connectionDto.ComponentID.Value <= 0)
                                {
                                    errorMessages.Add($"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Source ComponentID is missing or invalid; expected a positive source node ID.");
                                    AddConnectionFailure(failureSignals, nodeDto.ID, "in", inputDto.Name, connectionDto.ComponentID, connectionDto.ParamName, "source_node_invalid");
                                    continue;
                                }

                                IGH_DocumentObject sourceObject = null;
                                IGH_Param relaySource = null;
                                SnippetContext matchedSnippetContext = null;

                                // A missing ParamName is allowed for ordinary sources, where a
                                // default output is inferred, but is an error at parent-cluster
                                // and snippet boundaries.
                                var paramNameMissing = string.IsNullOrWhiteSpace(connectionDto.ParamName);

                                // Check if this is a parent cluster relay connection (ID < 0)
                                if (parentClusterIdForSubgraph.HasValue && connectionDto.ComponentID.HasValue && connectionDto.ComponentID.Value == parentClusterIdForSubgraph.Value)
                                {
                                    // This is a connection FROM parent cluster output TO subgraph node input
                                    // Look up the relay that was created in parent document for this output parameter
                                    if (paramNameMissing)
                                    {
                                        errorMessages.Add($"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Source ParamName is required for parent cluster relay connections.");
                                        AddConnectionFailure(failureSignals, nodeDto.ID, "in", inputDto.Name, connectionDto.ComponentID, connectionDto.ParamName, "source_param_missing");
                                        continue;
                                    }

                                    // Look for relay with matching name in parent context
                                    var parentObjects = processedNodes.Values.Where(IsRelayNode); // Relay DTO IDs are negative, but creation replaces them with store IDs
                                    // The first relay among processed objects whose nickname
                                    // matches the requested param, ignoring case, becomes the
                                    // source; relays not processed in this call are not searched.
                                    var relay = parentObjects.FirstOrDefault(obj => 
                                        string.Equals(obj.NickName, connectionDto.ParamName, StringComparison.OrdinalIgnoreCase));

                                    if (relay != null)
                                    {
                                        sourceObject = relay;
                                        Log.Debug($"[GraphEditorService] Resolved parent cluster INPUT connection to relay '{relay.NickName}' (found by name)");
                                    }
                                    else
                                    {
                                        errorMessages.Add($"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Could not find relay with nickname '{connectionDto.ParamName}' for parent cluster connection.");
                                        AddConnectionFailure(failureSignals, nodeDto.ID, "in", inputDto.Name, connectionDto.ComponentID, connectionDto.ParamName, "source_param_missing");
                                        continue;
                                    }
                                }
                                else if (hasSnippetRelays && connectionDto.ComponentID.HasValue &&
                                    snippetContexts.TryGetValue(connectionDto.ComponentID.Value, out var boundaryContext))
                                {
                                    if (paramNameMissing)
                                    {
                                        errorMessages.Add($"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Source ParamName is required for snippet boundary connections.");
                                        AddConnectionFailure(failureSignals, nodeDto.ID, "in", inputDto.Name, connectionDto.ComponentID, connectionDto.ParamName, "source_param_missing");
                                        continue;
                                    }

                                    IGH_Param candidateRelay = null;
                                    // From inside the same snippet, a reference to the snippet ID
                                    // means data entering it, so the input relay is the source;
                                    // from outside, the output relay carries data out.
                                    if (snippetContext != null && ReferenceEquals(snippetContext, boundaryContext))
                                    {
                                        candidateRelay = boundaryContext.GetInputRelay(connectionDto.ParamName);
                                    }
                                    else
                                    {
                                        candidateRelay = boundaryContext.GetOutputRelay(connectionDto.ParamName);
                                    }

                                    if (candidateRelay == null)
                                    {
                                        var direction = snippetContext != null && ReferenceEquals(snippetContext, boundaryContext) ? "input" : "output";
                                        errorMessages.Add($"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Snippet {direction} '{connectionDto.ParamName}' not found for snippet ID {connectionDto.ComponentID.Value}.");
                                        AddConnectionFailure(failureSignals, nodeDto.ID, "in", inputDto.Name, connectionDto.ComponentID, connectionDto.ParamName, "source_param_missing");
                                        continue;
                                    }

                                    relaySource = candidateRelay;
                                    // The wire starts at the relay param itself; sourceObject is
                                    // its top-level object and serves the not-found check and the
                                    // type-swap search.
                                    sourceObject = candidateRelay.Attributes?.GetTopLevel.DocObject ?? candidateRelay;
                                    if (sourceObject == null)
                                    {
                                        errorMessages.Add($"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Snippet relay for '{connectionDto.ParamName}' has no document object.");
                                        AddConnectionFailure(failureSignals, nodeDto.ID, "in", inputDto.Name, connectionDto.ComponentID, connectionDto.ParamName, "source_node_missing");
                                        continue;
                                    }
                                }

                                if (sourceObject == null)
                                {
                                    // Ordinary sources resolve from this call's processed nodes
                                    // first, then from the store, so wires may start at nodes not
                                    // listed in the edit.
                                    if (!processedNodes.TryGetValue(connectionDto.ComponentID.Value, out sourceObject))
                                    {
                                        var sourceGuidFromStore = _store.GetGuid(connectionDto.ComponentID.Value);
                                        if (sourceGuidFromStore.HasValue)
                                        {
                                            sourceObject = doc.FindObject(sourceGuidFromStore.Value, true);
                                        }
                                    }
                                }

                                if (sourceObject == null)
                                {
                                    errorMessages.Add($"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Source component with ID '{connectionDto.ComponentID}' not found on canvas.");
                                    AddConnectionFailure(failureSignals, nodeDto.ID, "in", inputDto.Name, connectionDto.ComponentID, connectionDto.ParamName, "source_node_missing");
                                    continue;
                                }

                                // Without a ParamName the source's default output is inferred: the
                                // first non-optional output, else the first output.
                                var sourceParam = relaySource ?? (paramNameMissing
                                    ? InferDefaultOutputParam(sourceObject)
                                    : FindParamByNameOrNickName(sourceObject, connectionDto.ParamName, false, errorMessages, paramFallbacks));

                                if (sourceParam == null)
                                {
                                    doc.NewSolution(false);
                                    sourceParam = relaySource ?? (paramNameMissing
                                        ? InferDefaultOutputParam(sourceObject)
                                        : FindParamByNameOrNickName(sourceObject, connectionDto.ParamName, false, errorMessages, paramFallbacks));
                                    if (sourceParam == null)
                                    {
                                        var sourceLabel = sourceObject.Name ?? sourceObject.NickName ?? "unknown";
                                        var missingParamMessage = paramNameMissing
                                            ? $"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Source ParamName is missing and no output parameter could be inferred from source component '{sourceLabel}' (ID '{connectionDto.ComponentID}')."
                                            : $"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Source parameter '{connectionDto.ParamName}' not found on source component '{sourceLabel}' (ID '{connectionDto.ComponentID}').";
                                        errorMessages.Add(missingParamMessage);
                                        AddConnectionFailure(failureSignals, nodeDto.ID, "in", inputDto.Name, connectionDto.ComponentID, connectionDto.ParamName, "source_param_missing");
                                        continue;
                                    }
                                }

                                if (paramNameMissing)
                                {
                                    // The inferred name is written back into the connection DTO,
                                    // so the type-swap signal and error text below name the param
                                    // actually used.
                                    connectionDto.ParamName = GetExactParamName(sourceParam);
                                }

                                var expectedType = targetParam?.Type;
                                // When the source type does not suit the target, the first
                                // better-typed output of the source component replaces it; an
                                // integer output into a number input counts as compatible and is
                                // kept. A swap yields a signal only when the chosen Name differs
                                // from the requested one.
                                if (expectedType != null && !IsCompatibleGooType(sourceParam.Type, expectedType))
                                {
                                    var bestParam = FindBestMatchingOutput(sourceObject, expectedType);
                                    if (bestParam != null)
                                    {
                                        Log.Debug($"[GraphEditorService] Replacing requested source '{connectionDto.ParamName}' with better match '{bestParam.Name}' for target '{targetParam.Name}' based on type compatibility.");
                                        if (!string.Equals(bestParam.Name, connectionDto.ParamName, StringComparison.Ordinal))
                                        {
                                            typeSwapSignals.Add(new EditSignal($"type_swap {nodeDto.ID} in {QuoteExact(targetParam.Name)} <- {connectionDto.ComponentID.Value} {QuoteExact(connectionDto.ParamName)} -> {QuoteExact(bestParam.Name)}",
                                                nodeDto.ID, connectionDto.ComponentID.Value));
                                        }
                                        sourceParam = bestParam;
                                    }
                                }

                                if (sourceParam != null)
                                {
                                    try
                                    {
                                        if (!targetParam.Sources.OfType<IGH_Param>().Any(p => p.InstanceGuid == sourceParam.InstanceGuid))
                                        {
                                            targetParam.AddSource(sourceParam);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        errorMessages.Add($"Connection Error (Target Node ID {nodeDto.ID} '{nodeDto.Name}', Param '{inputDto.Name}'): Failed to connect source param '{connectionDto.ParamName}' from component ID '{connectionDto.ComponentID}' to target param '{targetParam.Name}'. {ex.Message}");
                                        AddConnectionFailure(failureSignals, nodeDto.ID, "in", targetParam.Name, connectionDto.ComponentID, connectionDto.ParamName, "connection_failed");
                                    }
                                }
                            }
                        }
                    }
                }

                // Process output connections
                if (nodeDto.Outputs != null)
                {
                    foreach (var outputDto in nodeDto.Outputs)
                    {
                        IGH_Param sourceParam = null;
                        // Output-side handling runs only for outputs that list connections; the
                        // output param is resolved with the same solve-and-retry step.
                        if (outputDto.Connections != null)
                        {
                            sourceParam = FindParamByNameOrNickName(targetObject, outputDto.Name, false, errorMessages, paramFallbacks);
                            if (sourceParam == null)
                            {
                                doc.NewSolution(false);
                                sourceParam = FindParamByNameOrNickName(targetObject, outputDto.Name, false, errorMessages, paramFallbacks);
                                if (sourceParam == null)
                                {
                                    errorMessages.Add($"Connection Error (Source Node ID {nodeDto.ID} '{nodeDto.Name}'): Output parameter '{outputDto.Name}' not found.");
                                    foreach (var c in outputDto.Connections)
                                    {
                                        AddConnectionFailure(failureSignals, c?.ComponentID, "out", c?.ParamName, nodeDto.ID, outputDto.Name, "source_param_missing");
                                    }
                                    continue;
                                }
                            }

                            // Explicitly clear old recipients on relay outputs to prevent stale duplicate connections
                            ClearRelayRecipients(sourceParam);

                            // Relay recipients were just disconnected from this output, so each
                            // relay connection listed here re-adds its wire; a relay no longer
                            // listed stays disconnected.
                            if (outputDto.Connections.Any())
                            {
                                foreach (var connectionDto in outputDto.Connections)
                                {
                                    // Output-side connections act at parent-cluster and snippet
                                    // boundaries and on relays; other plain targets are wired from
                                    // their own input DTOs.
                                    if (!connectionDto.ComponentID.HasValue || connectionDto.ComponentID.Value <= 0)
                                    {
                                        errorMessages.Add($"Connection Error (Source Node ID {nodeDto.ID} '{nodeDto.Name}', Output '{outputDto.Name}'): Target ComponentID is missing or invalid; expected a positive target node ID.");
                                        AddConnectionFailure(failureSignals, connectionDto.ComponentID, "out", connectionDto.ParamName, nodeDto.ID, outputDto.Name, "target_node_invalid");
                                        continue;
                                    }

                                    bool handledBoundary = false;
                                    bool paramNameMissing = string.IsNullOrWhiteSpace(connectionDto.ParamName);

                                    // Check if this is a parent cluster relay connection (ID < 0)
                                    if (parentClusterIdForSubgraph.HasValue && connectionDto.ComponentID.Value == parentClusterIdForSubgraph.Value)
                                    {
                                        // This is a connection FROM subgraph node output TO parent cluster relay
                                        // Look up the relay that was created in parent document for this output parameter
                                        if (paramNameMissing)
                                        {
                                            errorMessages.Add($"Connection Error (Source Node ID {nodeDto.ID} '{nodeDto.Name}', Output '{outputDto.Name}'): Target ParamName is required for parent cluster relay connections.");
                                            AddConnectionFailure(failureSignals, connectionDto.ComponentID, "out", connectionDto.ParamName, nodeDto.ID, outputDto.Name, "target_param_missing");
                                            continue;
                                        }

                                        // Look for relay with matching name in parent context
                                        var parentObjects = processedNodes.Values.Where(IsRelayNode); // Relay DTO IDs are negative, but creation replaces them with store IDs
                                        var relay = parentObjects.FirstOrDefault(obj => 
                                            string.Equals(obj.NickName, connectionDto.ParamName, StringComparison.OrdinalIgnoreCase));

                                        // Here the relay is the target, so the wire goes into its
                                        // input; the lookup applies the input-side rules to the
                                        // relay object, and for a component relay the fallback
                                        // takes its first input.
                                        if (relay != null)
                                        {
                                            // Connect subgraph output to parent relay input
                                            var relayInputParam = FindParamByNameOrNickName(relay, relay.NickName, true, errorMessages, paramFallbacks);
                                            if (relayInputParam == null)
                                            {
                                                // Fallback: gather the first available input relay parameter when names do not match
                                                if (relay is IGH_Component relayComponent && relayComponent.Params?.Input?.Count > 0)
                                                {
                                                    relayInputParam = relayComponent.Params.Input[0];
                                                }
                                            }
                                            if (relayInputParam != null)
                                            {
                                                try
                                                {
                                                    if (!relayInputParam.Sources.OfType<IGH_Param>()
                                                        .Any(p => p.InstanceGuid == sourceParam.InstanceGuid))
                                                    {
                                                        relayInputParam.AddSource(sourceParam);
                                                    }

                                                    Log.Debug($"[GraphEditorService] Connected output '{outputDto.Name}' from node {nodeDto.ID} to relay '{relay.NickName}' for parent cluster output.");
                                                }
                                                catch (Exception ex)
                                                {
                                                    errorMessages.Add($"Connection Error (Source Node ID {nodeDto.ID} '{nodeDto.Name}', Output '{outputDto.Name}'): Failed to connect to relay '{relay.NickName}'. {ex.Message}");
                                                    AddConnectionFailure(failureSignals, connectionDto.ComponentID, "out", connectionDto.ParamName, nodeDto.ID, outputDto.Name, "connection_failed");
                                                }
                                                // handledBoundary stops the plain-target path below
                                                // from wiring this connection a second time.
                                                handledBoundary = true;
                                            }
                                            else
                                            {
                                                errorMessages.Add($"Connection Error (Source Node ID {nodeDto.ID} '{nodeDto.Name}', Output '{outputDto.Name}'): Could not find input parameter on relay '{relay.NickName}'.");
                                                AddConnectionFailure(failureSignals, connectionDto.ComponentID, "out", connectionDto.ParamName, nodeDto.ID, outputDto.Name, "target_param_missing");
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            errorMessages.Add($"Connection Error (Source Node ID {nodeDto.ID} '{nodeDto.Name}', Output '{outputDto.Name}'): Could not find relay with nickname '{connectionDto.ParamName}' for parent cluster output connection.");
                                            AddConnectionFailure(failureSignals, connectionDto.ComponentID, "out", connectionDto.ParamName, nodeDto.ID, outputDto.Name, "target_param_missing");
                                            continue;
                                        }
                                    }
                                    else if (hasSnippetRelays &&
                                        snippetContexts.TryGetValue(connectionDto.ComponentID.Value, out var boundaryContext))
                                    {
                                        if (paramNameMissing)
                                        {
                                            errorMessages.Add($"Connection Error (Source Node ID {nodeDto.ID} '{nodeDto.Name}', Output '{outputDto.Name}'): Target ParamName is required for snippet boundary connections.");
                                            AddConnectionFailure(failureSignals, connectionDto.ComponentID, "out", connectionDto.ParamName, nodeDto.ID, outputDto.Name, "target_param_missing");
                                            // A missing ParamName at a snippet boundary is
                                            // recorded and marked handled, so the connection is
                                            // not retried as a plain target.
                                            handledBoundary = true;
                                        }
                                        else
                                        {
                                            handledBoundary = true;

                                            IGH_Param candidateRelay = null;
                                            // Mirror of the input side: from inside the snippet
                                            // the output relay receives the data, from outside the
                                            // input relay does.
                                            if (snippetContext != null && ReferenceEquals(snippetContext, boundaryContext))
                                            {
                                                candidateRelay = boundaryContext.GetOutputRelay(connectionDto.ParamName);
                                            }
                                            else
                                            {
                                                candidateRelay = boundaryContext.GetInputRelay(connectionDto.ParamName);
                                            }

                                            if (candidateRelay == null)
                                            {
                                                var direction = snippetContext != null && ReferenceEquals(snippetContext, boundaryContext) ? "output" : "input";
                                                errorMessages.Add($"Connection Error (Source Node ID {nodeDto.ID} '{nodeDto.Name}', Output '{outputDto.Name}'): Snippet {direction} '{connectionDto.ParamName}' not found for snippet ID {connectionDto.ComponentID.Value}.");
                                                AddConnectionFailure(failureSignals, connectionDto.ComponentID, "out", connectionDto.ParamName, nodeDto.ID, outputDto.Name, "target_param_missing");
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    if (!candidateRelay.Sources.OfType<IGH_Param>().Any(p => p.InstanceGuid == sourceParam.InstanceGuid))
                                                    {
                                                        candidateRelay.AddSource(sourceParam);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    errorMessages.Add($"Connection Error (Source Node ID {nodeDto.ID} '{nodeDto.Name}', Output '{outputDto.Name}'): Failed to connect to snippet relay '{connectionDto.ParamName}'. {ex.Message}");
                                                    AddConnectionFailure(failureSignals, connectionDto.ComponentID, "out", connectionDto.ParamName, nodeDto.ID, outputDto.Name, "connection_failed");
                                                }
                                            }
                                        }
                                    }

                                    if (handledBoundary)
                                    {
                                        continue;
                                    }

                                    // A relay target lost its link to this output in
                                    // ClearRelayRecipients above, so it is wired again here.
                                    if (!processedNodes.TryGetValue(connectionDto.ComponentID.Value, out var plainTarget))
                                    {
                                        // Targets resolve like sources on the input side; only
                                        // relay targets are wired here, and other objects are left
                                        // to their own input DTOs.
                                        var plainTargetGuid = _store.GetGuid(connectionDto.ComponentID.Value);
                                        plainTarget = plainTargetGuid.HasValue ? doc.FindObject(plainTargetGuid.Value, true) : null;
                                    }
                                    if (plainTarget is IGH_Param relayTarget && IsRelayNode(relayTarget) &&
                                        !relayTarget.Sources.Any(p => p.InstanceGuid == sourceParam.InstanceGuid))
                                    {
                                        relayTarget.AddSource(sourceParam);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes this output from every recipient whose top-level object is a relay and leaves
        /// other recipients wired; removal errors are logged and the loop continues.
        /// </summary>
        private static void ClearRelayRecipients(IGH_Param sourceParam)
        {
            if (sourceParam == null || sourceParam.Recipients == null || sourceParam.Recipients.Count == 0)
            {
                return;
            }
            
            // Recipients are copied to a list first because RemoveSource changes the collection
            // being enumerated.
            var recipients = sourceParam.Recipients.OfType<IGH_Param>().ToList();
            foreach (var recipientParam in recipients)
            {
                var topLevelObj = recipientParam?.Attributes?.GetTopLevel?.DocObject ?? recipientParam;
                
                // Only clear relay recipients (which we own completely when writing the DTO)
                // We do NOT clear regular component parameters (like Color Swatch or Number Slider)
                // because being a recipient of an output does not mean the component has natural
                // priority over ownership (e.g., Color Swatch's Red Value).
                // The target parameter's own connection phase handles clearing and reassigning stale sources.
                if (topLevelObj != null && IsRelayNode(topLevelObj))
                {
                    try
                    {
                        // Only a recipient that actually lists this output among its sources is
                        // disconnected.
                        if (recipientParam.Sources.OfType<IGH_Param>().Any(p => p.InstanceGuid == sourceParam.InstanceGuid))
                        {
                            recipientParam.RemoveSource(sourceParam);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"[GraphEditorService] Failed to clear relay recipient connection: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Picks the output a source offers when no name is given: for a component, its first
        /// non-optional output or else its first output; for a param, the param itself if it is an
        /// output or floating param. Anything else yields null.
        /// </summary>
        private static IGH_Param InferDefaultOutputParam(IGH_DocumentObject sourceObject)
        {
            if (sourceObject is IGH_Component component)
            {
                var outputs = component.Params?.Output;
                if (outputs == null || outputs.Count == 0)
                    return null;

                var mandatoryOutput = outputs.FirstOrDefault(p => p != null && !p.Optional);
                return mandatoryOutput ?? outputs.FirstOrDefault();
            }

            if (sourceObject is IGH_Param param)
            {
                if (param.Kind == GH_ParamKind.output || param.Kind == GH_ParamKind.floating)
                {
                    return param;
                }
            }

            return null;
        }

        /// <summary>
        /// Performs layout and position persistence for processed nodes.
        /// </summary>
        private void LayoutProcessedNodes(GH_Document doc, IEnumerable<NodeDto> nodeWorklist,
            Dictionary<int, IGH_DocumentObject> nodesToLayout, HashSet<int> trulyNewNodeIds, List<string> errorMessages,
            bool relayoutEntireGraph = false)
        {
            // An empty worklist skips layout entirely, including the moved-node check below.
            if (nodeWorklist == null || !nodeWorklist.Any()) return;

            // When relayoutEntireGraph is false, compute the set of nodes to relayout
            HashSet<Guid> nodesToLayoutGuids = null;
            // Incremental mode builds a whitelist of GUIDs allowed to move: new nodes plus every
            // object across the document that has a stored position it has not been moved away
            // from.
            if (!relayoutEntireGraph)
            {
                nodesToLayoutGuids = new HashSet<Guid>();
                
                // First, detect nodes that were manually moved (existing nodes whose position differs from storage)
                foreach (var docObj in doc.Objects)
                {
                    // Groups are excluded from the moved-node check, so their stored positions are
                    // never cleared here.
                    if (docObj is GH_Group) continue;
                    
                    var id = _store.GetId(docObj.InstanceGuid);
                    if (id.HasValue)
                    {
                        var storedPos = _store.GetRavenPosition(id.Value);
                        if (storedPos.HasValue)
                        {
                            // Node exists in storage - check if it was moved
                            if (docObj.Attributes == null)
                            {
                                docObj.CreateAttributes();
                            }
                            var currentPos = docObj.Attributes.Pivot;
                            // A tolerance of one unit on each axis separates real moves from
                            // rounding: stored (100, 200) against current (100.5, 200) stays
                            // eligible, against (103, 200) the stored position is cleared and the
                            // node keeps its place. With no stored position, later incremental
                            // runs skip it in this loop.
                            if (Math.Abs(currentPos.X - storedPos.Value.X) > 1f || Math.Abs(currentPos.Y - storedPos.Value.Y) > 1f)
                            {
                                // Position differs from storage - preserve it by excluding from layout
                                _store.ClearRavenPosition(id.Value);
                            }
                            else
                            {
                                // Position matches storage - add to layout
                                nodesToLayoutGuids.Add(docObj.InstanceGuid);
                            }
                        }
                    }
                }
                
                // Add newly created nodes
                foreach (var newNodeId in trulyNewNodeIds)
                {
                    // New nodes have no stored position yet, so they are added by ID from the
                    // touched-node map rather than by the loop above.
                    if (nodesToLayout.TryGetValue(newNodeId, out var obj) && obj != null)
                    {
                        nodesToLayoutGuids.Add(obj.InstanceGuid);
                    }
                }
            }

            // Recompute layout using CanvasLayoutService
            // When not doing full relayout, only nodesToLayoutGuids get targets (the rest keep their positions)
            var layoutPositions = _canvasLayoutService.recomputeLayoutAll(
                nodeWorklist, doc, nodesToLayout,
                ravenPositionedGuids: nodesToLayoutGuids, mode: LayoutMode.Incremental);

            // Build object dictionary for fast lookup
            var guidToComponent = doc.Objects.ToDictionary(o => o.InstanceGuid, o => o);

            // Apply positions
            foreach (var kvp in layoutPositions)
            {
                // When not doing full relayout, only apply positions to nodes that needsLayout
                if (nodesToLayoutGuids != null && !nodesToLayoutGuids.Contains(kvp.Key))
                {
                    continue; // Skip nodes that don't need layout
                }

                // Only whitelisted positions reach here in incremental mode; with
                // relayoutEntireGraph every returned position is applied and saved.
                if (guidToComponent.TryGetValue(kvp.Key, out var component))
                {
                    if (component.Attributes == null)
                    {
                        component.CreateAttributes();
                    }
                    component.Attributes.Pivot = kvp.Value;
                    component.Attributes.ExpireLayout();

                    // Persist position in RavenObjectStore
                    var id = _store.GetId(kvp.Key);
                    // Saving the applied pivot is what lets the next edit tell a hand-moved node
                    // from one still at its computed place.
                    if (id.HasValue)
                    {
                        _store.SetRavenPosition(id.Value, kvp.Value);
                    }
                }
            }
        }
        
        /// <summary>
        /// Builds a dictionary of all current connections for nodes.
        /// Used to detect connection changes before rewiring.
        /// Excludes newly created nodes (they have no pre-existing connections to compare).
        /// </summary>
        private Dictionary<int, HashSet<Guid>> CaptureConnectionState(
            Dictionary<int, IGH_DocumentObject> processedNodes,
            HashSet<int> trulyNewNodeIds)
        {
            // Records, per existing processed node, the set of top-level objects it is wired to in
            // either direction. Wires to two params of the same neighbour collapse into one entry,
            // so only the set of neighbours is compared later.
            var connectionState = new Dictionary<int, HashSet<Guid>>();
            
            foreach (var kvp in processedNodes)
            {
                // Skip newly created nodes - they have no pre-existing connections
                if (trulyNewNodeIds.Contains(kvp.Key))
                    continue;
                
                var connections = new HashSet<Guid>();
                var obj = kvp.Value;
                
                if (obj is IGH_Component component)
                {
                    // Record all input sources
                    foreach (var inputParam in component.Params.Input)
                    {
                        foreach (var source in inputParam.Sources)
                        {
                            var topLevel = source?.Attributes?.GetTopLevel?.DocObject;
                            if (topLevel != null)
                            {
                                connections.Add(topLevel.InstanceGuid);
                            }
                        }
                    }
                    
                    // Record all output recipients
                    foreach (var outputParam in component.Params.Output)
                    {
                        foreach (var recipient in outputParam.Recipients)
                        {
                            var topLevel = recipient?.Attributes?.GetTopLevel?.DocObject;
                            if (topLevel != null)
                            {
                                connections.Add(topLevel.InstanceGuid);
                            }
                        }
                    }
                }
                else if (obj is IGH_Param param)
                {
                    // Record all sources
                    foreach (var source in param.Sources)
                    {
                        var topLevel = source?.Attributes?.GetTopLevel?.DocObject;
                        if (topLevel != null)
                        {
                            connections.Add(topLevel.InstanceGuid);
                        }
                    }
                    
                    // Record all recipients  
                    foreach (var recipient in param.Recipients)
                    {
                        var topLevel = recipient?.Attributes?.GetTopLevel?.DocObject;
                        if (topLevel != null)
                        {
                            connections.Add(topLevel.InstanceGuid);
                        }
                    }
                }
                
                connectionState[kvp.Key] = connections;
            }
            
            return connectionState;
        }

        /// <summary>
        /// Detects which existing nodes had their connections changed after wiring.
        /// Preserves Raven layout for nodes whose connections were unchanged.
        /// </summary>
        private HashSet<int> DetectConnectionChanges(
            Dictionary<int, IGH_DocumentObject> processedNodes,
            HashSet<int> trulyNewNodeIds,
            Dictionary<int, HashSet<Guid>> preWireConnections)
        {
            // Rebuilds the same neighbour sets after wiring and flags a node whose set differs.
            // Rewiring an input from one output to another output of the same component leaves the
            // set equal, so the node keeps its place; adding a wire to a new component changes it.
            var nodesWithChanges = new HashSet<int>();
            
            foreach (var kvp in processedNodes)
            {
                // Skip newly created nodes - they always need layout
                if (trulyNewNodeIds.Contains(kvp.Key))
                    continue;

                // Nodes absent from the snapshot, such as snippet groups added to processedNodes
                // after it was taken, are never flagged.
                if (!preWireConnections.TryGetValue(kvp.Key, out var prevConnections))
                    continue;

                var currentConnections = new HashSet<Guid>();
                var obj = kvp.Value;

                if (obj is IGH_Component component)
                {
                    foreach (var inputParam in component.Params.Input)
                    {
                        foreach (var source in inputParam.Sources)
                        {
                            var topLevel = source?.Attributes?.GetTopLevel?.DocObject;
                            if (topLevel != null)
                                currentConnections.Add(topLevel.InstanceGuid);
                        }
                    }
                    foreach (var outputParam in component.Params.Output)
                    {
                        foreach (var recipient in outputParam.Recipients)
                        {
                            var topLevel = recipient?.Attributes?.GetTopLevel?.DocObject;
                            if (topLevel != null)
                                currentConnections.Add(topLevel.InstanceGuid);
                        }
                    }
                }
                else if (obj is IGH_Param param)
                {
                    foreach (var source in param.Sources)
                    {
                        var topLevel = source?.Attributes?.GetTopLevel?.DocObject;
                        if (topLevel != null)
                            currentConnections.Add(topLevel.InstanceGuid);
                    }
                    foreach (var recipient in param.Recipients)
                    {
                        var topLevel = recipient?.Attributes?.GetTopLevel?.DocObject;
                        if (topLevel != null)
                            currentConnections.Add(topLevel.InstanceGuid);
                    }
                }

                // If connections changed, mark this node for layout
                if (!prevConnections.SetEquals(currentConnections))
                {
                    nodesWithChanges.Add(kvp.Key);
                }
            }
            
            return nodesWithChanges;
        }

        /// <summary>
        /// Resolves a requested input or output name on an object. For a component it tries, in
        /// order: empty name or single parameter, exact nickname, exact name, numeric index, whole
        /// word of a Name, lone required input, closest required input, closest parameter by edit
        /// distance, CamelCase segment, FuzzySharp ratio of at least 80, first unwired required
        /// input, first unwired parameter, then first output. Steps after the index match record a
        /// fallback signal.
        /// </summary>
        private IGH_Param FindParamByNameOrNickName(IGH_DocumentObject component, string paramNameOrNickName, bool isInput, List<string> errorMessages = null, List<EditSignal> paramFallbacks = null)
        {
            // The store ID labels fallback signals; an unmapped object records none, since
            // AddParamFallback needs an ID.
            var currentId = _store.GetId(component.InstanceGuid);
            if (component is IGH_Component gComponent)
            {
                var paramList = isInput ? gComponent.Params.Input : gComponent.Params.Output;
                // A component with no parameters on the requested side yields null before any
                // fallback is tried.
                if (paramList.Count == 0)
                {
                    return null;
                }

                var compName = gComponent.NickName ?? gComponent.Name ?? "?";

                // A single parameter answers to any name without recording a fallback, so "Foo" on
                // a one-input component binds to that input.
                if (string.IsNullOrEmpty(paramNameOrNickName) || paramList.Count == 1)
                {
                    return paramList[0];
                }

                // Both sides are compared without whitespace and ignoring case, so "Base Plane"
                // matches a nickname "BasePlane".
                var strippedParamName = StripWhitespace(paramNameOrNickName);

                // 1. Exact match nickname
                foreach (var param in paramList)
                {
                    var paramNickname = string.IsNullOrEmpty(param.NickName) ? null : StripWhitespace(param.NickName);
                    if (!string.IsNullOrEmpty(paramNickname) && string.Equals(paramNickname, strippedParamName, StringComparison.OrdinalIgnoreCase))
                    {
                        return param;
                    }
                }

                // 2. Exact match name
                foreach (var param in paramList)
                {
                    var paramName = string.IsNullOrEmpty(param.Name) ? null : StripWhitespace(param.Name);
                    if (!string.IsNullOrEmpty(paramName) && string.Equals(paramName, strippedParamName, StringComparison.OrdinalIgnoreCase))
                    {
                        return param;
                    }
                }

                // 3. Numeric index fast-track
                if (int.TryParse(paramNameOrNickName, out var index))
                {
                    // Index matching comes after both name checks, so a parameter literally named
                    // "1" wins over position 1; out-of-range numbers fall through.
                    if (index >= 0 && index < paramList.Count)
                    {
                        return paramList[index];
                    }
                }

                // 4. Fast-track word boundary matching (e.g. "Mesh" matching "Wide Mesh")
                foreach (var param in paramList)
                {
                    // The raw request, not the stripped form, is compared with each
                    // space-separated word of Name only, so a request containing spaces cannot
                    // match at this step.
                    if ((param.Name?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>()).Any(word => string.Equals(word, paramNameOrNickName, StringComparison.OrdinalIgnoreCase)))
                    {
                        AddParamFallback(paramFallbacks, currentId, isInput, paramNameOrNickName, param, "word");
                        return param;
                    }
                }

                // 5. Only required input shortcut (if there's only one mandatory input parameter)
                if (isInput)
                {
                    // With exactly one non-optional input, any unmatched name goes to it; for a
                    // required Curve and an optional Tolerance, a request "Crv" binds to Curve
                    // here.
                    var mandatoryParams = paramList.Where(p => p != null && !p.Optional).ToList();
                    if (mandatoryParams.Count == 1)
                    {
                        AddParamFallback(paramFallbacks, currentId, isInput, paramNameOrNickName, mandatoryParams[0], "only_required");
                        return mandatoryParams[0];
                    }
                    // If multiple mandatory params, try fuzzy matching (Levenshtein) to pick the most likely one.
                    // This helps handle typos like "PlaneOriginPolShade" for "PlaneOriginPlane" where exact match fails
                    // but we want to fail with a deterministic fallback rather than a random "First required input" mismatch.
                    if (mandatoryParams.Count > 1)
                    {
                        IGH_Param fuzzyMatchedRequired = null;
                        int fuzzyMinDistRequired = int.MaxValue;
                        foreach (var param in mandatoryParams)
                        {
                            if (!string.IsNullOrEmpty(param.Name))
                            {
                                var dist = CalculateLevenshteinDistance(strippedParamName, StripWhitespace(param.Name));
                                if (dist < fuzzyMinDistRequired)
                                {
                                    fuzzyMinDistRequired = dist;
                                    fuzzyMatchedRequired = param;
                                }
                            }
                            if (!string.IsNullOrEmpty(param.NickName))
                            {
                                var dist = CalculateLevenshteinDistance(strippedParamName, StripWhitespace(param.NickName));
                                if (dist < fuzzyMinDistRequired)
                                {
                                    fuzzyMinDistRequired = dist;
                                    fuzzyMatchedRequired = param;
                                }
                            }
                        }
                        // The allowed distance scales with the stripped request length; a request
                        // of four or fewer characters must match exactly at this step.
                        var maxAllowedRequired = MaxAllowedLevenshtein(strippedParamName.Length);
                        if (fuzzyMatchedRequired != null && fuzzyMinDistRequired <= maxAllowedRequired)
                        {
                            AddParamFallback(paramFallbacks, currentId, isInput, paramNameOrNickName, fuzzyMatchedRequired, "fuzzy");
                            return fuzzyMatchedRequired;
                        }
                    }
                }

                // This pass covers all parameters, optional ones included; only a strictly smaller
                // distance replaces the best, so the first minimum found wins, with Name checked
                // before NickName.
                IGH_Param fuzzyMatched = null;
                int minDistance = int.MaxValue;

                // Fuzzy match by Levenshtein distance on Name and NickName
                foreach (var param in paramList)
                {
                    if (!string.IsNullOrEmpty(param.Name))
                    {
                        int dist = CalculateLevenshteinDistance(strippedParamName, StripWhitespace(param.Name));
                        if (dist < minDistance)
                        {
                            minDistance = dist;
                            fuzzyMatched = param;
                        }
                    }
                    if (!string.IsNullOrEmpty(param.NickName))
                    {
                        int dist = CalculateLevenshteinDistance(strippedParamName, StripWhitespace(param.NickName));
                        if (dist < minDistance)
                        {
                            minDistance = dist;
                            fuzzyMatched = param;
                        }
                    }
                }

                // For a request "Geomtry" against an output named "Geometry", the distance is 1
                // and a length of 7 allows 1, so it matches here.
                int maxAllowed = MaxAllowedLevenshtein(strippedParamName.Length);
                if (fuzzyMatched != null && minDistance <= maxAllowed)
                {
                    AddParamFallback(paramFallbacks, currentId, isInput, paramNameOrNickName, fuzzyMatched, "levenshtein");
                    return fuzzyMatched;
                }

                // Segment match (any CamelCase segment exactly match)
                foreach (var param in paramList)
                {
                    // Segments come from the nickname, or the Name when it is empty, after
                    // stripping whitespace, so only CamelCase boundaries split: "StartPoint" gives
                    // "Start" and "Point", and a request "Point" can match here.
                    var paramStr = string.IsNullOrEmpty(param.NickName) ? param.Name : param.NickName;
                    if (!string.IsNullOrEmpty(paramStr))
                    {
                        paramStr = StripWhitespace(paramStr);
                        var segments = SplitCamelCaseAndWhitespace(paramStr);
                        foreach (var seg in segments)
                        {
                            if (string.Equals(seg, strippedParamName, StringComparison.OrdinalIgnoreCase))
                            {
                                AddParamFallback(paramFallbacks, currentId, isInput, paramNameOrNickName, param, "segment");
                                return param;
                            }
                        }
                    }
                }

                // Fuzzy match via FuzzySharp as fallback
                IGH_Param fuzzyMatchedFuzz = null;
                // Fuzz.Ratio scores similarity from 0 to 100 on lowercased, whitespace-free
                // strings; the highest score wins, the first on ties, and it must reach 80.
                int maxFuzzScore = 0;
                string cleanedTarget = strippedParamName.ToLowerInvariant();

                foreach (var param in paramList)
                {
                    var name = StripWhitespace(param.Name)?.ToLowerInvariant();
                    var nn = StripWhitespace(param.NickName)?.ToLowerInvariant();

                    int score = 0;
                    if (!string.IsNullOrEmpty(name))
                        score = Math.Max(score, FuzzySharp.Fuzz.Ratio(cleanedTarget, name));
                    if (!string.IsNullOrEmpty(nn))
                        score = Math.Max(score, FuzzySharp.Fuzz.Ratio(cleanedTarget, nn));

                    if (score > maxFuzzScore)
                    {
                        maxFuzzScore = score;
                        fuzzyMatchedFuzz = param;
                    }
                }

                if (fuzzyMatchedFuzz != null && maxFuzzScore >= 80)
                {
                    AddParamFallback(paramFallbacks, currentId, isInput, paramNameOrNickName, fuzzyMatchedFuzz, "fuzzy");
                    return fuzzyMatchedFuzz;
                }

                // 6. Smart fallback before First available
                if (isInput)
                {
                    // Last resorts prefer parameters with no sources: for inputs the first
                    // required one, then the first of any kind.
                    var firstRequired = paramList.FirstOrDefault(p => p != null && !p.Optional && p.SourceCount == 0);
                    if (firstRequired != null)
                    {
                        AddParamFallback(paramFallbacks, currentId, isInput, paramNameOrNickName, firstRequired, "first_required");
                        return firstRequired;
                    }
                }

                var availableParam = paramList.FirstOrDefault(p => p.SourceCount == 0);
                if (availableParam != null)
                {
                    AddParamFallback(paramFallbacks, currentId, isInput, paramNameOrNickName, availableParam, "first_available");
                    return availableParam;
                }
                else if (isInput)
                {
                    // Only inputs can fail outright here; the message lists the available names so
                    // the request can be corrected.
                    var availableParamsStr = string.Join(", ", paramList.Select(p => p.Name ?? p.NickName));
                    errorMessages?.Add($"Fallback failed: No input '{paramNameOrNickName}' on '{compName}'. Available inputs: {availableParamsStr}.");
                    return null;
                }
                else
                {
                    // For outputs with no unwired parameter, the first output is returned with a
                    // first_output fallback.
                    AddParamFallback(paramFallbacks, currentId, isInput, paramNameOrNickName, paramList[0], "first_output");
                    return paramList[0];
                }
            }
            else if (component is IGH_Param param)
            {
                // For a standalone param, direction is checked by kind: input or floating params
                // serve as inputs, output or floating params as outputs; a mismatch returns null.
                if (isInput && param.Kind != GH_ParamKind.input && param.Kind != GH_ParamKind.floating)
                {
                    return null;
                }
                if (!isInput && param.Kind != GH_ParamKind.output && param.Kind != GH_ParamKind.floating)
                {
                    return null;
                }

                if (string.IsNullOrEmpty(paramNameOrNickName))
                {
                    return param;
                }
                var strippedParamName = StripWhitespace(paramNameOrNickName);
                var strippedNickName = string.IsNullOrEmpty(param.NickName) ? null : StripWhitespace(param.NickName);
                var strippedName = string.IsNullOrEmpty(param.Name) ? null : StripWhitespace(param.Name);
                var strippedPathName = string.IsNullOrEmpty(param.Attributes?.PathName) ? null : StripWhitespace(param.Attributes.PathName);

                // Both this branch and the line after it return the param, so once the kind check
                // passes any requested name resolves to it.
                if ((!string.IsNullOrEmpty(strippedNickName) && string.Equals(strippedNickName, strippedParamName, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrEmpty(strippedName) && string.Equals(strippedName, strippedParamName, StringComparison.OrdinalIgnoreCase)) ||
                    paramNameOrNickName == "0" ||
                    (isInput && strippedParamName.Equals("Input", StringComparison.OrdinalIgnoreCase)) ||
                    (!isInput && !string.IsNullOrEmpty(strippedPathName) && strippedPathName.Equals(strippedParamName, StringComparison.OrdinalIgnoreCase)))
                {
                    return param;
                }
                // Fallback to return param if it's the only thing there
                return param;
            }
            // Objects that are neither components nor params, such as groups, have no parameters
            // to find.
            return null;
        }

        /// <summary>
        /// Decides whether a source's data type may feed a target without swapping outputs: unknown
        /// types, an IGH_Goo target, a target assignable from the source, integer into number, and
        /// any source into a string target all pass. GH_Integer into GH_Number passes; GH_Number
        /// into GH_Integer does not.
        /// </summary>
        private static bool IsCompatibleGooType(Type sourceGooType, Type targetGooType)
        {
            try
            {
                if (sourceGooType == null || targetGooType == null)
                {
                    return true; // unknown/unrestricted target - allow any source
                }

                // Target generic IGH_Goo unrestricted
                if (targetGooType == typeof(Grasshopper.Kernel.Types.IGH_Goo))
                {
                    return true;
                }

                // Direct inheritance check
                if (targetGooType.IsAssignableFrom(sourceGooType))
                {
                    return true;
                }

                // Implicit promotion: Integer to Number
                if (targetGooType == typeof(Grasshopper.Kernel.Types.GH_Number) && sourceGooType == typeof(Grasshopper.Kernel.Types.GH_Integer))
                {
                    return true;
                }

                // Implicit promotion: Primitive to String
                if (targetGooType == typeof(Grasshopper.Kernel.Types.GH_String))
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches a component's outputs for one that suits an expected type: exact type first,
        /// then assignable, then compatible under IsCompatibleGooType. Non-component sources, a
        /// component with no suitable output, and exceptions all yield null.
        /// </summary>
        private static IGH_Param FindBestMatchingOutput(IGH_DocumentObject sourceObject, Type expectedGooType)
        {
            try
            {
                if (sourceObject is IGH_Component component)
                {
                    if (expectedGooType == null)
                    {
                        return component.Params.Output.FirstOrDefault();
                    }

                    // 1. Exact inner type match
                    var exactMatch = component.Params.Output.FirstOrDefault(p => p?.Type == expectedGooType);
                    if (exactMatch != null) return exactMatch;

                    // 2. expectedGooType.IsAssignableFrom(p.Type)
                    var assignableMatch = component.Params.Output.FirstOrDefault(p => expectedGooType.IsAssignableFrom(p.Type));
                    if (assignableMatch != null) return assignableMatch;

                    // 3. Compatibility
                    foreach (var p in component.Params.Output)
                    {
                        if (IsCompatibleGooType(p.Type, expectedGooType))
                        {
                            return p;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Edit distance with unit cost for insert, delete and substitute, computed
        /// case-insensitively over an (n+1) by (m+1) table. "plane" against "plan" gives 1; an
        /// empty string against "abc" gives 3, and two empty strings give 0.
        /// </summary>
        private static int CalculateLevenshteinDistance(string s, string t)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.IsNullOrEmpty(t) ? 0 : t.Length;
            }

            if (string.IsNullOrEmpty(t))
            {
                return s.Length;
            }

            s = s.ToLowerInvariant();
            t = t.ToLowerInvariant();

            var n = s.Length;
            var m = t.Length;
            var d = new int[n + 1, m + 1];

            // Empty for-bodies: the first column and row hold the distance from the empty prefix,
            // 0, 1, 2 and so on.
            for (var i = 0; i <= n; d[i, 0] = i++) { }
            for (var j = 0; j <= m; d[0, j] = j++) { }

            for (var i = 1; i <= n; i++)
            {
                for (var j = 1; j <= m; j++)
                {
                    var cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(
                        Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + cost);
                }
            }

            return d[n, m];
        }

        /// <summary>
        /// Edit tolerance by request length: up to 4 characters allow 0 edits, 5 to 7 allow 1,
        /// longer ones allow a quarter of the length rounded down, so 9 characters allow 2 and 12
        /// allow 3.
        /// </summary>
        private static int MaxAllowedLevenshtein(int length)
        {
            if (length <= 4) return 0;
            if (length <= 7) return 1;
            return Math.Max(1, length / 4);
        }

        /// <summary>
        /// Keeps the text after the last dot, trimmed: "A.B.C" gives "C" and a name without dots is
        /// only trimmed; blank input is returned unchanged.
        /// </summary>
        private string NormalizeComponentName(string componentName)
        {
            if (string.IsNullOrWhiteSpace(componentName))
            {
                return componentName;
            }

            var parts = componentName.Split('.');
            if (parts.Length == 1)
            {
                return parts[0].Trim();
            }

            return parts[^1].Trim();
        }

        /// <summary>
        /// Node, param, connection and delete failures share one shape: a kind word, the IDs and
        /// quoted names involved, and a trailing code such as component_not_found.
        /// </summary>
        private static void AddNodeFailure(List<EditSignal> failureSignals, int nodeId, string requestedName, string code)
        {
            if (failureSignals == null) return;
            failureSignals.Add(new EditSignal($"node {nodeId} {QuoteExact(requestedName)} {code}", nodeId));
        }

        private static void AddParamFailure(List<EditSignal> failureSignals, int nodeId, bool isInput, string requestedParam, string code)
        {
            if (failureSignals == null) return;
            failureSignals.Add(new EditSignal($"param {nodeId} {(isInput ? "in" : "out")} {QuoteExact(requestedParam)} {code}", nodeId));
        }

        private static void AddConnectionFailure(List<EditSignal> failureSignals, int? targetNodeId, string direction, string targetParam, int? sourceNodeId, string sourceParam, string code)
        {
            if (failureSignals == null) return;
            var inspectIds = new List<int>();
            if (targetNodeId.HasValue && targetNodeId.Value > 0) inspectIds.Add(targetNodeId.Value);
            if (sourceNodeId.HasValue && sourceNodeId.Value > 0) inspectIds.Add(sourceNodeId.Value);
            // Missing IDs print as 0 in the text but are left out of the inspect list, as are
            // non-positive ones.
            failureSignals.Add(new EditSignal($"connection {targetNodeId.GetValueOrDefault()} {direction} {QuoteExact(targetParam)} <- {sourceNodeId.GetValueOrDefault()} {QuoteExact(sourceParam)} {code}", inspectIds.ToArray()));
        }

        private static void AddDeleteFailure(List<EditSignal> failureSignals, int nodeId, string code)
        {
            if (failureSignals == null) return;
            failureSignals.Add(new EditSignal($"delete {nodeId} {code}", nodeId));
        }

        /// <summary>
        /// Records a substitution as param_fallback, the node ID, in or out, the quoted requested
        /// and matched names, and the strategy: the shape FormatLegacyParamFallback parses. Nothing
        /// is recorded without a store ID or a matched param.
        /// </summary>
        private static void AddParamFallback(List<EditSignal> paramFallbacks, int? nodeId, bool isInput, string requestedParam, IGH_Param matchedParam, string strategy)
        {
            if (paramFallbacks == null) return;
            if (!nodeId.HasValue || matchedParam == null)
            {
                return;
            }

            paramFallbacks.Add(new EditSignal($"param_fallback {nodeId.Value} {(isInput ? "in" : "out")} {QuoteExact(requestedParam)} -> {QuoteExact(GetExactParamName(matchedParam))} {strategy}", nodeId.Value));
        }

        /// <summary>
        /// Prefers Name over NickName, unlike the relay naming helpers, so inferred ParamNames and
        /// fallback texts use the full parameter name.
        /// </summary>
        private static string GetExactParamName(IGH_Param param)
        {
            if (param == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(param.Name))
            {
                return param.Name;
            }
            if (!string.IsNullOrWhiteSpace(param.NickName))
            {
                return param.NickName;
            }
            return string.Empty;
        }

        /// <summary>
        /// Escapes backslashes before quotes, since the reverse order would double the backslash
        /// added for each quote. For a"b the result is "a\"b" including the outer quotes.
        /// </summary>
        private static string QuoteExact(string value)
        {
            var text = value ?? string.Empty;
            text = text.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return $"\"{text}\"";
        }

        /// <summary>
        /// Keeps the first signal for each exact text, compared ordinally, in original order; null
        /// and blank signals are dropped.
        /// </summary>
        private static List<EditSignal> DeduplicateSignals(IEnumerable<EditSignal> signals)
        {
            var result = new List<EditSignal>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (var signal in signals ?? Enumerable.Empty<EditSignal>())
            {
                if (signal == null || string.IsNullOrWhiteSpace(signal.Text))
                {
                    continue;
                }

                if (seen.Add(signal.Text))
                {
                    result.Add(signal);
                }
            }

            return result;
        }

        /// <summary>
        /// Turns a component_fallback signal back into the short form "ID 5 'Foo'-&gt;'Bar'",
        /// unescaping the quoted names. The ID group accepts digits only, so a signal raised under
        /// a negative placeholder ID is returned as raw text.
        /// </summary>
        private static string FormatLegacyComponentFallback(EditSignal signal)
        {
            if (signal == null || string.IsNullOrWhiteSpace(signal.Text))
            {
                return string.Empty;
            }
            // The quoted groups accept backslash escapes, matching what QuoteExact produces.
            var match = Regex.Match(signal.Text, @"^component_fallback\s+(?<id>\d+)\s+""(?<original>(?:\\.|[^""])*)""\s+->\s+""(?<matched>(?:\\.|[^""])*)""$");
            if (!match.Success)
            {
                return signal.Text;
            }
            var nodeId = match.Groups["id"].Value;
            var original = Regex.Unescape(match.Groups["original"].Value);
            var matched = Regex.Unescape(match.Groups["matched"].Value);
            return $"ID {nodeId} '{original}'->'{matched}'";
        }

        /// <summary>
        /// Parses a param_fallback signal and renders it as, for example, "Levenshtein: 'Geomtry'
        /// -&gt; 'Geometry' on node ID 5 (output)"; unknown strategies get the prefix "Fallback"
        /// and non-matching text is returned as is.
        /// </summary>
        private static string FormatLegacyParamFallback(EditSignal signal)
        {
            if (signal == null || string.IsNullOrWhiteSpace(signal.Text))
            {
                return string.Empty;
            }
            var match = Regex.Match(signal.Text, @"^param_fallback\s+(?<id>\d+)\s+(?<direction>in|out)\s+""(?<requested>(?:\\.|[^""])*)""\s+->\s+""(?<matched>(?:\\.|[^""])*)""\s+(?<strategy>[a-z_]+)$");
            if (!match.Success)
            {
                return signal.Text;
            }

            var strategy = match.Groups["strategy"].Value;
            var requested = Regex.Unescape(match.Groups["requested"].Value);
            var matched = Regex.Unescape(match.Groups["matched"].Value);
            var nodeId = match.Groups["id"].Value;
            var direction = match.Groups["direction"].Value == "in" ? "input" : "output";

            var prefix = strategy switch
            {
                "word" => "Word match",
                "only_required" => "Only required input",
                "levenshtein" => "Levenshtein",
                "segment" => "Segment match",
                "fuzzy" => "Fuzzy match",
                "first_required" => "First required input",
                "first_available" => "First available",
                "first_output" => "First output",
                _ => "Fallback"
            };
            return $"{prefix}: '{requested}' -> '{matched}' on node ID {nodeId} ({direction})";
        }

        /// <summary>
        /// Collects up to eight distinct positive node IDs to inspect, from failure signals first,
        /// then risk signals, then orphans. The return inside AddIds only leaves that local
        /// function; the outer loops check the count again, and Take(8) caps the result.
        /// </summary>
        private static List<int> BuildInspectNodeIds(IEnumerable<EditSignal> failSignals, IEnumerable<EditSignal> riskSignals, IEnumerable<int> orphanedIds)
        {
            var ordered = new List<int>();
            var seen = new HashSet<int>();

            void AddIds(IEnumerable<int> ids)
            {
                foreach (var id in ids ?? Enumerable.Empty<int>())
                {
                    if (id <= 0 || !seen.Add(id))
                    {
                        continue;
                    }
                    ordered.Add(id);
                    if (ordered.Count >= 8)
                    {
                        return;
                    }
                }
            }

            foreach (var sig in failSignals ?? Enumerable.Empty<EditSignal>())
            {
                AddIds(sig.InspectNodeIds);
                if (ordered.Count >= 8) return ordered;
            }

            foreach (var sig in riskSignals ?? Enumerable.Empty<EditSignal>())
            {
                AddIds(sig.InspectNodeIds);
                if (ordered.Count >= 8) return ordered;
            }

            AddIds(orphanedIds);
            return ordered.Take(8).ToList();
        }

        /// <summary>
        /// Renders a line-based summary: a header "EditScript" with status fail, partial or ok,
        /// then labelled lists that appear only when non-empty. Failures without any create, update
        /// or delete give fail; otherwise any risk, failure or orphan gives partial. Two creates
        /// and nothing else give "EditScript ok" and "create: [3, 5]" on separate lines.
        /// </summary>
        private static string RenderEditScriptResult(
            IList<int> createdNodeIds,
            IList<int> updatedNodeIds,
            IList<int> deletedNodeIds,
            IList<EditSignal> riskSignals,
            IList<EditSignal> failSignals,
            IList<int> orphanedIds,
            IList<int> inspectNodeIds)
        {
            var hasWrites = (createdNodeIds?.Count ?? 0) > 0 ||
                (updatedNodeIds?.Count ?? 0) > 0 ||
                (deletedNodeIds?.Count ?? 0) > 0;
            var hasRisk = (riskSignals?.Count ?? 0) > 0;
            var hasFailures = (failSignals?.Count ?? 0) > 0;
            var hasOrphans = (orphanedIds?.Count ?? 0) > 0;

            string status;
            if (hasFailures && !hasWrites)
            {
                status = "fail";
            }
            else if (hasRisk || hasFailures || hasOrphans)
            {
                status = "partial";
            }
            else
            {
                status = "ok";
            }

            var lines = new List<string>
            {
                $"EditScript {status}"
            };

            AddListLine(lines, "create", createdNodeIds);
            AddListLine(lines, "update", updatedNodeIds);
            AddListLine(lines, "delete", deletedNodeIds);
            AddTextLine(lines, "risk", riskSignals?.Select(s => s.Text));
            AddTextLine(lines, "fail", failSignals?.Select(s => s.Text));
            AddListLine(lines, "orph", orphanedIds);
            AddListLine(lines, "inspect", inspectNodeIds);

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Omits the line for a null or empty list and removes repeated values, keeping first-seen
        /// order.
        /// </summary>
        private static void AddListLine(List<string> lines, string label, IEnumerable<int> values)
        {
            var list = values?.Distinct().ToList() ?? new List<int>();
            if (list.Count == 0)
            {
                return;
            }
            lines.Add($"{label}: [{string.Join(", ", list)}]");
        }

        /// <summary>
        /// Same as AddListLine for text values, also dropping blank entries.
        /// </summary>
        private static void AddTextLine(List<string> lines, string label, IEnumerable<string> values)
        {
            var list = values?.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList() ?? new List<string>();
            if (list.Count == 0)
            {
                return;
            }
            lines.Add($"{label}: [{string.Join(", ", list)}]");
        }

        /// <summary>
        /// Returns the text between the first "-&gt; '" and the next single quote, for example
        /// "Circle" from "x -&gt; 'Circle' y"; a missing marker, a missing closing quote or a null
        /// message gives null.
        /// </summary>
        private static string ExtractMatchedComponentName(string message)
        {
            try
            {
                var marker = "-> '";
                var index = message.IndexOf(marker, StringComparison.Ordinal);
                if (index < 0)
                {
                    return null;
                }

                var start = index + marker.Length;
                var end = message.IndexOf("'", start, StringComparison.Ordinal);
                if (end < 0)
                {
                    return null;
                }

                return message.Substring(start, end - start);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks if two component names are equivalent, accounting for namespace prefixes.
        /// Handles both "Scribble" and "Human.Scribble" matching (verbatim prefix handling).
        /// </summary>
        private bool AreComponentNamesEquivalent(string name1, string name2)
        {
            // Blank names are never equivalent. Otherwise names compare case-insensitively after
            // removing whitespace, then again after keeping only the part after the last dot, so
            // "Human.Scribble" equals "Scribble" and "A.Foo" also equals "B.Foo".
            if (string.IsNullOrWhiteSpace(name1) || string.IsNullOrWhiteSpace(name2))
            {
                return false;
            }

            // Strip whitespace first
            string name1Stripped = StripWhitespace(name1);
            string name2Stripped = StripWhitespace(name2);

            // Direct match
            if (string.Equals(name1Stripped, name2Stripped, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Check if one is a namespace-prefixed version of the other
            // e.g., "Human.Scribble" vs "Scribble", or "Math.Addition" vs "Addition"
            string normalized1 = NormalizeComponentName(name1Stripped);
            string normalized2 = NormalizeComponentName(name2Stripped);

            return string.Equals(normalized1, normalized2, StringComparison.OrdinalIgnoreCase);
        }
    
        /// <summary>
        /// Splits a string into parts when a whitespace occurs, and further splits those parts by CamelCase boundaries.
        /// E.g., "MeshFix V3" -> ["Mesh", "Fix", "V3"]
        /// </summary>
        private static string[] SplitCamelCaseAndWhitespace(string input)
        {
            // Splits only where an uppercase letter follows a lowercase one, so runs of capitals
            // stay together: "XYZPlane" stays one part, while "StartPoint" gives "Start" and
            // "Point".
            if (string.IsNullOrEmpty(input))
            {
                return Array.Empty<string>();
            }

            var parts = new System.Collections.Generic.List<string>();
            var currentPart = new StringBuilder();

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];

                if (char.IsWhiteSpace(c))
                {
                    if (currentPart.Length > 0)
                    {
                        parts.Add(currentPart.ToString());
                        currentPart.Clear();
                    }
                    continue;
                }

                // Handle CamelCase splitting:
                // an uppercase char that follows a lowercase char starts a new part
                if (char.IsUpper(c) && currentPart.Length > 0 && char.IsLower(input[i - 1]))
                {
                    parts.Add(currentPart.ToString());
                    currentPart.Clear();
                }

                currentPart.Append(c);
            }

            if (currentPart.Length > 0)
            {
                parts.Add(currentPart.ToString());
            }

            return parts.ToArray();
        }

        /// <summary>
        /// Removes every whitespace character, not only at the ends; null and empty both give an
        /// empty string, so callers can compare the result without null checks.
        /// </summary>
        private static string StripWhitespace(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }
            return new string(input.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
    }
}
