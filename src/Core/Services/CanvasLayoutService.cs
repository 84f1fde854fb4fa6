#nullable disable
using Grasshopper.Kernel;          // GH_Document, IGH_DocumentObject, IGH_Component, IGH_Param, GH_ComponentParamServer
using Grasshopper.Kernel.Special;  // GH_Group
using Raven.Core.Dto.GraphQueries;
using System;
using System.Collections.Generic;
using System.Drawing;              // RectangleF, PointF
using System.Linq;



namespace Raven.Core.Services
{
        public class CanvasLayoutService
        {
                #region ---------------- Tunables ----------------
                // X progression
                public static float BASE_X_OFFSET = 60f;
                public static float GLOBAL_MIN_TOP = 40f;

                // Sizing
                public static float MIN_NODE_HEIGHT = 24f;
                public static float MIN_NODE_WIDTH = 40f;

                // Columns
                public static float COLUMN_LEFT_PADDING = 8f;   // Padding between left edge of panel and node
                public static float COLUMN_RIGHT_PADDING = 8f;  // Padding between right edge of panel and node

                // Variable horizontal padding between columns

                public static float COLUMN_BASE_GAP = 24f;      // Column gap base
                public static float COLUMN_GAP_FRACTION = 0.25f;// 25% of the narrower adjacent column width is added
                public static float COLUMN_GAP_MIN = 16f;       // Min column gap 
                public static float COLUMN_GAP_MAX = 120f;      // Max column gap 

                public static float IN_GROUP_COLUMN_GAP = 12f;

                // Vertical relaxation
				public static double NEIGHBOR_PULL_ALPHA = 0.65; // 0..1 weight to neighbors (higher = parents tug stronger)
				public static double SCAFFOLD_BIAS = 0.20;      // 0..1 pull toward fixed column scaffold (lower = less bias)
				public static float  CLAMP_ROWS = 1.5f;        // clamp target to ±rows of neighbor-median
				public static double ANCHOR_SELF_BLEND = 0.35;  // 0..1, how strongly anchor follows the self/baseline median

				public static int LAYOUT_ITERATIONS = 4;

                // Min‐gap between any two nodes
                public static float MIN_ROW_GAP = 8f;  // absolute floor for any pair

                // Variable vertical gap
                public static float BASE_ROW_GAP = 12f;         // Row gap base
                public static float MAX_ROW_GAP = 48f;          // Cap for sensitivity
                public static float GAP_SIZE_SENSITIVITY = 0.12f;   // Sensitivity (+12% of the smaller node height in the pair)
                public static float GAP_MIN_HEIGHT_CAP = 64f;       // Optional cap on heights used for sensitivity (0 = no cap)

                //Between nodes that are inside the same cluster
                public static float IN_GROUP_ROW_GAP = 4f;

                // Increase/decrease to spread rows further apart
                public static float VERTICAL_SPACING_SCALE = 1.8f;

                // For in-group relayout
                public static double IN_GROUP_NEIGHBOR_PULL_ALPHA = 0.90;
                public static double IN_GROUP_SCAFFOLD_BIAS = 0.40;
                public static float IN_GROUP_CLAMP_ROWS = 1.0f;
                public static double IN_GROUP_ANCHOR_SELF_BLEND = 0.0;
                public static int IN_GROUP_LAYOUT_ITERATIONS = 6;
                #endregion

                private const float EPS_Y = 0.5f; // epsilon to avoid tiny overlaps from float rounding

