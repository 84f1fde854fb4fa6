/*
 * Reports the active Rhino document's name, path, units, tolerances and current dimension style,
 * plus a summary of open Grasshopper documents. It returns this either as an indented JSON string
 * or as an anonymous object that callers serialize themselves. Both public methods build the same
 * shape. When no Rhino document is active, or any step throws, both return an object with a single
 * error field instead of throwing. The Grasshopper part comes from BuildGrasshopperContext, which
 * describes each document through DescribeGhDocument and GetGhDocumentName and swallows its own
 * failures.
 */
using Grasshopper.Kernel;
using Rhino;
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Raven.Core.Utils;

namespace Raven.Core.Services
{
    public class DocumentInfoService
    {
        /// <summary>
        /// Gather current Rhino document information and return as JSON string
        /// </summary>
        public string GetDocumentInfoAsJson()
        {
            try
            {
                var activeDoc = RhinoDoc.ActiveDoc;
                if (activeDoc == null)
                {
                    // The error payload is serialized without indentation, unlike the success
                    // payload.
                    return JsonConvert.SerializeObject(new { error = "No active Rhino document found." });
                }

                // Keep this shape in step with the object built in GetDocumentInfo, since both
                // methods are meant to report the same fields.
                var docInfo = new
                {
                    Document = new
                    {
                        Name = activeDoc.Name,
                        Path = activeDoc.Path
                    },
                    RhinoVersion = RhinoApp.Version.ToString(),
                    Units = new
                    {
                        System = activeDoc.ModelUnitSystem.ToString(),
                        SystemCode = (int)activeDoc.ModelUnitSystem
                    },
                    Tolerances = new
                    {
                        Absolute = activeDoc.ModelAbsoluteTolerance,
                        Angle = activeDoc.ModelAngleToleranceDegrees,
                        DistanceDisplayPrecision = activeDoc.ModelDistanceDisplayPrecision
                    },
                    DimensionStyle = activeDoc.DimStyles.Current.Name,
                    Grasshopper = BuildGrasshopperContext()
                };

                return JsonConvert.SerializeObject(docInfo, Formatting.Indented);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, so the stack trace is lost to the caller.
                return JsonConvert.SerializeObject(new { error = $"Error gathering document info: {ex.Message}" });
            }
        }

        /// <summary>
        /// Gather current Rhino document information and return as object for direct use by functions
        /// </summary>
        public object GetDocumentInfo()
        {
            try
            {
                var activeDoc = RhinoDoc.ActiveDoc;
                if (activeDoc == null)
                {
                    return new { error = "No active Rhino document found." };
                }

                // Returned as an anonymous object; its properties are only reachable through
                // serialization, reflection or dynamic.
                return new
                {
                    Document = new
                    {
                        Name = activeDoc.Name,
                        Path = activeDoc.Path
                    },
                    RhinoVersion = RhinoApp.Version.ToString(),
                    Units = new
                    {
                        System = activeDoc.ModelUnitSystem.ToString(),
                        SystemCode = (int)activeDoc.ModelUnitSystem
                    },
                    Tolerances = new
                    {
                        Absolute = activeDoc.ModelAbsoluteTolerance,
                        Angle = activeDoc.ModelAngleToleranceDegrees,
                        DistanceDisplayPrecision = activeDoc.ModelDistanceDisplayPrecision
                    },
                    DimensionStyle = activeDoc.DimStyles.Current.Name,
                    Grasshopper = BuildGrasshopperContext()
                };
            }
            catch (Exception ex)
            {
                return new { error = $"Error gathering document info: {ex.Message}" };
            }
        }

        /// <summary>
        /// Enumerate all open Grasshopper documents (each canvas is a separate document,
        /// e.g. when an "Open as Group" cluster is open in its own window), classify each
        /// as active / top-level, and return as a typed context object for the planner.
        /// </summary>
        private static object BuildGrasshopperContext()
        {
            object active = null;
            object top = null;
            var open = new List<object>();

            // A failure anywhere in this block leaves whatever was gathered before it. For
            // example, an exception during enumeration keeps active and top but gives a partial
            // open list.
            try
            {
                var activeDoc = DocumentHelper.GetTopLevelDocument();
                var topLevelDoc = DocumentHelper.GetActiveTopLevelDocument();

                active = DescribeGhDocument(activeDoc);
                top = DescribeGhDocument(topLevelDoc);

                var docServer = Grasshopper.Instances.DocumentServer;
                if (docServer != null)
                {
                    foreach (var doc in docServer)
                    {
                        if (doc == null) continue;
                        // The document already reported as active is compared by reference and
                        // left out of open so it is not listed twice; the document reported as top
                        // can still appear in open.
                        if (activeDoc != null && doc == activeDoc) continue;
                        var entry = DescribeGhDocument(doc);
                        // DescribeGhDocument returns null only for a null document, so this check
                        // only matters if that changes.
                        if (entry != null) open.Add(entry);
                    }
                }
            }
            catch { }

            // Each of active and top is null when its document could not be found.
            return new
            {
                active,
                top,
                open
            };
        }

        private static object DescribeGhDocument(GH_Document doc)
        {
            if (doc == null) return null;
            var id = doc.DocumentID;
            // An empty DocumentID is serialized as null rather than as a string of zeros.
            return new {
                documentId = id == Guid.Empty ? null : id.ToString(),
                name = GetGhDocumentName(doc),
                path = doc.FilePath
            };
        }

        /// <summary>
        /// Prefers the file name of a saved document, e.g. a FilePath ending in model.gh yields
        /// "model.gh", and falls back to DisplayName for unsaved documents whose path is null or
        /// empty.
        /// </summary>
        private static string GetGhDocumentName(GH_Document doc)
        {
            string path = doc.FilePath;
            if (string.IsNullOrEmpty(path))
            {
                return doc.DisplayName;
            }
            return Path.GetFileName(path);
        }
    }
}
