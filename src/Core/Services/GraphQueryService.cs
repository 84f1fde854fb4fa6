/*
 * Turns a Grasshopper canvas into indented JSON describing its nodes and groups. Each enabled
 * object becomes a node record carrying its parameters, wires, data summaries and runtime
 * messages, and each group becomes a record listing its members. Both public queries follow the
 * same order: clean the store, capture groups, detect snippet groups, capture the individual
 * objects, redirect wires that touch snippet relays onto the snippet node, then attach group
 * memberships. The shared RavenObjectStore turns instance GUIDs into the integer node IDs and the
 * group IDs that every record uses for cross-references. Much of the parameter inspection goes
 * through reflection wrapped in empty catches, so a missing or throwing member yields a default
 * rather than failing the query.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Raven.Core.Dto.GraphQueries;
using Raven.Core.Services.ValueRetrievers;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Raven.Core.Services
{
    /// <summary>
    /// Apart from IncludeDetailedDataTree, instances keep no state between queries; all ID
    /// bookkeeping lives in the injected store, so a caller that needs one node's ID to match
    /// across several queries relies on that store, not on this class.
    /// </summary>
    public class GraphQueryService
    {

        /// <summary>
        /// Only has effect for parameters that hold data. When true and the volatile data has at
        /// most MAX_ITEMS_EMBED items spread over at most MAX_BRANCHES_EMBED branches, every item
        /// is listed per branch; in every other case a single "Summary" branch carries the counts.
        /// </summary>
        public bool IncludeDetailedDataTree { get; set; }

        /// <summary>
        /// Shared by every JSON result. Property names are camel-cased, but because
        /// OverrideSpecifiedNames is false a name fixed on a DTO attribute is kept as written. Null
        /// properties are dropped, so optional fields such as Reparameterize, Expression or
        /// Internal appear only when something set them.
        /// </summary>
        private static readonly JsonSerializerSettings CamelCaseSettings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy
                {
                    OverrideSpecifiedNames = false
                }
            },
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>
        /// The store that hands out integer node IDs, group IDs and tags for instance GUIDs; every
        /// cross-reference in the output (connections, group member lists, snippet remapping) is
        /// resolved through it.
        /// </summary>
        private readonly RavenObjectStore _store;
        private readonly ValueRetrieverService _valueRetrieverService;
        private readonly ComponentLocatorService _componentLocatorService;
        private readonly RuntimeMessageService _runtimeMessageService;
        /// <summary>
        /// Builds the node record for a cluster and calls back into CaptureAnyNode for the objects
        /// inside it.
        /// </summary>
        private readonly ClusterValueRetriever _clusterValueRetriever;
        /// <summary>
        /// Decides whether a group is a snippet, and if it is, builds the single node that replaces
        /// the group's members together with the relay map used for rewiring.
        /// </summary>
        private readonly SnippetValueRetriever _snippetValueRetriever;
        /// <summary>
        /// Supplies the type list, tree signature and hover text used in each parameter's data
        /// summary.
        /// </summary>
        private readonly PreviewService _previewService;
        /// <summary>
        /// Item limit for embedding a detailed data tree, checked together with MAX_BRANCHES_EMBED:
        /// 4 items in 2 branches are embedded, while 6 items in 1 branch fall back to the summary
        /// branch.
        /// </summary>
        private const int MAX_ITEMS_EMBED = 5;
        private const int TYPE_SAMPLE = 3;
        /// <summary>
        /// Branch limit for embedding a detailed data tree; 3 branches pass, 4 branches force the
        /// summary even when they hold only 4 items.
        /// </summary>
        private const int MAX_BRANCHES_EMBED = 3;

        /// <summary>
        /// Every dependency is mandatory, and a null argument throws ArgumentNullException here, so
        /// the methods below use the fields without null checks.
        /// </summary>
        public GraphQueryService(
            RavenObjectStore store,
            ValueRetrieverService valueRetrieverService,
            ComponentLocatorService componentLocatorService,
            RuntimeMessageService runtimeMessageService,
            ClusterValueRetriever clusterValueRetriever,
            SnippetValueRetriever snippetValueRetriever,
            PreviewService previewService)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _valueRetrieverService = valueRetrieverService ?? throw new ArgumentNullException(nameof(valueRetrieverService));
            _componentLocatorService = componentLocatorService ?? throw new ArgumentNullException(nameof(componentLocatorService));
            _runtimeMessageService = runtimeMessageService ?? throw new ArgumentNullException(nameof(runtimeMessageService));
            _clusterValueRetriever = clusterValueRetriever ?? throw new ArgumentNullException(nameof(clusterValueRetriever));
            _snippetValueRetriever = snippetValueRetriever ?? throw new ArgumentNullException(nameof(snippetValueRetriever));
            _previewService = previewService ?? throw new ArgumentNullException(nameof(previewService));
        }

        /// <summary>
        /// Returns JSON for every group and every enabled object on the canvas. A null document
        /// gives a small error object instead of an exception.
        /// </summary>
        public string QueryDocumentToJson(GH_Document doc)
        {
            if (doc is null)
                return JsonConvert.SerializeObject(new { error = "No active Grasshopper document." }, CamelCaseSettings);

            _store.Cleanup();

            // Groups are captured first; nodeGroups maps a member's instance GUID to the IDs of
            // every group containing it, and is applied in the final loop once the node list is
            // complete.
            var (groups, nodeGroups) = CaptureGroups(doc);

            // Members of recognised snippet groups go into suppressedGuids, so the loop below
            // leaves them out and each snippet's synthetic node stands in for them.
            var snippetInfos = DetectSnippetGroups(doc);
            var suppressedGuids = new HashSet<Guid>(snippetInfos.SelectMany(info => info.MemberGuids));
            var snippetNodes = snippetInfos.Select(info => info.Node).ToList();

            var nodes = new List<NodeDto>();

            foreach (var obj in doc.Objects)
            {
                // Disabled objects are left out entirely; groups never count as disabled (see
                // IsObjectDisabled), but CaptureAnyNode returns null for them, so groups never
                // become nodes.
                if (IsObjectDisabled(obj))
                    continue;

                if (suppressedGuids.Contains(obj.InstanceGuid))
                    continue;

                var node = CaptureAnyNode(obj);
                if (node is not null)
                    nodes.Add(node);
            }

            // Snippet nodes are added after the regular nodes, so they always come last in the
            // list.
            nodes.AddRange(snippetNodes);

            // This has to run after the list is complete, because it edits the connections of
            // every regular node that wires into a snippet relay.
            RewriteConnectionsForSnippets(nodes, snippetInfos);

            foreach (var node in nodes)
            {
                // A node whose ID has no GUID in the store, or whose GUID belongs to no group,
                // keeps its Groups value as it was built.
                Guid? instanceGuid = _store.GetGuid(node.ID);
                if (instanceGuid.HasValue && nodeGroups.TryGetValue(instanceGuid.Value, out var groupIds))
                    node.Groups = groupIds;
            }

            return JsonConvert.SerializeObject(new CanvasContextDto
            {
                Groups = groups,
                Nodes = nodes
            }, Formatting.Indented, CamelCaseSettings);
        }

        /// <summary>
        /// Runs the same pipeline as QueryDocumentToJson but keeps only the requested node IDs, and
        /// keeps only those groups that contain at least one returned node. A null document, or a
        /// null or empty ID list, gives an error object.
        /// </summary>
        public string QueryNodesToJson(GH_Document doc, List<int> nodeIds)
        {
            if (doc is null)
                return JsonConvert.SerializeObject(new { error = "No active Grasshopper document." }, CamelCaseSettings);

            if (nodeIds is null || !nodeIds.Any())
                return JsonConvert.SerializeObject(new { error = "No node IDs provided for querying." }, CamelCaseSettings);

            _store.Cleanup();

            var (groups, nodeGroups) = CaptureGroups(doc);

            var snippetInfos = DetectSnippetGroups(doc);
            var suppressedGuids = new HashSet<Guid>(snippetInfos.SelectMany(info => info.MemberGuids));
            var snippetNodesByID = snippetInfos.ToDictionary(info => info.Node.ID, info => info.Node);

            var nodes = new List<NodeDto>();
            // Duplicate requested IDs collapse into one entry here, so each node is captured at
            // most once by this loop.
            var targetNodeIds = new HashSet<int>(nodeIds);

            foreach (var obj in doc.Objects)
            {
                if (IsObjectDisabled(obj))
                    continue;

                var objGuid = obj.InstanceGuid;
                // Every enabled object receives an ID while scanning, not only the targets, so the
                // requested IDs are compared against the same store mapping the whole-document
                // query would use.
                var objId = _store.GetOrAssignId(obj.InstanceGuid);
                bool isTarget = targetNodeIds.Contains(objId);

                // A snippet member that was not requested is skipped, just as in the
                // whole-document query.
                if (suppressedGuids.Contains(objGuid) && !isTarget)
                    continue;

                // Unlike in the whole-document query, a snippet member that was asked for by ID is
                // returned as an ordinary node.
                if (suppressedGuids.Contains(objGuid) && isTarget)
                {
                    var node = CaptureAnyNode(obj);
                    if (node is not null)
                        nodes.Add(node);
                }
                else if (isTarget)
                {
                    var node = CaptureAnyNode(obj);
                    if (node is not null)
                        nodes.Add(node);
                }
            }

            // A snippet node is included only when its own ID is among the requested IDs;
            // requesting one of its members does not bring the snippet node in.
            foreach (var kvp in snippetNodesByID)
            {
                if (targetNodeIds.Contains(kvp.Key))
                {
                    var snippetNodeDto = kvp.Value;
                    // The check skips the snippet node when a node with the same ID was already
                    // captured by the loop above, so that ID appears only once.
                    if (!nodes.Any(n => n.ID == kvp.Key))
                    {
                        nodes.Add(snippetNodeDto);
                    }
                }
            }

            // Snippet members returned at this point count as snippet members during rewiring, so
            // their own connections keep pointing at the relays.
            RewriteConnectionsForSnippets(nodes, snippetInfos);

            // Group IDs are compared case-insensitively, the same comparison CaptureGroups uses
            // when it sorts the groups.
            var relevantGroupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in nodes)
            {
                Guid? instanceGuid = _store.GetGuid(node.ID);
                if (instanceGuid.HasValue && nodeGroups.TryGetValue(instanceGuid.Value, out var groupIds))
                {
                    node.Groups = groupIds;
                    foreach (var gid in groupIds)
                        relevantGroupIds.Add(gid);
                }
            }

            // Filtering keeps the sorted order from CaptureGroups; a group none of whose members
            // was returned is left out even if it was captured.
            var filteredGroups = groups.Where(g => relevantGroupIds.Contains(g.ID)).ToList();

            return JsonConvert.SerializeObject(new CanvasContextDto
            {
                Groups = filteredGroups,
                Nodes = nodes
            }, Formatting.Indented, CamelCaseSettings);
        }

        /// <summary>
        /// Asks the snippet retriever about every enabled group, skipping the groups it rejects or
        /// for which it returns no node. For each accepted group, the relay GUIDs and member GUIDs
        /// are converted to store IDs, and any GUID that FindObject no longer resolves is silently
        /// dropped. The resulting SnippetInfo list drives both the suppression of members and the
        /// rewiring of connections.
        /// </summary>
        private List<SnippetInfo> DetectSnippetGroups(GH_Document doc)
        {
            var infos = new List<SnippetInfo>();

            if (doc is null)
                return infos;

            foreach (var group in doc.Objects.OfType<GH_Group>())
            {
                if (IsObjectDisabled(group))
                    continue;

                var groupGuid = group.InstanceGuid;
                // The group gets an ID here, before the retriever runs, so the group-ID lookup
                // passed below already has an entry for this group.
                _store.GetOrAssignGroupId(group.InstanceGuid);

                // The callbacks let the retriever capture member nodes with this class's own
                // capture logic and ID assignment; returning false or a null node means the group
                // is treated as an ordinary group.
                if (!_snippetValueRetriever.TryBuildSnippetNode(
                    group,
                    doc,
                    CaptureAnyNode,
                    obj => _store.GetOrAssignId(obj.InstanceGuid),
                    gid => _store.GetGroupId(gid),
                    out NodeDto? snippetNode,
                    out HashSet<Guid> memberGuids,
                    out var snippetRelayMap) || snippetNode is null)
                {
                    continue;
                }

                // Both maps are keyed by a relay's node ID, and each value is the snippet
                // parameter name that the relay represents; RewriteConnectionsForSnippets writes
                // that name into the ParamName of redirected connections.
                var inputRelayIds = new Dictionary<int, string>();
                var outputRelayIds = new Dictionary<int, string>();

                if (snippetRelayMap is not null)
                {
                    foreach (var kvp in snippetRelayMap.InputRelayGuids)
                    {
                        // A relay GUID that FindObject does not resolve is left out, so a wire
                        // that still points at it is not redirected.
                        var relayObj = doc.FindObject(kvp.Key, true);
                        if (relayObj is not null)
                        {
                            var relayId = _store.GetOrAssignId(relayObj.InstanceGuid);
                            inputRelayIds[relayId] = kvp.Value;
                        }
                    }

                    foreach (var kvp in snippetRelayMap.OutputRelayGuids)
                    {
                        var relayObj = doc.FindObject(kvp.Key, true);
                        if (relayObj is not null)
                        {
                            var relayId = _store.GetOrAssignId(relayObj.InstanceGuid);
                            outputRelayIds[relayId] = kvp.Value;
                        }
                    }
                }

                // The member GUIDs are also converted to node IDs, because
                // RewriteConnectionsForSnippets identifies members by node ID when it decides
                // which nodes to leave untouched.
                var memberIds = new HashSet<int>();
                foreach (var memberGuid in memberGuids)
                {
                    var member = doc.FindObject(memberGuid, true);
                    if (member is not null)
                    {
                        memberIds.Add(_store.GetOrAssignId(member.InstanceGuid));
                    }
                }

                infos.Add(new SnippetInfo(
                    groupGuid,
                    snippetNode,
                    memberGuids,
                    memberIds,
                    inputRelayIds,
                    outputRelayIds));
            }

            return infos;
        }

        /// <summary>
        /// An immutable bundle that links one snippet group to its synthetic node, its members and
        /// its relays; the constructor swaps a null collection for an empty one, so consumers can
        /// iterate without checks.
        /// </summary>
        private sealed class SnippetInfo
        {
            public SnippetInfo(
                Guid groupGuid,
                NodeDto node,
                HashSet<Guid> memberGuids,
                HashSet<int> memberIds,
                Dictionary<int, string> inputRelayIds,
                Dictionary<int, string> outputRelayIds)
            {
                GroupGuid = groupGuid;
                Node = node;
                MemberGuids = memberGuids ?? new HashSet<Guid>();
                MemberIds = memberIds ?? new HashSet<int>();
                InputRelayIds = inputRelayIds ?? new Dictionary<int, string>();
                OutputRelayIds = outputRelayIds ?? new Dictionary<int, string>();
            }

            public Guid GroupGuid { get; }
            public NodeDto Node { get; }
            public HashSet<Guid> MemberGuids { get; }
            public HashSet<int> MemberIds { get; }
            public Dictionary<int, string> InputRelayIds { get; }
            public Dictionary<int, string> OutputRelayIds { get; }
        }

        /// <summary>
        /// Builds relayRemap, which maps a relay's node ID to its snippet, parameter name and
        /// direction, and then redirects the wires of every node that is neither a snippet nor a
        /// snippet member. For example, if node 12 has an input connection from ID 40, and 40 is an
        /// output relay for parameter "Result" of snippet node 90, the connection becomes ID 90
        /// with ParamName "Result". A relay ID listed twice ends up with its last entry, because
        /// each assignment overwrites the previous one, and output entries are written after input
        /// entries.
        /// </summary>
        private void RewriteConnectionsForSnippets(List<NodeDto> nodes, List<SnippetInfo> snippetInfos)
        {
            if (nodes is null || nodes.Count is 0 || snippetInfos is null || snippetInfos.Count is 0)
                return;

            var relayRemap = new Dictionary<int, (SnippetInfo info, string paramName, bool isInput)>();
            var memberIdsToSuppress = new HashSet<int>();
            var snippetNodeIds = new HashSet<int>();

            foreach (var info in snippetInfos)
            {
                snippetNodeIds.Add(info.Node.ID);

                foreach (var memberId in info.MemberIds)
                {
                    memberIdsToSuppress.Add(memberId);
                }

                foreach (var kvp in info.InputRelayIds)
                {
                    relayRemap[kvp.Key] = (info, kvp.Value, isInput: true);
                }

                foreach (var kvp in info.OutputRelayIds)
                {
                    relayRemap[kvp.Key] = (info, kvp.Value, isInput: false);
                }
            }

            foreach (var node in nodes)
            {
                if (node is null)
                    continue;

                // Snippet nodes and member nodes are not touched, so only wires seen from outside
                // a snippet are rewritten.
                bool isSuppressed = memberIdsToSuppress.Contains(node.ID) || snippetNodeIds.Contains(node.ID);

                if (!isSuppressed && node.Inputs is not null)
                {
                    foreach (var input in node.Inputs)
                    {
                        if (input?.Connections is null)
                            continue;

                        foreach (var connection in input.Connections)
                        {
                            // On the input side only output relays are matched, because data
                            // flowing into an outside node leaves the snippet through an output
                            // relay; input relays are matched on the output side further down.
                            if (connection.ComponentID.HasValue &&
                                relayRemap.TryGetValue(connection.ComponentID.Value, out var remap) &&
                                remap.isInput == false)
                            {
                                connection.ComponentID = remap.info.Node.ID;
                                connection.ParamName = remap.paramName;
                            }
                        }
                    }
                }

                if (!isSuppressed && node.Outputs is not null)
                {
                    foreach (var output in node.Outputs)
                    {
                        if (output?.Connections is null)
                            continue;

                        foreach (var connection in output.Connections)
                        {
                            // On the output side only input relays are matched: an outside node
                            // feeding the snippet is wired to one of its input relays.
                            if (connection.ComponentID.HasValue &&
                                relayRemap.TryGetValue(connection.ComponentID.Value, out var remap) &&
                                remap.isInput == true)
                            {
                                connection.ComponentID = remap.info.Node.ID;
                                connection.ParamName = remap.paramName;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the object's runtime type, and the order of the cases matters, because the
        /// first matching case wins. A cluster is also a component, so it is tested before
        /// IGH_Component, and sliders and panels are parameters, so their cases route to the same
        /// capture method as any other standalone parameter. Any other object, such as a group,
        /// yields null. This method is also passed to the cluster retriever, so objects inside a
        /// cluster are captured recursively with the same rules.
        /// </summary>
        private NodeDto? CaptureAnyNode(IGH_DocumentObject obj)
        {
            if (IsObjectDisabled(obj))
                return null;

            NodeDto? node = obj switch
            {
                GH_Cluster cluster => _clusterValueRetriever.BuildClusterNode(
                    cluster,
                    CaptureAnyNode,
                    o => _store.GetOrAssignId(o.InstanceGuid)),

                IGH_Component comp => CaptureComponent(comp),
                GH_NumberSlider slider => CaptureStandaloneParam(slider),
                GH_Panel panel => CaptureStandaloneParam(panel),
                IGH_Param param => CaptureStandaloneParam(param),

                _ => null
            };

            // Selected is only ever set to true here; an unselected object keeps the NodeDto
            // default.
            if (node is not null && IsObjectSelected(obj))
            {
                node.Selected = true;
            }

            return node;
        }

        /// <summary>
        /// Builds the full node record for a component. If anything throws while building it, the
        /// node falls back to a minimal record tagged "Zombie", so one unreadable component does
        /// not fail the whole query.
        /// </summary>
        private NodeDto CaptureComponent(IGH_Component comp)
        {
            try
            {
                // The ID is taken first, and the zombie fallback asks the store about the same
                // GUID, so the node keeps the same ID whichever path produces it.
                int nodeId = _store.GetOrAssignId(comp.InstanceGuid);

                var dto = new NodeDto
                {
                    ID = nodeId,
                    Name = _componentLocatorService.GetDisambiguatedComponentName(comp.Name, comp.Category),
                    Tag = _store.GetTag(nodeId),
                    Description = comp.Description,
                    Category = comp.Category,
                    CanvasLocation = new CanvasLocationDto()
                    {
                        X = comp.Attributes?.Pivot.X ?? 0,
                        Y = comp.Attributes?.Pivot.Y ?? 0
                    },
                    Internal = _valueRetrieverService.RetrieveInternal(comp),
                    Inputs = comp.Params.Input.Select((p, i) => CaptureParamDetails(p, i, isInput: true)).ToList(),
                    Outputs = comp.Params.Output.Select((p, i) => CaptureParamDetails(p, i, isInput: false)).ToList(),
                };

                // Messages are read after the record is built, so an exception while reading them
                // also sends the node to the zombie fallback.
                var (errors, warnings) = GetRuntimeMessagesForObject(comp);
                dto.Errors = errors;
                dto.Warnings = warnings;

                return dto;
            }
            catch
            {
                return CreateZombieNodeDto(comp);
            }
        }

        /// <summary>
        /// A free-floating parameter becomes a node with no inputs and a single output, which is
        /// the parameter itself at index 0. Its incoming wires therefore show only on the upstream
        /// side, as recipients listed on the source's outputs. As with components, any exception
        /// produces a zombie record.
        /// </summary>
        private NodeDto CaptureStandaloneParam(IGH_Param paramInstance)
        {
            try
            {
                int nodeId = _store.GetOrAssignId(paramInstance.InstanceGuid);

                var dto = new NodeDto
                {
                    ID = nodeId,
                    Name = _componentLocatorService.GetDisambiguatedComponentName(paramInstance.Name, paramInstance.Category),
                    Tag = _store.GetTag(nodeId),
                    Description = paramInstance.Description,
                    Category = paramInstance.Category,
                    CanvasLocation = new CanvasLocationDto
                    {
                        X = paramInstance.Attributes?.Pivot.X ?? 0,
                        Y = paramInstance.Attributes?.Pivot.Y ?? 0
                    },
                    Internal = _valueRetrieverService.RetrieveInternal(paramInstance),
                    Inputs = new List<ParamDto>(),
                    Outputs = new List<ParamDto> { CaptureParamDetails(paramInstance, 0, isInput: false) },
                };

                var (errors, warnings) = GetRuntimeMessagesForObject(paramInstance);
                dto.Errors = errors;
                dto.Warnings = warnings;

                return dto;
            }
            catch
            {
                return CreateZombieNodeDto(paramInstance);
            }
        }

        /// <summary>
        /// Builds one parameter's record: its metadata and modifiers, its wires, the persistent
        /// values of an unwired input, a summary of its volatile data, hover text and, within the
        /// size limits, the individual items. Each wire is reported by the ID of the object that
        /// owns the far end and by the name of the far-end parameter. Wires to disabled objects are
        /// skipped, so Connected can be true while Connections is empty.
        /// </summary>
        private ParamDto CaptureParamDetails(IGH_Param p, int index, bool isInput)
        {
            var dto = new ParamDto
            {
                Name = p.Name,
                Description = p.Description,
                Access = p.Access.ToString().ToLowerInvariant(),
                DataType = SafeGetTypeName(p),
                Optional = p.Optional,
                Connected = (isInput ? p.SourceCount : p.Recipients.Count) > 0,
                Modifiers = BuildParamModifiers(p),
            };

            if (isInput && p.SourceCount > 0)
            {
                dto.Connections = new List<ParamConnectionDto>();
                foreach (var src in p.Sources.OfType<IGH_Param>())
                {
                    // GetTopLevel returns the owning component when the far-end parameter belongs
                    // to one, and the parameter itself when it floats freely, so ComponentID
                    // always names a node-level object.
                    var obj = src.Attributes?.GetTopLevel?.DocObject;
                    if (obj is null)
                        continue;

                    if (IsObjectDisabled(obj))
                        continue;

                    dto.Connections.Add(new ParamConnectionDto
                    {
                        ComponentID = _store.GetOrAssignId(obj.InstanceGuid),
                        ParamName = src.Name.ToString()
                    });
                }
            }
            else if (!isInput && p.Recipients.Count > 0)
            {
                dto.Connections = new List<ParamConnectionDto>();
                foreach (var r in p.Recipients.OfType<IGH_Param>())
                {
                    var obj = r.Attributes?.GetTopLevel?.DocObject;
                    if (obj is null)
                        continue;

                    if (IsObjectDisabled(obj))
                        continue;

                    dto.Connections.Add(new ParamConnectionDto
                    {
                        ComponentID = _store.GetOrAssignId(obj.InstanceGuid),
                        ParamName = r.Name.ToString()
                    });
                }
            }

            // Only unwired inputs report persistent values, because a wired input receives its
            // data from upstream.
            if (isInput && p.SourceCount == 0)
            {
                var persistentData = TryGetPersistentDataAsInternal(p);
                if (persistentData is not null)
                    dto.Internal = persistentData;
            }

            // Volatile data comes from the last solution; when it is null the branch and item
            // counts are reported as 0.
            var volatileData = p.VolatileData;
            dto.DataSummary = new DataSummaryDto
            {
                Branches = volatileData?.PathCount ?? 0,
                Items = volatileData?.DataCount ?? 0,
                Types = _previewService.GetParameterTypes(volatileData),
            };

            if (volatileData is not null && volatileData.DataCount > 0)
            {
                // Depth is the length of the longest path; for example, paths {0} and {0;1;2} give
                // a depth of 3.
                int maxDepth = 0;
                foreach (var path in volatileData.Paths)
                {
                    if (path.Length > maxDepth)
                        maxDepth = path.Length;
                }
                dto.DataSummary.Depth = maxDepth;

                dto.DataSummary.PathPreview = _previewService.BuildTreeSignature(volatileData);
            }

            dto.Content = _previewService.GenerateHoverPreviewContent(p);

            if (volatileData is not null && volatileData.DataCount > 0)
            {
                try
                {
                    // For example, with IncludeDetailedDataTree true, 5 items in 3 branches are
                    // listed item by item, while 6 items, or 4 branches, produce the summary
                    // branch.
                    bool shouldBuildDetailedTree = IncludeDetailedDataTree
                        && volatileData.DataCount <= MAX_ITEMS_EMBED
                        && volatileData.PathCount <= MAX_BRANCHES_EMBED;

                    if (shouldBuildDetailedTree)
                    {
                        dto.DataTree = new List<DataBranchDto>();

                        foreach (var path in volatileData.Paths)
                        {
                            var branch = new DataBranchDto { Path = path.ToString() };
                            var branchItems = new List<DataItemDto>();
                            var branchData = volatileData.get_Branch(path);

                            if (branchData is not null)
                            {
                                foreach (var goo in branchData)
                                {
                                    // Each item has its own try block, so a failing ToString marks
                                    // only that item as "error" and the rest of the branch is
                                    // kept.
                                    try
                                    {
                                        branchItems.Add(new DataItemDto
                                        {
                                            Type = (goo as IGH_Goo)?.TypeName ?? "null",
                                            Preview = goo?.ToString() ?? "null",
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Debug($"[GraphQueryService] Error processing goo item: {ex.Message}");
                                        branchItems.Add(new DataItemDto
                                        {
                                            Type = "error",
                                            Preview = "unavailable",
                                        });
                                    }
                                }
                            }

                            branch.Items = branchItems;
                            dto.DataTree.Add(branch);
                        }
                    }
                    else
                    {
                        dto.DataTree = new List<DataBranchDto>();

                        // For 2 branches and 40 items the preview reads "2 branches, 40 items.".
                        var summaryItem = new DataItemDto
                        {
                            Type = "Summary",
                            Preview = $"{volatileData.PathCount} branches, {volatileData.DataCount} items.",
                        };

                        var summaryBranch = new DataBranchDto
                        {
                            Path = "Summary",
                            Items = new List<DataItemDto> { summaryItem },
                        };

                        dto.DataTree.Add(summaryBranch);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while building the tree leaves an empty list rather than a
                    // partly built one.
                    Log.Debug($"[GraphQueryService] Error processing data tree: {ex.Message}");
                    dto.DataTree = new List<DataBranchDto>();
                }
            }

            return dto;
        }

        /// <summary>
        /// Probes four property names in order and takes the first one that exists. The value is
        /// returned only when that property is typed bool; otherwise the result is null, even if a
        /// later name would have matched. A null result is dropped from the JSON by the serializer
        /// settings.
        /// </summary>
        private bool? TryGetReparameterize(IGH_Param p)
        {
            try
            {
                var type = p.GetType();

                var property = type.GetProperty("Reparameterize")
                            ?? type.GetProperty("Reparametrize")
                            ?? type.GetProperty("Normalized")
                            ?? type.GetProperty("NormalizeDomain");

                if (property is not null && property.PropertyType == typeof(bool))
                {
                    var value = property.GetValue(p);
                    return value is bool boolValue ? boolValue : null;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Mapping is the lower-cased name of the DataMapping value. ExpressionSpecified mirrors
        /// whether TryGetExpression returned text, so an empty but enabled expression still counts
        /// as specified.
        /// </summary>
        private ParamModifiersDto BuildParamModifiers(IGH_Param p)
        {
            var expression = TryGetExpression(p);
            return new ParamModifiersDto
            {
                Mapping = p.DataMapping.ToString().ToLowerInvariant(),
                Simplify = p.Simplify,
                Reverse = p.Reverse,
                Expression = expression,
                ExpressionSpecified = expression is not null,
                Reparameterize = TryGetReparameterize(p),
            };
        }

        /// <summary>
        /// Reads the expression text and its enabled flag, using a property when one exists and
        /// falling back to the named fields only when it does not. The result is null only when the
        /// expression is disabled and its text is empty: text with UseExpression false is still
        /// returned, and an enabled expression with empty text returns "".
        /// </summary>
        private string? TryGetExpression(IGH_Param p)
        {
            Type type = p.GetType();
            var exprProp = FindProperty(type, "Expression");
            string? expression = exprProp?.GetValue(p) as string;

            var useExprProp = FindProperty(type, "UseExpression");
            bool useExpression = useExprProp?.GetValue(p) is bool b && b;

            if (exprProp is null)
                expression = FindFieldValue<string>(type, p, "m_expression", "expression");

            if (useExprProp is null)
                useExpression = FindFieldValue<bool>(type, p, "m_useExpression", "useExpression");

            if (!useExpression && string.IsNullOrEmpty(expression))
                return null;

            return expression;
        }

        /// <summary>
        /// First tries a public instance property, which includes inherited ones. It then walks up
        /// the class hierarchy for non-public properties declared on each level, because a private
        /// property declared on a base class is not found through the derived type.
        /// </summary>
        private static PropertyInfo? FindProperty(Type type, string name)
        {
            var prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (prop is not null) return prop;

            for (var baseType = type;
                 baseType is not null && baseType != typeof(object);
                 baseType = baseType.BaseType)
            {
                prop = baseType.GetProperty(name,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (prop is not null) return prop;
            }

            return null;
        }

        /// <summary>
        /// Walks from the concrete type up to object, trying each candidate name case-insensitively
        /// as a non-public instance field. The first value that is actually a T wins; a field of
        /// another type, or a read that throws, is passed over. Returns default when nothing
        /// matches, which is null for string and false for bool.
        /// </summary>
        private static T? FindFieldValue<T>(Type type, object instance, params string[] candidateNames)
        {
            for (var baseType = type;
                 baseType is not null && baseType != typeof(object);
                 baseType = baseType.BaseType)
            {
                foreach (var name in candidateNames)
                {
                    FieldInfo? field = baseType.GetField(name,
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    if (field is not null)
                    {
                        try
                        {
                            var value = field.GetValue(instance);
                            if (value is T typed)
                                return typed;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return default;
        }

        /// <summary>
        /// Reads a parameter's persistent data through reflection and condenses it. Geometry
        /// produces a referenced flag and the reference IDs; other values produce a single Value or
        /// a Values list. It returns null when there is no such property, when the count is zero,
        /// when nothing could be extracted, or when anything throws. Count is the full DataCount
        /// even when some entries are skipped.
        /// </summary>
        private PersistentDataDto? TryGetPersistentDataAsInternal(IGH_Param p)
        {
            try
            {
                var persistentDataProperty = p.GetType().GetProperty("PersistentData");
                if (persistentDataProperty is null)
                    return null;

                var persistentData = persistentDataProperty.GetValue(p);
                if (persistentData is null)
                    return null;

                var dataCountProperty = persistentData.GetType().GetProperty("DataCount");
                if (dataCountProperty is null)
                    return null;

                var dataCountValue = dataCountProperty.GetValue(persistentData);
                // DataCount is unboxed as int; a count of 0 means there is nothing to report.
                if (dataCountValue is null || (int)dataCountValue is 0)
                    return null;

                int dataCount = (int)dataCountValue;

                var allDataMethod = persistentData.GetType().GetMethod("AllData", new[] { typeof(bool) });
                if (allDataMethod is null)
                    return null;

                var allData = allDataMethod.Invoke(persistentData, new object[] { false }) as IEnumerable;
                if (allData is null)
                    return null;

                var persistentItem = new PersistentDataDto { Count = dataCount };

                var values = new List<object>();
                var referenceIds = new List<string>();
                string? detectedType = null;
                bool? isReferenced = null;
                bool hasGeometry = false;

                foreach (var obj in allData)
                {
                    // Entries that are not IGH_Goo, including nulls, are skipped.
                    if (obj is not IGH_Goo goo)
                        continue;

                    // Type is taken from the first goo item only, so a mixed list reports the type
                    // of its first item.
                    if (detectedType is null)
                        detectedType = goo.TypeName;

                    // When any item is geometric, the geometry branch below wins, and values
                    // gathered from non-geometric items are not written.
                    if (goo is IGH_GeometricGoo geomGoo)
                    {
                        hasGeometry = true;

                        // Track if items are referenced (only set once, from first item)
                        if (!isReferenced.HasValue)
                        {
                            isReferenced = geomGoo.IsReferencedGeometry;
                        }

                        // Collect reference IDs for referenced geometry
                        if (geomGoo.IsReferencedGeometry && geomGoo.ReferenceID != Guid.Empty)
                        {
                            referenceIds.Add(geomGoo.ReferenceID.ToString());
                        }
                    }
                    else
                    {
                        var value = ExtractValueFromGoo(goo);
                        if (value is not null)
                            values.Add(value);
                    }
                }

                persistentItem.Type = detectedType;

                // Handle geometry items
                if (hasGeometry)
                {
                    persistentItem.IsReferenced = isReferenced;

                    // Only include ReferenceIDs if they're actually referenced and we have IDs
                    if (isReferenced == true && referenceIds.Count > 0)
                    {
                        persistentItem.ReferenceIDs = referenceIds;
                    }
                }
                else if (values.Count > 0)
                {
                    // A single value is unwrapped: one number 5.0 gives Value = 5.0, while the
                    // numbers 1 and 2 give Values = [1, 2].
                    if (values.Count == 1)
                    {
                        persistentItem.Value = values[0];
                    }
                    else
                    {
                        persistentItem.Values = values;
                    }
                }
                else
                {
                    return null;
                }

                return persistentItem;
            }
            catch (Exception ex)
            {
                Log.Debug($"[GraphQueryService] Error retrieving persistent data: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Converts one goo item into a JSON-friendly value. Common types get fixed shapes: a point
        /// becomes an "X,Y,Z" string, a vector becomes an object with X, Y and Z, and a colour
        /// becomes "#RRGGBB" without alpha, so (255, 128, 0) gives "#FF8000". Other types go
        /// through a reflected Value property, with primitives and strings passed through and
        /// anything else turned into text; when that fails, the goo's own ToString is used.
        /// </summary>
        private object? ExtractValueFromGoo(IGH_Goo goo)
        {
            if (goo is null)
                return null;

            switch (goo)
            {
                case GH_Number num:
                    return num.Value;
                case GH_Integer intGoo:
                    return intGoo.Value;
                case GH_Boolean boolGoo:
                    return boolGoo.Value;
                case GH_String strGoo:
                    return strGoo.Value;
                case GH_Point ptGoo:
                    return $"{ptGoo.Value.X},{ptGoo.Value.Y},{ptGoo.Value.Z}";
                case GH_Vector vecGoo:
                    return new JObject
                    {
                        ["X"] = vecGoo.Value.X,
                        ["Y"] = vecGoo.Value.Y,
                        ["Z"] = vecGoo.Value.Z
                    };
                case GH_Colour colorGoo:
                    var c = colorGoo.Value;
                    return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            }

            try
            {
                var valueProp = goo.GetType().GetProperty("Value");
                if (valueProp is not null)
                {
                    var val = valueProp.GetValue(goo);
                    if (val is not null)
                    {
                        if (val is double || val is float || val is int || val is long || val is bool || val is string)
                            return val;
                        return val.ToString();
                    }
                }
            }
            catch { }

            return goo.ToString();
        }

        /// <summary>
        /// Only active objects carry runtime messages, so any other object yields two empty lists.
        /// Blank messages are dropped.
        /// </summary>
        private (List<string> errors, List<string> warnings) GetRuntimeMessagesForObject(IGH_DocumentObject obj)
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            if (obj is IGH_ActiveObject activeObj)
            {
                // Collect errors
                var errorMessages = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                if (errorMessages is not null && errorMessages.Count > 0)
                {
                    foreach (var msg in errorMessages)
                    {
                        if (!string.IsNullOrWhiteSpace(msg))
                            errors.Add(msg);
                    }
                }

                // Collect warnings
                var warningMessages = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
                if (warningMessages is not null && warningMessages.Count > 0)
                {
                    foreach (var msg in warningMessages)
                    {
                        if (!string.IsNullOrWhiteSpace(msg))
                            warnings.Add(msg);
                    }
                }
            }

            return (errors, warnings);
        }

        /// <summary>
        /// Builds one GroupDto for every enabled group that has members, plus a map from member
        /// GUID to group IDs. A group with no members is skipped entirely, with no record and no ID
        /// assigned. An object inside several groups lists each group's ID once. The member list is
        /// converted to strings of node IDs, and it can include objects, such as disabled ones or
        /// nested groups, that never become nodes. The final sort by ID keeps the output order
        /// independent of the order of objects on the canvas.
        /// </summary>
        private (List<GroupDto> groups, Dictionary<Guid, List<string>> nodeGroups) CaptureGroups(GH_Document doc)
        {
            var groups = new List<GroupDto>();
            var map = new Dictionary<Guid, List<string>>();

            foreach (var go in doc.Objects)
            {
                if (go is not GH_Group group || IsObjectDisabled(group))
                    continue;

                var members = GetGroupMemberGuids(group).ToList();
                if (members.Count is 0)
                    continue;

                var groupId = _store.GetOrAssignGroupId(group.InstanceGuid);

                foreach (var member in members)
                {
                    if (!map.TryGetValue(member, out var list))
                    {
                        list = new List<string>();
                        map[member] = list;
                    }

                    if (!list.Contains(groupId))
                        list.Add(groupId);
                }

                var description = group.Description;
                description = string.IsNullOrWhiteSpace(description) ? null : description;

                var memberIds = new List<string>();
                foreach (var memberGuid in members)
                {
                    var memberIntID = _store.GetOrAssignId(memberGuid);
                    memberIds.Add(memberIntID.ToString());
                }

                groups.Add(new GroupDto
                {
                    ID = groupId,
                    Name = "Group",
                    Nickname = string.IsNullOrWhiteSpace(group.NickName) ? "none" : group.NickName,
                    Description = description,
                    MemberCount = members.Count,
                    Color = ColorToHex(group.Colour),
                    Nodes = memberIds,
                });
            }

            groups.Sort((a, b) => string.Compare(a.ID, b.ID, StringComparison.OrdinalIgnoreCase));

            return (groups, map);
        }

        /// <summary>
        /// Lazily yields the union of the group's ObjectIDs and whatever an "Objects" property, or
        /// failing that a parameterless "Objects" method, returns. The entries of that collection
        /// may be GUIDs or document objects. Empty GUIDs are skipped, and the seen set keeps the
        /// first occurrence of each GUID, with ObjectIDs first.
        /// </summary>
        private static IEnumerable<Guid> GetGroupMemberGuids(GH_Group group)
        {
            if (group is null)
                yield break;

            var seen = new HashSet<Guid>();

            if (group.ObjectIDs is not null)
            {
                foreach (var guid in group.ObjectIDs)
                {
                    if (guid == Guid.Empty)
                        continue;

                    if (seen.Add(guid))
                        yield return guid;
                }
            }

            IEnumerable? objects = null;

            try
            {
                var prop = group.GetType().GetProperty("Objects");
                if (prop is not null)
                {
                    objects = prop.GetValue(group) as IEnumerable;
                }
            }
            catch
            {
            }

            if (objects is null)
            {
                try
                {
                    var method = group.GetType().GetMethod("Objects", System.Type.EmptyTypes);
                    if (method is not null)
                    {
                        objects = method.Invoke(group, Array.Empty<object>()) as IEnumerable;
                    }
                }
                catch
                {
                }
            }

            if (objects is not null)
            {
                foreach (var memberObj in objects)
                {
                    Guid id = Guid.Empty;

                    if (memberObj is Guid guidValue)
                    {
                        id = guidValue;
                    }
                    else if (memberObj is IGH_DocumentObject docObj)
                    {
                        id = docObj.InstanceGuid;
                    }

                    if (id == Guid.Empty)
                        continue;

                    if (seen.Add(id))
                        yield return id;
                }
            }
        }

        /// <summary>
        /// An empty colour becomes "#000000", and alpha is always dropped: ARGB (150, 170, 135,
        /// 255) gives "#AA87FF".
        /// </summary>
        private static string ColorToHex(Color color)
        {
            if (color.IsEmpty)
                return "#000000";

            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Walks the parameter's class hierarchy and returns true as soon as a generic level's
        /// first type argument is an interface or an abstract type, as with a base such as
        /// SomeParam&lt;IGH_Goo&gt;. SafeGetTypeName then reports the type as "unknown" instead of
        /// reading TypeName.
        /// </summary>
        private bool IsZombieParam(IGH_Param p)
        {
            if (p is null)
                return false;

            var type = p.GetType();
            while (type is not null && type != typeof(object))
            {
                if (type.IsGenericType)
                {
                    var args = type.GetGenericArguments();
                    if (args.Length > 0)
                    {
                        var innerType = args[0];
                        if (innerType.IsInterface || innerType.IsAbstract)
                            return true;
                    }
                }
                type = type.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Returns "unknown" for null parameters, for those IsZombieParam flags, when TypeName is
        /// null, and when reading it throws.
        /// </summary>
        private string SafeGetTypeName(IGH_Param p)
        {
            if (p is null || IsZombieParam(p))
                return "unknown";

            try
            {
                return p.TypeName ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Each property is read in its own try block, so one failing read keeps the defaults for
        /// that value only. Category is read only for components. The record gets the store ID and
        /// the "Zombie" tag, but no inputs, outputs or messages.
        /// </summary>
        private NodeDto CreateZombieNodeDto(IGH_DocumentObject obj)
        {
            string name = "Unknown";
            string category = "Missing Plugin";
            float x = 0, y = 0;

            try
            {
                name = obj.Name ?? "Unknown";
            }
            catch { }

            try
            {
                if (obj is IGH_Component comp)
                    category = comp.Category ?? "Missing Plugin";
            }
            catch { }

            try
            {
                x = obj.Attributes?.Pivot.X ?? 0;
                y = obj.Attributes?.Pivot.Y ?? 0;
            }
            catch { }

            return new NodeDto
            {
                ID = _store.GetOrAssignId(obj.InstanceGuid),
                Name = name,
                Tag = "Zombie",
                Category = category,
                CanvasLocation = new CanvasLocationDto { X = x, Y = y }
            };
        }

        private bool IsObjectDisabled(IGH_DocumentObject obj)
        {
            // Groups are never treated as disabled, so group capture and snippet detection always
            // see them.
            if (obj is GH_Group)
                return false;
            // Checks "Enabled", then "IsEnabled", then "Disabled", and the first one found as a
            // bool property decides: the first two are negated, the last is used as it is. If none
            // exists, or reflection throws, the object counts as enabled.
            try
            {
                var type = obj.GetType();

                var enabledProp = type.GetProperty("Enabled",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (enabledProp is not null && enabledProp.PropertyType == typeof(bool))
                {
                    var value = enabledProp.GetValue(obj);
                    if (value is bool enabled)
                        return !enabled;
                }

                var isEnabledProp = type.GetProperty("IsEnabled",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (isEnabledProp is not null && isEnabledProp.PropertyType == typeof(bool))
                {
                    var value = isEnabledProp.GetValue(obj);
                    if (value is bool isEnabled)
                        return !isEnabled;
                }

                var disabledProp = type.GetProperty("Disabled",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (disabledProp is not null && disabledProp.PropertyType == typeof(bool))
                {
                    var value = disabledProp.GetValue(obj);
                    if (value is bool disabled)
                        return disabled;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// The selection flag is looked for on the attributes first and then on the object itself;
        /// either one being true is enough.
        /// </summary>
        private bool IsObjectSelected(IGH_DocumentObject obj)
        {
            try
            {
                // Selection flag on the attributes
                if (TryReadSelected(obj?.Attributes))
                    return true;

                // Selection flag on the document object itself
                if (TryReadSelected(obj))
                    return true;
            }
            catch { }

            return false;
        }


        /// <summary>
        /// Only a bool property named "Selected" that reads true counts; a missing property,
        /// another type or an exception gives false.
        /// </summary>
        private static bool TryReadSelected(object? target)
        {
            if (target is null) return false;

            try
            {
                // Property named "Selected" (bool)
                var prop = target.GetType().GetProperty("Selected",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (prop is not null && prop.PropertyType == typeof(bool))
                {
                    var val = prop.GetValue(target);
                    if (val is bool b && b) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Classifies every relay in the cluster's document by its wires. An input-side relay has a
        /// source that FindObject resolves and no resolvable recipient; an output-side relay is the
        /// reverse, and relays with both or neither count as neither. When isInput is true it
        /// yields the relays classified as output-side, and when false the input-side ones. The
        /// GUIDs are collected inside the try block and yielded afterwards, because C# does not
        /// allow yield return inside a try block that has a catch clause.
        /// </summary>
        private IEnumerable<IGH_Param> GetRelayParams(GH_Cluster cluster, bool isInput)
        {
            if (cluster is null)
                yield break;

            var relayGuids = new List<Guid>();

            try
            {
                var doc = cluster.Document();
                if (doc is not null)
                {
                    var relayParams = doc.Objects.OfType<IGH_Param>().Where(p => p is GH_Relay);

                    foreach (var relay in relayParams)
                    {
                        var sourceGuids = relay.Sources.Select(s => s.InstanceGuid).ToHashSet();
                        var recipientGuids = relay.Recipients.Select(r => r.InstanceGuid).ToHashSet();

                        bool isInputRelay = sourceGuids.Any(s => doc.FindObject(s, true) is not null) &&
                                           !recipientGuids.Any(r => doc.FindObject(r, true) is not null);
                        bool isOutputRelay = !sourceGuids.Any(s => doc.FindObject(s, true) is not null) &&
                                            recipientGuids.Any(r => doc.FindObject(r, true) is not null);

                        if ((isInput && isOutputRelay) || (!isInput && isInputRelay))
                        {
                            relayGuids.Add(relay.InstanceGuid);
                        }
                    }
                }
            }
            catch
            {
            }

            // Each collected GUID is looked up again in the cluster's document, and only objects
            // that resolve to parameters are yielded.
            foreach (var guid in relayGuids)
            {
                var obj = cluster.Document()?.FindObject(guid, true);
                if (obj is IGH_Param param)
                {
                    yield return param;
                }
            }
        }

        private void AppendParamInfo(StringBuilder sb, IGH_Param param, bool isInput, bool detailed, GH_Document doc)
        {

        }
    }
}
