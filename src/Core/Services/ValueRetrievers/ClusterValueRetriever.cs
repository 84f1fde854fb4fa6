using System;
using System.Linq;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Raven.Core.Dto.GraphQueries;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;



namespace Raven.Core.Services.ValueRetrievers;

/// <summary>
/// Builds graph DTOs for clusters, resolving relays inside a cluster so links point at real
/// components or at the cluster's own boundary params.
/// </summary>
public class ClusterValueRetriever
{
    /// <summary>
    /// Recurses into nested clusters up to maxDepth; a cluster at depth &gt;= maxDepth is still
    /// emitted with its boundary I/O and messages, but its subgraph is only a marker.
    /// </summary>
    public NodeDto BuildClusterNode(
        GH_Cluster cluster,
        Func<IGH_DocumentObject, NodeDto> captureAnyNode,
        Func<IGH_DocumentObject, int> getOrAssignId,
        int depth = 0,
        int maxDepth = 3)
    {
        // The id is taken before any inner objects are visited, so it can be used when inner links
        // are rewritten to point back at this cluster.
        int clusterNodeId = getOrAssignId(cluster);

        var node = new NodeDto
        {
            ID = clusterNodeId,
            Name = "Cluster",
            Tag = cluster.NickName,
            Description = cluster.Description,
            Category = cluster.Category,
            CanvasLocation = new CanvasLocationDto
            {
                X = cluster.Attributes?.Pivot.X ?? 0,
                Y = cluster.Attributes?.Pivot.Y ?? 0
            },
            Internal = null,
            Inputs  = new List<ParamDto>(),
            Outputs = new List<ParamDto>(),
            Subgraph = new List<NodeDto>(),
            Errors = new List<string>(),
            Warnings = new List<string>()
        };

        // --- Cluster I/O from the Cluster GH_Component (boundary view) ---
        foreach (var p in cluster.Params.Input.OfType<IGH_Param>())
            node.Inputs.Add(ParamFromClusterBoundary(p, true, getOrAssignId));

        foreach (var p in cluster.Params.Output.OfType<IGH_Param>())
            node.Outputs.Add(ParamFromClusterBoundary(p, false, getOrAssignId));

        // --- Errors/warnings at cluster level ---
        if (cluster is IGH_ActiveObject ao)
        {
            // Null message lists become empty sequences, and blank messages are dropped, so Errors
            // and Warnings hold only non-empty text.
            var errs  = ao.RuntimeMessages(GH_RuntimeMessageLevel.Error)   ?? Enumerable.Empty<string>();
            var warns = ao.RuntimeMessages(GH_RuntimeMessageLevel.Warning) ?? Enumerable.Empty<string>();
            node.Errors.AddRange(errs.Where(m => !string.IsNullOrWhiteSpace(m)));
            node.Warnings.AddRange(warns.Where(m => !string.IsNullOrWhiteSpace(m)));
        }

        // --- Guard: depth, so user sees the cluster even if we don't recurse ---
        if (depth >= maxDepth)
        {
            // Marker nodes use ID -1, which getOrAssignId is not asked to supply, so consumers can
            // tell placeholders from real nodes.
            node.Subgraph.Add(new NodeDto
            {
                ID = -1,
                Name = "DepthLimit",
                Description = $"Reached {maxDepth}."
            });
            return node;
        }
        
        // If the inner document cannot be read, the cluster is returned with a marker instead of
        // throwing, so one broken cluster does not abort the whole capture.
        var innerDoc = SafeGetClusterDocument(cluster);
        if (innerDoc == null)
        {
            node.Subgraph.Add(new NodeDto
            {
                ID = -1,
                Name = "SubgraphUnavailable",
                Description = "Cluster document inaccessible."
            });
            return node;
        }

        // ---------- 1) Collect the cluster boundary parameter names ----------
        var relayNickToBoundaryName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Names are matched case-insensitively, so "Data" and "data" share one entry; an output
        // with the same name as an input overwrites it with the same value.
        foreach (var p in node.Inputs)
        {
            if (!string.IsNullOrWhiteSpace(p.Name))
                relayNickToBoundaryName[p.Name] = p.Name;
        }

        foreach (var p in node.Outputs)
        {
            if (!string.IsNullOrWhiteSpace(p.Name))
                relayNickToBoundaryName[p.Name] = p.Name;
        }

        // ------------------------------------------------------------
        // Build inner subgraph
        // ------------------------------------------------------------

        // Step 2: Map relay IDs → cluster boundary names AND store relay connection info

        // The value is the nickname of the hook the relay is wired to, which is the boundary
        // param's name, and it later becomes the ParamName in links to the cluster.
        var relayIdToParamMap = new Dictionary<int, string>();
        // Store full connection info for relays so we can remap external connections
        var relayConnectionMap = new Dictionary<int, List<RelayConnectionInfo>>();

        // One pass over inner objects: relays are recorded in the two maps, and all other objects
        // become child nodes; the children are remapped after the pass, so a child that precedes
        // its relay in Objects order is remapped as well.
        foreach (var obj in innerDoc.Objects)
        {
            // Boundary hook objects are never emitted as child nodes; their links appear as
            // connections to the cluster node instead.
            if (IsClusterBoundaryHook(obj)) continue; // skip synthetic hooks from subgraph.

            if (obj is GH_Relay r)
            {
                var relayId = getOrAssignId(r);

                // Map relay ID to cluster boundary parameter name
                if (r.Sources != null && r.Sources.Any())
                {
                    // Only the first source or recipient is checked, so a relay touching several
                    // objects counts as boundary-facing only if that first one is a hook.
                    var upstreamComponent = r.Sources.FirstOrDefault()?.Attributes?.GetTopLevel?.DocObject;
                    if (upstreamComponent != null && IsClusterBoundaryHook(upstreamComponent))
                    {
                        relayIdToParamMap[relayId] = upstreamComponent.NickName;
                    }
                }
                if (r.Recipients != null && r.Recipients.Any())
                {
                    var downstreamComponent = r.Recipients.FirstOrDefault()?.Attributes?.GetTopLevel?.DocObject;
                    // The ContainsKey check lets a relay wired to hooks on both sides keep the
                    // name it got from the upstream check.
                    if (downstreamComponent != null && IsClusterBoundaryHook(downstreamComponent) && !relayIdToParamMap.ContainsKey(relayId))
                    {
                        relayIdToParamMap[relayId] = downstreamComponent.NickName;
                    }
                }

                // Store all actual components connected to this relay (expanding through other relays)
                var relayConnections = new List<RelayConnectionInfo>();

                // Upstream components: link through relays to find actual computational components, not boundaries.
                foreach (var sourceParam in r.Sources.OfType<IGH_Param>())
                {
                    // need to be able to walk through chains of relays to get to the first non-relay component
                    foreach (var actualUpstream in ExpandUpstreamSkippingRelays(sourceParam))
                    {
                        // Endpoints that are boundary hooks are left out, because links to them
                        // are covered by relayIdToParamMap.
                        var topLevel = actualUpstream.Attributes?.GetTopLevel?.DocObject;
                        if (topLevel != null && !IsClusterBoundaryHook(topLevel))
                        {
                            var connectedComponentId = getOrAssignId(topLevel);

                            relayConnections.Add(new RelayConnectionInfo
                            {
                                ComponentID = connectedComponentId,
                                ParamName = actualUpstream.Name, // Actual param reached after crossing any relays
                                IsUpstream = true
                            });
                        }
                    }
                }

                // Downstream components: same propagation through chained relays.
                foreach (var recipientParam in r.Recipients.OfType<IGH_Param>())
                {
                    foreach (var actualDownstream in ExpandDownstreamSkippingRelays(recipientParam))
                    {
                        var topLevel = actualDownstream.Attributes?.GetTopLevel?.DocObject;
                        if (topLevel != null && !IsClusterBoundaryHook(topLevel))
                        {
                            var connectedComponentId = getOrAssignId(topLevel);

                            relayConnections.Add(new RelayConnectionInfo
                            {
                                ComponentID = connectedComponentId,
                                ParamName = actualDownstream.Name,
                                IsUpstream = false
                            });
                        }
                    }
                }
                
                // Store the connection info for this relay
                if (relayConnections.Any())
                {
                    relayConnectionMap[relayId] = relayConnections;
                }
            }
            else
            {
                // Use the wrapper type once and reuse it
                var subCluster = obj as GH_Cluster;
                // Nested clusters recurse with depth + 1; every other object goes through the
                // caller's capture delegate, which may return null.
                NodeDto? childNode = subCluster != null
                    ? BuildClusterNode(subCluster, captureAnyNode, getOrAssignId, depth + 1, maxDepth)
                    : captureAnyNode(obj);

                if (childNode != null) // skip any nodes that could not be captured
                {
                    node.Subgraph.Add(childNode);
                }
            }
        }

        // The relay maps and the id are this cluster's, so a nested child's links are rewritten
        // against this level's relays as well.
        foreach (var childNode in node.Subgraph)
            RemapRelayConnections(childNode, clusterNodeId, relayIdToParamMap, relayConnectionMap);

        // Step 3: Return the node.
        return node;
    }