                public Dictionary<Guid, PointF> recomputeLayoutAll(
                                                IEnumerable<NodeDto> nodesToPosition,
                                                GH_Document doc,
                                                Dictionary<int, IGH_DocumentObject> processedNodesInBatch,
                                                bool excludeRelayoutOfGroupedNodes = false,
                                                HashSet<Guid> ravenPositionedGuids = null,
                                                LayoutMode mode = LayoutMode.Incremental)
                {
                        try
                        {
                                // === Build master lists ===
                                var allObjects = doc?.Objects?.ToList() ?? new List<IGH_DocumentObject>();
                                // Reference equality keys each document object by identity, so an
                                // Equals or GetHashCode override on a Grasshopper type cannot
                                // merge two distinct objects.
                                var infoByObj = new Dictionary<IGH_DocumentObject, NodeInfo>(RefEq<IGH_DocumentObject>.Instance);
                                var newSet = new HashSet<IGH_DocumentObject>(RefEq<IGH_DocumentObject>.Instance);
                                if (processedNodesInBatch != null)
                                {
                                        foreach (var kv in processedNodesInBatch)
                                                if (kv.Value != null) newSet.Add(kv.Value);
                                }

                                var groups = allObjects.OfType<GH_Group>().ToList();
                                var groupToInternalNodes = new Dictionary<GH_Group, List<NodeInfo>>();
                                var topLevelNodes = new List<NodeInfo>();

                                foreach (var obj in allObjects)
                                {
                                        if (obj is GH_Group) continue;

                                        EnsureAttributes(obj);
                                        var nInfo = new NodeInfo
                                        {
                                                Obj = obj,
                                                Guid = obj.InstanceGuid,
                                                Bounds = obj.Attributes.Bounds,
                                                Prev = obj.Attributes.Pivot,
                                                IsNew = newSet.Contains(obj),
                                                IsPinned = false,
                                                IsAffected = false
                                        };
                                        infoByObj[obj] = nInfo;

                                        // A node listed in several groups is assigned to the first
                                        // group found in document order only. It is laid out
                                        // inside that group alone.
                                        var parentGroup = groups.FirstOrDefault(g => g.ObjectIDs.Contains(nInfo.Guid));
                                        nInfo.Group = parentGroup;

                                        if (parentGroup != null)
                                        {
                                                if (!groupToInternalNodes.ContainsKey(parentGroup))
                                                        groupToInternalNodes[parentGroup] = new List<NodeInfo>();
                                                groupToInternalNodes[parentGroup].Add(nInfo);
                                        }
                                        else
                                        {
                                                // Truly "top-level": not contained in any group
                                                topLevelNodes.Add(nInfo);
                                        }
                                }

                                BuildGraph(infoByObj);

                                var finalTargets = new Dictionary<Guid, PointF>();
                                var insideTargetsByGroup = new Dictionary<Guid, Dictionary<Guid, PointF>>();

                                if (!excludeRelayoutOfGroupedNodes)
                                {
                                        // 1) First, compute intra-group layouts but keep local coordinates separate.
                                        var superNodes = new List<SuperNodeInfo>();
                                        foreach (var group in groups)
                                        {
                                        	if (!groupToInternalNodes.ContainsKey(group))
                                        		continue;
                                        	var contained = groupToInternalNodes[group];
                                        	var innerTargets = ComputeLayoutForNodes(contained, true, groups, ravenPositionedGuids, mode);
                                        	insideTargetsByGroup[group.InstanceGuid] = innerTargets; // store local targets
                                        	
                                        	// groupToInternalNodes only holds groups with at least
                                        	// one node, so `contained` is never empty here and the
                                        	// min/max values are always replaced.
                                        	float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                                        	foreach (var node in contained)
                                        	{
                                        		var localTarget = innerTargets[node.Guid];
                                        		minX = Math.Min(minX, localTarget.X);
                                        		minY = Math.Min(minY, localTarget.Y);
                                        		maxX = Math.Max(maxX, localTarget.X + node.W);
                                        		maxY = Math.Max(maxY, localTarget.Y + node.H);
                                        	}

                                        	var superNode = new SuperNodeInfo(group) {
                                        		Bounds = new RectangleF(minX, minY, maxX - minX, maxY - minY),
                                        		InnerBounds = new RectangleF(minX, minY, maxX - minX, maxY - minY),
                                        		// Where the members are now, in the frame of InnerBounds (pivots, no group margin).
                                        		Prev = new PointF(contained.Min(n => n.Obj.Attributes.Pivot.X), contained.Min(n => n.Obj.Attributes.Pivot.Y))
                                        	};
                                        	superNode.ContainedNodes.AddRange(contained);
                                        	superNodes.Add(superNode);
                                        }

                                        // 2) Now, compute the global layout using the boxes as one unit.
                                        var nodesForGlobalLayout = topLevelNodes.Concat(superNodes).ToList();
                                        
                                        // Build a mapping from each original node to its containing super-node (if any).
                                        var nodeToSuperNode = new Dictionary<NodeInfo, SuperNodeInfo>(RefEq<NodeInfo>.Instance);
                                        foreach (var sn in superNodes)
                                        {
                                        	foreach (var node in sn.ContainedNodes)
                                        	{
                                        		nodeToSuperNode[node] = sn;
                                        	}
                                        }	

                                        var globalNodeSet = new HashSet<NodeInfo>(nodesForGlobalLayout, RefEq<NodeInfo>.Instance);

                                        // Rebuild edges for the global layout using "effective" nodes.
                                        // Snapshot existing per-node successor lists before clearing.
                                        var originalSuccs = new Dictionary<NodeInfo, List<NodeInfo>>(RefEq<NodeInfo>.Instance);
                                        foreach (var n in infoByObj.Values)
                                        {
                                                originalSuccs[n] = new List<NodeInfo>(n.Succs);
                                        }

                                        // Clear current edges
                                        foreach (var n in infoByObj.Values)
                                        {
                                                n.Preds.Clear();
                                                n.Succs.Clear();
                                        }

                                        // Rebuild edges between "effective" nodes:
                                        //  - leaf nodes for top-level nodes
                                        //  - SuperNodeInfo for nodes that live inside a group
                                        foreach (var node in infoByObj.Values)
                                        {
                                                SuperNodeInfo parentBox;
                                                nodeToSuperNode.TryGetValue(node, out parentBox);

                                                var effU = parentBox ?? node;
                                                if (!globalNodeSet.Contains(effU)) continue;

                                                foreach (var succ in originalSuccs[node])
                                                {
                                                        SuperNodeInfo succBox;
                                                        nodeToSuperNode.TryGetValue(succ, out succBox);

                                                        var effV = succBox ?? succ;
                                                        // Two nodes in the same group map to the same box.
                                                        // Their wire would become a self-edge on the box, so
                                                        // it is dropped here.
                                                        if (ReferenceEquals(effU, effV)) continue;   // skip self when both are inside the same box
                                                        if (!globalNodeSet.Contains(effV)) continue;

                                                        AddEdge(effU, effV);
                                                }
                                        }

                                        // 3) Layout the "effective" nodes globally
                                        var globalTargets = ComputeLayoutForNodes(nodesForGlobalLayout, false, groups, ravenPositionedGuids, mode);

                                        // 4) Translate the struct-group internal nodes from their local targets to their final global targets.
                                        foreach (var superNode in superNodes)
                                        {
                                                // The box's global target is the top-left of its
                                                // inner bounds. Adding this delta to each local
                                                // target moves the group as one rigid block. For
                                                // example, inner bounds at (60, 40) and a global
                                                // target of (300, 200) shift every member by (240,
                                                // 160).
                                                var boxTarget = globalTargets[superNode.Guid];
                                                float deltaX = boxTarget.X - superNode.InnerBounds.X;
                                                float deltaY = boxTarget.Y - superNode.InnerBounds.Y;

                                                var innerLocalTargets = insideTargetsByGroup[superNode.Group.InstanceGuid];
                                                foreach (var node in superNode.ContainedNodes)
                                                {
                                                        if (ShouldIncludeInMoved(node.Guid, ravenPositionedGuids))
                                                        {
                                                                var localTarget = innerLocalTargets[node.Guid];
                                                                finalTargets[node.Guid] = new PointF(localTarget.X + deltaX, localTarget.Y + deltaY);
                                                        }
                                                }
                                        }
                                        
                                        // 5) Assign final global targets for the top-level nodes.
                                        foreach (var node in topLevelNodes)
                                        {
                                                if (ShouldIncludeInMoved(node.Guid, ravenPositionedGuids))
                                                {
                                                        finalTargets[node.Guid] = globalTargets[node.Guid];
                                                }
                                        }
                                }
                                else
                                {
                                        // Lay out all nodes together (no special handling)
                                        var allNodes = infoByObj.Values.ToList();
                                        var allTargets = ComputeLayoutForNodes(allNodes, false, groups, ravenPositionedGuids, mode);
                                        foreach (var kv in allTargets)
                                        {
                                                if (ShouldIncludeInMoved(kv.Key, ravenPositionedGuids))
                                                {
                                                        finalTargets[kv.Key] = kv.Value;
                                                }
                                        }
                                }

                                return finalTargets;
                        }
                        catch (Exception ex)
                        {
                                // On any failure the caller gets an empty map, which means no node
                                // is moved.
                                Log.Error($"An unexpected error occurred during canvas relayout: {ex}");
                                return new Dictionary<Guid, PointF>();
                        }
                }
		
        /// <summary>
        /// A null set means "move everything". Otherwise only the listed Guids receive a target,
        /// although every node still takes part in the layout as an obstacle.
        /// </summary>
        private static bool ShouldIncludeInMoved(Guid guid, HashSet<Guid> ravenPositionedGuids)
        {
                return ravenPositionedGuids == null || ravenPositionedGuids.Contains(guid);
        }

