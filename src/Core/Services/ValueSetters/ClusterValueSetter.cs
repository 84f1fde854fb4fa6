using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Raven.Core.Dto;
using Raven.Core.Dto.GraphQueries;
using Raven.Core.Services;

namespace Raven.Core.Services.ValueSetters
{
    /// <summary>
    /// Handles setting a GH_Cluster subgraph from a NodeDto that contains Inputs, Outputs, and Subgraph.
    /// 
    /// This setter is invoked by SetValueService when a GH_Cluster is targeted but no specific parameter has been specified.
    /// It builds the internal forwarding boundary component (Cluster Input / Cluster Output) and connects
    /// inner nodes according to the provided Subgraph list. Finally, it rebuilds the cluster definition.
    /// 
    /// Requirements:
    /// - the target object must be a GH_Cluster
    /// - the provided NodeDto (or convertible JObject) must provide either Inputs, Outputs,
    ///   or Subgraph (if Subgraph is empty/null, uses Inputs/Outputs params to set up boundary)
    /// - a target boundary ParamName must NOT be specified
    /// </summary>
    public class ClusterValueSetter : IValueSetter
    {
        private readonly RavenObjectStore _store;
        private readonly ComponentLocatorService _componentLocator;

        public ClusterValueSetter(RavenObjectStore store, ComponentLocatorService componentLocator = null)
        {
            // The store is required. The locator is optional: when it is null, each population
            // pass creates its own locator.
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _componentLocator = componentLocator;
        }

        public bool CanHandle(IGH_DocumentObject obj, object value, string targetParameterName)
        {
            // A named parameter target always goes to another setter, even when the target object
            // is a cluster.
            if (!string.IsNullOrEmpty(targetParameterName)) return false;
            if (!(obj is GH_Cluster)) return false;
            if (!(value is NodeDto dto)) return false;
            
            // Accept if we have either a subgraph OR input/output parameters
            bool hasSubgraph = dto.Subgraph != null && dto.Subgraph.Count > 0;
            bool hasIoParams = (dto.Inputs != null && dto.Inputs.Count > 0) || (dto.Outputs != null && dto.Outputs.Count > 0);
            
            return hasSubgraph || hasIoParams;
        }