    /// <summary>
    /// Remap relay connections in a child node to external components
    /// </summary>
    private static void RemapRelayConnections(NodeDto childNode, int clusterId, Dictionary<int, string> relayIdToParamMap, Dictionary<int, List<RelayConnectionInfo>> relayConnectionMap)
    {
        // Helper method to remap connections
        void RemapConnections(List<ParamDto>? parameters, bool isInput)
        {
            // Each link is handled in this order: a link to a boundary-facing relay becomes a link
            // to the cluster node under its hook's nickname; a link to another relay is replaced
            // by that relay's real endpoints on the matching side; any other link is kept.
            if (parameters == null) return;
            
            foreach (var param in parameters)
            {
                if (param.Connections == null) continue;
                
                var newConnections = new List<ParamConnectionDto>();
                
                foreach (var conn in param.Connections)
                {
                    if (!conn.ComponentID.HasValue)
                    {
                        // Already has null component (invalid state?), keep as is
                        newConnections.Add(conn);
                        continue;
                    }
                    
                    // Check if this is a relay connection
                    if (relayIdToParamMap.TryGetValue(conn.ComponentID.Value, out var paramName))
                    {
                        // This is a relay connection
                        // Map it to the cluster boundary parameter
                        newConnections.Add(new ParamConnectionDto
                        {
                            ComponentID = clusterId,
                            ParamName = paramName
                        });
                    }
                    else
                    {
                        // Check if this is a connection to a relay
                        if (relayConnectionMap.TryGetValue(conn.ComponentID.Value, out var relayConnections))
                        {
                            // This connection goes to a relay, expand it to actual components
                            foreach (var relayConnection in relayConnections)
                            {
                                // For input parameters, only include upstream connections
                                // For output parameters, only include downstream connections
                                if ((isInput && relayConnection.IsUpstream) ||
                                    (!isInput && !relayConnection.IsUpstream))
                                {
                                    // A relay with both upstream and downstream endpoints adds
                                    // only the side that matches the param, so an input never
                                    // lists downstream components.
                                    newConnections.Add(new ParamConnectionDto
                                    {
                                        ComponentID = relayConnection.ComponentID,
                                        ParamName = relayConnection.ParamName
                                    });
                                }
                                
                            }
                        }
                        else
                        {
                            // Not a relay connection and not a relay, keep as is
                            newConnections.Add(conn);
                        }
                    }
                }
                
                // The list is replaced, not edited in place, because the loop above is still
                // reading the old list.
                param.Connections = newConnections;
            }
        }
        
        // Remap connections for this node
        RemapConnections(childNode.Inputs, true);
        RemapConnections(childNode.Outputs, false);
        
        // Recursively remap for all child nodes
        if (childNode.Subgraph != null)
        {
            // This recursion reaches nested subgraphs that the nested BuildClusterNode call
            // already remapped with its own maps.
            foreach (var grandChild in childNode.Subgraph)
            {
                RemapRelayConnections(grandChild, clusterId, relayIdToParamMap, relayConnectionMap);
            }
        }
    }
    
