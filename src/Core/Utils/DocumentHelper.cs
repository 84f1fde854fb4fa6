using Grasshopper.Kernel;
using System.Linq;
using Rhino.DocObjects;
using Rhino;
using Grasshopper;
using Grasshopper.Kernel.Special;

namespace Raven.Core.Utils;

public static class DocumentHelper
{
    /// <summary>
    /// Goes through the target service rather than the active canvas, so the result can differ from
    /// GetActiveTopLevelDocument.
    /// </summary>
    public static GH_Document GetTopLevelDocument()
    {
        return Raven.Core.Services.RavenDocumentTargetService.GetTargetDocument();
    }

    /// <summary>
    /// Resolves the top-level document of the currently active canvas.
    /// </summary>
    public static GH_Document GetActiveTopLevelDocument()
    {
        return GetTopLevelDocument(Instances.ActiveCanvas?.Document);
    }

    /// <summary>
    /// Walks from a cluster's inner document up to its owner's document until a non-nested one is
    /// reached; a null input returns null.
    /// </summary>
    public static GH_Document GetTopLevelDocument(GH_Document doc)
    {
        if (doc == null) return null;

        // Traverse up through nested documents
        while (doc.Nested)
        {
            // Get the parent cluster
            var cluster = doc.Owner as GH_Cluster;
            // Any missing link stops the walk and returns the deepest document resolved so far,
            // not null.
            if (cluster == null) break;

            // Get the attributes of the cluster
            var attributes = cluster.Attributes;
            if (attributes == null) break;

            // Get the top level attributes
            var topLevelAttributes = attributes.GetTopLevel;
            if (topLevelAttributes == null) break;

            // Get the document from the top level attributes
            var parentDoc = topLevelAttributes.DocObject?.OnPingDocument();
            if (parentDoc == null) break;

            // Each step climbs one nesting level, so a document two clusters deep takes two
            // iterations.
            doc = parentDoc;
        }

        return doc;
    }
}
