/*
 * Collapses a GH_Group into one "Snippet" NodeDto, but only when the group is self-contained:
 * every member GUID resolves in the document, at least one member is a GH_Relay, and no non-relay
 * member is wired to anything outside the group. Relays that bring outside data to members become
 * the snippet's inputs, and relays that carry member data outward become its outputs. Each of
 * these relays becomes a ParamDto listing its outside endpoints and is recorded in the relay map
 * under a label. Members are captured into the subgraph through caller delegates, which also
 * supply the integer IDs. Any failed check returns false with snippetNode null.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Raven.Core.Dto.GraphQueries;

namespace Raven.Core.Services.ValueRetrievers
{
    /// <summary>
    /// Builds packed grouped-node payload nodes from Grasshopper GH_Group objects.
    /// </summary>
    public class SnippetValueRetriever
    {
        /// <summary>
        /// Detected relay-to-placeholder mappings carried by a packed snippet payload.
        /// </summary>
        public class SnippetRelayMap
        {
            /// <summary>
            /// Keyed by relay InstanceGuid; the value is the label from GetRelayLabel.
            /// OutputRelayGuids is filled the same way for output relays.
            /// </summary>
            public Dictionary<Guid, string> InputRelayGuids { get; } = new Dictionary<Guid, string>();
            public Dictionary<Guid, string> OutputRelayGuids { get; } = new Dictionary<Guid, string>();
        }

        /// <summary>
        /// One outside parameter paired with its top-level document object, as gathered by
        /// CollectOutsideConnections.
        /// </summary>
        private class ConnectionEndpoint
        {
            public IGH_DocumentObject Owner { get; set; }
            public IGH_Param Param { get; set; }
        }

        /// <summary>
        /// Keeps the relay pivot next to its ParamDto so that boundary ports can be sorted top to
        /// bottom before being reduced to ParamDto.
        /// </summary>
        private class BoundaryParamInfo
        {
            public Guid RelayGuid { get; set; }
            public PointF Position { get; set; }
            public ParamDto Param { get; set; }
        }

        /// <summary>
        /// Returns true only when every check passes. On false, snippetNode is null and the relay
        /// map may be partly filled; snippetMemberGuids may also hold the GUIDs resolved before the
        /// failure.
        /// </summary>
        public bool TryBuildSnippetNode(
            GH_Group group,
            GH_Document document,
            Func<IGH_DocumentObject, NodeDto> captureAnyNode,
            Func<IGH_DocumentObject, int> getOrAssignId,
            Func<Guid, string> getGroupId,
            out NodeDto snippetNode,
            out HashSet<Guid> snippetMemberGuids,
            out SnippetRelayMap relayMap)
        {
            // The out values are set before the guard, so callers get a non-null set and map even
            // on early return.
            snippetNode = null;
            snippetMemberGuids = new HashSet<Guid>();
            relayMap = new SnippetRelayMap();

            if (group == null || document == null || captureAnyNode == null || getOrAssignId == null || getGroupId == null)
                return false;

            // GetGroupMemberGuids is lazy; ToList runs both the ObjectIDs pass and the reflection
            // pass once, here. Both passes name the same members, so each GUID is kept once.
            var memberGuidRaw = GetGroupMemberGuids(group)
                .Distinct()
                .ToList();

            // An empty group has nothing to collapse.
            if (memberGuidRaw.Count == 0)
                return false;

            var members = new List<IGH_DocumentObject>();
            foreach (var guid in memberGuidRaw)
            {
                // One unresolvable GUID, such as a stale membership entry, aborts the whole build
                // rather than yielding a partial snippet.
                var member = document.FindObject(guid, true);
                if (member == null)
                    return false;

                members.Add(member);
                snippetMemberGuids.Add(guid);
            }

            // Without relays the group has no way to exchange data across its boundary, so it is
            // not treated as a snippet.
            var relays = members.OfType<GH_Relay>().ToList();
            if (relays.Count == 0)
                return false;

            // Every inside/outside test below uses this set of resolved InstanceGuids.
            var memberGuidSet = new HashSet<Guid>(members.Select(m => m.InstanceGuid));

            foreach (var member in members)
            {
                // Relays are the only members allowed to cross the boundary, so they are excluded
                // from the external-wire check.
                if (member is GH_Relay)
                    continue;

                // A single outside wire on any component or standalone parameter disqualifies the
                // group.
                if (HasExternalConnections(member, memberGuidSet))
                    return false;
            }

            var inputParams = new List<BoundaryParamInfo>();
            var outputParams = new List<BoundaryParamInfo>();

            foreach (var relay in relays)
            {
                // Outside endpoints only; wires between the relay and members are dropped here.
                var sources = CollectOutsideConnections(relay.Sources.OfType<IGH_Param>(), memberGuidSet);
                var recipients = CollectOutsideConnections(relay.Recipients.OfType<IGH_Param>(), memberGuidSet);

                // Input means fed from outside and feeding a member. Example: outside slider →
                // relay → member component gives sources.Count 1 and an inside recipient. A relay
                // that only joins outside to outside is neither input nor output, so it is skipped
                // and left out of the map.
                bool isSnippetInput = sources.Count > 0 && relay.Recipients.OfType<IGH_Param>().Any(p => memberGuidSet.Contains(GetOwnerGuid(p)));
                bool isSnippetOutput = recipients.Count > 0 && relay.Sources.OfType<IGH_Param>().Any(p => memberGuidSet.Contains(GetOwnerGuid(p)));

                // A relay acting as both input and output makes the boundary ambiguous, so the
                // whole build is rejected.
                if (isSnippetInput && isSnippetOutput)
                    return false;

                if (isSnippetInput)
                {
                    inputParams.Add(new BoundaryParamInfo
                    {
                        RelayGuid = relay.InstanceGuid,
                        Position = relay.Attributes?.Pivot ?? PointF.Empty,
                        Param = BuildBoundaryParam(relay, sources, getOrAssignId)
                    });
                    // Last() is the entry added just above, so the label uses the same ParamDto.
                    relayMap.InputRelayGuids[relay.InstanceGuid] = GetRelayLabel(relay, inputParams.Last().Param);
                    continue;
                }

                if (isSnippetOutput)
                {
                    outputParams.Add(new BoundaryParamInfo
                    {
                        RelayGuid = relay.InstanceGuid,
                        Position = relay.Attributes?.Pivot ?? PointF.Empty,
                        Param = BuildBoundaryParam(relay, recipients, getOrAssignId)
                    });
                    relayMap.OutputRelayGuids[relay.InstanceGuid] = GetRelayLabel(relay, outputParams.Last().Param);
                }
            }

            var subgraph = new List<NodeDto>();
            foreach (var member in members)
            {
                // Nodes the delegate cannot capture (null) are dropped from the subgraph.
                var captured = captureAnyNode(member);
                if (captured != null)
                    subgraph.Add(captured);
            }

            // The build fails when none of the members could be captured.
            if (subgraph.Count == 0)
                return false;

            // The group gets its ID from the same delegate as the members, so the snippet shares
            // their ID space.
            var groupID = getOrAssignId(group);

            snippetNode = new NodeDto
            {
                ID = groupID,
                Name = "Snippet",
                Tag = string.IsNullOrWhiteSpace(group.NickName) ? null : group.NickName,
                Description = NormalizeDescription(group.Description),
                Category = null,
                CanvasLocation = new CanvasLocationDto { X = group.Attributes?.Pivot.X ?? 0f, Y = group.Attributes?.Pivot.Y ?? 0f },
                Internal = null,
                Subgraph = subgraph,
                Inputs = inputParams.OrderBy(p => p.Position.Y).ThenBy(p => p.Param?.Name, StringComparer.OrdinalIgnoreCase).Select(p => p.Param).Where(p => p != null).ToList(),
                Outputs = outputParams.OrderBy(p => p.Position.Y).ThenBy(p => p.Param?.Name, StringComparer.OrdinalIgnoreCase).Select(p => p.Param).Where(p => p != null).ToList(),
                Errors = new List<string>(),
                Warnings = new List<string>()
            };

            // Preserve omitted-empty list behavior for consistency with other payload nodes.
            if (snippetNode.Inputs?.Count == 0)
                snippetNode.Inputs = null;
            if (snippetNode.Outputs?.Count == 0)
                snippetNode.Outputs = null;

            return true;
        }

        // GH_Group is not guaranteed to expose Objects as a strongly-typed property across all versions.
        // Reflection keeps this helper tolerant across minor Grasshopper SDK changes.
        private static IEnumerable<Guid> ExtractGuidsViaReflection(GH_Group group)
        {
            var result = new List<Guid>();
            if (group == null)
                return result;

            object collection = null;
            try
            {
                // Any reflection exception is swallowed, so a missing or throwing accessor yields
                // an empty result instead of a failure.
                var prop = group.GetType().GetProperty("Objects");
                if (prop != null)
                    collection = prop.GetValue(group);
            }
            catch
            {
                // no-op
            }

            // Fallback for versions that expose Objects as a method.
            if (collection == null)
            {
                try
                {
                    // Tried only when the property lookup produced nothing; only a parameterless
                    // overload is accepted.
                    var method = group.GetType().GetMethod("Objects", Type.EmptyTypes);
                    if (method != null)
                        collection = method.Invoke(group, Array.Empty<object>());
                }
                catch
                {
                    // no-op
                }
            }

            // Anything not enumerable (including null) gives an empty list.
            if (collection is not IEnumerable enumerable)
                return result;

            foreach (var item in enumerable)
            {
                // Items may be raw GUIDs or document objects; empty GUIDs are dropped, and objects
                // contribute their InstanceGuid.
                if (item is Guid guid)
                {
                    if (guid != Guid.Empty)
                        result.Add(guid);
                    continue;
                }

                if (item is IGH_DocumentObject docObj)
                    result.Add(docObj.InstanceGuid);
            }

            return result;
        }

        /// <summary>
        /// Precedence: the param's Nickname, then its Name, then the relay's NickName, then its
        /// Name, else empty; each is trimmed. BuildBoundaryParam sets both param fields to the same
        /// value, e.g. a relay NickName " pts " yields the label "pts".
        /// </summary>
        private static string GetRelayLabel(GH_Relay relay, ParamDto boundaryParam)
        {
            if (boundaryParam != null)
            {
                if (!string.IsNullOrWhiteSpace(boundaryParam.Nickname))
                    return boundaryParam.Nickname.Trim();

                if (!string.IsNullOrWhiteSpace(boundaryParam.Name))
                    return boundaryParam.Name.Trim();
            }

            if (!string.IsNullOrWhiteSpace(relay.NickName))
                return relay.NickName.Trim();

            return relay.Name?.Trim() ?? string.Empty;
        }

        private static ParamDto BuildBoundaryParam(GH_Relay relay, List<ConnectionEndpoint> outsideEndpoints, Func<IGH_DocumentObject, int> getOrAssignId)
        {
            // NickName wins over Name when it is not blank; the port's Name and Nickname are
            // identical.
            var paramName = string.IsNullOrWhiteSpace(relay.NickName) ? relay.Name : relay.NickName;
            var paramDto = new ParamDto
            {
                Name = paramName,
                Nickname = paramName,
                Connected = outsideEndpoints.Count > 0
            };

            if (outsideEndpoints.Count == 0)
                return paramDto;

            var connections = new List<ParamConnectionDto>();
            var connectionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var endpoint in outsideEndpoints)
            {
                if (endpoint.Owner == null || endpoint.Param == null)
                    continue;

                // The key is the owner GUID plus the param name, compared case-insensitively, so
                // repeated wires to the same-named param on one owner become one connection.
                var connectionKey = $"{endpoint.Owner.InstanceGuid}:{endpoint.Param.Name}";
                if (!connectionKeys.Add(connectionKey))
                    continue;

                connections.Add(new ParamConnectionDto
                {
                    ComponentID = getOrAssignId(endpoint.Owner),
                    ParamName = endpoint.Param.Name
                });
            }

            // Connections stays unset when every endpoint was skipped or was a duplicate.
            if (connections.Count > 0)
                paramDto.Connections = connections;

            return paramDto;
        }

        private static bool HasExternalConnections(IGH_DocumentObject member, HashSet<Guid> snippetMemberGuids)
        {
            // Components check their input sources and output recipients; standalone params check
            // both directions; relays are excluded by the guard; any other object kind counts as
            // unconnected.
            switch (member)
            {
                case IGH_Component comp:
                    foreach (var input in comp.Params.Input)
                        if (input != null && HasExternalSources(input, snippetMemberGuids))
                            return true;

                    foreach (var output in comp.Params.Output)
                        if (output != null && HasExternalRecipients(output, snippetMemberGuids))
                            return true;

                    break;

                case IGH_Param param when member is not GH_Relay:
                    if (HasExternalSources(param, snippetMemberGuids))
                        return true;

                    if (HasExternalRecipients(param, snippetMemberGuids))
                        return true;

                    break;
            }

            return false;
        }

        private static bool HasExternalSources(IGH_Param param, HashSet<Guid> snippetMemberGuids)
        {
            foreach (var source in param.Sources.OfType<IGH_Param>())
            {
                // Resolving to the top-level object maps a component's param to the component's
                // GUID, which is what the member set holds; an unresolved owner is not counted as
                // external.
                var owner = source.Attributes?.GetTopLevel?.DocObject;
                if (owner != null && !snippetMemberGuids.Contains(owner.InstanceGuid))
                    return true;
            }

            return false;
        }

        private static bool HasExternalRecipients(IGH_Param param, HashSet<Guid> snippetMemberGuids)
        {
            foreach (var recipient in param.Recipients.OfType<IGH_Param>())
            {
                var owner = recipient.Attributes?.GetTopLevel?.DocObject;
                if (owner != null && !snippetMemberGuids.Contains(owner.InstanceGuid))
                    return true;
            }

            return false;
        }

        private static List<ConnectionEndpoint> CollectOutsideConnections(IEnumerable<IGH_Param> parameters, HashSet<Guid> snippetMemberGuids)
        {
            var endpoints = new List<ConnectionEndpoint>();

            foreach (var param in parameters)
            {
                if (param == null)
                    continue;

                // Duplicates are kept here; BuildBoundaryParam collapses them.
                var owner = param.Attributes?.GetTopLevel?.DocObject;
                if (owner == null || snippetMemberGuids.Contains(owner.InstanceGuid))
                    continue;

                endpoints.Add(new ConnectionEndpoint { Owner = owner, Param = param });
            }

            return endpoints;
        }

        private static Guid GetOwnerGuid(IGH_Param param)
        {
            // Any missing link yields Guid.Empty; callers test the result against the member set.
            return param?.Attributes?.GetTopLevel?.DocObject?.InstanceGuid ?? Guid.Empty;
        }

        private static string NormalizeDescription(string text)
        {
            // Blank or whitespace-only descriptions become null, matching how other empty fields
            // are dropped.
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return text;
        }

        private static IEnumerable<Guid> GetGroupMemberGuids(GH_Group group)
        {
            // ObjectIDs is read first and the reflection pass follows; both are yielded lazily,
            // and the caller's Distinct removes GUIDs reported by both passes.
            if (group.ObjectIDs != null)
            {
                foreach (var guid in group.ObjectIDs)
                {
                    if (guid != Guid.Empty)
                        yield return guid;
                }
            }

            var reflected = ExtractGuidsViaReflection(group);
            foreach (var guid in reflected)
                yield return guid;
        }
    }
}