    private static GH_Document? SafeGetClusterDocument(GH_Cluster cluster)
    {
        // Any exception from reading the inner document is treated as unavailable.
        try { return cluster.Document(null); }
        catch { return null; }
    }
    
    /// <summary>
    /// Hooks are recognised by substrings of the type name or by exact display names, compared
    /// case-insensitively. Any exception counts as not a hook.
    /// </summary>
    private static bool IsClusterBoundaryHook(IGH_DocumentObject o)
    {
        try
        {
            var tn = o?.GetType()?.Name ?? string.Empty;
            var name = o?.Name ?? string.Empty;
            return  tn.IndexOf("ClusterInput",  StringComparison.OrdinalIgnoreCase) >= 0
                 || tn.IndexOf("ClusterOutput",    StringComparison.OrdinalIgnoreCase) >= 0
                 || tn.IndexOf("Cluster Output",  StringComparison.OrdinalIgnoreCase) >= 0                  
                 || name.Equals("Cluster input",     StringComparison.OrdinalIgnoreCase)
                 || name.Equals("Cluster output",    StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private ParamDto ParamFromClusterBoundary(IGH_Param p, bool isInput,
        Func<IGH_DocumentObject, int> getOrAssignId)
    {
        var dto = new ParamDto
        {
            Name = p.NickName,
            Content = "",
            Connected = (isInput ? p.SourceCount : p.Recipients.Count) > 0
        };

        var conns = new List<ParamConnectionDto>();

        // Links are deduplicated on the owner's InstanceGuid plus param name, so reaching one
        // param through several relay paths gives one connection.
        if (isInput && p.SourceCount > 0)
        {
            // For boundary reads: cross relays to the nearest non-relay component on each segment.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var src in p.Sources.OfType<IGH_Param>())
            {
                foreach (var actual in ExpandUpstreamSkippingRelays(src))
                {
                    var dObj = actual.Attributes?.GetTopLevel?.DocObject;
                    if (dObj == null || dObj is GH_Relay) continue; // safety

                    var key = $"{dObj.InstanceGuid}:{actual.Name}";
                    if (!seen.Add(key)) continue;

                    conns.Add(new ParamConnectionDto
                    {
                        ComponentID = getOrAssignId(dObj),
                        ParamName   = actual.Name
                    });
                }
            }
        }
        else if (!isInput && p.Recipients.Count > 0)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var recip in p.Recipients.OfType<IGH_Param>())
            {
                foreach (var actual in ExpandDownstreamSkippingRelays(recip))
                {
                    var dObj = actual.Attributes?.GetTopLevel?.DocObject;
                    if (dObj == null || dObj is GH_Relay) continue; // safety

                    var key = $"{dObj.InstanceGuid}:{actual.Name}";
                    if (!seen.Add(key)) continue;

                    conns.Add(new ParamConnectionDto
                    {
                        ComponentID = getOrAssignId(dObj),
                        ParamName   = actual.Name
                    });
                }
            }
        }

        dto.Connections = conns;
        return dto;
    }
    
    // Walk upstream through relays until reaching a non-relay source param
    private IEnumerable<IGH_Param> ExpandUpstreamSkippingRelays(IGH_Param param)
    {
        // Use a HashSet to track visited relays and prevent infinite loops
        var visited = new HashSet<Guid>();
        return ExpandUpstreamRecursive(param, visited);
    }
    
    /// <summary>
    /// The visited set is shared across the whole walk, so a param reached a second time by another
    /// branch yields nothing the second time, not just in true cycles. Params without an
    /// InstanceGuid all map to Guid.Empty, so only the first of them is expanded.
    /// </summary>
    private IEnumerable<IGH_Param> ExpandUpstreamRecursive(IGH_Param param, HashSet<Guid> visited)
    {
        // Check for cycle
        var paramGuid = param?.InstanceGuid ?? Guid.Empty;
        if (!visited.Add(paramGuid))
        {
            // Cycle detected, stop expansion
            yield break;
        }

        // If this is a relay, walk through its sources
        if (param.Attributes?.GetTopLevel?.DocObject is GH_Relay)
        {
            // A relay with no sources yields nothing, so an unconnected relay adds no endpoints.
            foreach (var source in param.Sources.OfType<IGH_Param>())
            {
                foreach (var expanded in ExpandUpstreamRecursive(source, visited))
                {
                    yield return expanded;
                }
            }
        }
        else
        {
            // If not a relay, yield this param
            yield return param;
        }
    }
    
    // Walk downstream through relays until reaching a non-relay recipient param
    private IEnumerable<IGH_Param> ExpandDownstreamSkippingRelays(IGH_Param param)
    {
        // Use a HashSet to track visited relays and prevent infinite loops
        var visited = new HashSet<Guid>();
        return ExpandDownstreamRecursive(param, visited);
    }
    
    /// <summary>
    /// Mirrors the upstream walk, following Recipients instead of Sources, with the same shared
    /// visited set.
    /// </summary>
    private IEnumerable<IGH_Param> ExpandDownstreamRecursive(IGH_Param param, HashSet<Guid> visited)
    {
        // Check for cycle
        var paramGuid = param?.InstanceGuid ?? Guid.Empty;
        if (!visited.Add(paramGuid))
        {
            // Cycle detected, stop expansion
            yield break;
        }

        // If this is a relay, walk through its recipients
        if (param.Attributes?.GetTopLevel?.DocObject is GH_Relay)
        {
            foreach (var recipient in param.Recipients.OfType<IGH_Param>())
            {
                foreach (var expanded in ExpandDownstreamRecursive(recipient, visited))
                {
                    yield return expanded;
                }
            }
        }
        else
        {
            // If not a relay, yield this param
            yield return param;
        }
    }
}

/// <summary>
/// Simple class to hold connection info for relays
/// </summary>
internal class RelayConnectionInfo
{
    public int ComponentID { get; set; }
    public string ParamName { get; set; } = string.Empty;
    public bool IsUpstream { get; set; }
}
