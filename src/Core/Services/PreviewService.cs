/*
 * Turns a Grasshopper parameter's volatile data into short hover-preview strings.
 * GenerateHoverPreviewContent flattens the data, counts nulls and groups the non-null items by
 * type name. It then picks one type through SelectBestTypeForPreview and GetTypeAbbreviation, and
 * appends a branch summary from BuildTreeSignature. GetParameterTypes separately samples a few
 * distinct type names. Errors are caught and returned as fixed fallback strings rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Raven.Core.Services;

public class PreviewService
{
    // Comprehensive type abbreviation mapping
    private static readonly Dictionary<string, string> TypeAbbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        { "point", "pt" },
        { "curve", "cv" },
        { "surface", "sf" },
        { "number", "num" },
        { "integer", "int" },
        { "boolean", "bool" },
        { "string", "str" },
        { "mesh", "ms" },
        { "brep", "br" },
        { "line", "ln" },
        { "vector", "vec" },
        { "circle", "cir" },
        { "plane", "pl" },
        { "box", "bx" },
        { "sphere", "sph" },
        { "cylinder", "cyl" },
        { "cone", "cone" },
        { "torus", "tor" },
        { "polyline", "pln" },
        { "nurbs curve", "ncv" },
        { "nurbs surface", "nsf" },
        { "trimmed surface", "tsf" },
        { "untrimmed surface", "usf" }
    };

    /// <summary>
    /// Caps how many distinct type names GetParameterTypes returns.
    /// </summary>
    private const int TYPE_SAMPLE = 3;

    public List<string> GetParameterTypes(IGH_Structure? vol)
    {
        if (vol == null)
        {
            return new List<string>();
        }

        try
        {
            // AllData(false) keeps null entries, which map to "null", so a structure holding only
            // nulls yields ["null"]; Distinct runs before Take, giving the first three distinct
            // names in traversal order.
            var types = vol.AllData(false)
                .Select(g => g?.TypeName ?? "null")
                .Distinct()
                .Take(TYPE_SAMPLE)
                .ToList();
            
            return types;
        }
        catch (Exception ex)
        {
            Log.Debug($"[PreviewService] Error accessing parameter types: {ex.Message}");
            // A one-item "unknown" list on failure, unlike the empty list for a null structure,
            // lets callers tell the two cases apart.
            return new List<string> { "unknown" };
        }
    }


    public string GenerateHoverPreviewContent(IGH_Param param)
    {
        try
        {
            var vol = param.VolatileData;
            if (vol == null || vol.DataCount == 0)
            {
                return "Empty";
            }

            var allItems = vol.AllData(false).ToList();
            if (allItems.Count == 0)
            {
                return "Empty";
            }

            // Count nulls and non-null items
            int nullCount = allItems.Count(g => g == null);
            var nonNullItems = allItems.Where(g => g != null).ToList();
            // Computed once and appended to every result shape below, including the all-null and
            // single-number forms.
            var treeSignature = BuildTreeSignature(vol);

            // If all items are null
            if (nonNullItems.Count == 0)
            {
                // Example: four null items on branches {0;0} and {0;1} give "4 null |
                // {0;0},{0;1}".
                var result = $"{nullCount} null";
                if (!string.IsNullOrEmpty(treeSignature))
                {
                    result += " | " + treeSignature;
                }
                return result;
            }

            // Group items by type, most common first
            var typeGroups = nonNullItems
                .OfType<IGH_Goo>() // Ensure we have IGH_Goo items
                .GroupBy(g => g?.TypeName ?? "Unknown")
                .Select(g => new { Type = g.Key, Count = g.Count() })
                .OrderByDescending(g => g.Count)
                .ThenBy(g => g.Type)
                .ToList();

            // Stays "itm" only when no non-null item is an IGH_Goo. Otherwise type names arrive
            // most frequent first, so with 5 Point and 2 Curve items and no surface type the
            // result is "pt".
            string paramTypeName = "itm"; // Default abbreviation
            if (typeGroups.Count > 0)
            {
                var bestTypeName = SelectBestTypeForPreview(typeGroups.Select(g => g.Type).ToList());
                paramTypeName = GetTypeAbbreviation(bestTypeName);
            }

            // Handle a single non-null item without nulls
            if (nonNullItems.Count == 1 && nullCount == 0)
            {
                // A lone GH_Number of 3.5 prints as "3.5"; a lone non-numeric item, or a number
                // rejected by TryGetNumericDisplayValue, falls through to the count form, e.g. "1
                // pt".
                var item = nonNullItems[0];
                var numericValue = TryGetNumericDisplayValue(item);
                if (numericValue != null)
                {
                    return string.IsNullOrEmpty(treeSignature) ? numericValue : $"{numericValue} | {treeSignature}";
                }
            }

            // Generate final result
            string finalResult;
            if (nullCount > 0)
            {
                // Example: three curves and two nulls give "3 cv + 2 null".
                finalResult = $"{nonNullItems.Count} {paramTypeName} + {nullCount} null";
            }
            else
            {
                finalResult = $"{nonNullItems.Count} {paramTypeName}";
            }

            if (!string.IsNullOrEmpty(treeSignature))
            {
                finalResult += " | " + treeSignature;
            }

            return finalResult;
        }
        catch (Exception ex)
        {
            Log.Debug($"[PreviewService] Error generating hover preview content: {ex.Message}");
            return "Preview unavailable";
        }
    }


    // Smart type selection for preview display
    private string SelectBestTypeForPreview(List<string> types)
    {
        if (types.Count == 0) return "Unknown";
        if (types.Count == 1) return types[0];
        
        // Prefer more specific geometry types over generic ones
        var surfaceTypes = types.Where(t => t.IndexOf("surface", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // Any type name containing "surface" beats more frequent non-surface types. Among surface
        // names the fixed order below decides, and if none match, the most frequent surface name
        // wins.
        if (surfaceTypes.Count > 0)
        {
            // Prefer specific surface types
            var preferredOrder = new[] { "untrimmed surface", "trimmed surface", "nurbs surface", "surface" };
            foreach (var preferred in preferredOrder)
            {
                if (surfaceTypes.Contains(preferred, StringComparer.OrdinalIgnoreCase))
                    return preferred;
            }
            return surfaceTypes.First();
        }
        
        // Fallback to first type
        return types[0];
    }

    private string GetTypeAbbreviation(string typeName)
    {
        if (string.IsNullOrEmpty(typeName)) return "itm";
        
        // Lookup ignores case. Unknown names fall back to their first two characters in lowercase,
        // so "Text" becomes "te"; names of two characters or fewer are lowercased whole.
        if (TypeAbbreviations.TryGetValue(typeName, out var abbreviation))
        {
            return abbreviation;
        }

        // Fallback: create abbreviation from first 2 characters, lowercase
        return typeName.Length > 2 ? typeName.Substring(0, 2).ToLowerInvariant() : typeName.ToLowerInvariant();
    }

    private string? TryGetNumericDisplayValue(object? item)
    {
        if (item == null) return null;

        string? numericValue = null;

        // Handle integer
        if (item is GH_Integer ghInt)
        {
            numericValue = ghInt.Value.ToString();
        }
        // Handle number
        else if (item is GH_Number ghNumber)
        {
            // G10 keeps at most ten significant digits, so large or tiny values switch to exponent
            // form, e.g. "1.234567891E+15".
            numericValue = ghNumber.Value.ToString("G10"); // Allow more significant digits
        }

        // Special case: if looks like a large ID number, treat as non-numeric for display
        if (numericValue != null && numericValue.Count(c => char.IsDigit(c)) > 10)
        {
            // Every digit counts, exponent digits included: "1.234567891E+15" has 12 digits and is
            // rejected, so the caller shows the count form instead.
            return null; // Don't display large numbers (>10 digits) as they're likely IDs
        }

        return numericValue;
    }

    public string BuildTreeSignature(IGH_Structure vol)
    {
        int branchCount = vol.PathCount;
        
        if (branchCount <= 0)
        {
            return string.Empty;
        }

        // Don't show tree signature for default single-branch structures
        if (branchCount == 1 && vol.Paths[0].ToString() == "{0}")
        {
            return string.Empty;
        }

        // Calculate max depth across all paths
        int maxDepth = 0;
        // Depth is the number of indices in a path, e.g. {0;1;2} has depth 3; only the summary
        // form uses it.
        foreach (var path in vol.Paths)
        {
            if (path.Length > maxDepth)
            {
                maxDepth = path.Length;
            }
        }

        // For small tree structures (1-3 branches), list actual paths
        if (branchCount <= 3)
        {
            var pathsList = new List<string>();
            // Up to three branches are listed in full, e.g. "{0;0},{0;1},{0;2}".
            for (int i = 0; i < branchCount; i++)
            {
                pathsList.Add(vol.Paths[i].ToString());
            }
            return string.Join(",", pathsList);
        }
        else
        {
            // For larger structures, show summary
            string firstPath = vol.Paths[0].ToString();
            // Example: twelve branches of depth 2 starting at {0;0} give "b=12 d=2 e.g.{0;0}".
            return $"b={branchCount} d={maxDepth} e.g.{firstPath}";
        }
    }
}
