using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using System; 
using System.Linq; 

namespace Raven.Core.Services.ValueRetrievers;

public class ConstructPointValueRetriever : IValueRetriever
{
    // Using a constant for the type name fragment for easier updates and consistency.
    private const string ConstructPointTypeNameFragment = "ConstructPoint"; 

    /// <summary>
    /// Matching is by a name fragment, not by type, so any component with "ConstructPoint" in its
    /// Name, NickName or type name (as ConstructPointValueSetter matches) and at least three inputs qualifies.
    /// </summary>
    public bool CanHandle(IGH_DocumentObject component)
    {
        if (component is not IGH_Component gh_component)
        {
            // Not a Grasshopper component, so this retriever can't handle it.
            return false;
        }

        // Check if the component's name or nickname indicates it's a ConstructPoint variant.
        if (gh_component.Name.IndexOf(ConstructPointTypeNameFragment, StringComparison.OrdinalIgnoreCase) < 0 &&
            gh_component.NickName.IndexOf(ConstructPointTypeNameFragment, StringComparison.OrdinalIgnoreCase) < 0 &&
            gh_component.GetType().Name.IndexOf(ConstructPointTypeNameFragment, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }
        
        // Additionally, verify it has the 3 numeric inputs typical for a construct point.
        return gh_component.Params.Input.Count >= 3;
    }

    /// <summary>
    /// Only the persistent value is read, not a wired upstream value. An input counts as parsed
    /// only if it holds exactly one persistent number. Otherwise that coordinate is 0 and a warning
    /// is added, so X=0 alone does not mean a failed read.
    /// </summary>
    public JObject RetrieveValue(IGH_DocumentObject component)
    {
        var gh_component = (IGH_Component)component;
        double[] numbers = new double[3];
        string[] keys = { "X", "Y", "Z" };
        bool allNumbersParsedSuccessfully = true;

        // Assuming X, Y, Z are the first three inputs (indices 0, 1, 2).
        for (int i = 0; i < 3; i++)
        {
            // This relies on CanHandle having ensured at least three inputs; without that, index 2
            // would throw.
            if (gh_component.Params.Input[i] is GH_PersistentParam<GH_Number> persistentNumberParam)
            {
                if (persistentNumberParam.PersistentDataCount == 1)
                {
                    var ghNumber = persistentNumberParam.PersistentData.get_FirstItem(true);
                    if (ghNumber != null)
                    {
                        numbers[i] = ghNumber.Value;
                    }
                    else
                    {
                        // Persistent data is null, though unlikely
                        numbers[i] = 0; // Default to 0 if data is unexpectedly null
                        allNumbersParsedSuccessfully = false;
                    }
                }
                else
                {
                    // Expected exactly one persistent item.
                    numbers[i] = 0; // Default to 0
                    allNumbersParsedSuccessfully = false;
                }
            }
            else
            {
                // The input parameter is not a GH_PersistentParam<GH_Number> or is null.
                numbers[i] = 0; // Default to 0
                allNumbersParsedSuccessfully = false;
            }
        }
        
        var result = new JObject
        {
            [keys[0]] = numbers[0], 
            [keys[1]] = numbers[1],
            [keys[2]] = numbers[2]
        };

        if (!allNumbersParsedSuccessfully)
        {
            result["Warning"] = "Could not retrieve all coordinates as simple numbers from persistent inputs.";
        }

        return result;
    }
}