        // Build predecessor/successor edges from the wires between document objects
        private void BuildGraph(Dictionary<IGH_DocumentObject, NodeInfo> infoByObj)
        {
                foreach (var obj in infoByObj.Keys)
                {
                        if (!infoByObj.TryGetValue(obj, out var nInfo)) continue;

                        // Components: every source wired into an input is upstream of this component
                        if (obj is IGH_Component comp && comp.Params?.Input != null)
                        {
                                foreach (var input in comp.Params.Input)
                                {
                                        var sources = input?.Sources;
                                        if (sources == null) continue;

                                        foreach (var src in sources)
                                        {
                                                var owner = OwnerDocObject(src);
                                                if (owner != null && infoByObj.TryGetValue(owner, out var upstream))
                                                        AddEdge(upstream, nInfo);
                                        }
                                }
                        }

                        // Free-floating parameters: wire both recipients and sources. Each wire is
                        // recorded once: a component records the wires into its inputs itself
                        // (above), and a wire between two free parameters is recorded from its source.
                        if (obj is IGH_Param param)
                        {
                                if (param.Recipients != null)
                                {
                                        foreach (var recipient in param.Recipients)
                                        {
                                                var owner = OwnerDocObject(recipient);
                                                if (owner != null && !(owner is IGH_Component) && infoByObj.TryGetValue(owner, out var downstream))
                                                        AddEdge(nInfo, downstream);
                                        }
                                }

                                if (param.Sources != null)
                                {
                                        foreach (var src in param.Sources)
                                        {
                                                var owner = OwnerDocObject(src);
                                                if (owner != null && !(owner is IGH_Param) && infoByObj.TryGetValue(owner, out var upstream))
                                                        AddEdge(upstream, nInfo);
                                        }
                                }
                        }
                }
        }

        #region ---------------- Internals ----------------