        public bool TrySetValue(IGH_DocumentObject obj, object value, GH_Document doc, string targetParameterName)
        {
            // CanHandle only accepts a NodeDto, but this method also accepts a JObject and
            // converts it further down. A parameter-specific request is always declined here so
            // that other setters can handle it.
            if (!(obj is GH_Cluster cluster) || !string.IsNullOrEmpty(targetParameterName)) return false;

            // Local function to create a boundary hook (input or output) in the inner document
            IGH_DocumentObject CreateBoundaryHook(
                GH_Document target,
                IEnumerable<string> displayNames,
                string reflectTypeName,
                float x,
                float y,
                string nick)
            {
                // Display names are tried in order and the first match wins. Both spellings are
                // listed so that either casing of the component name resolves.
                IGH_ObjectProxy proxy = null;
                foreach (var name in displayNames)
                {
                    proxy = Instances.ComponentServer.FindObjectByName(name, true, true);
                    if (proxy != null) break;
                }

                IGH_DocumentObject created = null;
                if (proxy != null)
                {
                    try { created = proxy.CreateInstance(); } catch { }
                }
                if (created == null)
                {
                    try
                    {
                        // If the component server lookup fails, the type is loaded by its full
                        // name from the assembly that defines GH_Cluster. If that also fails, the
                        // method returns null and the caller skips the hook.
                        var t = typeof(GH_Cluster).Assembly.GetType(reflectTypeName);
                        if (t != null)
                        {
                            created = Activator.CreateInstance(t) as IGH_DocumentObject;
                        }
                    }
                    catch { }
                }

                if (created != null)
                {
                    // The object is added to the document before its attributes are created, and
                    // the attributes must exist before Pivot can be set.
                    target.AddObject(created, false, int.MaxValue);
                    created.CreateAttributes();
                    created.Attributes.Pivot = new PointF(x, y);
                    if (!string.IsNullOrWhiteSpace(nick)) created.NickName = nick;
                    if (created is IGH_ActiveObject ao) ao.ExpireSolution(true);
                }

                return created;
            }

            // Local function to collect parameter names, optionally merging with existing signature
            List<string> GetParamNames(IList<IGH_Param> existingParams, List<ParamDto> dtoParams, string defaultName)
            {
                var names = new List<string>();
                
                // Prefer declared IO lists if provided
                if (dtoParams != null && dtoParams.Count > 0)
                {
                    foreach (var param in dtoParams)
                    {
                        var nickname = string.IsNullOrWhiteSpace(param.Nickname) ? param.Name : param.Nickname;
                        if (!string.IsNullOrWhiteSpace(nickname))
                        {
                            names.Add(nickname);
                        }
                    }
                    // Deduplicate preserving order
                    if (names.Count > 1)
                    {
                        // Distinct keeps the first occurrence and its position, using a
                        // case-insensitive comparison. For example, ["A", "a", "B"] becomes ["A",
                        // "B"], so only one boundary hook is created per name.
                        names = names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    }
                }

                // Only fall back to existing signature when there are no declared values
                if (names.Count == 0 && existingParams != null && existingParams.Count > 0)
                {
                    foreach (var p in existingParams)
                    {
                        var nickname = string.IsNullOrEmpty(p.NickName) ? p.Name : p.NickName;
                        if (!string.IsNullOrWhiteSpace(nickname))
                        {
                            names.Add(nickname);
                        }
                    }
                }

                // If no signature exists yet, create a single default
                if (names.Count == 0)
                {
                    // This guarantees at least one hook per side. Even a cluster with no inputs or
                    // outputs gets a single "x" input or "result" output.
                    names.Add(defaultName);
                }

                return names;
            }

            try
            {
                // Accept a NodeDto or a JObject convertible to one
                NodeDto clusterDto = null;
                if (value is NodeDto nodeDto)
                {
                    clusterDto = nodeDto;
                }
                else if (value is JObject jobj)
                {
                    try { clusterDto = jobj.ToObject<NodeDto>(); } catch { }
                }

                if (clusterDto == null)
                {
                    Log.Error("ClusterValueSetter: Value is not a valid NodeDto.");
                    return false;
                }

                // Check if either subgraph or input/output parameters are provided
                var hasSubgraph = clusterDto.Subgraph != null && clusterDto.Subgraph.Count > 0;
                var hasIoParams = (clusterDto.Inputs != null && clusterDto.Inputs.Count > 0) || (clusterDto.Outputs != null && clusterDto.Outputs.Count > 0);
                
                if (!hasSubgraph && !hasIoParams)
                {
                    Log.Error("ClusterValueSetter: NodeDto has no Subgraph, Inputs, or Outputs to process.");
                    return false;
                }

                // Use declared boundary lists if present
                var inputs = clusterDto.Inputs ?? new List<ParamDto>();
                var outputs = clusterDto.Outputs ?? new List<ParamDto>();

                // Check if subgraph is empty/null, indicating we should create relays from Inputs/Outputs
                var subgraph = clusterDto.Subgraph;
                var isEmptySubgraph = subgraph == null || subgraph.Count == 0;

                // Create inner document by unpacking the Raven NodeDto structure
                var inner = new GH_Document
                {
                    Nested = true,
                    Owner = cluster
                };

                // Helper: wire a hook (ClusterInput/ClusterOutput) to the first inner relay with the same NickName
                void WireHook(IGH_DocumentObject hook, bool isInput)
                {
                    // Hooks and relays are paired only by case-insensitive NickName. If several
                    // relays share a nickname, only the first one in inner.Objects is wired. A
                    // hook whose name matches no relay stays unconnected.
                    var innerTarget = inner.Objects.FirstOrDefault(o =>
                        o != hook &&
                        !IsClusterBoundaryHook(o) &&
                        IsRelayNode(o) &&
                        string.Equals(o.NickName, hook.NickName, StringComparison.OrdinalIgnoreCase));

                    if (innerTarget == null) return;

                    var hookParam = hook as IGH_Param;
                    var relayParam = innerTarget as IGH_Param;
                    if (hookParam == null || relayParam == null) return;

                    try
                    {
                        if (isInput)
                        {
                            // ClusterInput -> relay
                            relayParam.RemoveAllSources();
                            // Removing the existing sources first means the relay ends up with
                            // exactly one source, this hook. Without this, a rewire would add the
                            // hook next to whatever sources the relay already had.
                            relayParam.AddSource(hookParam);
                        }
                        else
                        {
                            // relay -> ClusterOutput
                            hookParam.RemoveAllSources();
                            hookParam.AddSource(relayParam);
                        }
                    }
                    catch { }
                }

                // Create an inner document space store to remap internal IDs consistently
                var innerStore = RavenObjectStore.For(inner);

                // Collect names (prefer incoming declared lists; fall back to existing signature)
                var inParamNames = GetParamNames(cluster.Params?.Input, inputs, "x");
                var outParamNames = GetParamNames(cluster.Params?.Output, outputs, "result");

                // Validate references from subgraph nodes to required cluster I/Os (ParameterName must match declared inputs/outputs)
                try
                {
                    if (subgraph != null && subgraph.Count > 0)
                    {
                        var have = new HashSet<string>(inParamNames, StringComparer.OrdinalIgnoreCase);
                        var haveOut = new HashSet<string>(outParamNames, StringComparer.OrdinalIgnoreCase);
                        var warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var n in subgraph)
                        {
                            // Inputs side
                            if (n?.Inputs != null)
                            {
                                foreach (var p in n.Inputs)
                                {
                                    var conns = p?.Connections;
                                    if (conns == null) continue;
                                    foreach (var c in conns)
                                    {
                                        // Only connections that point back at this cluster's own
                                        // ID are checked. These are the subgraph's references to
                                        // the cluster boundary. A missing name is reported as a
                                        // runtime error on the cluster, but the build continues.
                                        if (c.ComponentID != null && c.ComponentID.Value == clusterDto.ID)
                                        {
                                            var name = c.ParamName;
                                            if (!string.IsNullOrWhiteSpace(name) && !have.Contains(name))
                                            {
                                                var msg = $"Cluster '{cluster.NickName ?? cluster.Name}' missing declared input '{name}' referenced by subgraph node ID {n.ID} '{n.Name}' (param '{p.Name}').";
                                                // The "in:" and "out:" prefixes keep the dedup
                                                // separate for each side. A name missing from both
                                                // inputs and outputs is therefore reported once on
                                                // each side, not once overall.
                                                if (warned.Add("in:" + name))
                                                {
                                                    cluster.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Outputs side
                            if (n?.Outputs != null)
                            {
                                foreach (var p in n.Outputs)
                                {
                                    var conns = p?.Connections;
                                    if (conns == null) continue;
                                    foreach (var c in conns)
                                    {
                                        if (c.ComponentID != null && c.ComponentID.Value == clusterDto.ID)
                                        {
                                            var name = c.ParamName;
                                            if (!string.IsNullOrWhiteSpace(name) && !haveOut.Contains(name))
                                            {
                                                var warnMsg = $"Cluster '{cluster.NickName ?? cluster.Name}' missing declared output '{name}' referenced by subgraph node ID {n.ID} '{n.Name}' (param '{p.Name}').";
                                                var key = "out:" + name;
                                                if (warned.Add(key))
                                                {
                                                    cluster.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, warnMsg);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                // Create and add boundary input/output hook components (per-parameter)
                var clusterInputs = new List<IGH_DocumentObject>();
                var clusterOutputs = new List<IGH_DocumentObject>();
                // Input hooks are stacked at x=24, with y values of 24, 64, 104 and so on, one row
                // per name.
                float yIn = 24.0f;
                const float yStep = 40.0f;
                foreach (var nick in inParamNames)
                {
                    var hook = CreateBoundaryHook(
                        inner,
                        new[] { "Cluster Input", "Cluster input" },
                        "Grasshopper.Kernel.Special.GH_ClusterInput",
                        24,
                        yIn,
                        nick);
                    if (hook != null) clusterInputs.Add(hook);
                    yIn += yStep;
                }
                // Place output hooks further right to keep them outside typical node lanes
                float yOut = 24.0f;
                foreach (var nick in outParamNames)
                {
                    var hook = CreateBoundaryHook(
                        inner,
                        new[] { "Cluster Output", "Cluster output" },
                        "Grasshopper.Kernel.Special.GH_ClusterOutput",
                        320,
                        yOut,
                        nick);
                    if (hook != null) clusterOutputs.Add(hook);
                    yOut += yStep;
                }

                // When subgraph is provided: build inner graph and relays from subgraph + IO params
                if (!isEmptySubgraph)
                {
                    try
                    {
                        // Combine IO param relay nodes + subgraph nodes in one layout pass
                        var combinedNodes = new List<NodeDto>(subgraph);
                        // The relay IDs count down from -1000, so they cannot collide with
                        // positive subgraph IDs; PerformEdit then replaces them with store IDs
                        // (relays are found by NickName, not by ID). Each input relay is inserted at the
                        // front, so declared inputs [a, b] end up as b(-1001), a(-1000), followed
                        // by the subgraph and then the output relays.
                        int ioRelayBaseId = -1000;
                        // Entries are filtered on Name, not Nickname, so an entry with a blank
                        // Name gets no relay even if it has a nickname. Its boundary hook can
                        // still be created from GetParamNames, but it will have no relay to wire
                        // to.
                        foreach (var dto in inputs.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                        {
                            combinedNodes.Insert(0, new NodeDto
                            {
                                ID = ioRelayBaseId,
                                Name = "Relay",
                                Tag = string.IsNullOrWhiteSpace(dto.Nickname) ? dto.Name : dto.Nickname,
                                CanvasLocation = new CanvasLocationDto { X = 100, Y = 24 }
                            });
                            ioRelayBaseId--;
                        }
                        foreach (var dto in outputs.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                        {
                            combinedNodes.Add(new NodeDto
                            {
                                ID = ioRelayBaseId,
                                Name = "Relay",
                                Tag = string.IsNullOrWhiteSpace(dto.Nickname) ? dto.Name : dto.Nickname,
                                CanvasLocation = new CanvasLocationDto { X = 500, Y = 24 }
                            });
                            ioRelayBaseId--;
                        }

                        // Reuse one ComponentLocatorService for all node creation in this value-set
                        var locatorForInner = _componentLocator ?? new ComponentLocatorService();

                        // Layout service for the inner document
                        var layoutSvcInner = new CanvasLayoutService();

                    // Use SetValueService to create/configure nodes inside inner document
                    var setValueSvcInner = new SetValueService(innerStore, locatorForInner);

                        // Run graph edit once so layout sees the IO relays immediately
                        var geInner = new GraphEditorService(innerStore, locatorForInner, layoutSvcInner, setValueSvcInner);
                        // A single PerformEdit receives both the IO relays and the subgraph nodes,
                        // so the relays exist when the hooks are wired just below.
                        geInner.PerformEdit(inner, combinedNodes, Enumerable.Empty<DeletionDto>(), clusterDto.ID);

                        // Wire hooks to IO relays using stored IDs (declared lists)
                        foreach (var hook in clusterInputs)
                        {
                            WireHook(hook, true);
                        }
                        foreach (var hook in clusterOutputs)
                        {
                            WireHook(hook, false);
                        }

                        // Enhanced layout for inner-cluster document - let recomputeLayout handle positioning first
                        try
                        {
                            var posSvcInner = new CanvasLayoutService();
                            // The keys here are 1-based positions in inner.Objects, not the
                            // logical IDs held in innerStore.
                            var idObjMap = inner.Objects
                                .Select((o, idx) => new { id = idx + 1, obj = o })
                                .ToDictionary(x => x.id, x => x.obj);
                            var layoutInner = posSvcInner.recomputeLayoutAll(null, inner, idObjMap);
                            foreach (var kvp in layoutInner)
                            {
                                var guid = kvp.Key;
                                var pt = kvp.Value;
                                var io = inner.FindObject(guid, false);
                                if (io?.Attributes != null)
                                {
                                    io.Attributes.Pivot = pt;
                                }
                            }

                            // Find the rightmost pivot of the main content nodes (non-IO nodes)
                            float contentRight = 24.0f;
                            foreach (var o in inner.Objects)
                            {
                                if (!IsClusterBoundaryHook(o) && !IsRelayNode(o) && o.Attributes != null)
                                {
                                    var pivot = o.Attributes.Pivot;
                                    if (pivot.X > contentRight) contentRight = pivot.X;
                                }
                            }

                            // Place relays feeding Cluster Output hooks to the right of the content
                            float outputRelayX = contentRight + 150;
                            float goalY = 24.0f;
                            foreach (var o in inner.Objects)
                            {
                                if (IsRelayNode(o) && !IsClusterBoundaryHook(o))
                                {
                                    var param = o as IGH_Param;
                                    // A relay counts as an output relay only when its first
                                    // recipient is a boundary hook. Input relays, which are fed by
                                    // hooks, are left where the layout placed them.
                                    if (param != null && param.Recipients.Count > 0)
                                    {
                                        var recipient = param.Recipients.FirstOrDefault();
                                        if (recipient != null && IsClusterBoundaryHook(recipient.Attributes?.GetTopLevel?.DocObject))
                                        {
                                            if (o.Attributes != null)
                                            {
                                                o.Attributes.Pivot = new PointF(outputRelayX, goalY);
                                                goalY += yStep; // Space out relay nodes
                                            }
                                        }
                                    }
                                }
                            }

                            // Place Cluster Output hooks on farthest right, evenly spaced
                            float outputX = contentRight + 300; // Far right, outside main content
                            float outputY = 24.0f; // Top margin
                            
                            foreach (var clusterOutput in clusterOutputs)
                            {
                                if (clusterOutput.Attributes != null)
                                {
                                    clusterOutput.Attributes.Pivot = new PointF(outputX, outputY);
                                    outputY += yStep; // Space out the output hooks
                                }
                            }
                        }
                        catch { }
                    }
                    catch (Exception relayEx)
                    {
                        Log.Error("[ClusterValueSetter] Failed to populate cluster subgraph: " + relayEx.Message);
                        return false;
                    }
                }

                // When subgraph is empty: use signature-derived ParamNames to create single-pass relay path
                if (isEmptySubgraph)
                {
                    if (inputs.Count > 0 || outputs.Count > 0)
                    {
                        try
                        {
                            // Create relay nodes from ParamNames and populate in single pass
                            var relayNodes = new List<NodeDto>();
                            int relayId = -1000; // Negative IDs to avoid conflicts
                            
                            // Add input relay nodes
                            foreach (var dto in inputs.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                            {
                                relayNodes.Add(new NodeDto
                                {
                                    ID = relayId,
                                    Name = "Relay",
                                    Tag = string.IsNullOrWhiteSpace(dto.Nickname) ? dto.Name : dto.Nickname,
                                    CanvasLocation = new CanvasLocationDto { X = 100, Y = 24 + relayNodes.Count * yStep }
                                });
                                relayId--;
                            }
                            
                            // Add output relay nodes  
                            foreach (var dto in outputs.Where(p => !string.IsNullOrWhiteSpace(p.Name)))
                            {
                                relayNodes.Add(new NodeDto
                                {
                                    ID = relayId,
                                    Name = "Relay",
                                    Tag = string.IsNullOrWhiteSpace(dto.Nickname) ? dto.Name : dto.Nickname,
                                    CanvasLocation = new CanvasLocationDto { X = 200, Y = 24 + (relayNodes.Count - inputs.Count) * yStep }
                                });
                                relayId--;
                            }
                            
                            if (relayNodes.Count > 0)
                            {
                                // Reuse one ComponentLocatorService
                                var locatorForEmptyInner = _componentLocator ?? new ComponentLocatorService();
                                var layoutSvcEmptyInner = new CanvasLayoutService();
                                var setValueSvcEmptyInner = new SetValueService(innerStore, locatorForEmptyInner);
                                var geEmptyInner = new GraphEditorService(innerStore, locatorForEmptyInner, layoutSvcEmptyInner, setValueSvcEmptyInner);

                                geEmptyInner.PerformEdit(inner, relayNodes, Enumerable.Empty<DeletionDto>(), clusterDto.ID);

                                // Wire hooks to relays (per-parameter) for empty subgraph case
                                foreach (var hook in clusterInputs)
                                {
                                    WireEmptyClusterHook(hook, true);
                                }
                                foreach (var hook in clusterOutputs)
                                {
                                    WireEmptyClusterHook(hook, false);
                                }
                            }
                        }
                        catch (Exception relayEx)
                        {
                            Log.Error("[ClusterValueSetter] Failed to populate empty cluster relays: " + relayEx.Message);
                            return false;
                        }
                    }
                }

                // Helper: wire hooks in empty cluster case
                void WireEmptyClusterHook(IGH_DocumentObject hook, bool isInput)
                {
                    var innerTarget = inner.Objects.FirstOrDefault(o =>
                        o != hook &&
                        !IsClusterBoundaryHook(o) &&
                        IsRelayNode(o) &&
                        string.Equals(o.NickName, hook.NickName, StringComparison.OrdinalIgnoreCase));

                    if (innerTarget == null) return;

                    var hookParam = hook as IGH_Param;
                    var relayParam = innerTarget as IGH_Param;
                    if (hookParam == null || relayParam == null) return;

                    try
                    {
                        if (isInput)
                        {
                            // ClusterInput -> relay
                            relayParam.RemoveAllSources();
                            relayParam.AddSource(hookParam);
                        }
                        else
                        {
                            // relay -> ClusterOutput
                            hookParam.RemoveAllSources();
                            hookParam.AddSource(relayParam);
                        }
                    }
                    catch { }
                }

                // Snapshot outer connectivity before replacing the cluster definition
                var outerConnectivity = new Dictionary<string, List<IGH_Param>>();
                if (cluster.Params?.Output != null)
                {
                    foreach (var param in cluster.Params.Output)
                    {
                        var paramName = param.NickName;
                        if (param.Recipients != null && param.Recipients.Count > 0)
                        {
                            outerConnectivity[paramName] = new List<IGH_Param>(param.Recipients);
                        }
                    }
                }
                // and the upstream sources of its inputs
                var outerSources = new Dictionary<string, List<IGH_Param>>();
                if (cluster.Params?.Input != null)
                {
                    foreach (var param in cluster.Params.Input)
                    {
                        if (param.SourceCount > 0)
                        {
                            outerSources[param.NickName] = new List<IGH_Param>(param.Sources);
                        }
                    }
                }

                // Make the document's solution available (required for internal lookups)
                inner.NewSolution(true);

                // Build the cluster component definition from the inner GH_Document
                try
                {
                    cluster.CreateFromDocument(inner);
                }
                catch (Exception e)
                {
                    Log.Error("[ClusterValueSetter] CreateFromDocument failed: " + e.Message);
                    return false;
                }

                // Clean up the inner store once the cluster sits in a document
                try { if (cluster.Document() != null) innerStore.Cleanup(); } catch { }

                // Update the main document's ID mappings with the cluster's definition IDs
                try
                {
                    var clusterDoc = cluster.Document();
                    if (clusterDoc != null)
                    {
                        foreach (var innerObj in clusterDoc.Objects)
                        {
                            // Skip boundary hooks and Relay nodes - they don't need mappings
                            if (!IsClusterBoundaryHook(innerObj) && !IsRelayNode(innerObj))
                            {
                                var logicalId = innerStore.GetId(innerObj.InstanceGuid);
                                // Only positive logical IDs are mapped into the outer store. This
                                // leaves out the negative relay IDs and any object that has no ID.
                                if (logicalId.HasValue && logicalId.Value > 0)
                                {
                                    // Map this object to the same logical ID in the main store
                                    _store.MapSpecificId(innerObj.InstanceGuid, logicalId.Value, doc);
                                    Log.Debug($"[ClusterValueSetter] Updated main store: logical ID {logicalId.Value} -> {innerObj.InstanceGuid}");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("[ClusterValueSetter] Failed to update main document ID mappings: " + e.Message);
                }

                // Keep the outer document clean as well
                try { if (doc != null) _store.Cleanup(); } catch { }

                // Re-wire outer recipients
                if (cluster.Params?.Output != null && outerConnectivity.Count > 0)
                {
                    foreach (var param in cluster.Params.Output)
                    {
                        var paramName = param.NickName;
                        // Recipients are re-attached only to outputs whose nickname survived the
                        // rebuild. Outputs that were renamed or removed lose their downstream
                        // links.
                        if (outerConnectivity.TryGetValue(paramName, out var recipients))
                        {
                            foreach (var r in recipients)
                            {
                                try
                                {
                                    // Recipients that the rebuild already kept connected are
                                    // skipped, so no duplicate source is added.
                                    if (r != null && !param.Recipients.Contains(r))
                                    {
                                        r.AddSource(param);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }

                // Re-wire outer sources the same way: inputs whose nickname survived the rebuild
                // get their upstream wires back.
                if (cluster.Params?.Input != null && outerSources.Count > 0)
                {
                    foreach (var param in cluster.Params.Input)
                    {
                        if (outerSources.TryGetValue(param.NickName, out var sources))
                        {
                            foreach (var source in sources)
                            {
                                try { if (source != null && !param.Sources.Contains(source)) param.AddSource(source); } catch { }
                            }
                        }
                    }
                }

                // Ensure clean visuals after replacing the definition; the cluster keeps its place
                var clusterPivot = cluster.Attributes?.Pivot;
                try { cluster.Attributes = null; } catch { }
                try
                {
                    cluster.CreateAttributes();
                    if (clusterPivot.HasValue) cluster.Attributes.Pivot = clusterPivot.Value;
                }
                catch (Exception e)
                {
                    Log.Error("[ClusterValueSetter] CreateAttributes failed: " + e.Message);
                }
                if (cluster.Attributes != null)
                {
                    try { cluster.Attributes.ExpireLayout(); var _ = cluster.Attributes.Bounds; } catch { }
                }
                try { cluster.ExpireSolution(true); } catch { }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception that escapes the steps above aborts the operation and returns
                // false. At that point the cluster may already be partly rebuilt.
                Log.Error("ClusterValueSetter: Exception while building cluster '" + obj.NickName + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Boundary hooks are recognised by type name or display name, not by type identity, so any
        /// type whose name contains these words also matches.
        /// </summary>
        private static bool IsClusterBoundaryHook(IGH_DocumentObject o)
        {
            try
            {
                var typeName = o?.GetType()?.Name ?? string.Empty;
                var name = o?.Name ?? string.Empty;
                return typeName.IndexOf("ClusterInput", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("ClusterOutput", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       typeName.IndexOf("Cluster Output", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       name.Equals("Cluster input", StringComparison.OrdinalIgnoreCase) ||
                       name.Equals("Cluster output", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Any type whose name contains "Relay", or any object named "Relay", counts as a relay.
        /// </summary>
        private static bool IsRelayNode(IGH_DocumentObject o)
        {
            try
            {
                var typeName = o?.GetType()?.Name ?? string.Empty;
                return typeName.IndexOf("Relay", StringComparison.OrdinalIgnoreCase) >= 0 || (o?.Name?.Equals("Relay", StringComparison.OrdinalIgnoreCase) == true);
            }
            catch { return false; }
        }
    }
}
