using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Raven.Core.Services
{
    /// <summary>
    /// Service for detecting NULL source data passed to components.
    /// Detects when a component output contains NULL items AND is connected to downstream components.
    /// </summary>
    public class NullSourceDetectionService
    {
        private readonly RavenObjectStore _store;

        public NullSourceDetectionService(RavenObjectStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Analyzes all components in a document for NULL source warnings.
        /// Returns warnings for components that output NULL items AND have downstream connections.
        /// </summary>
        /// <param name="doc">The Grasshopper document to analyze</param>
        /// <returns>List of warning messages for components with NULL outputs that are consumed by downstream components</returns>
        public List<string> FindNullSourceWarnings(GH_Document doc)
        {
            var warnings = new List<string>();
            // Each candidate keeps the owning node next to the output param so the warning can
            // name the node and ID, not just the parameter.
            var nullSources = new List<(IGH_Param source, IGH_DocumentObject component, int nullCount)>();

            // First pass: identify all output params with NULLs
            foreach (var obj in doc.Objects)
            {
                // A component can have several outputs with nulls, and each of those yields its
                // own warning.
                if (obj is IGH_Component component)
                {
                    foreach (var output in component.Params.Output)
                    {
                        // Only flag if this output has downstream connections
                        if (output.Recipients != null && output.Recipients.Count > 0)
                        {
                            int nullCount = CountNullsInParam(output);
                            if (nullCount > 0)
                            {
                                nullSources.Add((output, component, nullCount));
                            }
                        }
                    }
                }
                else if (obj is IGH_Param param)
                {
                    // Standalone param objects (volatile data sources)
                    if (param.Recipients != null && param.Recipients.Count > 0)
                    {
                        int nullCount = CountNullsInParam(param);
                        if (nullCount > 0)
                        {
                            nullSources.Add((param, obj, nullCount));
                        }
                    }
                }
            }

            // Second pass: only warn where the NULLs originate. Skip any node whose own
            // inputs are already fed by a source that contains NULLs.
            foreach (var (source, component, nullCount) in nullSources)
            {
                // True means this node is where the nulls begin; it turns false once any feeding
                // source already carries nulls.
                bool nullsBeginHere = true;

                if (component is IGH_Component comp)
                {
                    foreach (var input in comp.Params.Input)
                    {
                        if (input.Sources != null)
                        {
                            // Only param sources are counted; for a component the feeding sources
                            // are the upstream output params.
                            foreach (var feedingSource in input.Sources.OfType<IGH_Param>())
                            {
                                int sourceNulls = CountNullsInParam(feedingSource);
                                if (sourceNulls > 0)
                                {
                                    // One null-carrying feed is enough to treat this node's nulls
                                    // as inherited, so the rest of the scan is cut short.
                                    nullsBeginHere = false;
                                    break;
                                }
                            }
                        }
                        if (!nullsBeginHere) break;
                    }
                }
                else if (component is IGH_Param paramObj)
                {
                    if (paramObj.Sources != null)
                    {
                        foreach (var feedingSource in paramObj.Sources.OfType<IGH_Param>())
                        {
                            int sourceNulls = CountNullsInParam(feedingSource);
                            if (sourceNulls > 0)
                            {
                                nullsBeginHere = false;
                                break;
                            }
                        }
                    }
                }

                if (nullsBeginHere)
                {
                    // May assign a new store ID, so running this scan can grow the ID store for
                    // nodes that had no ID yet.
                    int nodeId = _store.GetOrAssignId(component.InstanceGuid);
                    string sourceName = source.NickName ?? source.Name ?? "output";
                    string nodeName = component.NickName ?? component.Name ?? "Unknown";
                    // Example: 3 nulls gives "3 null items"; exactly 1 gives "1 null item".
                    warnings.Add($"Node '{nodeName}' (ID {nodeId}) outputs NULL from parameter '{sourceName}' and connects downstream into the graph ({nullCount} null item{(nullCount > 1 ? "s" : "")}).");
                }
            }

            return warnings;
        }

        /// <summary>
        /// Counts the number of NULL items in a parameter's volatile data.
        /// </summary>
        /// <param name="param">The parameter to check</param>
        /// <returns>Count of NULL items</returns>
        private int CountNullsInParam(IGH_Param param)
        {
            // Any error while reading volatile data counts as zero nulls, so a broken param is
            // never reported as a source.
            try
            {
                var volatileData = param.VolatileData;
                if (volatileData == null || volatileData.DataCount == 0)
                    return 0;

                // Counts null goo items across every branch of the tree.
                return volatileData.AllData(false).Count(g => g == null);
            }
            catch
            {
                // Silently return 0 for any errors (e.g., data conversion failures)
                return 0;
            }
        }
    }
}