        // Custom comparer for reference equality
        private sealed class RefEq<T> : IEqualityComparer<T>
                where T : class
        {
                public static readonly RefEq<T> Instance = new RefEq<T>();
                public bool Equals(T x, T y) => ReferenceEquals(x, y);
                public int GetHashCode(T obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
        private class NodeInfo
                {
                        public IGH_DocumentObject Obj;
                        public Guid Guid;
                        public RectangleF Bounds;
                        public PointF Prev;
                        public bool IsNew;
						public bool IsAffected;
						public bool IsPinned;          // Excluded from vertical compaction
                        public GH_Group Group;         // Which merged group this node is in (or null)
                        public int Depth;
                        public float X, Y;
                        public int RowIndex;
                        public int OrderIndex;
                        public double TargetY;
						public float W => Bounds.Width;
						public float H => Bounds.Height;
            public readonly List<NodeInfo> Preds = new List<NodeInfo>();
            public readonly List<NodeInfo> Succs = new List<NodeInfo>();
        }

        private sealed class SuperNodeInfo : NodeInfo
        {
            public RectangleF InnerBounds { get; set; }
            public List<NodeInfo> ContainedNodes { get; } = new List<NodeInfo>();
            
            public SuperNodeInfo(GH_Group group)
            {
                this.Group = group;
                this.Guid = group.InstanceGuid;
            }
        }

        private enum NeighborSide { FromLeft, FromRight, Both }

        private Dictionary<Guid, PointF> ComputeLayoutForNodes(List<NodeInfo> nodes, bool isGroupInternal, List<GH_Group> allGroups, HashSet<Guid> ravenPositionedGuids = null, LayoutMode mode = LayoutMode.Incremental)
        {
            // The tunables are static, so this block overwrites them for every instance while the
            // in-group layout runs. The finally block restores them even if the layout throws. Two
            // in-group layouts running at once on different threads would see each other's values.
            if (isGroupInternal)
            {
                // Temporarily apply stronger tuning for in-group layout with increment suppression
                var oldAlpha = NEIGHBOR_PULL_ALPHA;
                var oldBias = SCAFFOLD_BIAS;
                var oldClampR = CLAMP_ROWS;
                var oldAnchor = ANCHOR_SELF_BLEND;
                var oldIters = LAYOUT_ITERATIONS;
                try
                {
                    NEIGHBOR_PULL_ALPHA = IN_GROUP_NEIGHBOR_PULL_ALPHA;
                    SCAFFOLD_BIAS = IN_GROUP_SCAFFOLD_BIAS;
                    CLAMP_ROWS = IN_GROUP_CLAMP_ROWS;
                    ANCHOR_SELF_BLEND = IN_GROUP_ANCHOR_SELF_BLEND;
                    LAYOUT_ITERATIONS = IN_GROUP_LAYOUT_ITERATIONS;

                    // Suppress incremental staircase by treating prior positions as unknown (center-of-mass)
                    foreach (var node in nodes)
                    {
                        if (ravenPositionedGuids == null || ravenPositionedGuids.Contains(node.Guid))
                        {
                            // An empty Prev makes every movable in-group node start from the same
                            // origin. The in-group layout then comes from wiring alone, not from a
                            // staircase of earlier canvas positions. Nodes outside
                            // ravenPositionedGuids keep their real Prev because they are pinned at
                            // it.
                            node.Prev = PointF.Empty;
                        }
                    }

                    return ComputeLayoutForNodesInternal(nodes, isGroupInternal, allGroups, ravenPositionedGuids, mode);
            }
            finally
            {
                NEIGHBOR_PULL_ALPHA = oldAlpha;
                SCAFFOLD_BIAS = oldBias;
                CLAMP_ROWS = oldClampR;
                ANCHOR_SELF_BLEND = oldAnchor;
                LAYOUT_ITERATIONS = oldIters;
            }
        }
        else
        {
            return ComputeLayoutForNodesInternal(nodes, isGroupInternal, allGroups, ravenPositionedGuids, mode);
        }
    }

		private Dictionary<Guid, PointF> ComputeLayoutForNodesInternal(List<NodeInfo> nodes, bool isGroupInternal, List<GH_Group> allGroups, HashSet<Guid> ravenPositionedGuids = null, LayoutMode mode = LayoutMode.Incremental)
		{
			// Every node downstream of a new node is marked affected. These nodes get stronger
			// neighbor pull and scaffold bias, so the area around an insertion reflows while
			// distant nodes barely move.
			foreach (var a in DownstreamClosure(nodes.Where(n => n.IsNew)))
				a.IsAffected = true;
			// 0) Determine which nodes are pinned
				if (mode == LayoutMode.Incremental)
				{
					foreach (var nInfo in nodes)
					{
						// In Incremental mode a null set pins nothing. With a set, every node
						// outside it is hard-pinned at its previous position.
						bool notInBatch = (ravenPositionedGuids != null && !ravenPositionedGuids.Contains(nInfo.Guid));
						nInfo.IsPinned = notInBatch;
					}
				}
				else
				{
					// ExplicitRelayout: group boxes are always relayoutable
					foreach (var nInfo in nodes)
						if (nInfo is SuperNodeInfo)
						nInfo.IsPinned = false; // always movable
						else
						{
						// In ExplicitRelayout a grouped node is pinned only in the ungrouped pass,
						// where it is not inside its own group's layout. Group boxes themselves
						// are always free to move.
						bool anchorAsGroupMember = (nInfo.Group != null && !isGroupInternal);
						bool notInBatch = (ravenPositionedGuids != null && !ravenPositionedGuids.Contains(nInfo.Guid));
						nInfo.IsPinned = anchorAsGroupMember || notInBatch;
						}
				}
			// 1a) Kahn’s algorithm - handle cycles gracefully
			var topoOrdered = KahnTopo(nodes);

			// If we didn’t cover all nodes (cycle present), fall back to ordering all nodes left→right
			if (topoOrdered.Count != nodes.Count)
				{
					// Stable deterministic order
					topoOrdered = nodes.OrderBy(n => n.Prev.X).ThenBy(n => n.Prev.Y).ToList();
				}

			// 1b) Layering: depth = 1 + max(preds) or 0 as a source. As in KahnTopo, only
			// neighbors inside this layout set count, here and in the steps below: a group member
			// may be wired to a node outside the group, whose depth and position are not set yet.
			var layoutSet = new HashSet<NodeInfo>(nodes, RefEq<NodeInfo>.Instance);
			foreach (var n in topoOrdered)
					n.Depth = !n.Preds.Any(layoutSet.Contains) ? 0 : n.Preds.Where(layoutSet.Contains).Max(p => p.Depth) + 1;
				
			// 2) Build columns by depth
			var columns = new Dictionary<int, List<NodeInfo>>();
			foreach (var n in nodes)
			{
			if (!columns.TryGetValue(n.Depth, out var list))
				{
					list = new List<NodeInfo>();
					columns[n.Depth] = list;
				}
				list.Add(n);
			}

			// 3) Order columns using barycenter sweeps to reduce edge crossings.
			OrderColumnsWithConnectivity(columns);

			// 4) Assign a visual row index per column (0..N-1) after ordering.
			foreach (var depth in columns.Keys)
			{
				// RowIndex is the crossing-reduced order. It is frozen into OrderIndex because
				// later compaction sorts the column lists by target Y, while scaffold slots and
				// tie-breaks must keep this order.
				var col = columns[depth];
				for (int i = 0; i < col.Count; i++)
					col[i].OrderIndex = col[i].RowIndex;
			}
						
			// 3) Horizontal column X‐positions with variable spacing
			var depthsSorted = columns.Keys.OrderBy(t => t).ToArray();

			// --- A) Compute per-depth column width (max node width, with a small floor)
			var colWidth = new Dictionary<int, float>(); // content width + left/right pads

					foreach (var d in depthsSorted)
					{
						// Each column is as wide as its widest node, with a floor of
						// MIN_NODE_WIDTH. For example, nodes 30 and 120 wide give w = 120 and a
						// lane of 8 + 120 + 8 = 136.
						float w = columns[d].Count == 0
							? MIN_NODE_WIDTH
							: columns[d].Max(n => Math.Max(MIN_NODE_WIDTH, n.W));
						// total lane width the node may occupy
						colWidth[d] = COLUMN_LEFT_PADDING + w + COLUMN_RIGHT_PADDING;
					}

					// --- B) Between each adjacent depth pair, compute the gap:
					var gapAfter = new Dictionary<int, float>(); // gapAfter[d] = gap between d and d+1
					for (int i = 0; i < depthsSorted.Length - 1; i++)
					{
						int d = depthsSorted[i];
						int dn = depthsSorted[i + 1];

						// Check if these two columns are "in-group" (i.e., they have nodes sharing a group)
						bool inGroup = false;
						// The columns are tight when at least one wire links the two depths inside
						// the same group. Ungrouped wires never count, because a null Group is
						// excluded.
						if (columns.TryGetValue(d, out var colD) && columns.TryGetValue(dn, out var colDn))
						{
							// Check if any node in colD is connected to any node in colDn AND they share a group
							foreach (var uN in colD)
							{
								foreach (var vN in uN.Succs)
								{
									if (vN.Depth == dn && vN.Group == uN.Group && uN.Group != null)
									{
										inGroup = true;
										break;
									}
								}
								if (inGroup) break;
							}
						}

						if (inGroup)
						{
							gapAfter[d] = IN_GROUP_COLUMN_GAP;
						}
						else
						{
							// Narrower of the two contiguous columns sets how tight the gap can be
							float narrower = Math.Min(colWidth[d], colWidth[dn]);
							
							// Variable gap = base + a fraction of the narrower lane, clamped
							float gap = COLUMN_BASE_GAP + COLUMN_GAP_FRACTION * narrower;
							gap = Math.Max(COLUMN_GAP_MIN, Math.Min(COLUMN_GAP_MAX, gap));
							gapAfter[d] = gap;
						}
					}

					// --- C) Build columnX as a running sum using variable gaps
					var columnX = new Dictionary<int, float>();
					// Columns are placed by running sum. Example: the first lane is 56 wide with a
					// gap of 38, so depth 0 sits at x = 60 and the next depth at 60 + 56 + 38 =
					// 154. The last column adds no gap.
					float accX = BASE_X_OFFSET;

					for (int i = 0; i < depthsSorted.Length; i++)
					{
						int d = depthsSorted[i];
						columnX[d] = accX;

						// Advance by this column's full lane width + the gap to the next column
						float lane = colWidth[d] + (i < depthsSorted.Length - 1 ? gapAfter[d] : 0f);
						accX += lane;
					}
	
						
				foreach (var col in columns.Values)
				{
					foreach (var nInfo in col)
					{
						float localX = columnX[nInfo.Depth];

							if (nInfo.IsPinned)
							{
							// Hard pin: keep current horizontal and clamp vertical to the global top margin
							nInfo.X = nInfo.Prev.X;
							nInfo.Y = Math.Max(GLOBAL_MIN_TOP, nInfo.Prev.Y);
							}
							else if (mode == LayoutMode.ExplicitRelayout)
							{
									// Uniform column per depth for Explicit Relayout.
									// Everything movable, packed so columns don't overlap.
									nInfo.X = localX;
									nInfo.Y = Math.Max(GLOBAL_MIN_TOP, nInfo.Prev.Y);
							}
							else
							{
								// Incremental: never move left of the node's previous X.
							float xNeeded = Math.Max(localX, nInfo.Prev.X);
							nInfo.X = xNeeded;
							nInfo.Y = Math.Max(GLOBAL_MIN_TOP, nInfo.Prev.Y);
							}
							
						}
				}

					// --- Ripple/packing across depths for movable nodes ---
					// Only for Incremental mode. In ExplicitRelayout we want uniform columns.
					if (mode == LayoutMode.Incremental)
					{
						foreach (var u in topoOrdered)
						{
							if (u.IsPinned) continue;
							if (!u.Preds.Any(layoutSet.Contains)) continue;

							// A node must start at least COLUMN_BASE_GAP right of its
							// widest-reaching predecessor. Pinned predecessors still push movable
							// successors. Topological order lets each shift ripple on to later
							// columns in one pass.
							var requiredX = u.Preds.Where(layoutSet.Contains).Max(p => p.X + p.W) + COLUMN_BASE_GAP;
							if (u.X < requiredX)
								u.X = requiredX;
						}
					}

					// 5) Track & anchor compaction in one variable-size Gauss–Seidel sweep
					
                for (int iter = 0; iter < Math.Max(1, LAYOUT_ITERATIONS); iter++)
                {
                        // 1) Forward sweep over all nodes
                        foreach (var depth in columns.Keys.OrderBy(t => t))
                        {
                            ComputeTargetsAndCompactColumn(columns, depth, NeighborSide.FromLeft);
                        }
                        // 2) Backward sweep over all nodes
                        foreach (var depth in columns.Keys.OrderByDescending(t => t))
                        {
                            ComputeTargetsAndCompactColumn(columns, depth, NeighborSide.FromRight);
                        }

							// 3) Symmetric relaxation toward adjacent-column neighbors
foreach (var depth in columns.Keys.OrderBy(t => t))
{
    foreach (var nInfo in columns[depth])
    {
        if (nInfo.IsPinned) continue; // never move pinned nodes here

        var neighbors = new List<float>();
        // Only neighbors exactly one depth away count. Long edges that skip columns do not tug.
        neighbors.AddRange(nInfo.Preds.Where(p => p.Depth == depth - 1 && layoutSet.Contains(p)).Select(CenterY));
        neighbors.AddRange(nInfo.Succs.Where(s => s.Depth == depth + 1 && layoutSet.Contains(s)).Select(CenterY));

        if (neighbors.Count == 0) continue;

        float neigh = neighbors.Average();
        float selfC = CenterY(nInfo);
        // The pull is small: 8% toward the neighbor average for new or affected nodes and 4% for
        // others. Repeated iterations settle nodes gradually instead of letting them jump.
        float pull = (nInfo.IsNew || nInfo.IsAffected) ? 0.08f : 0.04f;

        var targetCenter = (1f - pull) * selfC + pull * neigh;
        nInfo.Y = Math.Max(GLOBAL_MIN_TOP, targetCenter - 0.5f * H(nInfo));
    }
}
						
				}

                // Center tiny 1:1 chains (only when movable; never move pinned)
                foreach (var depth in columns.Keys.OrderBy(t => t))
                    {
                        foreach (var u in columns[depth])
                        {
                            // Only a node with a single successor in the next column qualifies.
                            // The pair is centered on its midpoint if the two centers are within
                            // 0.6 of their pair gap. Pairs that are far apart are left alone, so
                            // their routing is kept.
                            if (u.Succs.Count != 1) continue;
                            var v = u.Succs[0];

                            if (u.IsPinned || v.IsPinned) continue;          // skip if either is pinned
                            if (v.Depth != u.Depth + 1 || !layoutSet.Contains(v)) continue;

                            float cu = CenterY(u), cv = CenterY(v);
                            float pair = PairGap(u, v);

                            if (Math.Abs(cu - cv) <= pair * 0.6f)
                            {
                                    float mid = 0.5f * (cu + cv);
                            u.Y = Math.Max(GLOBAL_MIN_TOP, mid - 0.5f * H(u));
                            v.Y = Math.Max(GLOBAL_MIN_TOP, mid - 0.5f * H(v));
                            }
                        }
                }

					// 5) Final overlap clearance (variable)
					bool respectPinning = (mode == LayoutMode.Incremental);
					foreach (var d in columns.Keys.OrderBy(t => t))
							EnforceStrictNonOverlap(columns[d], respectPinning);
						
					
					// 6) Group awareness: push ungrouped nodes out of any cluster’s padded bbox,
					//    then re-fix every column for strict non-overlap.
					EnforceGroupBoundaries(nodes, allGroups, respectPinning);

					// ---- BUILD RESULTS DICTIONARY FOR THE CALLER ----
					var result = new Dictionary<Guid, PointF>(nodes.Count);
					foreach (var n in nodes)
					{
							result[n.Guid] = new PointF(n.X, n.Y);
					}

					// Now return that dictionary
					return result;
			}

		#endregion
		
		#region ---------------- Helper methods ----------------

		private static void EnsureAttributes(IGH_DocumentObject obj)
		{
			if (obj.Attributes == null)
				obj.CreateAttributes();
		}


		/// <summary>
		/// A parameter that belongs to a component resolves to that component, so wires connect
		/// whole components. A free-floating parameter has itself as top-level owner and resolves
		/// to itself.
		/// </summary>
		private static IGH_DocumentObject OwnerDocObject(IGH_Param p)
			=> p?.Attributes?.GetTopLevel?.DocObject ?? p;

		private static void AddEdge(NodeInfo u, NodeInfo v)
		{
			// Self-loops are never recorded. Duplicate edges are, so a node wired twice to the
			// same neighbor counts twice in barycenters, medians and depth.
			if (u == null || v == null || ReferenceEquals(u, v)) return;
			u.Succs.Add(v);
			v.Preds.Add(u);
		}

		// Obtain the height we actually use for spacing
		private static float H(NodeInfo n) => Math.Max(MIN_NODE_HEIGHT, n.H);
		
		// Obtain the vertical center (uniform sizing gets rid of small gaps between nodes)
		private static float CenterY(NodeInfo n) => n.Y + 0.5f * H(n);

		// Variable gap between any two nodes:
		// Gets how much space they should occupy vertically to avoid overlap

		private static float PairGap(NodeInfo a, NodeInfo b)
		{
			// Tight stack inside the same group: keep them visually distinct
			if (a.Group != null && a.Group == b.Group)
				return IN_GROUP_ROW_GAP;

			var hForGap = Math.Min(H(a), H(b));
			if (GAP_MIN_HEIGHT_CAP > 0f) hForGap = Math.Min(hForGap, GAP_MIN_HEIGHT_CAP);

			var gap = BASE_ROW_GAP + GAP_SIZE_SENSITIVITY * hForGap;
			gap *= VERTICAL_SPACING_SCALE;
			if (gap < MIN_ROW_GAP) gap = MIN_ROW_GAP;
			if (gap > MAX_ROW_GAP) gap = MAX_ROW_GAP;
			return gap;
		}

        // Kahn’s algorithm for topological sorting
        private static List<NodeInfo> KahnTopo(List<NodeInfo> nodes)
        {
            if (nodes == null || !nodes.Any())
                return new List<NodeInfo>();

            // Track which nodes are in this layout cluster / batch
            var nodeSet = new HashSet<NodeInfo>(nodes, RefEq<NodeInfo>.Instance);

            // Count indegree ONLY from edges that are within this cluster
            var indeg = new Dictionary<NodeInfo, int>(nodes.Count, RefEq<NodeInfo>.Instance);
            foreach (var n in nodes)
            {
                // Only predecessors inside this layout set count toward indegree. An edge from
                // outside, such as a group member wired to a node elsewhere, does not block a node
                // from starting.
                indeg[n] = n.Preds.Count(p => nodeSet.Contains(p));
            }


            // start with nodes that have no *internal* preds
            var queue = new Queue<NodeInfo>(nodes.Where(n => indeg[n] == 0));
            var order = new List<NodeInfo>(nodes.Count);

            while (queue.Count > 0)
            {
                var u = queue.Dequeue();
                order.Add(u);

                foreach (var v in u.Succs)
                {
                    // Ignore edges that point outside this cluster
                    if (!nodeSet.Contains(v)) continue;
                    // A node left out of the order indicates a cycle. The caller detects this by
                    // comparing counts.
                    if (!indeg.ContainsKey(v)) continue;

                    indeg[v] -= 1;
                    if (indeg[v] == 0)
                        queue.Enqueue(v);
                }
            }

            // If there is a cycle, Kahn will not process all nodes in this cluster.
            // The caller already checks `if (topoOrdered.Count != nodes.Count)`
            // and falls back to a deterministic order.
            return order;
        }

        // ---------------- Barycenter ordering ----------------
        // Topologically ordered columns, reduce crossings

        private static void OrderColumnsWithConnectivity(
            Dictionary<int, List<NodeInfo>> columns)
        {
                    // Sweep to reduce crossings (simple forward/backward passes)
            var depths = columns.Keys.OrderBy(t => t).ToArray();
            
            // Initial stable order from prior canvas Y then Guid
            foreach (var d in depths)
            {
            // Sweeps start from the canvas's vertical order, so an unconnected layout keeps its
            // current stacking. Guid ties make the result repeatable between runs.
            columns[d].Sort((a,b)=>
            {
            int c = a.Prev.Y.CompareTo(b.Prev.Y);
            if (c != 0) return c;
            return a.Guid.CompareTo(b.Guid);
            });
            Reindex(columns[d]);
            }
                    // The number of forward and backward barycenter passes is fixed. Each pass
                    // reorders a column by the average index of its neighbors in the column just
                    // fixed.
                    const int iters = 4;
                    for (int it = 0; it < iters; ++it)
                    {
                            // Helper to build index maps
                            Dictionary<NodeInfo, int> IndexMap(List<NodeInfo> list)
                            {
                                    var map = new Dictionary<NodeInfo, int>(list.Count);
                                    for (int k = 0; k < list.Count; ++k) map[list[k]] = k;
                                    return map;
                            }

                            // Forward pass (pull by preds)
                            for (int i = 1; i < depths.Length; ++i)
                            {
                                    int d = depths[i], dPrev = depths[i - 1];
                                    var L = columns[dPrev];
                                    var C = columns[d];
                                    var idxMap = IndexMap(L);
                                    SortByNeighborBarycenter(
                                            C,
                                            n => n.Preds.Where(p => p.Depth == d - 1),
                                            idxMap
                                    );
                                    Reindex(C);
                            }

                            // Backward pass (pull by succs)
                            for (int i = depths.Length - 2; i >= 0; --i)
                            {
                                    int d = depths[i], dNext = depths[i + 1];
                                    var R = columns[dNext];
                                    var C = columns[d];
                                    var idxMap = IndexMap(R);
                                    SortByNeighborBarycenter(
                                            C,
                                            n => n.Succs.Where(s => s.Depth == d + 1),
                                            idxMap
                                    );
                                    Reindex(C);
                            }
                    }
            // Final stabilization: if barycenters were NaN or tied, keep a deterministic order
            foreach (var d in depths)
            {
            // RowIndex already reflects the last sweep, so this sort mainly confirms that order
            // and breaks any equal indices by Y and then Guid.
            columns[d].Sort((a,b)=>
            {
                int c;
                c = a.RowIndex.CompareTo(b.RowIndex);
                if (c != 0) return c;
                c = a.Prev.Y.CompareTo(b.Prev.Y);
                if (c != 0) return c;
                return a.Guid.CompareTo(b.Guid);
                });
                Reindex(columns[d]);
            }
        }
		
        private static void Reindex(List<NodeInfo> list)
        {
                for (int k = 0; k < list.Count; k++) list[k].RowIndex = k;
        }

        private static void SortByNeighborBarycenter(
            List<NodeInfo> layer,
            Func<NodeInfo, IEnumerable<NodeInfo>> getNeighbors,
            Dictionary<NodeInfo,int> neighborIndex // index map of the neighbor layer
        )
        {
                        // For each node, compute the average index of its neighbors present in neighborIndex.
                        var withScore = layer
                                .Select(n =>
                                {
                                        var idxs = getNeighbors(n)
                                                        .Where(neighborIndex.ContainsKey)
                                                        .Select(neighbor => neighborIndex[neighbor])
                                                        .ToList();

                                                // NaN marks a node with no neighbor in the adjacent
                                                // column. Such nodes are placed at the neutral score
                                                // below rather than sorted as NaN.
                                                double score = (idxs.Count > 0) ? idxs.Average() : double.NaN; // NaN = "no neighbors" sentinel
                                                return (node: n, score);
                                        })
                                        .ToList();
                                        
                                        // Replace NaN scores with a neutral border so "no connection" nodes settle in the middle
                                        var finite = withScore
                                                .Where(x => !double.IsNaN(x.score))
                                                .Select(x => x.score)
                                                .ToList();

                                        // The neutral score is the upper median of the scored
                                        // nodes, so unconnected nodes settle among the connected
                                        // ones. If no node is connected, half the layer count is
                                        // used, which keeps them mid-layer.
                                        double neutralScore = finite.Count > 0
                                                ? finite.OrderBy(x => x).ElementAt(finite.Count / 2) // median of neighbored nodes
                                                : layer.Count / 2.0;
                                        
                                        // Clear the layout and rebuild in the order computed
                                        layer.Clear();
                                        foreach (var x in withScore.OrderBy(x => double.IsNaN(x.score) ? neutralScore : x.score)
                                                                .ThenBy(x => x.node.Group?.InstanceGuid ?? Guid.Empty) // cluster -> stable grouping
                                                                .ThenBy(x => x.node.Prev.Y) // tie-break by current canvas Y
                                                                .ThenBy(x => x.node.Guid)) // final deterministic tie-break
                                        {
                                                layer.Add(x.node);
                                        }
                }
				
				/// <summary>
				/// This computes a target top Y for each node in column d and then packs the column
				/// around those targets. Pinned nodes target their previous Y. Other nodes blend a
				/// neighbor median, their own current center and a fixed scaffold slot, and are
				/// clamped to within CLAMP_ROWS slots of the scaffold.
				/// </summary>
				private static void ComputeTargetsAndCompactColumn(
				    Dictionary<int, List<NodeInfo>> columns, int d, NeighborSide passSide)
				{
				    if (!columns.TryGetValue(d, out var column) || column.Count == 0) return;

				    // A neighbor counts only from this layout's own adjacent column, not a node
				    // outside the layout set that happens to carry that depth.
				    bool InColumn(NodeInfo n, int depth) => columns.TryGetValue(depth, out var c) && c.Contains(n);
				
				    var heights = column.Select(n => H(n)).ToList();
				    var hMed = (float)Median(heights.Select(h => (double)h).ToList());
				    // The median is never NaN for a non-empty column. The average is a fallback
				    // for a non-positive median, and 40 is used only when there are no heights.
				    if (float.IsNaN(hMed) || hMed <= 0f) hMed = heights.Count > 0 ? heights.Average() : 40f;
				
				    // Use a per-column footprint = median node height + gap
				    var rowFootprint = Math.Max(MIN_NODE_HEIGHT + MIN_ROW_GAP, hMed + BASE_ROW_GAP);
					var colScale = VERTICAL_SPACING_SCALE * rowFootprint;


				    // Column anchor: keep the column stable; follow neighbors marginally
				    float colAnchor;
				    if (d == 0)
				    {
				        // Leftmost: anchor to the global top margin
				        colAnchor = GLOBAL_MIN_TOP + 0.5f * hMed;
				    }
				    else
				    {
				        // Pull from predecessors (previous column), not from successors
				        var prevCenters = new List<float>();
				        foreach (var nInfo in column)
				            prevCenters.AddRange(nInfo.Preds.Where(p => InColumn(p, d - 1)).Select(CenterY));

				        if (prevCenters.Count > 0)
				        {
				            var prevMed = (float)Median(prevCenters.Select(v => (double)v).ToList());

				            // Median of CURRENT column’s centers as a skew-guard (not a global ceiling)
				            var selfCenters = column.Select(CenterY).ToList();
				            // The upper-middle element is taken, not the mean of the two middle
				            // values, so an even count leans toward the lower center.
				            var selfMed = selfCenters.Count > 0
				                ? selfCenters.OrderBy(x => x).ElementAt(selfCenters.Count / 2)
				                : prevMed;

				            // Blend the predecessors' median with the column's own baseline
				            colAnchor = (float)((1.0 - ANCHOR_SELF_BLEND) * prevMed + ANCHOR_SELF_BLEND * selfMed);

				            // The anchor's center is never placed so high that a median-height
				            // node would cross the top margin.
				            if (colAnchor < GLOBAL_MIN_TOP + 0.5f * hMed)
				                colAnchor = GLOBAL_MIN_TOP + 0.5f * hMed;
				        }
				        else
				        {
				            colAnchor = GLOBAL_MIN_TOP + 0.5f * hMed; // rare: inaccessible preds by depth
				        }
				    }

				    // Scaffold slots are centered on the anchor. Three rows have half = 1, so they
				    // sit at anchor − 64.8, anchor and anchor + 64.8 in the example above.
				    var half = (column.Count - 1) * 0.5f;

				    foreach (var nInfo in column)
				    {
				        // ---- PINNED: exclude from vertical compaction entirely
				        if (nInfo.IsPinned)
				        {
				            nInfo.TargetY = Math.Max(GLOBAL_MIN_TOP, nInfo.Prev.Y);
				            continue; // move on to next node in this column
				        }

				        var rowIndex = nInfo.OrderIndex;
				        var scaffold = colAnchor + (rowIndex - half) * colScale;

				        // Left pass looks at predecessors, right pass at successors
				        var predCenters = (passSide == NeighborSide.FromRight || passSide == NeighborSide.Both)
				            ? new List<float>()
				            : nInfo.Preds.Where(p => InColumn(p, d - 1)).Select(CenterY).ToList();

				        var succCenters = (passSide == NeighborSide.FromLeft || passSide == NeighborSide.Both)
				            ? new List<float>()
				            : nInfo.Succs.Where(s => InColumn(s, d + 1)).Select(CenterY).ToList();

				        double? medPrev = predCenters.Count > 0 ? Median(predCenters.Select(v => (double)v).ToList()) : (double?)null;
				        double? medNext = succCenters.Count > 0 ? Median(succCenters.Select(v => (double)v).ToList()) : (double?)null;

				        double prefCenter = (medPrev.HasValue && medNext.HasValue) ? 0.5 * (medPrev.Value + medNext.Value)
				                        : medPrev.HasValue ? medPrev.Value
				                        : medNext.HasValue ? medNext.Value
				                        : scaffold;

				        // Weighting: pass strength, jitter taming, tolerance clamp
				        var pullBase = (nInfo.IsNew || nInfo.IsAffected) ? NEIGHBOR_PULL_ALPHA : NEIGHBOR_PULL_ALPHA * 0.7;
				        var biasBase = (nInfo.IsNew || nInfo.IsAffected) ? SCAFFOLD_BIAS : SCAFFOLD_BIAS * 0.6;

				        double want = pullBase * prefCenter + (1.0 - pullBase) * CenterY(nInfo);
				        want = (1.0 - biasBase) * want + biasBase * scaffold;

				        // Example: with CLAMP_ROWS 1.5 and a slot of 64.8, a center may land at
				        // most 97.2 above or below its scaffold slot.
				        var minBand = scaffold - CLAMP_ROWS * colScale;
				        var maxBand = scaffold + CLAMP_ROWS * colScale;
				        var tgtCenter = Math.Min(maxBand, Math.Max(minBand, want));

				        nInfo.TargetY = Math.Max(GLOBAL_MIN_TOP, tgtCenter - 0.5 * H(nInfo));
				    }

				    // Compact around targets using TARGETS (variable spacing)
				    CompactToTargetsVariable(column, n => n.TargetY);
				}

/// <summary>
/// The values in the array are top Y positions, matching TargetY. The separation
/// is height of the upper node plus the pair gap, measured top to top.
/// </summary>
private static void CompactToTargetsVariable(List<NodeInfo> column, Func<NodeInfo,double> targetOf)
{
    if (column.Count == 0) return;

    // Sort by target, with deterministic tie-breakers
    column.Sort((a,b) =>
    {
        int c = targetOf(a).CompareTo(targetOf(b));
        if (c != 0) return c;
        c = a.OrderIndex.CompareTo(b.OrderIndex);
        if (c != 0) return c;
        return a.Guid.CompareTo(b.Guid);
    });

    var tops = new double[column.Count];

    // Forward sweep — push down to clear predecessors
    for (int i = 0; i < column.Count; ++i)
    {
        var cur = column[i];
        double target = targetOf(cur);
        double forward;
        if (i == 0) forward = Math.Max(target, GLOBAL_MIN_TOP);
        else
        {
            var prev = column[i - 1];
            double minSep = H(prev) + PairGap(prev, cur);
            double prevTop = tops[i - 1];
            // The forward sweep only pushes down. Each node sits at its target or just below the
            // one above it, whichever is lower on the canvas.
            forward = Math.Max(target, prevTop + minSep); // variable, symmetric
        }
        tops[i] = forward;
    }

    // Backward sweep — pull up to respect current vs next using TRUE separation
    for (int i = column.Count - 2; i >= 0; --i)
    {
        var cur = column[i];
        var next = column[i + 1];

        // The backward sweep pulls a node up when the node below it was pushed up against it, then
        // clamps to the top margin.
        double minSep = H(cur) + PairGap(cur, next);
        double maxAllowed = tops[i + 1] - minSep;
        if (tops[i] > maxAllowed) tops[i] = maxAllowed;
        if (tops[i] < GLOBAL_MIN_TOP) tops[i] = GLOBAL_MIN_TOP;
    }

    // Anti-shimmer: blend with previous target
    for (int i = 0; i < column.Count; ++i)
    {
        var nInfo = column[i];
        if (nInfo.IsPinned) continue;   // pinned: do not modify vertical “want”
        double thisCenter = tops[i] + 0.5 * H(nInfo);
        // The packed position is blended 15% back toward the raw target for new and affected
        // nodes, and 8% for others. Pinned nodes skip this blend.
        double alpha = (nInfo.IsNew || nInfo.IsAffected) ? 0.15 : 0.08;
        double want = (1.0 - alpha) * thisCenter + alpha * (targetOf(nInfo) + 0.5 * H(nInfo));
        tops[i] = Math.Max(GLOBAL_MIN_TOP, want - 0.5 * H(nInfo));
    }

    // write final Y from tops
    for (int i = 0; i < column.Count; ++i)
    {
        var nInfo = column[i];
        // Pinned nodes take their previous Y verbatim. Their packed slot was only used as an
        // obstacle for the others.
        if (nInfo.IsPinned) { nInfo.Y = nInfo.Prev.Y; continue; }
        nInfo.Y = (float)tops[i];
    }
}

		// Strict non-overlap clearance (variable): push lower nodes down until gaps per pair
		private static void EnforceStrictNonOverlap(List<NodeInfo> column, bool respectPinning = false)
		{
			if (column == null || column.Count == 0) return;

			// Work top->bottom by Y; 
			column.Sort((a, b) => a.Y.CompareTo(b.Y));
			for (int i = 1; i < column.Count; ++i)
			{
					var above = column[i - 1];
					var curr = column[i];

					// EPS_Y adds half a unit, so float rounding cannot leave two nodes touching or
					// slightly overlapping. Example: above at Y 40 with height 24 and a gap of
					// 26.78 puts the next node at 91.28 or lower.
					var required = above.Y + H(above) + PairGap(above, curr) + EPS_Y;
					if (curr.Y < required)
					{
								if (!respectPinning || !curr.IsPinned)   // <-- do NOT move pinned nodes
										curr.Y = required;
								else if (!above.IsPinned)
								{
										// The pinned node keeps its place, so the movable node above it
										// goes below it, and the column is checked again from the top.
										above.Y = curr.Y + H(curr) + PairGap(curr, above) + EPS_Y;
										column.Sort((a, b) => a.Y.CompareTo(b.Y));
										i = 0;
								}
					}
			}
		}

		
		// After general columns are fixed, do a last group-awareness kick:
		// For each group G, ungrouped nodes that intersect G's padded bbox are moved below it.
		// We then re-run strict overlap fix for every column.
		private static void EnforceGroupBoundaries(List<NodeInfo> nodes, List<GH_Group> allGroups, bool respectPinning = false)
		{
			foreach (var group in allGroups)
			{
				var members = nodes.Where(n => n.Group == group).ToList();
				if (members.Count == 0) continue;

				// Compute group AABB in canvas coords
				float gLeft = members.Min(n => n.X);
				float gTop = members.Min(n => n.Y);
				float gRight = members.Max(n => n.X + n.W);
				float gBottom = members.Max(n => n.Y + n.H);

				// The box is the members' combined bounds grown by 20 on every side, which
				// approximates the drawn group frame.
				var groupBox = new RectangleF(gLeft - 20f, gTop - 20f, (gRight - gLeft) + 40f, (gBottom - gTop) + 40f);

				foreach (var nInfo in nodes)
				{
					// Only ungrouped nodes are pushed out. Members of other groups may still
					// overlap this box.
					if (nInfo.Group != null) continue; // standalone outsiders get pushed
					if (respectPinning)
					{
							// In Incremental mode an ungrouped node next to any pinned node stays
							// put, so it does not tear away from fixed work.
							if (nInfo.IsPinned) continue; // non-grouped pinned stay
							// If any neighbor is pinned, treat this node as anchored (ripple-root)
							if (nInfo.Preds.Concat(nInfo.Succs).Any(nb => nb.IsPinned)) continue;
					}
					var nb = new RectangleF(nInfo.X, nInfo.Y, nInfo.W, nInfo.H);
					if (groupBox.IntersectsWith(nb))
						nInfo.Y = groupBox.Bottom + MIN_ROW_GAP;
				}
			}

			// Re-fix each column to stay strict after the kick
				foreach (var colGroup in nodes.GroupBy(n => n.Depth).ToDictionary(g => g.Key, g => g.ToList()).Values)
						EnforceStrictNonOverlap(colGroup, respectPinning);
		}

		private static double Median(List<double> vals)
		{
			// An empty or null input returns NaN, and callers check for it. The list is sorted in
			// place, so callers pass a fresh copy. An even count returns the mean of the two
			// middle values.
			if (vals == null || vals.Count == 0) return double.NaN;
			vals.Sort();
			int n = vals.Count;
			if (n % 2 == 1) return vals[n / 2];
			return 0.5 * (vals[n / 2 - 1] + vals[n / 2]);
		}

        private static HashSet<NodeInfo> DownstreamClosure(IEnumerable<NodeInfo> seeds)
        {
                // Visited keeps each node once, which is what stops cycles from looping forever.
                // The seeds themselves are part of the result.
                var visited = new HashSet<NodeInfo>();
                var q = new Queue<NodeInfo>();
                foreach (var s in seeds)
                {
                        if (s == null) continue;
                        if (visited.Add(s)) q.Enqueue(s);
                }
                while (q.Count > 0)
                {
                        var u = q.Dequeue();
                        foreach (var v in u.Succs)
                        {
                                if (visited.Add(v)) q.Enqueue(v);
                        }
                }
                return visited;
        }

		#endregion
	}
}
