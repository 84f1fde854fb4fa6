/*
 * Collects the persistent points of a point parameter as an array of X/Y/Z objects under the
 * "internal" key. Other objects, and point parameters without stored points, give an empty object.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services.ValueRetrievers
{
    /// Value retriever for point parameters.
    public class PointValueRetriever : IValueRetriever
    {
        public bool CanHandle(IGH_DocumentObject component)
        {
            return component is Param_Point;
        }

        /// Retrieves point coordinates from a point parameter and serializes them for external use.
        public JObject RetrieveValue(IGH_DocumentObject component)
        {
            // Returning an empty object keeps non-point input harmless, unlike the panel and
            // slider retrievers, which throw.
            if (component is not Param_Point pointParam)
            {
                // Return empty result instead of throwing exception for non-point objects
                return new JObject();
            }

            var result = new JObject();
            var pointsArray = new JArray();

            if (pointParam.PersistentDataCount > 0)
            {
                // NonNulls walks every branch of the data tree as one flat sequence and skips null
                // entries, so the branch structure is lost.
                foreach (var ghPoint in pointParam.PersistentData.NonNulls)
                {
                    if (ghPoint != null)
                    {
                        var point = ghPoint.Value;
                        var pointObj = new JObject
                        {
                            ["X"] = point.X,
                            ["Y"] = point.Y,
                            ["Z"] = point.Z
                        };
                        pointsArray.Add(pointObj);
                    }
                }
            }

            if (pointsArray.Count > 0)
            {
                // For example, points (0,0,0) and (1,2,3) give {"internal": [{"X":0,"Y":0,"Z":0},
                // {"X":1,"Y":2,"Z":3}]}. With no points the key is omitted.
                result["internal"] = pointsArray;
            }

            return result;
        }
    }
}
