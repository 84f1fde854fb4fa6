/*
 * Exposes the Grasshopper and Rhino operations that the embedded web chat calls by name, either
 * directly (JavaScriptCallable) or as Raven functions (RavenFunction, with CanvasMutating on the
 * ones that edit the canvas). Most public methods check their arguments, run document work inside
 * Application.Instance.Invoke on the UI thread while writing the answer into a captured local, and
 * return a string, usually JSON, turning exceptions into an error string. State shared across
 * calls lives in static fields: one snapshot service, one upload service, a per-document
 * CanvasLayoutService cache and a table of running GHX export tasks. Some calls form sequences:
 * StoreSnapshot then RestoreSnapshot, the chunked GHX upload calls, and FetchGhxStart followed by
 * FetchGhxResult polling.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Reflection;
using System.IO;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Eto.Forms; // For Application
using Grasshopper.Kernel.Parameters;
using System.Drawing;
using Grasshopper.Kernel.Special;
using Raven.CanvasUI;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using Grasshopper;
using Newtonsoft.Json;
using Raven.Core.Dto;
using Raven.Core.Dto.GraphQueries;
using Raven.Core.Services;
using Raven.Core.Services.ValueRetrievers;
using Raven.Core.Utils;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Raven.Core.Analytics;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace Raven.WebChat
{
    /// <summary>
    /// Container for all functions that are known to the JavaScript runtime
    /// </summary>
    public class PublishedFunctions
    {
        private readonly Eto.Forms.Control _parent;
        public PublishedFunctions(Eto.Forms.Control parent)
        {
            // Construction fails on a null parent before the target document is initialized, so
            // RavenDocumentTargetService is only touched by an instance that was fully built.
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
            // Ensure Raven reads document metadata from the visible tab first.
            RavenDocumentTargetService.EnsureInitializedFromActiveDocument();
        }

        /// <summary>
        /// Every document-bound call below resolves its document through this one helper, so which
        /// GH_Document an operation acts on is decided in DocumentHelper rather than in each
        /// method.
        /// </summary>
        private GH_Document GetTopLevelDocument()
        {
            return DocumentHelper.GetTopLevelDocument();
        }

        /// <summary>
        /// Reports the pinned document as JSON. success and pinned both mirror HasDocument, so with
        /// nothing pinned the call still returns normally with both false. DocumentId is
        /// stringified without the Guid.Empty check that GetOpenDocuments applies.
        /// </summary>
        [JavaScriptCallable("Gets the Grasshopper document Raven is currently pinned to.")]
        public string GetRavenTargetDocumentInfo()
        {
            try
            {
                DocumentInfo info = RavenDocumentTargetService.GetTargetDocumentInfo();
                return JsonConvert.SerializeObject(new
                {
                    success = info.HasDocument,
                    pinned = info.HasDocument,
                    documentId = info.DocumentId.ToString(),
                    documentPath = info.DocumentPath,
                    documentName = info.DocumentName
                });
            }
            catch (Exception ex)
            {
                // Exceptions become a JSON object with success and pinned false plus the message,
                // so the JavaScript side gets parseable JSON on both paths.
                Log.Error("[PublishedFunctions] Error in GetRavenTargetDocumentInfo: " + ex.Message);
                return JsonConvert.SerializeObject(new { success = false, pinned = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Lists open documents with id, name, path and a selected flag. selected is true only when
        /// a document is pinned and its DocumentId equals the entry's id, so with nothing pinned
        /// every entry reports false.
        /// </summary>
        [JavaScriptCallable("Lists the Grasshopper documents currently open, marking the one Raven is pinned to.")]
        public string GetOpenDocuments()
        {
            try
            {
                DocumentInfo target = RavenDocumentTargetService.GetTargetDocumentInfo();
                // Entries without a document are dropped first; an entry whose id is Guid.Empty is
                // emitted with documentId null instead of a string.
                var docs = RavenDocumentTargetService.GetOpenDocumentInfos()
                    .Where(info => info.HasDocument)
                    .Select(info => new
                    {
                        documentId = info.DocumentId == Guid.Empty ? null : info.DocumentId.ToString(),
                        documentName = info.DocumentName,
                        documentPath = info.DocumentPath,
                        selected = target.HasDocument && info.DocumentId == target.DocumentId
                    })
                    .ToList();

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    documents = docs
                });
            }
            catch (Exception ex)
            {
                Log.Error("[PublishedFunctions] Error in GetOpenDocuments: " + ex.Message);
                // The failure reply still carries an empty documents array, so a caller can
                // iterate documents without checking success first.
                return JsonConvert.SerializeObject(new { success = false, documents = Array.Empty<object>(), error = ex.Message });
            }
        }

        /// <summary>
        /// All matching by documentId and the documentPath fallback happens inside
        /// TrySetTargetDocument; this method only shapes the reply. On success the pinned document
        /// is echoed back in the same fields as GetRavenTargetDocumentInfo.
        /// </summary>
        [JavaScriptCallable("Pins Raven to an open Grasshopper document by document ID, with optional file path fallback.")]
        public string SetRavenTargetDocument(
            [JsParam("The Grasshopper document ID to pin Raven to.")] string documentId,
            [JsParam("Optional document file path fallback.")] string documentPath = null)
        {
            try
            {
                if (!RavenDocumentTargetService.TrySetTargetDocument(documentId, documentPath, out DocumentInfo info, out string reason))
                {
                    // When the target cannot be set, the reason produced by TrySetTargetDocument
                    // becomes the error text and pinned is reported false.
                    return JsonConvert.SerializeObject(new { success = false, pinned = false, error = reason });
                }

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    pinned = info.HasDocument,
                    documentId = info.DocumentId.ToString(),
                    documentPath = info.DocumentPath,
                    documentName = info.DocumentName
                });
            }
            catch (Exception ex)
            {
                Log.Error("[PublishedFunctions] Error in SetRavenTargetDocument: " + ex.Message);
                return JsonConvert.SerializeObject(new { success = false, pinned = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Retrieves (or creates) the CanvasLayoutService for the given Grasshopper document.
        /// </summary>
        private CanvasLayoutService GetOrCreateLayoutService(GH_Document doc)
        {
            // The cache is a static Dictionary shared by all instances, so every read and insert
            // happens under _layoutLock, the same lock ResetDocumentCaches takes to remove
            // entries. Keeping one CanvasLayoutService per GH_Document means EditScript and
            // RelayoutGraph on the same document reuse the same service and whatever layout state
            // it holds.
            lock (_layoutLock)
            {
                if (!_documentLayoutServices.TryGetValue(doc, out var service))
                {
                    service = new CanvasLayoutService();
                    _documentLayoutServices.Add(doc, service);
                }
                return service;
            }
        }

        /// <summary>
        /// Builds the JSON shape shared by the pending-run endpoints. review may be null: reviewId
        /// then falls back to the parameter and then to an empty string, documentId, baseSnapshotId
        /// and fingerprint become null, and snapshotIds becomes an empty list. A non-null review
        /// with a Guid.Empty id also yields documentId null. fingerprintMatchesCurrent is passed
        /// through as given, so it stays null unless the caller supplies a comparison.
        /// </summary>
        private static object CreatePendingRunReviewPayload(PendingRunReviewInfo review, bool exists = true, bool? fingerprintMatchesCurrent = null, string reviewId = null)
        {
            return new
            {
                reviewId = review?.ReviewId ?? reviewId ?? string.Empty,
                exists,
                documentId = review?.DocumentId == Guid.Empty ? null : review?.DocumentId.ToString(),
                baseSnapshotId = string.IsNullOrWhiteSpace(review?.BaseSnapshotId) ? null : review.BaseSnapshotId,
                snapshotIds = review?.SnapshotIds ?? new List<string>(),
                fingerprint = string.IsNullOrWhiteSpace(review?.Fingerprint) ? null : review.Fingerprint,
                fingerprintMatchesCurrent
            };
        }

        /// <summary>
        /// Applies a diff to the canvas. Null node or deletion lists are replaced with empty lists
        /// so PerformEdit always receives lists. The store, locator and value setter are built
        /// fresh per call while the layout service comes from the per-document cache, so placement
        /// state carries over between edits. The reply is whatever string
        /// GraphEditorService.PerformEdit returns.
        /// </summary>
        [RavenFunction("Acts as a DIFF to the script on the canvas. Add/update nodes or delete nodes. Does NOT handle groups - use EditGroups.", true, "Ask")]
        [CanvasMutating]
        public string EditScript(
                [RavenParam("An array of nodes. Node fields: ID (int, required), Name (string, required), Tag (string, optional), Internal (object, optional), Inputs (array of {Name, Connections: [{ComponentID (required source node ID), ParamName (required source output name)}]}, optional).", null, true)]
        List<NodeDto> nodes,
                [RavenParam("An array of deletion objects for nodes. Each has: Id (int, required). Example: [{\"Id\":3}]", null, true)]
        List<DeletionDto> deletions)
        {
            try
            {
                // 1. Get the active Grasshopper document
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                {
                    return "Error: No active Grasshopper document found.";
                }

                // A null list for either argument is normalized here, so a call that only deletes
                // or only adds nodes can omit the other argument.
                if (nodes == null)
                {
                    nodes = new List<NodeDto>();
                }
                if (deletions == null)
                {
                    deletions = new List<DeletionDto>();
                }

                // 2. Setup services
                var store = RavenObjectStore.For(doc);
                var locator = new ComponentLocatorService();
                // Retrieve (or create) the layout service for this document
                var layoutService = GetOrCreateLayoutService(doc);
                var valueSetter = new SetValueService(store, locator);
                // GraphEditorService receives the same store and locator instances that
                // SetValueService was given, so both work against one id mapping within this call.
                var editorService = new GraphEditorService(store, locator, layoutService, valueSetter);

                // 3. Execute edit on UI thread
                string result = "";
                // Invoke blocks until the lambda has run on the UI thread, which is why result is
                // already assigned when the return below reads it.
                Application.Instance.Invoke(() =>
                {
                    result = editorService.PerformEdit(doc, nodes, deletions);
                });

                return result;
            }
            catch (Exception ex)
            {
                // Errors come back as plain text here, matching the success path, which also
                // returns plain text from PerformEdit rather than a JSON object.
                Log.Error($"[PublishedFunctions] Error in EditScript: {ex.Message}");
                return $"Error in EditScript: {ex.Message}";
            }
        }

        /// <summary>
        /// Changes group presentation by ID. The reply is chosen in this order: any collected
        /// warning or error message turns it into a plain-text list even if updates were applied,
        /// zero updates give a plain-text notice, and only a run with updates and no messages
        /// returns the JSON status object.
        /// </summary>
        [RavenFunction("Updates existing Grasshopper groups by ID. Supply group objects with ID, Nickname, Description, and Color to change their presentation. This function cannot add or remove Nodes from groups; use EditGroups for membership changes.", true, "Ask")]
        [CanvasMutating]
        public string GroupSettings(
                [RavenParam("An array of group objects. Each group has: ID (string), Nickname (string), Description (string), Color (hex string).", null, true)]
        List<GroupDto> groups)
        {
            try
            {
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                    return "Error: No active Grasshopper document found.";

                // A null list is normalized so the empty check that follows reports it as no
                // groups provided.
                if (groups == null)
                    groups = new List<GroupDto>();
                if (groups.Count == 0)
                    return "No groups provided for update.";

                var statusMessages = new List<string>();
                int updatesApplied = 0;

                Application.Instance.Invoke(() =>
                {
                    // Cleanup prunes mappings for objects that no longer exist before ids are
                    // read, so deleted groups do not take part in the lookup below.
                    var store = RavenObjectStore.For(doc);
                    store.Cleanup();

                    // Every existing group gets an id here, assigning one if it has none, and the
                    // map ignores letter case, so keys G1 and g1 are the same entry. If two groups
                    // map to ids that differ only in case, the later one in doc.Objects wins.
                    var groupsById = new Dictionary<string, GH_Group>(StringComparer.OrdinalIgnoreCase);
                    foreach (GH_Group group in doc.Objects.OfType<GH_Group>())
                    {
                        string id = store.GetOrAssignGroupId(group.InstanceGuid);
                        groupsById[id] = group;
                    }

                    foreach (GroupDto dto in groups)
                    {
                        // Null entries are skipped without a message, so they count neither as
                        // updates nor as warnings; a list of only nulls ends in the
                        // no-matching-groups reply.
                        if (dto == null)
                            continue;

                        string normalizedId = RavenObjectStore.NormalizeGroupId(dto.ID);
                        if (string.IsNullOrWhiteSpace(normalizedId))
                        {
                            statusMessages.Add("Group Error: Missing group ID.");
                            continue;
                        }

                        // A known id updates that group in place and counts toward updatesApplied.
                        if (groupsById.TryGetValue(normalizedId, out GH_Group group))
                        {
                            ApplyGroupPresentation(group, dto, normalizedId, statusMessages);
                            updatesApplied++;
                            continue;
                        }

                        // An id with no matching group is not rejected: a new group is created
                        // with the DTO nickname (or "Group") and a fixed default colour, added to
                        // the document, mapped to the requested id, and then given the rest of the
                        // DTO's presentation, so a valid dto.Color replaces the default colour.
                        GH_Group newGroup = new GH_Group
                        {
                            NickName = dto.Nickname ?? "Group",
                            Colour = Color.FromArgb(150, 56, 129, 184)
                        };
                        doc.AddObject(newGroup, false, int.MaxValue);
                        store.MapGroupId(newGroup.InstanceGuid, normalizedId, doc);
                        ApplyGroupPresentation(newGroup, dto, normalizedId, statusMessages);
                        updatesApplied++;
                    }

                    // A new solution is requested only when at least one group was changed or
                    // created; a call that produced only errors does not trigger a recompute.
                    if (updatesApplied > 0)
                        doc.NewSolution(false);
                });

                // Warnings take priority over the success JSON, so a partly successful call is
                // reported as plain text listing every message.
                if (statusMessages.Any())
                    return "GroupSettings completed with warnings:\n" + string.Join("\n", statusMessages);
                if (updatesApplied == 0)
                    return "GroupSettings: No matching groups were updated.";

                var response = new Dictionary<string, object>
                {
                    { "function", "GroupSettings" },
                    { "status", "successful" },
                    { "todo", "Group Settings applied. This function cannot add or remove Nodes from groups; use EditGroups for membership changes." }
                };

                return JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GroupSettings: {ex.Message}");
                return $"Error in GroupSettings: {ex.Message}";
            }
        }

        /// <summary>
        /// Applies group operations in list order, so later entries see the effects of earlier
        /// ones, for example add g1 followed by update g1 in the same call. A bad entry is recorded
        /// in errors and the loop moves on; nothing already applied is rolled back. received counts
        /// successful operations and total counts entries sent, so three operations with one
        /// unknown action reply received 2, total 3.
        /// </summary>
        [RavenFunction("Edits Grasshopper groups via operations: add, remove, update, delete. The add action creates a group if it does not exist. Use this for all group operations. ALWAYS set nickname and description when creating groups.", true, "Ask")]
        [CanvasMutating]
        public string EditGroups(
                [RavenParam("An array of group operations. Each operation has: action (add|remove|update|delete), ID (e.g. \"g1\") required, nodeIds (int[]), nickname (REQUIRED for add/update), description (REQUIRED for add/update), color (hex string, e.g. \"#3881B8\").", null, true)]
        List<GroupOperationDto> operations)
        {
            try
            {
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                    return "Error: No active Grasshopper document found.";

                // A null or empty list still returns the full JSON shape, with the problem listed
                // in errors, so callers can read the same fields on every reply.
                if (operations == null || operations.Count == 0)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        action = "EditGroups",
                        received = 0,
                        total = 0,
                        results = new List<string>(),
                        errors = new List<string> { "No operations provided." },
                        warnings = new List<string>()
                    });
                }

                var results = new List<string>();
                var errors = new List<string>();
                var warnings = new List<string>();
                int successCount = 0;

                Application.Instance.Invoke(() =>
                {
                    var store = RavenObjectStore.For(doc);
                    store.Cleanup();

                    // One membership service, built over the pruned store, handles every operation
                    // of this call.
                    var membershipService = new SetGroupMembershipService(store);
                    // Groups that had members are recorded before any operation runs; this list,
                    // not the final state, decides which groups the sweep after the loop may
                    // remove.
                    var groupsWithMembersBefore = doc.Objects.OfType<GH_Group>()
                        .Where(g => g.ObjectIDs != null && g.ObjectIDs.Count > 0)
                        .ToList();
                    foreach (var operation in operations)
                    {
                        if (operation == null)
                        {
                            errors.Add("Operation error: null operation entry.");
                            continue;
                        }

                        // The action is trimmed and lowercased, so " Add " and "ADD" both select
                        // the add case; the untouched operation.Action text is kept for the
                        // invalid-action message.
                        string action = operation.Action?.Trim().ToLowerInvariant();
                        if (string.IsNullOrWhiteSpace(action))
                        {
                            errors.Add("Operation error: missing action.");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(operation.ID))
                        {
                            errors.Add("Operation error: missing ID.");
                            continue;
                        }

                        // The raw ID must be non-blank and must still be non-blank after
                        // NormalizeGroupId; the two failures produce different errors so the
                        // message shows which check rejected it.
                        string groupId = RavenObjectStore.NormalizeGroupId(operation.ID);
                        if (string.IsNullOrWhiteSpace(groupId))
                        {
                            errors.Add($"Operation error: invalid ID '{operation.ID}'.");
                            continue;
                        }

                        // A continue inside a case jumps to the next operation and skips
                        // successCount++, while break leaves the switch after the count has been
                        // taken.
                        switch (action)
                        {
                            case "add":
                                {
                                    Log.Debug($"[EditGroups] Add operation - groupId: {groupId}, nickname: {operation.Nickname ?? "null"}, description: {operation.Description ?? "null"}, color: {operation.Color ?? "null"}");
                                    // createIfNotFound makes add create-or-reuse: an existing
                                    // group with this id is reused, and only a failure to resolve
                                    // or create it is an error.
                                    var group = membershipService.ResolveGroup(doc, groupId, createIfNotFound: true);
                                    if (group == null)
                                    {
                                        errors.Add($"Add error: could not resolve or create group '{groupId}'.");
                                        continue;
                                    }

                                    var presentationDto = new GroupDto
                                    {
                                        Nickname = operation.Nickname,
                                        Description = operation.Description,
                                        Color = operation.Color
                                    };
                                    // Presentation goes through the same helper as GroupSettings,
                                    // but here an unparseable colour lands in warnings and does
                                    // not fail the operation.
                                    ApplyGroupPresentation(group, presentationDto, groupId, warnings);

                                    if (string.IsNullOrWhiteSpace(operation.Nickname))
                                        warnings.Add($"Add warning: nickname missing for group '{groupId}'.");
                                    if (string.IsNullOrWhiteSpace(operation.Description))
                                        warnings.Add($"Add warning: description missing for group '{groupId}'.");

                                    // An add without nodeIds still counts as successful, with a
                                    // warning, so a group can be created empty; the empty-group
                                    // sweep below leaves it alone because it had no members before
                                    // this call.
                                    var addIds = operation.NodeIds ?? new List<int>();
                                    if (addIds.Count > 0)
                                    {
                                        membershipService.AddNodesToGroup(doc, groupId, addIds);
                                        results.Add($"Added {addIds.Count} nodes to {groupId}.");
                                    }
                                    else
                                    {
                                        warnings.Add($"Add warning: no nodeIds provided for group '{groupId}'.");
                                        results.Add($"Created/updated group {groupId}.");
                                    }

                                    successCount++;
                                    break;
                                }
                            case "remove":
                                {
                                    // remove requires nodeIds but does not resolve the group
                                    // first; what happens for an unknown group or ids that are not
                                    // members is left to RemoveNodesFromGroup, and the result
                                    // reports the number of ids requested.
                                    var removeIds = operation.NodeIds ?? new List<int>();
                                    if (removeIds.Count == 0)
                                    {
                                        errors.Add($"Remove error: no nodeIds provided for group '{groupId}'.");
                                        continue;
                                    }

                                    membershipService.RemoveNodesFromGroup(doc, groupId, removeIds);
                                    results.Add($"Removed {removeIds.Count} nodes from {groupId}.");
                                    successCount++;
                                    break;
                                }
                            case "update":
                                {
                                    // update never creates: an unknown id is an error. With
                                    // nodeIds, membership is set through SetGroupMembers and its
                                    // added and removed counts are reported, with total being the
                                    // number of ids sent, for example 3 for [4,5,6]; with no
                                    // nodeIds only nickname, description and colour change.
                                    var group = membershipService.ResolveGroup(doc, groupId, createIfNotFound: false);
                                    if (group == null)
                                    {
                                        errors.Add($"Update error: group '{groupId}' not found.");
                                        continue;
                                    }

                                    var presentationDto = new GroupDto
                                    {
                                        Nickname = operation.Nickname,
                                        Description = operation.Description,
                                        Color = operation.Color
                                    };
                                    ApplyGroupPresentation(group, presentationDto, groupId, warnings);
                                    if (string.IsNullOrWhiteSpace(operation.Nickname))
                                        warnings.Add($"Update warning: nickname missing for group '{groupId}'.");
                                    if (string.IsNullOrWhiteSpace(operation.Description))
                                        warnings.Add($"Update warning: description missing for group '{groupId}'.");

                                    var updateIds = operation.NodeIds ?? new List<int>();
                                    if (updateIds.Count > 0)
                                    {
                                        var (addedCount, removedCount) = membershipService.SetGroupMembers(doc, groupId, updateIds);
                                        results.Add($"Updated {groupId}: metadata + membership (added {addedCount}, removed {removedCount}, total {updateIds.Count}).");
                                    }
                                    else
                                    {
                                        results.Add($"Updated metadata for {groupId}.");
                                    }

                                    successCount++;
                                    break;
                                }
                            case "delete":
                                {
                                    // delete checks existence first, so an unknown id is reported
                                    // as an error instead of being passed to DeleteGroup.
                                    var group = membershipService.ResolveGroup(doc, groupId, createIfNotFound: false);
                                    if (group == null)
                                    {
                                        errors.Add($"Delete error: group '{groupId}' not found.");
                                        continue;
                                    }

                                    membershipService.DeleteGroup(doc, groupId);
                                    results.Add($"Deleted group {groupId}.");
                                    successCount++;
                                    break;
                                }
                            // Unknown actions are errors and, like the other error paths, do not
                            // advance successCount.
                            default:
                                errors.Add($"Operation error: invalid action '{operation.Action}'.");
                                break;
                        }
                    }

                    // After all operations, every group this call left with no members is removed;
                    // groups added in this call without nodeIds and groups that were already empty
                    // stay.
                    var emptyGroups = groupsWithMembersBefore
                        .Where(g => g.ObjectIDs == null || g.ObjectIDs.Count == 0)
                        .ToList();
                    // Removal runs once after the loop, not per operation, so a group emptied by
                    // one operation and refilled by a later one in the same call survives.
                    foreach (var group in emptyGroups)
                    {
                        doc.RemoveObject(group, false);
                    }

                    // A new solution is requested unconditionally, even when every operation
                    // failed.
                    doc.NewSolution(false);
                });

                // The reply always carries all three lists; errors do not change its shape or turn
                // it into a failure object.
                return JsonConvert.SerializeObject(new
                {
                    action = "EditGroups",
                    received = successCount,
                    total = operations.Count,
                    results,
                    errors,
                    warnings
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in EditGroups: {ex.Message}");
                // Only an exception that escapes the whole call produces the single-field error
                // object.
                return JsonConvert.SerializeObject(new { error = $"Error in EditGroups: {ex.Message}" });
            }
        }


        /// <summary>
        /// Moves nodes through NodeMoveService on the UI thread; how absolute X+Y and relative
        /// Dx/Dy entries are combined is decided in that service. The reply is the plain-text
        /// message of the move result.
        /// </summary>
        [RavenFunction("Moves specific nodes on the canvas to backend-specified positions. Each entry has an Id (Raven int ID) and either X+Y (absolute canvas coordinates) or Dx/Dy (relative offset from current position). Use to cluster, align, or reposition specific nodes. Does not modify connections or groups. Use MoveGroups to move whole groups. Use RelayoutGraph for full auto-layout.", true, "Ask")]
        [CanvasMutating]
        public string MoveNodes(
                [RavenParam("Array of move operations. Each entry: { Id (int, required), X (float, optional), Y (float, optional), Dx (float, optional), Dy (float, optional) }. Provide X+Y for absolute placement OR Dx/Dy for a relative offset (missing axis defaults to 0). Example: [{\"Id\":3,\"X\":120,\"Y\":40},{\"Id\":4,\"Dx\":80}].", null, true)]
        List<MoveNodeDto> moves)
        {
            try
            {
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                    return "Error: No active Grasshopper document found.";

                // Null and empty both end in the same plain reply without touching the UI thread.
                if (moves == null)
                    moves = new List<MoveNodeDto>();

                if (moves.Count == 0)
                    return "No moves provided.";

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var moveResult = NodeMoveService.MoveNodes(doc, moves);
                    // A recompute is requested only when at least one node actually moved, so a
                    // list of unknown ids leaves the solution alone.
                    if (moveResult.MovedCount > 0)
                        doc.NewSolution(false);
                    Log.Debug($"[PublishedFunctions] MoveNodes: {moveResult.ToMessage()}");
                    result = moveResult.ToMessage();
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in MoveNodes: {ex.Message}");
                return $"Error in MoveNodes: {ex.Message}";
            }
        }

        /// <summary>
        /// Same flow as MoveNodes, with group entries handed to NodeMoveService.MoveGroups; the
        /// solution is recomputed only when MovedCount is above zero.
        /// </summary>
        [RavenFunction("Moves one or more groups on the canvas as a unit by shifting all their member nodes by the same delta. Each entry has a GroupId (from GetGraph, e.g. \"g-1\") and either X+Y (absolute position for the group bounding-box top-left) or Dx/Dy (relative offset for all members, missing axis defaults to 0). The group box reflows automatically. Use MoveNodes for individual nodes.", true, "Ask")]
        [CanvasMutating]
        public string MoveGroups(
                [RavenParam("Array of group move operations. Each entry: { GroupId (string, required), X (float, optional), Y (float, optional), Dx (float, optional), Dy (float, optional) }. Provide X+Y to place the group bounding-box top-left at an absolute position, or Dx/Dy to shift all members by a relative offset. Example: [{\"GroupId\":\"g-1\",\"Dx\":150,\"Dy\":0},{\"GroupId\":\"g-2\",\"X\":50,\"Y\":100}].", null, true)]
        List<MoveGroupDto> groupMoves)
        {
            try
            {
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                    return "Error: No active Grasshopper document found.";

                if (groupMoves == null)
                    groupMoves = new List<MoveGroupDto>();

                if (groupMoves.Count == 0)
                    return "No group moves provided.";

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var moveResult = NodeMoveService.MoveGroups(doc, groupMoves);
                    if (moveResult.MovedCount > 0)
                        doc.NewSolution(false);
                    Log.Debug($"[PublishedFunctions] MoveGroups: {moveResult.ToMessage()}");
                    result = moveResult.ToMessage();
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in MoveGroups: {ex.Message}");
                return $"Error in MoveGroups: {ex.Message}";
            }
        }

        /// <summary>
        /// Passes both lists, possibly null, to NodeVisibilityService, which applies the "all"
        /// handling and ordering described in the attribute. Only the case where both lists are
        /// null or empty is answered here; for example on null with off ["3"] still goes through.
        /// </summary>
        [RavenFunction("Sets the Rhino viewport preview visibility of components on the canvas. Pass node IDs to the 'on' list to show their preview and to the 'off' list to hide it. Either list may instead contain the single entry \"all\" to affect every previewable node; the \"all\" side is applied first and the other list on top, so on=[\"all\"] + off=[\"3\"] means \"show everything except node 3\". Does not disable/enable components — only their viewport preview.", true, "Ask")]
        [CanvasMutating]
        public string SetNodeVisibility(
                [RavenParam("Node IDs (Raven int IDs, as strings) whose preview should be turned ON, e.g. [\"3\",\"5\"], or [\"all\"] for every node. Omit or pass [] to turn nothing on.", null, false)]
        List<string> on = null,
                [RavenParam("Node IDs (Raven int IDs, as strings) whose preview should be turned OFF, e.g. [\"3\",\"5\"], or [\"all\"] for every node. Omit or pass [] to turn nothing off.", null, false)]
        List<string> off = null)
        {
            try
            {
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                    return "Error: No active Grasshopper document found.";

                // Treats null and an empty list alike on each side, so the early reply needs both
                // sides to be empty.
                bool nothingToDo = (on == null || on.Count == 0) && (off == null || off.Count == 0);
                if (nothingToDo)
                    return "No visibility changes provided.";

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var visResult = NodeVisibilityService.SetVisibility(doc, on, off);
                    if (visResult.ChangedCount > 0)
                    {
                        // Repaint the canvas and the live Rhino display so the flips show
                        // immediately, without forcing a solution recompute.
                        Instances.ActiveCanvas?.Refresh();
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                    }
                    Log.Debug($"[PublishedFunctions] SetNodeVisibility: {visResult.ToMessage()}");
                    result = visResult.ToMessage();
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in SetNodeVisibility: {ex.Message}");
                return $"Error in SetNodeVisibility: {ex.Message}";
            }
        }

        /// <summary>
        /// Lays out the whole existing graph again. Both nullable flags default to false. With
        /// includeUserPlacedNodes false, the set of Raven-positioned GUIDs from the store is passed
        /// to the layout; with true, null is passed in its place.
        /// </summary>
        [RavenFunction("Recomputes the layout of the components on the canvas. Only do this if the user requests relayouting, cleanup etc. Specifically relayout only what the user asks for. NEVER RELAYOUT USER PLACED NODES UNLESS USER ASKS FOR AND YOU CONFIRMED AGAIN.", true, "Ask")]
        [CanvasMutating]
        public string RelayoutGraph(
                [RavenParam("A boolean flag whether to exclude grouped nodes in the layout. Defaults to false.", "boolean", false)]
        bool? excludeGrouped = null,
                [RavenParam("If false (default), only Raven-placed nodes are moved. If true, also relayout user-placed nodes for a full cleanup.", "boolean", false)]
        bool? includeUserPlacedNodes = null)
        {
            bool excludeGroupedValue = excludeGrouped ?? false;
            bool includeUserPlacedNodesValue = includeUserPlacedNodes ?? false;

            Log.Debug($"[PublishedFunctions] RelayoutGraph called with excludeGrouped: {excludeGroupedValue}, includeUserPlacedNodes: {includeUserPlacedNodesValue}");
            GH_Document doc = GetTopLevelDocument();
            if (doc == null)
            {
                return "No active document found.";
            }

            // Retrieve (or create) the layout service for this document
            var layoutService = GetOrCreateLayoutService(doc);

            var store = RavenObjectStore.For(doc);
            HashSet<Guid> ravenPositionedGuids = includeUserPlacedNodesValue ? null : store.GetRavenPositionedGuids();

            // The four static tuning values are saved here, overwritten at the start of the try
            // and put back in the finally block even if layout throws. Because they are static,
            // every CanvasLayoutService sees the relayout values until they are restored.
            double savedAnchorSelfBlend = CanvasLayoutService.ANCHOR_SELF_BLEND;
            double savedNeighborPullAlpha = CanvasLayoutService.NEIGHBOR_PULL_ALPHA;
            double savedScaffoldBias = CanvasLayoutService.SCAFFOLD_BIAS;
            float savedClampRows = CanvasLayoutService.CLAMP_ROWS;
            string result = "";
            try
            {
                CanvasLayoutService.ANCHOR_SELF_BLEND = 0.0;
                CanvasLayoutService.NEIGHBOR_PULL_ALPHA = 1.0;
                CanvasLayoutService.SCAFFOLD_BIAS = 0.05;
                CanvasLayoutService.CLAMP_ROWS = 3f;

            Application.Instance.Invoke(() =>
            {
                int index = 0;
                // Keys come from a counter captured by the key selector, so objects are numbered
                // 0, 1, 2 in doc.Objects order; for objects A, B, C the map is {0:A, 1:B, 2:C}.
                var indexToNode = doc.Objects.ToDictionary(_ => index++, obj => obj);
                // An empty NodeDto list is passed because no nodes are being added; the existing
                // objects are laid out in ExplicitRelayout mode.
                var newPositions = layoutService.recomputeLayoutAll(new List<NodeDto>(), doc, indexToNode, excludeGroupedValue, ravenPositionedGuids, LayoutMode.ExplicitRelayout);
                if (newPositions != null && newPositions.Any())
                {
                    Log.Debug($"[PublishedFunctions] Relayout computed for {newPositions.Count} components.");
                    int refreshedPositionCount = 0;
                    foreach (var pair in newPositions)
                    {
                        // Positions are keyed by instance Guid and looked up among top-level
                        // objects only; an id that is no longer found is skipped and not counted
                        // as refreshed, while the reply still reports newPositions.Count.
                        var obj = doc.FindObject(pair.Key, true);
                        if (obj != null)
                        {
                            // Attributes are created on demand so the pivot can be set, and
                            // ExpireLayout makes the canvas recompute the object's bounds around
                            // the new pivot.
                            if (obj.Attributes == null)
                                obj.CreateAttributes();
                            obj.Attributes.Pivot = pair.Value;
                            obj.Attributes.ExpireLayout();

                            // The new pivot is written to the store through SetRavenPosition,
                            // assigning an integer id first if the object has none, the same store
                            // whose GetRavenPositionedGuids set limits relayouts that exclude
                            // user-placed nodes.
                            int nodeId = store.GetOrAssignId(obj.InstanceGuid);
                            store.SetRavenPosition(nodeId, pair.Value);
                            refreshedPositionCount++;
                        }
                    }
                    // One solution is requested after all pivots are set rather than one per
                    // object.
                    doc.NewSolution(false);
                    Log.Debug($"[PublishedFunctions] Relayout refreshed Raven-position tracking for {refreshedPositionCount} component(s).");
                    result = $"Successfully relayouted {newPositions.Count} components.";
                }
                else
                {
                    Log.Debug("[PublishedFunctions] Relayout computation resulted in no changes.");
                    result = "Layout computation resulted in no changes.";
                }
            });
            }
            finally
            {
                CanvasLayoutService.ANCHOR_SELF_BLEND = savedAnchorSelfBlend;
                CanvasLayoutService.NEIGHBOR_PULL_ALPHA = savedNeighborPullAlpha;
                CanvasLayoutService.SCAFFOLD_BIAS = savedScaffoldBias;
                CanvasLayoutService.CLAMP_ROWS = savedClampRows;
            }

            return result;
        }

        /// <summary>
        /// The search service is created on the UI thread and its string is returned unchanged; a
        /// null maxResults is passed through, so the default described for the parameter is applied
        /// by the service.
        /// </summary>
        [RavenFunction("Fallback Search for components in the User's Grasshopper system by name, optionally filtered by category. Use only if standard component search is failing.", false)]
        public string FallbackComponentSearch(
                [RavenParam("Search query term to match against component names, comma-separated if multiple terms", "string", true)]
        string searchTerms,
                [RavenParam("Optional category name to filter results", "string", false)]
        string category = null,
                [RavenParam("Maximum number of results to return (default: 3)", "integer", false)]
        int? maxResults = null)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] FallbackComponentSearch called with terms: {searchTerms}, category: {category}, maxResults: {maxResults}");

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var searchService = new FallbackComponentSearchService();
                    result = searchService.SearchComponents(searchTerms, category, maxResults);
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in FallbackComponentSearch: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in FallbackComponentSearch: {ex.Message}" });
            }
        }

        /// <summary>
        /// Same pass-through pattern as FallbackComponentSearch, over user objects only, with no
        /// category filter.
        /// </summary>
        [RavenFunction("Search for User Objects in the User's Grasshopper system by name. User Objects are custom reusable components created by the user. They only show up in this search.", false)]
        public string UserObjectSearch(
                [RavenParam("Search query term to match against user object names, comma-separated if multiple terms", "string", true)]
        string searchTerms,
                [RavenParam("Maximum number of results to return (default: 3)", "integer", false)]
        int? maxResults = null)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] UserObjectSearch called with terms: {searchTerms}, maxResults: {maxResults}");

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var searchService = new UserObjectSearchService();
                    result = searchService.SearchUserObjects(searchTerms, maxResults);
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in UserObjectSearch: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in UserObjectSearch: {ex.Message}" });
            }
        }

        /// <summary>
        /// action, category and subcategory are passed through without checks;
        /// UserObjectsExplorerService.Execute decides which combinations are valid and shapes the
        /// reply.
        /// </summary>
        [RavenFunction("Browse available User Objects in the User's Grasshopper system. User Objects are custom .ghuser components created by the user. Use this to explore categories that contain them. Only shows user objects and ignores other components.", false)]
        public string UserObjectsExplorer(
                [RavenParam("Action to perform: 'list_categories', 'open_category', or 'open_subcategory'.", "string", true)]
        string action,
                [RavenParam("Category name (required for open_category and open_subcategory).", "string", false)]
        string category = null,
                [RavenParam("Subcategory name (required for open_subcategory).", "string", false)]
        string subcategory = null)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] UserObjectsExplorer called with action: {action}, category: {category}, subcategory: {subcategory}");
                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var svc = new UserObjectsExplorerService();
                    result = svc.Execute(action, category, subcategory);
                });
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in UserObjectsExplorer: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in UserObjectsExplorer: {ex.Message}" });
            }
        }

        /// <summary>
        /// Resolves a name with ComponentLocatorService, the locator type EditScript also uses,
        /// then looks the Guid up among the component server's proxies for descriptive fields.
        /// There are three outcomes: resolved with proxy details, resolved with no matching proxy,
        /// or resolved false with the locator's error or a default message.
        /// </summary>
        [JavaScriptCallable("Tests component resolution logic. Takes a component name/search term and returns the resolved component details.")]
        public string ResolveComponent([JsParam("The component name or search term to test")] string componentName)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] ResolveComponent called for: {componentName}");

                // Blank input is rejected before any UI-thread work.
                if (string.IsNullOrWhiteSpace(componentName))
                {
                    return JsonConvert.SerializeObject(new { error = "Component name cannot be empty." });
                }

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var locator = new ComponentLocatorService();
                    var (guid, error) = locator.GetComponentGuid(componentName);

                    if (guid.HasValue)
                    {
                        // FirstOrDefault gives null when no proxy carries this Guid, which selects
                        // the resolved-but-unknown reply.
                        var proxy = Instances.ComponentServer.ObjectProxies.FirstOrDefault(p => p.Guid == guid.Value);
                        if (proxy != null)
                        {
                            result = JsonConvert.SerializeObject(new
                            {
                                input = componentName,
                                resolved = true,
                                name = proxy.Desc.Name,
                                nickname = proxy.Desc.NickName,
                                category = proxy.Desc.Category,
                                subCategory = proxy.Desc.SubCategory,
                                guid = guid.Value.ToString(),
                                description = proxy.Desc.Description
                            });
                        }
                        else
                        {
                            result = JsonConvert.SerializeObject(new
                            {
                                input = componentName,
                                resolved = true,
                                name = "Unknown (Proxy not found)",
                                guid = guid.Value.ToString(),
                                details = "Component resolved to a GUID, but proxy lookup failed."
                            });
                        }
                    }
                    else
                    {
                        result = JsonConvert.SerializeObject(new
                        {
                            input = componentName,
                            resolved = false,
                            error = error ?? "Component not found."
                        });
                    }
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ResolveComponent: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in ResolveComponent: {ex.Message}" });
            }
        }

        // Helper method to parse hex colors to System.Drawing.Color.
        // Handles both "#RRGGBB" (assumed alpha 150) and "#AARRGGBB".
        private static System.Drawing.Color? ParseHexColor(string hex)
        {
            // Returns null for blank input, "none" in any case, a length other than 6 or 8 after
            // leading '#' characters are trimmed, or non-hex digits, whose exception is swallowed.
            // Example: "#3881B8" has six digits and gives alpha 150, red 0x38 = 56, green 0x81 =
            // 129, blue 0xB8 = 184; "#803881B8" gives alpha 0x80 = 128 with the same colour.
            if (string.IsNullOrWhiteSpace(hex) || hex.Equals("none", StringComparison.OrdinalIgnoreCase))
                return null;

            try
            {
                hex = hex.TrimStart('#');
                if (hex.Length == 6)
                {
                    // Convert hex to RGB, then use a default alpha of 150
                    int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                    int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                    int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                    return System.Drawing.Color.FromArgb(150, r, g, b);
                }
                else if (hex.Length == 8)
                {
                    // Convert both hex pairs for ARGB values
                    int a = Convert.ToInt32(hex.Substring(0, 2), 16);
                    int r = Convert.ToInt32(hex.Substring(2, 2), 16);
                    int g = Convert.ToInt32(hex.Substring(4, 2), 16);
                    int b = Convert.ToInt32(hex.Substring(6, 2), 16);
                    return System.Drawing.Color.FromArgb(a, r, g, b);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Builds the full set of retrievers and services for GraphQueryService on every call and
        /// serializes the whole document. The store comes from RavenObjectStore.For(doc), the same
        /// lookup every endpoint here uses, so node ids in this JSON are the ones other calls
        /// accept.
        /// </summary>
        [JavaScriptCallable("Queries the current Grasshopper document and returns a JSON representation of its content.")]
        public string QueryDoc()
        {
            try
            {
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                {
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
                }

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var store = RavenObjectStore.For(doc);
                    var retriever = new ValueRetrieverService();
                    var clusterRetriever = new ClusterValueRetriever();
                    var snippetRetriever = new SnippetValueRetriever();
                    var locator = new ComponentLocatorService();
                    var msgService = new RuntimeMessageService(store);
                    var previewService = new PreviewService();
                    var queryService = new GraphQueryService(store, retriever, locator, msgService, clusterRetriever, snippetRetriever, previewService);
                    result = queryService.QueryDocumentToJson(doc);
                });

                // Only the first 200 characters are logged; Math.Min keeps Substring in range when
                // the result is shorter.
                Log.Debug($"[PublishedFunctions] QueryDoc result: {result.Substring(0, Math.Min(result.Length, 200))}...");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in QueryDoc: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in QueryDoc: {ex.Message}" });
            }
        }

        /// <summary>
        /// Same service setup as QueryDoc, restricted to the given ids; a null or empty list is
        /// rejected with a JSON error before the UI thread is involved.
        /// </summary>
        [JavaScriptCallable("Queries specific nodes in the current Grasshopper document by their IDs and returns a very detailed JSON representation of their content.")]
        public string QueryNodes([JsParam("A list of integer node IDs to query.")] List<int> nodeIds)
        {
            try
            {
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                {
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
                }

                if (nodeIds == null || !nodeIds.Any())
                {
                    Log.Debug($"[PublishedFunctions] QueryNodes: No node IDs provided.");
                    return JsonConvert.SerializeObject(new { error = "No node IDs provided." });
                }

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var store = RavenObjectStore.For(doc);
                    var retriever = new ValueRetrieverService();
                    var clusterRetriever = new ClusterValueRetriever();
                    var snippetRetriever = new SnippetValueRetriever();
                    var locator = new ComponentLocatorService();
                    var msgService = new RuntimeMessageService(store);
                    var previewService = new PreviewService();
                    var queryService = new GraphQueryService(store, retriever, locator, msgService, clusterRetriever, snippetRetriever, previewService);
                    result = queryService.QueryNodesToJson(doc, nodeIds);
                });

                Log.Debug($"[PublishedFunctions] QueryNodes result: {result.Substring(0, Math.Min(result.Length, 200))}...");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in QueryNodes: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in QueryNodes: {ex.Message}" });
            }
        }

        /// <summary>
        /// A null list becomes empty and is still passed on, so SelectionService receives the call
        /// and the override flag even with no ids; its message is wrapped as {message}.
        /// </summary>
        [RavenFunction("Adds node IDs to the current Grasshopper selection (highlights the nodes in the GUI, useful for pointing user to nodes). Set overrideSelection=true to replace the user's current selection with exactly these IDs.", false)]
        public string AddIdsToSelection(
                [RavenParam("Node IDs to add to user selection (highlights the nodes in the GUI). Defaults to additive selection.")]
        List<int> nodeIds,
                [RavenParam("If true, overrides users current/previous selection.", "boolean", false)]
        bool overrideSelection = false)
        {
            try
            {
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                {
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
                }

                if (nodeIds == null)
                {
                    nodeIds = new List<int>();
                }

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var svc = new SelectionService(RavenObjectStore.For(doc));
                    string message = svc.AddIdsToSelection(doc, nodeIds, overrideSelection);
                    result = JsonConvert.SerializeObject(new { message });
                });

                Log.Debug($"[PublishedFunctions] AddIdsToSelection result: {result}");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in AddIdsToSelection: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in AddIdsToSelection: {ex.Message}" });
            }
        }

        /// <summary>
        /// Null id lists become empty so node-only and group-only focus both work.
        /// </summary>
        [RavenFunction("Frame existing component/group IDs on the Grasshopper canvas and add them to selection.", false)]
        public string FocusCanvasView(
                [RavenParam("Component/param IDs to frame; [] for group-only focus.")]
        List<int> nodeIds,
                [RavenParam("Group IDs to frame, e.g. [\"g1\"]; [] for node-only focus.")]
        List<string> groupIds)
        {
            try
            {
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                {
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
                }

                if (nodeIds == null)
                {
                    nodeIds = new List<int>();
                }
                if (groupIds == null)
                {
                    groupIds = new List<string>();
                }

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var store = RavenObjectStore.For(doc);
                    // Stale mappings are pruned first so CanvasViewService only resolves ids of
                    // objects still on the canvas.
                    store.Cleanup();
                    var svc = new CanvasViewService(store);
                    result = svc.FocusCanvasView(doc, nodeIds, groupIds);
                });

                Log.Debug($"[PublishedFunctions] FocusCanvasView result: {result}");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in FocusCanvasView: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in FocusCanvasView: {ex.Message}" });
            }
        }

        /// <summary>
        /// Serializes the whole document into a binary GH_Archive under the key "Definition" and
        /// stores the bytes through the shared SnapshotService, replying {id}. RestoreSnapshot
        /// extracts by that same key, so the two must change together. When the hinted function
        /// carries a RavenFunctionAttribute whose IsReversible is false, no snapshot is taken and
        /// the reply is {success:true} with no id.
        /// </summary>
        [JavaScriptCallable("Captures the current state of the Grasshopper document and stores it as a snapshot.")]
        public string StoreSnapshot([JsParam("Optional name of the Raven function requesting the snapshot.")] string ravenFunctionName = null)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] StoreDocumentSnapshot called. Function hint: {ravenFunctionName ?? "<none>"}");

                // Check if the calling Raven function is non-reversible
                try
                {
                    // The hint is matched case-insensitively against public instance methods of
                    // this class. A hint that matches nothing, a method without
                    // RavenFunctionAttribute, or a reflection error such as several overloads
                    // sharing the name all fall through to taking the snapshot.
                    if (!string.IsNullOrEmpty(ravenFunctionName))
                    {
                        var methodInfo = this.GetType().GetMethod(ravenFunctionName, 
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        
                        if (methodInfo != null)
                        {
                            var attribute = methodInfo.GetCustomAttribute<RavenFunctionAttribute>();
                            if (attribute != null && !attribute.IsReversible)
                            {
                                Log.Debug($"[PublishedFunctions] StoreDocumentSnapshot: Skipping snapshot for non-reversible Raven function '{methodInfo.Name}'.");
                                return JsonConvert.SerializeObject(new { success = true });
                            }
                        }
                    }
                }
                catch (Exception exCheck)
                {
                    Log.Error($"[PublishedFunctions] StoreDocumentSnapshot: Error checking function reversibility for '{ravenFunctionName}'. Defaulting to creating snapshot. Error: {exCheck.Message}");
                    // Continue execution and create snapshot
                }

                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                {
                    Log.Debug("[PublishedFunctions] StoreDocumentSnapshot: No active Grasshopper document found.");
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
                }

                string snapshotId = string.Empty;
                bool success = false;
                Exception error = null;
                // The outcome leaves the UI lambda through success, snapshotId and error, so a
                // failure inside it is reported as JSON below instead of escaping Invoke.
                Application.Instance.Invoke(() =>
                {
                    try
                    {
                        var archive = new GH_IO.Serialization.GH_Archive();
                        // Serialize the document into the archive
                        if (!archive.AppendObject(doc, "Definition"))
                        {
                            throw new Exception("Failed to append document to archive for snapshot.");
                        }
                        // These bytes are exactly what RestoreSnapshot later hands back to
                        // Deserialize_Binary.
                        byte[] data = archive.Serialize_Binary();
                        snapshotId = _snapshotService.StoreSnapshot(data); // Store using SnapshotService
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });

                if (success)
                {
                    Log.Debug($"[PublishedFunctions] StoreDocumentSnapshot: Successfully created snapshot with ID: {snapshotId}");
                    return JsonConvert.SerializeObject(new { id = snapshotId });
                }
                else
                {
                    Log.Error($"[PublishedFunctions] StoreDocumentSnapshot: Error creating snapshot. Error: {error?.Message}");
                    return JsonConvert.SerializeObject(new { error = $"Error creating snapshot: {error?.Message ?? "Unknown error"}" });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] StoreDocumentSnapshot: Outer error. Error: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in StoreDocumentSnapshot: {ex.Message}" });
            }
        }

        /// <summary>
        /// A null list is treated as empty. The reply gives requested as nodeIds.Count and
        /// attributed as the count of ids SetRunHighlights returned; reviewId is echoed as given,
        /// including null.
        /// </summary>
        [JavaScriptCallable("Sets the pending run highlight set for a review ID using Raven node IDs.")]
        public string SetPendingRunHighlights(
                [JsParam("A stable review ID for the current run.")]
        string reviewId,
                [JsParam("The Raven node IDs that should currently be highlighted for this review.")]
        List<int> nodeIds)
        {
            try
            {
                nodeIds ??= new List<int>();

                string result = string.Empty;
                Application.Instance.Invoke(() =>
                {
                    var attributedIds = PendingRunHighlightService.SetRunHighlights(reviewId, nodeIds);
                    result = JsonConvert.SerializeObject(new
                    {
                        reviewId,
                        requested = nodeIds.Count,
                        attributed = attributedIds.Count
                    });
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in SetPendingRunHighlights: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in SetPendingRunHighlights: {ex.Message}" });
            }
        }

        /// <summary>
        /// The snapshot is registered against the top-level document read on the UI thread at call
        /// time, and the resulting entry is always reported with exists true.
        /// </summary>
        [JavaScriptCallable("Registers an existing snapshot as part of a pending run review.")]
        public string RegisterPendingRunReviewSnapshot(
                [JsParam("A stable review ID for the current run.")]
        string reviewId,
                [JsParam("The snapshot ID to associate with the review.")]
        string snapshotId)
        {
            try
            {
                string result = string.Empty;
                Application.Instance.Invoke(() =>
                {
                    var review = PendingRunReviewService.RegisterSnapshot(reviewId, GetTopLevelDocument(), snapshotId);
                    result = JsonConvert.SerializeObject(CreatePendingRunReviewPayload(review, exists: true, reviewId: reviewId));
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in RegisterPendingRunReviewSnapshot: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in RegisterPendingRunReviewSnapshot: {ex.Message}" });
            }
        }

        /// <summary>
        /// A null result from FinalizeReview gives exists false with the requested reviewId;
        /// otherwise the entry is reported without a fingerprint comparison.
        /// </summary>
        [JavaScriptCallable("Finalizes a pending run review by capturing the current document fingerprint.")]
        public string FinalizePendingRunReview(
                [JsParam("The review ID to finalize.")]
        string reviewId)
        {
            try
            {
                string result = string.Empty;
                Application.Instance.Invoke(() =>
                {
                    var review = PendingRunReviewService.FinalizeReview(reviewId, GetTopLevelDocument());
                    result = JsonConvert.SerializeObject(
                        review == null
                            ? CreatePendingRunReviewPayload(null, exists: false, reviewId: reviewId)
                            : CreatePendingRunReviewPayload(review, reviewId: reviewId));
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in FinalizePendingRunReview: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in FinalizePendingRunReview: {ex.Message}" });
            }
        }

        /// <summary>
        /// Only this endpoint fills fingerprintMatchesCurrent, taken from the service's comparison
        /// against the current top-level document; a reviewId the service does not know gives
        /// exists false.
        /// </summary>
        [JavaScriptCallable("Returns pending run review state together with the current fingerprint comparison.")]
        public string GetPendingRunReviewState(
                [JsParam("The review ID to inspect.")]
        string reviewId)
        {
            try
            {
                string result = string.Empty;
                Application.Instance.Invoke(() =>
                {
                    var query = PendingRunReviewService.GetReviewState(reviewId, GetTopLevelDocument());
                    result = JsonConvert.SerializeObject(query.Exists
                        ? CreatePendingRunReviewPayload(query.Review, fingerprintMatchesCurrent: query.FingerprintMatchesCurrent, reviewId: reviewId)
                        : CreatePendingRunReviewPayload(null, exists: false, reviewId: reviewId));
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GetPendingRunReviewState: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in GetPendingRunReviewState: {ex.Message}" });
            }
        }

        /// <summary>
        /// Runs on the calling thread rather than through Invoke; removed reports whether
        /// ClearReview found the id.
        /// </summary>
        [JavaScriptCallable("Clears pending run review state for a specific review ID.")]
        public string ClearPendingRunReview(
                [JsParam("The review ID to clear.")]
        string reviewId)
        {
            try
            {
                bool removed = PendingRunReviewService.ClearReview(reviewId);
                return JsonConvert.SerializeObject(new
                {
                    reviewId,
                    removed
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ClearPendingRunReview: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in ClearPendingRunReview: {ex.Message}" });
            }
        }

        /// <summary>
        /// Runs on the calling thread and reports success whenever ClearAll returns without
        /// throwing.
        /// </summary>
        [JavaScriptCallable("Clears all pending run reviews managed by Raven.")]
        public string ClearAllPendingRunReviews()
        {
            try
            {
                PendingRunReviewService.ClearAll();
                return JsonConvert.SerializeObject(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ClearAllPendingRunReviews: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in ClearAllPendingRunReviews: {ex.Message}" });
            }
        }

        /// <summary>
        /// Unlike clearing the pending-run entries, clearing highlights runs on the UI thread;
        /// removed reports whether ClearRunHighlights found the id.
        /// </summary>
        [JavaScriptCallable("Clears pending run highlights for a specific review ID.")]
        public string ClearPendingRunHighlights(
                [JsParam("The review ID whose highlights should be removed.")]
        string reviewId)
        {
            try
            {
                string result = string.Empty;
                Application.Instance.Invoke(() =>
                {
                    bool removed = PendingRunHighlightService.ClearRunHighlights(reviewId);
                    result = JsonConvert.SerializeObject(new
                    {
                        reviewId,
                        removed
                    });
                });

                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ClearPendingRunHighlights: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in ClearPendingRunHighlights: {ex.Message}" });
            }
        }

        /// <summary>
        /// Reports success whenever the UI-thread ClearAll returns without throwing.
        /// </summary>
        [JavaScriptCallable("Clears all pending run highlights managed by Raven.")]
        public string ClearAllPendingRunHighlights()
        {
            try
            {
                Application.Instance.Invoke(() =>
                {
                    PendingRunHighlightService.ClearAll();
                });

                return JsonConvert.SerializeObject(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ClearAllPendingRunHighlights: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in ClearAllPendingRunHighlights: {ex.Message}" });
            }
        }

        /// <summary>
        /// Blank ids are skipped and duplicates collapsed before deletion, but requested counts the
        /// raw list. Example: ["a","a"," ","b"] gives requested 4 and two delete attempts, a and b;
        /// deletedIds lists only those DeleteSnapshot confirmed.
        /// </summary>
        [JavaScriptCallable("Deletes stored snapshot files for the provided snapshot IDs.")]
        public string DeleteSnapshots(
                [JsParam("The snapshot IDs to delete.")]
        List<string> snapshotIds)
        {
            try
            {
                snapshotIds ??= new List<string>();

                List<string> deletedIds = new();
                foreach (string snapshotId in snapshotIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct())
                {
                    if (_snapshotService.DeleteSnapshot(snapshotId))
                    {
                        deletedIds.Add(snapshotId);
                    }
                }

                return JsonConvert.SerializeObject(new
                {
                    requested = snapshotIds.Count,
                    deleted = deletedIds.Count,
                    deletedIds
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in DeleteSnapshots: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in DeleteSnapshots: {ex.Message}" });
            }
        }

        /// <summary>
        /// Steps run in a fixed order: id check, bytes from SnapshotService, document lookup, then
        /// on the UI thread deserialize, clear and extract. A missing snapshot or document is
        /// reported before anything on the canvas changes.
        /// </summary>
        [JavaScriptCallable("Restores the Grasshopper document state from a previously stored snapshot.")]
        public string RestoreSnapshot([JsParam("The ID of the snapshot to restore.")] string snapshotId)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] RestoreDocumentSnapshot called with ID: {snapshotId}");
                if (string.IsNullOrWhiteSpace(snapshotId))
                {
                    Log.Debug("[PublishedFunctions] RestoreDocumentSnapshot: Snapshot ID is null or empty.");
                    return JsonConvert.SerializeObject(new { error = "Snapshot ID cannot be null or empty." });
                }

                // 1. Retrieve BLOB from SnapshotService
                byte[] snapshotData = _snapshotService.RestoreSnapshot(snapshotId);
                if (snapshotData == null)
                {
                    Log.Debug($"[PublishedFunctions] RestoreDocumentSnapshot: Snapshot data not found for ID: {snapshotId}.");
                    return JsonConvert.SerializeObject(new { error = $"Snapshot with ID '{snapshotId}' not found." });
                }

                // 2. Get current document
                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                {
                    Log.Debug("[PublishedFunctions] RestoreDocumentSnapshot: No active Grasshopper document found.");
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
                }

                // 3. Deserialize snapshot into the document on UI thread
                bool success = false;
                Exception error = null;
                Application.Instance.Invoke(() =>
                {
                    try
                    {
                        var archive = new GH_IO.Serialization.GH_Archive();
                        // Deserializing happens before any object is removed, so unreadable data
                        // leaves the canvas as it was; a failed extract after the removal loop
                        // leaves the objects removed and reports the error.
                        if (!archive.Deserialize_Binary(snapshotData))
                        {
                            throw new Exception("Failed to deserialize snapshot data.");
                        }
                        
                        // Disable the document while its content is replaced.
                        bool wasDocEnabled = doc.Enabled;
                        doc.Enabled = false;
                        
                        try
                        {
                            // Clear existing objects by removing them one by one
                            var existingObjects = doc.Objects.ToList();
                            // A copy is taken with ToList first because RemoveObject changes
                            // doc.Objects while the loop runs.
                            foreach (var obj in existingObjects)
                            {
                                doc.RemoveObject(obj, false);
                            }
                            
                            // Extract document from archive
                            if (!archive.ExtractObject(doc, "Definition"))
                            {
                                throw new Exception("Failed to extract document definition from archive.");
                            }
                        }
                        finally
                        {
                            // Enabled is restored whether or not extraction succeeded, so a failed
                            // restore does not leave the document disabled.
                            doc.Enabled = wasDocEnabled;
                        }

                        // Store caches are dropped because the restored objects replace the ones
                        // the cached ids referred to, and only then is a solution started.
                        RavenObjectStore.For(doc).InvalidateCaches();

                        doc.NewSolution(false);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });

                if (success)
                {
                    Log.Debug($"[PublishedFunctions] RestoreDocumentSnapshot: Successfully restored snapshot ID: {snapshotId}");
                    return JsonConvert.SerializeObject(new { status = "success", message = $"Snapshot '{snapshotId}' restored successfully." });
                }
                else
                {
                    Log.Error($"[PublishedFunctions] RestoreDocumentSnapshot: Error restoring snapshot. Error: {error?.Message}");
                    return JsonConvert.SerializeObject(new { error = $"Error restoring snapshot: {error?.Message ?? "Unknown error"}" });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] RestoreDocumentSnapshot: Outer error. Error: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in RestoreDocumentSnapshot: {ex.Message}" });
            }
        }

        /// <summary>
        /// Passes raw text or base64 straight to GhxLoaderService, which handles decoding and the
        /// clearCanvas choice. Only on success are the store and layout caches reset and a solution
        /// started; a false return becomes a generic error pointing at the logs.
        /// </summary>
        [JavaScriptCallable("Loads a .ghx file into the current Grasshopper document, replacing all existing content. Use for small files only (<1MB). For larger files, use chunked upload methods. Accepts either base64-encoded binary data or raw XML text.")]
        public string LoadGhxFile(
            [JsParam("The .ghx file data as base64 encoded string or raw XML text")] string fileData,
            [JsParam("If true (default), clears existing content before loading. If false, merges with existing content.")] bool clearCanvas = true)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] LoadGhxFile called.");
                if (string.IsNullOrWhiteSpace(fileData))
                {
                    Log.Debug("[PublishedFunctions] LoadGhxFile: File data is null or empty.");
                    return JsonConvert.SerializeObject(new { error = "GHX data cannot be null or empty." });
                }

                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                {
                    Log.Debug("[PublishedFunctions] LoadGhxFile: No active Grasshopper document found.");
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
                }

                // Load GHX file on UI thread
                bool success = false;
                Exception error = null;
                Application.Instance.Invoke(() =>
                {
                    try
                    {
                        var ghxLoader = new GhxLoaderService();
                        success = ghxLoader.LoadGhxIntoDocument(doc, fileData, clearCanvas);
                        if (success)
                        {
                            ResetDocumentCaches(doc);
                            doc.NewSolution(false);
                        }
                        else
                        {
                            error = new Exception("Failed to load GHX file. Check logs for details.");
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });

                if (success)
                {
                    Log.Debug($"[PublishedFunctions] LoadGhxFile: Successfully loaded GHX file.");
                    return JsonConvert.SerializeObject(new { status = "success", message = "GHX file loaded successfully." });
                }
                else
                {
                    Log.Error($"[PublishedFunctions] LoadGhxFile: Error loading GHX file. Error: {error?.Message}");
                    return JsonConvert.SerializeObject(new { error = $"Error loading GHX file: {error?.Message ?? "Unknown error"}" });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] LoadGhxFile: Outer error. Error: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in LoadGhxFile: {ex.Message}" });
            }
        }

        /// <summary>
        /// totalChunks must be at least 1. The upload id links this call with UploadGhxChunk,
        /// CompleteGhxUpload and CancelGhxUpload, each of which constructs its own
        /// GhxLoaderService.
        /// </summary>
        [JavaScriptCallable("Initiates a chunked upload session for large .ghx files. Returns upload ID for subsequent chunk uploads.")]
        public string InitiateGhxUpload(
            [JsParam("Total number of chunks that will be sent")] int totalChunks)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] InitiateGhxUpload called with {totalChunks} chunks.");
                if (totalChunks <= 0)
                {
                    return JsonConvert.SerializeObject(new { error = "Total chunks must be greater than zero." });
                }

                // Guid "N" format is 32 hex digits without hyphens, so the id needs no escaping on
                // the JavaScript side.
                var uploadId = Guid.NewGuid().ToString("N");
                var ghxLoader = new GhxLoaderService();
                if (ghxLoader.InitiateChunkedUpload(uploadId, totalChunks))
                {
                    Log.Debug($"[PublishedFunctions] Created upload session {uploadId}.");
                    return JsonConvert.SerializeObject(new { status = "success", uploadId });
                }
                else
                {
                    return JsonConvert.SerializeObject(new { error = "Failed to initiate upload session." });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in InitiateGhxUpload: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error initiating upload: {ex.Message}" });
            }
        }

        /// <summary>
        /// Runs on the calling thread and only checks that the id and data are non-blank; any range
        /// or ordering check on chunkIndex is left to UploadChunk.
        /// </summary>
        [JavaScriptCallable("Uploads a chunk of .ghx file data. Call after InitiateGhxUpload. Can be base64 or raw XML text.")]
        public string UploadGhxChunk(
            [JsParam("Upload session ID from InitiateGhxUpload")] string uploadId,
            [JsParam("Zero-based chunk index")] int chunkIndex,
            [JsParam("Chunk data (base64 or raw text)")] string chunkData)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(uploadId))
                {
                    return JsonConvert.SerializeObject(new { error = "Upload ID cannot be empty." });
                }
                if (string.IsNullOrWhiteSpace(chunkData))
                {
                    return JsonConvert.SerializeObject(new { error = "Chunk data cannot be empty." });
                }

                var ghxLoader = new GhxLoaderService();
                if (ghxLoader.UploadChunk(uploadId, chunkIndex, chunkData))
                {
                    return JsonConvert.SerializeObject(new { status = "success", chunkIndex });
                }
                else
                {
                    return JsonConvert.SerializeObject(new { error = $"Failed to upload chunk {chunkIndex}." });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in UploadGhxChunk: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error uploading chunk: {ex.Message}" });
            }
        }

        /// <summary>
        /// Assembly and loading happen in one UI-thread call, and success is followed by the same
        /// cache reset and solution as LoadGhxFile.
        /// </summary>
        [JavaScriptCallable("Completes a chunked upload and loads the .ghx file. Call after all chunks are uploaded.")]
        public string CompleteGhxUpload(
            [JsParam("Upload session ID")] string uploadId,
            [JsParam("If true (default), clears existing content before loading. If false, merges with existing content.")] bool clearCanvas = true)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] CompleteGhxUpload called for {uploadId}.");
                if (string.IsNullOrWhiteSpace(uploadId))
                {
                    return JsonConvert.SerializeObject(new { error = "Upload ID cannot be empty." });
                }

                GH_Document doc = GetTopLevelDocument();
                if (doc == null)
                {
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
                }

                // Complete upload and load GHX on UI thread
                bool success = false;
                Exception error = null;
                Application.Instance.Invoke(() =>
                {
                    try
                    {
                        var ghxLoader = new GhxLoaderService();
                        success = ghxLoader.CompleteChunkedUpload(doc, uploadId, clearCanvas);
                        if (success)
                        {
                            ResetDocumentCaches(doc);
                            doc.NewSolution(false);
                        }
                        else
                        {
                            error = new Exception("Failed to complete upload. Check logs for details.");
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });

                if (success)
                {
                    Log.Debug($"[PublishedFunctions] CompleteGhxUpload: Successfully loaded GHX file.");
                    return JsonConvert.SerializeObject(new { status = "success", message = "GHX file loaded successfully." });
                }
                else
                {
                    Log.Error($"[PublishedFunctions] CompleteGhxUpload: Error. Error: {error?.Message}");
                    return JsonConvert.SerializeObject(new { error = $"Error loading GHX file: {error?.Message ?? "Unknown error"}" });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] CompleteGhxUpload: Outer error. Error: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in CompleteGhxUpload: {ex.Message}" });
            }
        }

        /// <summary>
        /// Replies with success whenever CancelChunkedUpload returns without throwing, whether or
        /// not the id named a live session.
        /// </summary>
        [JavaScriptCallable("Cancels an ongoing chunked upload session.")]
        public string CancelGhxUpload([JsParam("Upload session ID")] string uploadId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(uploadId))
                {
                    return JsonConvert.SerializeObject(new { error = "Upload ID cannot be empty." });
                }

                var ghxLoader = new GhxLoaderService();
                ghxLoader.CancelChunkedUpload(uploadId);
                return JsonConvert.SerializeObject(new { status = "success", message = "Upload cancelled." });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in CancelGhxUpload: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error cancelling upload: {ex.Message}" });
            }
        }

        /// <summary>
        /// Shared by GroupSettings and EditGroups. A null nickname or description leaves that field
        /// unchanged, while "none" in any case clears it to empty; the colour changes only for a
        /// non-blank value other than "none" that parses, and an unparseable value adds a warning
        /// to the caller's list. Example: Nickname null, Description "NONE", Color "#3881B8" keeps
        /// the name, empties the description and sets an opaque colour.
        /// </summary>
        private static void ApplyGroupPresentation(GH_Group group, GroupDto dto, string groupId, List<string> statusMessages)
        {
            if (group == null || dto == null)
                return;

            if (dto.Nickname != null)
            {
                string cleanNickname = string.Equals(dto.Nickname, "none", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : dto.Nickname;
                group.NickName = cleanNickname ?? string.Empty;
            }

            if (dto.Description != null)
            {
                string cleanDescription = string.Equals(dto.Description, "none", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : dto.Description;
                group.Description = cleanDescription ?? string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(dto.Color) && !string.Equals(dto.Color.Trim(), "none", StringComparison.OrdinalIgnoreCase))
            {
                if (TryParseHexColor(dto.Color, out System.Drawing.Color parsedColor))
                    group.Colour = parsedColor;
                else
                    statusMessages.Add($"Group Warning (ID {groupId}): Invalid color value '{dto.Color}'.");
            }

            // Caches, preview and layout are expired so the changed group redraws; the preview and
            // layout steps are wrapped so a failure there does not abort the presentation change
            // already made.
            group.ExpireCaches();
            try { group.ExpirePreview(true); } catch { }
            try { group.Attributes?.ExpireLayout(); } catch { }
        }

        /// <summary>
        /// Adds a leading '#' when it is absent and lets ColorTranslator.FromHtml parse, so
        /// "3881B8" and "#3881B8" both give an opaque colour (alpha 255, unlike ParseHexColor's
        /// 150), and the three-digit form "#38B" expands to "#3388BB". Anything FromHtml rejects
        /// returns false with Color.Empty.
        /// </summary>
        private static bool TryParseHexColor(string value, out System.Drawing.Color color)
        {
            color = System.Drawing.Color.Empty;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string normalized = value.Trim();
            if (!normalized.StartsWith("#", StringComparison.Ordinal))
                normalized = "#" + normalized.TrimStart('#');

            try
            {
                color = System.Drawing.ColorTranslator.FromHtml(normalized);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Drops the cached layout service and the object store's id caches after a GHX load
        /// replaces the content, so the next layout builds fresh state and ids are read again from
        /// the loaded document instead of reusing state from objects that are gone.
        /// </summary>
        private void ResetDocumentCaches(GH_Document doc)
        {
            // The entry is removed under _layoutLock because the cache dictionary is shared with
            // GetOrCreateLayoutService; a document with no cached service is left as it is.
            RavenObjectStore.For(doc).InvalidateCaches();
            lock (_layoutLock)
            {
                if (_documentLayoutServices.ContainsKey(doc))
                {
                    _documentLayoutServices.Remove(doc);
                    Log.Debug("[PublishedFunctions] Removed LayoutService for document after GHX load.");
                }
            }
        }

        /// <summary>
        /// The success reply is the raw value from TokenManager, not JSON, while a failure returns
        /// a sentence starting with "Error in GetSett"; only the key is logged.
        /// </summary>
        [JavaScriptCallable("Gets a setting value by key.")]
        public string GetSett([JsParam("The setting key")] string key)
        {
            try
            {
                string value = TokenManager.GetSetting(key);
                Log.Debug($"[PublishedFunctions] GetSett called for key: {key}");
                return value;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GetSett for key '{key}'. Error: {ex.Message}");
                return $"Error in GetSett for key '{key}'. Details: {ex.Message}";
            }
        }

        /// <summary>
        /// Stores the value through TokenManager and replies with a fixed confirmation sentence;
        /// only the key is logged.
        /// </summary>
        [JavaScriptCallable("Sets a setting value by key.")]
        public string SetSett([JsParam("The setting key")] string key, [JsParam("The value to store")] string value)
        {
            try
            {
                TokenManager.SetSetting(key, value);
                Log.Debug($"[PublishedFunctions] SetSett called for key: {key}");
                return "Setting successfully set";
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in SetSett for key '{key}'. Error: {ex.Message}");
                return $"Error in SetSett for key '{key}'. Details: {ex.Message}";
            }
        }

        [JavaScriptCallable("Gets the Raven user settings payload.")]
        public string GetUserSettings()
        {
            try
            {
                UserSettingsV2 settings = TokenManager.GetUserSettingsV2();
                Log.Debug($"[PublishedFunctions] GetUserSettings called");
                return JsonConvert.SerializeObject(settings);
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GetUserSettings. Error: {ex.Message}");
                return $"Error in GetUserSettings. Details: {ex.Message}";
            }
        }

        /// <summary>
        /// A payload that deserializes to null, such as the JSON literal null, stores a default
        /// UserSettingsV2; malformed JSON throws inside the try and comes back as the error text.
        /// </summary>
        [JavaScriptCallable("Sets the Raven user settings payload.")]
        public string SetUserSettings([JsParam("The Raven user settings JSON payload")] string json)
        {
            try
            {
                UserSettingsV2 settings = JsonConvert.DeserializeObject<UserSettingsV2>(json) ?? new UserSettingsV2();
                TokenManager.SetUserSettingsV2(settings);

                Log.Debug($"[PublishedFunctions] SetUserSettings called");
                return "User settings successfully set";
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in SetUserSettings. Error: {ex.Message}");
                return $"Error in SetUserSettings. Details: {ex.Message}";
            }
        }

        /// <summary>
        /// The category service runs on the UI thread and its JSON is returned unchanged; only a
        /// 200-character prefix is logged.
        /// </summary>
        [JavaScriptCallable("Lists all available Grasshopper component categories (tabs) together with their sub-categories (panels).")]
        public string ListComponentCategories()
        {
            try
            {
                Log.Debug("[PublishedFunctions] ListComponentCategories called.");
                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var catService = new ComponentCategoryService();
                    result = catService.GetComponentCategoriesAsJson();
                });
                Log.Debug($"[PublishedFunctions] ListComponentCategories result: {result.Substring(0, Math.Min(result.Length, 200))}...");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ListComponentCategories: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in ListComponentCategories: {ex.Message}" });
            }
        }

        /// <summary>
        /// Turns the front end's category and subcategory ids into sets of Grasshopper category and
        /// subcategory names, then asks ComponentInfoService for descriptions of components in
        /// those sets. Either list may be null; with both null the service receives two empty sets.
        /// </summary>
        [JavaScriptCallable("Retrieves lightweight component parameter descriptions for the specified category and sub-category selections.")]
        public string GetComponentsInfo(
        [JsParam("Array of selected group IDs (category slugs) as sent by the front-end")] List<string> groupIds,
        [JsParam("Array of selected subgroup IDs (category-subcategory slugs) as sent by the front-end")] List<string> subGroupIds)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] GetComponentsInfo called. Groups: {string.Join(", ", groupIds ?? new List<string>())} | SubGroups: {string.Join(", ", subGroupIds ?? new List<string>())}");
                string result = string.Empty;

                Application.Instance.Invoke(() =>
                {
                    // Resolve selected IDs back to actual Grasshopper group and subgroup names.
                    var catService = new ComponentCategoryService();
                    List<CategoryDto> allCategories = catService.GetComponentCategories();
                    HashSet<string> selectedGroups = new(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> selectedSubGroups = new(StringComparer.OrdinalIgnoreCase);

                    // A selected category pulls in every one of its subgroups; a selected subgroup
                    // pulls in its own name and its parent category but not its siblings. Example:
                    // category A with subgroups X and Y; groupIds holding A's id selects A, X and
                    // Y, while subGroupIds holding only X's id selects A and X. Ids are matched
                    // exactly with List.Contains, while the collected names compare ignoring case.
                    if (groupIds != null)
                    {
                        foreach (var cat in allCategories)
                        {
                            if (groupIds.Contains(cat.Id))
                            {
                                selectedGroups.Add(cat.Name);
                                foreach (var sc in cat.Subgroups)
                                {
                                    selectedSubGroups.Add(sc.Name);
                                }
                            }
                        }
                    }

                    if (subGroupIds != null)
                    {
                        foreach (var cat in allCategories)
                        {
                            foreach (var sc in cat.Subgroups)
                            {
                                if (subGroupIds.Contains(sc.Id))
                                {
                                    selectedGroups.Add(cat.Name);
                                    selectedSubGroups.Add(sc.Name);
                                }
                            }
                        }
                    }

                    var infoService = new ComponentInfoService();
                    result = infoService.GetComponentsInfo(selectedGroups, selectedSubGroups);
                });
                Log.Debug($"[PublishedFunctions] GetComponentsInfo result length: {result.Length}");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GetComponentsInfo: {ex.Message}");
                return $"Error in GetComponentsInfo: {ex.Message}";
            }
        }

        /// <summary>
        /// Document info and telemetry are captured together in one UI-thread call, then serialized
        /// off it as indented JSON under docInfo and telemetry.
        /// </summary>
        [JavaScriptCallable("Retrieves information about the current Rhino document including units, tolerances, and dimension style, combined with runtime telemetry.")]
        public string GetDocInfo()
        {
            try
            {
                Log.Debug("[PublishedFunctions] GetDocInfo called.");

                // Capture on UI thread.
                object docInfoObj = null;
                Dictionary<string, string> telemetry = null;
                Application.Instance.Invoke(() =>
                {
                    var docService = new DocumentInfoService();
                    docInfoObj = docService.GetDocumentInfo();
                    telemetry = StartupTelemetryService.GetTelemetryPayload();
                });

                string finalResult = JsonConvert.SerializeObject(new
                {
                    docInfo = docInfoObj,
                    telemetry = telemetry
                }, Newtonsoft.Json.Formatting.Indented);

                Log.Debug($"[PublishedFunctions] GetDocInfo result length: {finalResult.Length}");
                return finalResult;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GetDocInfo: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in GetDocInfo: {ex.Message}" });
            }
        }

        /// <summary>
        /// Both values come straight from MachineIdService; no UI-thread work is involved.
        /// </summary>
        [JavaScriptCallable("Returns stable device identity: a persistent InstallId and a hashed MachineId.")]
        public string GetDeviceIdentity()
        {
            try
            {
                return JsonConvert.SerializeObject(new
                {
                    installId = MachineIdService.GetInstallId(),
                    machineId = MachineIdService.GetHashedMachineId()
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GetDeviceIdentity: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in GetDeviceIdentity: {ex.Message}" });
            }
        }

        /// <summary>
        /// A JavaScript-callable alias that forwards both arguments to ViewportCapture, so the two
        /// entry points return identical payloads and share its error handling.
        /// </summary>
        [JavaScriptCallable("Captures the current active Rhino viewport as a compact PNG preview and returns a base64 encoded JSON payload. Optional view: active/current/as_is, top, bottom, front, back, left, right, side, perspective, two_point_perspective. Optional maxDimension clamps the longest image edge.")]
        public string ViewGeometry(
            [JsParam("Optional target view. Use empty/active/current/as_is to capture the active viewport exactly as it is; otherwise use top, bottom, front, back, left, right, side, perspective, or two_point_perspective.")]
            string view = "",
            [JsParam("Optional maximum image edge in pixels. Use 0 for the default compact size. Values are clamped for robustness.")]
            int maxDimension = 0)
        {
            return ViewportCapture(view, maxDimension);
        }

        /// <summary>
        /// Width and height are passed to CaptureViewportAsBase64 as 0, and only the view name and
        /// maxDimension come from the caller; view switching and clamping are done inside
        /// ViewportCaptureService.
        /// </summary>
        [RavenFunction("Captures the current active Rhino viewport as a compact PNG preview and returns a base64 encoded JSON payload. Optional view: active/current/as_is, top, bottom, front, back, left, right, side, perspective, two_point_perspective. Optional maxDimension clamps the longest image edge.", false)]
        public string ViewportCapture(
            [RavenParam("Optional target view. Use empty/active/current/as_is to capture the active viewport exactly as it is; otherwise use top, bottom, front, back, left, right, side, perspective, or two_point_perspective.", null, true)]
            string view = "",
            [RavenParam("Optional maximum image edge in pixels. Use 0 for the default compact size. Values are clamped for robustness.", null, true)]
            int maxDimension = 0)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] ViewGeometry called with view: {view}, maxDimension: {maxDimension}.");
                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var captureService = new ViewportCaptureService();
                    result = captureService.CaptureViewportAsBase64(0, 0, view, maxDimension);
                });
                Log.Debug($"[PublishedFunctions] ViewGeometry result length: {result.Length}");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ViewGeometry: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in ViewGeometry: {ex.Message}" });
            }
        }

        /// <summary>
        /// Only a blank path is rejected here; width, height and path go unchanged to
        /// ViewportCaptureService, whose string result is returned as is.
        /// </summary>
        [JavaScriptCallable("Captures the current viewport and saves it to a file. Inputs: W (int) - desired width in pixels; set to 0 to use current viewport size, H (int) - desired height in pixels; set to 0 to use current viewport size, Path (string) - where to save (e.g. 'C:\\temp\\capture.png'). Outputs: JSON with success (bool) and metadata.")]
        public string CaptureViewportToFile(
            [JsParam("Desired width in pixels; set to 0 to use current viewport size")] int width = 0,
            [JsParam("Desired height in pixels; set to 0 to use current viewport size")] int height = 0,
            [JsParam("Path where to save the image (e.g., 'C:\\temp\\capture.png')")] string filePath = "")
        {
            try
            {
                Log.Debug($"[PublishedFunctions] CaptureViewportToFile called with width: {width}, height: {height}, path: {filePath}");
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return JsonConvert.SerializeObject(new { error = "File path cannot be null or empty." });
                }

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var captureService = new ViewportCaptureService();
                    result = captureService.CaptureViewportToFile(filePath, width, height);
                });

                Log.Debug($"[PublishedFunctions] CaptureViewportToFile result: {result}");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in CaptureViewportToFile: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in CaptureViewportToFile: {ex.Message}" });
            }
        }

        #region Yak Plugin Management Methods

        /// <summary>
        /// Installation runs on the UI thread and only a boolean comes back. This call does not
        /// load the plugin, and its success text asks for a restart; InstallAndLoadYakPackage
        /// installs and loads in one call.
        /// </summary>
        [JavaScriptCallable("Installs a Yak package by name. Returns JSON with success status and message.")]
        public string InstallYakPackage([JsParam("The name of the package to install")] string packageName)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] InstallYakPackage called for package: {packageName}");
                if (string.IsNullOrWhiteSpace(packageName))
                {
                    return JsonConvert.SerializeObject(new { error = "Package name cannot be null or empty." });
                }

                bool success = false;
                Application.Instance.Invoke(() =>
                {
                    var yakService = new YakPluginService();
                    success = yakService.InstallYakPackage(packageName);
                });

                if (success)
                {
                    Log.Debug($"[PublishedFunctions] Successfully installed package: {packageName}");
                    return JsonConvert.SerializeObject(new { success = true, message = $"Package '{packageName}' installed successfully. Restart Rhino to load the plugin." });
                }
                else
                {
                    Log.Debug($"[PublishedFunctions] Failed to install package: {packageName}");
                    return JsonConvert.SerializeObject(new { error = $"Failed to install package '{packageName}'. Check Rhino console for details." });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in InstallYakPackage: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error installing package: {ex.Message}" });
            }
        }

        /// <summary>
        /// Replies with the package name and an installed flag; a blank name is an error reply
        /// rather than installed false.
        /// </summary>
        [JavaScriptCallable("Checks if a Yak package is installed. Returns JSON with installation status.")]
        public string IsYakPackageInstalled([JsParam("The name of the package to check")] string packageName)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] IsYakPackageInstalled called for package: {packageName}");
                if (string.IsNullOrWhiteSpace(packageName))
                {
                    return JsonConvert.SerializeObject(new { error = "Package name cannot be null or empty." });
                }

                bool isInstalled = false;
                Application.Instance.Invoke(() =>
                {
                    var yakService = new YakPluginService();
                    isInstalled = yakService.IsPackageInstalled(packageName);
                });

                Log.Debug($"[PublishedFunctions] Package '{packageName}' installed: {isInstalled}");
                return JsonConvert.SerializeObject(new { package = packageName, installed = isInstalled });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in IsYakPackageInstalled: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error checking package installation: {ex.Message}" });
            }
        }

        /// <summary>
        /// Same flow as InstallYakPackage with UninstallYakPackage; a false result becomes an error
        /// pointing at the Rhino console.
        /// </summary>
        [JavaScriptCallable("Uninstalls a Yak package by name. Returns JSON with success status and message.")]
        public string UninstallYakPackage([JsParam("The name of the package to uninstall")] string packageName)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] UninstallYakPackage called for package: {packageName}");
                if (string.IsNullOrWhiteSpace(packageName))
                {
                    return JsonConvert.SerializeObject(new { error = "Package name cannot be null or empty." });
                }

                bool success = false;
                Application.Instance.Invoke(() =>
                {
                    var yakService = new YakPluginService();
                    success = yakService.UninstallYakPackage(packageName);
                });

                if (success)
                {
                    Log.Debug($"[PublishedFunctions] Successfully uninstalled package: {packageName}");
                    return JsonConvert.SerializeObject(new { success = true, message = $"Package '{packageName}' uninstalled successfully." });
                }
                else
                {
                    Log.Debug($"[PublishedFunctions] Failed to uninstall package: {packageName}");
                    return JsonConvert.SerializeObject(new { error = $"Failed to uninstall package '{packageName}'. Check Rhino console for details." });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in UninstallYakPackage: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error uninstalling package: {ex.Message}" });
            }
        }

        /// <summary>
        /// The service's string is returned unchanged; only a 200-character prefix is logged.
        /// </summary>
        [JavaScriptCallable("Lists all installed Yak packages. Returns JSON with list of installed packages.")]
        public string ListInstalledYakPackages()
        {
            try
            {
                Log.Debug("[PublishedFunctions] ListInstalledYakPackages called");

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var yakService = new YakPluginService();
                    result = yakService.ListInstalledPackages();
                });

                Log.Debug($"[PublishedFunctions] ListInstalledYakPackages result: {result.Substring(0, Math.Min(result.Length, 200))}...");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ListInstalledYakPackages: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error listing installed packages: {ex.Message}" });
            }
        }

        /// <summary>
        /// A blank term is rejected; otherwise the service's search result is returned unchanged.
        /// </summary>
        [JavaScriptCallable("Searches for available Yak packages by name or keyword. Returns JSON with search results.")]
        public string SearchYakPackages([JsParam("The search term or keyword")] string searchTerm)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] SearchYakPackages called with term: {searchTerm}");
                if (string.IsNullOrWhiteSpace(searchTerm))
                {
                    return JsonConvert.SerializeObject(new { error = "Search term cannot be null or empty." });
                }

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var yakService = new YakPluginService();
                    result = yakService.SearchPackages(searchTerm);
                });

                Log.Debug($"[PublishedFunctions] SearchYakPackages result: {result.Substring(0, Math.Min(result.Length, 200))}...");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in SearchYakPackages: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error searching packages: {ex.Message}" });
            }
        }

        /// <summary>
        /// The reply names the plugin under the key package, the same key the Yak calls use.
        /// </summary>
        [JavaScriptCallable("Checks if a plugin is currently loaded in Rhino. Returns JSON with loading status.")]
        public string IsPluginLoaded([JsParam("The name of the plugin to check")] string pluginName)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] IsPluginLoaded called for plugin: {pluginName}");
                if (string.IsNullOrWhiteSpace(pluginName))
                {
                    return JsonConvert.SerializeObject(new { error = "Plugin name cannot be null or empty." });
                }

                bool isLoaded = false;
                Application.Instance.Invoke(() =>
                {
                    var yakService = new YakPluginService();
                    isLoaded = yakService.IsPluginLoaded(pluginName);
                });

                Log.Debug($"[PublishedFunctions] Plugin '{pluginName}' loaded: {isLoaded}");
                return JsonConvert.SerializeObject(new { package = pluginName, loaded = isLoaded });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in IsPluginLoaded: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error checking plugin loading status: {ex.Message}" });
            }
        }

        /// <summary>
        /// A false result is not an error reply: it returns loaded false with a message that a
        /// restart may be needed.
        /// </summary>
        [JavaScriptCallable("Attempts to load a plugin by name without restarting Rhino. Returns JSON with loading status.")]
        public string TryLoadPlugin([JsParam("The name of the plugin to load")] string pluginName)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] TryLoadPlugin called for plugin: {pluginName}");
                if (string.IsNullOrWhiteSpace(pluginName))
                {
                    return JsonConvert.SerializeObject(new { error = "Plugin name cannot be null or empty." });
                }

                bool loadSuccess = false;
                Application.Instance.Invoke(() =>
                {
                    var yakService = new YakPluginService();
                    loadSuccess = yakService.TryLoadPlugin(pluginName);
                });

                Log.Debug($"[PublishedFunctions] TryLoadPlugin for '{pluginName}' result: {loadSuccess}");
                return JsonConvert.SerializeObject(new
                {
                    package = pluginName,
                    loaded = loadSuccess,
                    message = loadSuccess
                        ? $"Plugin '{pluginName}' loaded successfully."
                        : $"Plugin '{pluginName}' could not be loaded. May require restart."
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in TryLoadPlugin: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error loading plugin: {ex.Message}" });
            }
        }

        /// <summary>
        /// Returns the service's own string unchanged; unlike InstallYakPackage, the outcome is not
        /// wrapped in JSON here.
        /// </summary>
        [JavaScriptCallable("Installs a Yak package and attempts to load it immediately without restart. Returns JSON with installation and loading status.")]
        public string InstallAndLoadYakPackage([JsParam("The name of the package to install and load")] string packageName)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] InstallAndLoadYakPackage called for package: {packageName}");
                if (string.IsNullOrWhiteSpace(packageName))
                {
                    return JsonConvert.SerializeObject(new { error = "Package name cannot be null or empty." });
                }

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var yakService = new YakPluginService();
                    result = yakService.InstallAndLoadYakPackage(packageName);
                });

                Log.Debug($"[PublishedFunctions] InstallAndLoadYakPackage result: {result}");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in InstallAndLoadYakPackage: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error installing and loading package: {ex.Message}" });
            }
        }

        /// <summary>
        /// The service's string is returned unchanged; only a 200-character prefix is logged.
        /// </summary>
        [JavaScriptCallable("Gets information about all currently loaded plugins in Rhino. Returns JSON with plugin details.")]
        public string GetLoadedPluginsInfo()
        {
            try
            {
                Log.Debug("[PublishedFunctions] GetLoadedPluginsInfo called");

                string result = "";
                Application.Instance.Invoke(() =>
                {
                    var yakService = new YakPluginService();
                    result = yakService.GetLoadedPluginsInfo();
                });

                Log.Debug($"[PublishedFunctions] GetLoadedPluginsInfo result: {result.Substring(0, Math.Min(result.Length, 200))}...");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GetLoadedPluginsInfo: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error getting loaded plugins info: {ex.Message}" });
            }
        }

        /// <summary>
        /// Runs on the calling thread. Each input is checked on its own, so bad entries go to
        /// invalidInputs while valid ones still get catalogs; for example ["", "abc", one valid
        /// GUID] yields one plugin entry and two invalid inputs. The invalidInputs key appears only
        /// when at least one input failed.
        /// </summary>
        [JavaScriptCallable("Builds component catalogs for the specified plugin GUIDs.")]
        public string GetPluginComponentCatalogs(
        [JsParam("List of plugin GUID strings (format: xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx).")]
        List<string> pluginGuids)
        {
            try
            {
                Log.Debug("[PublishedFunctions] GetPluginComponentCatalogs called.");

                if (pluginGuids == null || pluginGuids.Count == 0)
                {
                    return JsonConvert.SerializeObject(new { error = "At least one plugin GUID must be provided." });
                }

                var invalidInputs = new List<object>();
                var validGuids = new List<Guid>();

                foreach (var guidStr in pluginGuids)
                {
                    if (string.IsNullOrWhiteSpace(guidStr))
                    {
                        invalidInputs.Add(new { input = guidStr, reason = "GUID string cannot be null or empty." });
                        continue;
                    }

                    // Guid.TryParse accepts the standard textual forms, with or without hyphens or
                    // braces, so more than the format in the parameter text is accepted. Duplicate
                    // GUIDs are kept and each one gets its own catalog entry.
                    if (Guid.TryParse(guidStr, out Guid guid))
                    {
                        validGuids.Add(guid);
                    }
                    else
                    {
                        invalidInputs.Add(new { input = guidStr, reason = "Invalid GUID format." });
                    }
                }

                var results = new List<PluginComponentCatalogResult>();
                if (validGuids.Count > 0)
                {
                    var service = new PluginComponentCatalogService();
                    foreach (var guid in validGuids)
                    {
                        results.Add(service.BuildCatalogForPlugin(guid));
                    }
                }

                var response = new Dictionary<string, object>
                {
                    { "plugins", results }
                };

                // Results are built before this check, so plugins is present even when every input
                // was invalid, as an empty list.
                if (invalidInputs.Count > 0)
                {
                    response["invalidInputs"] = invalidInputs;
                }

                Log.Debug($"[PublishedFunctions] GetPluginComponentCatalogs returning {results.Count} plugin entries.");
                // Camel-case names apply to every property, including ones with explicitly set
                // names because OverrideSpecifiedNames is true, and properties whose value is null
                // are left out of the output.
                return JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented, new Newtonsoft.Json.JsonSerializerSettings
                {
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver
                    {
                        NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy
                        {
                            OverrideSpecifiedNames = true
                        }
                    },
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GetPluginComponentCatalogs: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error collecting plugin component catalogs: {ex.Message}" });
            }
        }

        /// <summary>
        /// The structured messages are reshaped to {nodes:[{ID, errors, warnings}]}, keeping the
        /// node id under upper-case ID; sourceOnly defaults to true.
        /// </summary>
        [JavaScriptCallable("Gets all current errors and warnings on the canvas. Optionally include only source nodes for both errors and warnings.")]
        public string GetRuntimeMessages([JsParam("If true, include only source nodes (both errors and warnings).")] bool sourceOnly = true)
        {
            try
            {
                Log.Debug($"[PublishedFunctions] GetRuntimeMessages called. sourceOnly={sourceOnly}");
                var doc = GetTopLevelDocument();
                if (doc == null)
                {
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document found." });
                }

                object payload = null;
                Application.Instance.Invoke(() =>
                {
                    var msg = new RuntimeMessageService(RavenObjectStore.For(doc));
                    var nodes = msg.GetRuntimeMessagesStructured(doc, sourceOnly)
                                   .Select(n => new
                                   {
                                       ID = n.Id,
                                       errors = n.Errors,
                                       warnings = n.Warnings
                                   }).ToList<object>();
                    payload = new { nodes };
                });

                return JsonConvert.SerializeObject(payload);
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in GetRuntimeMessages: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = $"Error in GetRuntimeMessages: {ex.Message}" });
            }
        }

        #endregion

        /// <summary>
        /// Calling FetchGhxCoreAsync runs it only up to its first await, which posts work to the UI
        /// thread, so the task is stored and the job id returned without waiting for the export.
        /// FetchGhxResult polls with this id.
        /// </summary>
        [JavaScriptCallable("Start GHX export; returns a job id to poll.")]
        public string FetchGhxStart()
        {
            try
            {
                var id = Guid.NewGuid().ToString("N");
                // Kickoff asynchronous work and store the task
                _ghxJobs[id] = FetchGhxCoreAsync();
                return JsonConvert.SerializeObject(new { ok = true, pending = true, job_id = id });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] FetchGhxStart error: {ex.Message}");
                return JsonConvert.SerializeObject(new { ok = false, error = "Failed to start export" });
            }
        }

        [JavaScriptCallable("Poll GHX export by job id; returns pending or the final JSON payload.")]
        public string FetchGhxResult([JsParam("The job id to poll")] string job_id)
        {
            try
            {
                // A blank id, an unknown id and an id whose result was already collected all give
                // invalid_job_id.
                if (string.IsNullOrWhiteSpace(job_id) || !_ghxJobs.TryGetValue(job_id, out var task))
                {
                    return JsonConvert.SerializeObject(new { ok = false, error = "invalid_job_id" });
                }
                if (!task.IsCompleted)
                {
                    return JsonConvert.SerializeObject(new { ok = true, pending = true, job_id });
                }
                // The entry is removed before the result is read, so each finished job can be
                // fetched once; a faulted task is removed too and reports export_failed.
                _ghxJobs.TryRemove(job_id, out _);
                try
                {
                    return task.GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Log.Error($"[PublishedFunctions] FetchGhxResult task error: {ex.Message}");
                    return JsonConvert.SerializeObject(new { ok = false, error = "export_failed" });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] FetchGhxResult error: {ex.Message}");
                return JsonConvert.SerializeObject(new { ok = false, error = "poll_failed" });
            }
        }

        /// <summary>
        /// Produces the export JSON in stages: the document and whether it has objects are each
        /// read on the UI thread through RunOnUiAsync, the export is awaited from the upload
        /// service, and the SHA-256 is computed on the thread pool. ConfigureAwait(false) means the
        /// continuations do not resume on the captured context between these hops. No document
        /// gives ok false; success carries file_name, file_base64 and sha256_hex.
        /// </summary>
        private async Task<string> FetchGhxCoreAsync()
        {
            try
            {
                // Hop to UI via TCS to get the active document safely
                var doc = await RunOnUiAsync(() => DocumentHelper.GetTopLevelDocument()).ConfigureAwait(false);
                if (doc == null)
                {
                    return JsonConvert.SerializeObject(new { ok = false, error = "No active Grasshopper document found." });
                }

                // Read canvas object count on UI thread
                var hasObjects = await RunOnUiAsync(() =>
                {
                    var objs = doc.Objects;
                    return objs != null && objs.Any();
                }).ConfigureAwait(false);
                if (!hasObjects)
                {
                    // An empty canvas is ok true with has_objects false, unlike the ok false
                    // failures, and no export is attempted.
                    return JsonConvert.SerializeObject(new { ok = true, has_objects = false, error = "empty_canvas" });
                }

                // Export the .gh document to base64 via the service
                var (ok, b64, filename, err) = await _snapUploadService.CreateGhBase64OfActiveDocumentAsync().ConfigureAwait(false);
                // A failed export is logged with err, or "unknown" when err is null, under
                // gh_fetch.error before the ok false reply.
                if (!ok)
                {
                    OtelLogger.LogError("gh_fetch.export_failed", null, new Dictionary<string, string>
                    {
                        ["gh_fetch.error"] = err ?? "unknown"
                    });
                    return JsonConvert.SerializeObject(new { ok = false, error = err ?? "Failed to export GHX" });
                }

                // Optionally compute hash locally (off UI)
                string sha256Hex = null;
                // The hash covers the decoded bytes, not the base64 text, and each byte becomes
                // two lowercase hex digits, giving 64 characters; any failure leaves sha256_hex
                // null while the export still counts as successful.
                try
                {
                    sha256Hex = await Task.Run(() =>
                    {
                        var bytes = Convert.FromBase64String(b64);
                        using var sha = System.Security.Cryptography.SHA256.Create();
                        var hash = sha.ComputeHash(bytes);
                        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }).ConfigureAwait(false);
                }
                catch { /* best-effort */ }

                return JsonConvert.SerializeObject(new
                {
                    ok = true,
                    has_objects = true,
                    file_name = filename,
                    mime_type = "application/octet-stream",
                    file_base64 = b64,
                    sha256_hex = sha256Hex
                });
            }
            catch (Exception ex)
            {
                OtelLogger.LogError("gh_fetch.failed", ex);
                return JsonConvert.SerializeObject(new { ok = false, error = "Failed to export GHX" });
            }
        }

        // ------------------------------------------------------------
        // RavenObjectStore endpoints
        // ------------------------------------------------------------

        [JavaScriptCallable("Gets or assigns a compact integer ID for a Grasshopper object by its GUID. Returns JSON with the ID.")]
        public string ObjectStoreGetOrAssignId(
            [JsParam("The InstanceGuid of the Grasshopper object")] string guidString)
        {
            // The GUID is parsed before the document lookup, so a malformed string is reported
            // even with no document open. GetOrAssignId assigns an id when the GUID has none,
            // whereas ObjectStoreGetId below only reads.
            try
            {
                if (!Guid.TryParse(guidString, out var guid))
                    return JsonConvert.SerializeObject(new { error = "Invalid GUID format." });

                var doc = GetTopLevelDocument();
                if (doc == null)
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document." });

                int id = 0;
                Application.Instance.Invoke(() =>
                {
                    var store = RavenObjectStore.For(doc);
                    id = store.GetOrAssignId(guid);
                });

                return JsonConvert.SerializeObject(new { guid = guidString, id });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ObjectStoreGetOrAssignId: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Nothing is assigned here: id is null in the reply whenever GetId returns null for this
        /// GUID.
        /// </summary>
        [JavaScriptCallable("Looks up the compact integer ID for a GUID without assigning. Returns JSON with id (nullable).")]
        public string ObjectStoreGetId(
            [JsParam("The InstanceGuid to look up")] string guidString)
        {
            try
            {
                if (!Guid.TryParse(guidString, out var guid))
                    return JsonConvert.SerializeObject(new { error = "Invalid GUID format." });

                var doc = GetTopLevelDocument();
                if (doc == null)
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document." });

                int? id = null;
                Application.Instance.Invoke(() =>
                {
                    var store = RavenObjectStore.For(doc);
                    id = store.GetId(guid);
                });

                return JsonConvert.SerializeObject(new { guid = guidString, id });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ObjectStoreGetId: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }

        /// <summary>
        /// The reverse lookup needs no parsing; guid is written as a string, or null when the store
        /// returns no Guid for the id.
        /// </summary>
        [JavaScriptCallable("Reverse lookup: returns the GUID for a compact integer ID. Returns JSON with guid (nullable).")]
        public string ObjectStoreGetGuid(
            [JsParam("The compact integer ID to look up")] int id)
        {
            try
            {
                var doc = GetTopLevelDocument();
                if (doc == null)
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document." });

                Guid? guid = null;
                Application.Instance.Invoke(() =>
                {
                    var store = RavenObjectStore.For(doc);
                    guid = store.GetGuid(id);
                });

                return JsonConvert.SerializeObject(new { id, guid = guid?.ToString() });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ObjectStoreGetGuid: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }

        /// <summary>
        /// The same pruning that GroupSettings, EditGroups and FocusCanvasView run before their own
        /// work, exposed on its own; it replies ok true once Cleanup returns.
        /// </summary>
        [JavaScriptCallable("Prunes RavenObjectStore mappings for objects that no longer exist on the canvas.")]
        public string ObjectStoreCleanup()
        {
            try
            {
                var doc = GetTopLevelDocument();
                if (doc == null)
                    return JsonConvert.SerializeObject(new { error = "No active Grasshopper document." });

                Application.Instance.Invoke(() =>
                {
                    var store = RavenObjectStore.For(doc);
                    store.Cleanup();
                });

                return JsonConvert.SerializeObject(new { ok = true });
            }
            catch (Exception ex)
            {
                Log.Error($"[PublishedFunctions] Error in ObjectStoreCleanup: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Queues func with AsyncInvoke instead of blocking in Invoke and exposes the outcome as a
        /// Task. The result, an exception thrown by func, or an exception from AsyncInvoke itself
        /// each complete the TaskCompletionSource, so awaiting callers see either the value or the
        /// exception.
        /// </summary>
        private static Task<T> RunOnUiAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            try
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        tcs.TrySetResult(func());
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
            return tcs.Task;
        }

        // Static snapshot service instance (initialized once per domain)
        private static readonly SnapshotService _snapshotService = new SnapshotService();
        /// <summary>
        /// One upload service for the whole process; FetchGhxCoreAsync uses it to export the active
        /// document as base64.
        /// </summary>
        private static readonly SnapUploadServiceV2 _snapUploadService = new SnapUploadServiceV2();
        
        // Document-keyed layout services
        private static readonly Dictionary<GH_Document, CanvasLayoutService> _documentLayoutServices = new Dictionary<GH_Document, CanvasLayoutService>();
        /// <summary>
        /// A Dictionary has no locking of its own, so every access to _documentLayoutServices goes
        /// through this lock.
        /// </summary>
        private static readonly object _layoutLock = new object();
        /// <summary>
        /// Maps job ids to running or finished export tasks. ConcurrentDictionary lets
        /// FetchGhxStart add entries and FetchGhxResult remove them from separate calls without a
        /// lock; an entry stays until its finished result is read.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<string>> _ghxJobs = new ConcurrentDictionary<string, Task<string>>();
    }
}
