using FuzzySharp;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Raven.Core.Services
{
    /// <summary>
    /// Fallback service that searches Grasshopper components directly when local component index is unavailable.
    /// </summary>
    public class FallbackComponentSearchService
    {
        /// <summary>
        /// Searches Grasshopper components using fuzzy matching against names and descriptions.
        /// Returns top matches sorted by relevance.
        /// </summary>
        /// <param name="searchTerms">Comma or semicolon separated search terms</param>
        /// <param name="category">Optional category filter</param>
        /// <param name="maxResults">Maximum number of results to return (default: 3)</param>
        /// <returns>JSON string containing matching components</returns>
        public string SearchComponents(string searchTerms, string category = null, int? maxResults = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(searchTerms))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(new { error = "Search terms cannot be null or empty." });
                }

                // Parse search terms (comma/semicolon separated)
                var terms = searchTerms.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();

                if (terms == null || !terms.Any())
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(new { error = "At least one search term is required." });
                }

                Log.Debug($"[FallbackComponentSearchService] Search called with terms: {string.Join(", ", terms)}, category: {category}, maxResults: {maxResults}");

                // No value gives 3 results; an explicit zero or negative gives 5.
                int resultsCount = maxResults ?? 3;
                if (resultsCount <= 0)
                {
                    resultsCount = 5;
                }
                // Pairs each result object with its score so the sort can run before the score is
                // dropped.
                var allMatches = new List<(object, double)>();

                // Create locator service for disambiguation
                var locator = new ComponentLocatorService();

                // Get all available components from Grasshopper
                foreach (var proxy in Grasshopper.Instances.ComponentServer.ObjectProxies)
                {
                    // Filter by category if specified
                    if (!string.IsNullOrWhiteSpace(category) && 
                        !string.Equals(proxy.Desc.Category, category, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    object instance = null;
                    try
                    {
                        // Every proxy is instantiated to read its name and inputs; a failing one
                        // is logged and skipped, and the finally block always disposes the
                        // instance.
                        instance = proxy.CreateInstance();

                        // Handle both components and parameters
                        if (instance is IGH_Component component)
                        {
                            // Skip obsolete components
                            if (ShouldSkipComponent(component))
                                continue;

                            string name = component.Name ?? string.Empty;
                            string description = component.Description ?? string.Empty;

                            // Calculate fuzzy match score for both name and description
                            double matchScore = CalculateMatchScore(terms, name, description, proxy.Desc.Category);

                            // Only include results above a reasonable threshold (0.3 = 30% match)
                            if (matchScore > 0.3)
                            {
                                var componentInfo = BuildComponentInfo(component, name, proxy.Desc.Category, locator);
                                allMatches.Add((componentInfo, matchScore));
                            }
                        }
                        else if (instance is IGH_Param param)
                        {
                            // Name is used before NickName; an empty Name is not null, so NickName
                            // is only reached when Name is null.
                            string name = param.Name ?? param.NickName ?? string.Empty;
                            string description = param.Description ?? string.Empty;

                            double matchScore = CalculateMatchScore(terms, name, description, proxy.Desc.Category);

                            if (matchScore > 0.3)
                            {
                                var paramInfo = BuildParameterInfo(param, name, proxy.Desc.Category);
                                allMatches.Add((paramInfo, matchScore));
                            }
                        }
                    }
                    catch (Exception instEx)
                    {
                        Log.Debug($"[FallbackComponentSearchService] Skipping component '{proxy.Desc?.Name}' due to instantiation error: {instEx.Message}");
                    }
                    finally
                    {
                        (instance as IDisposable)?.Dispose();
                    }
                }

                // Sort by match score descending and take top N
                var topMatches = allMatches
                    .OrderByDescending(x => x.Item2)
                    .Take(resultsCount)
                    .Select(x => x.Item1)
                    .ToList();

                var result = Newtonsoft.Json.JsonConvert.SerializeObject(topMatches);
                Log.Debug($"[FallbackComponentSearchService] Found {topMatches.Count} components");
                return result;
            }
            catch (Exception ex)
            {
                Log.Error($"[FallbackComponentSearchService] Error in SearchComponents: {ex.Message}");
                return Newtonsoft.Json.JsonConvert.SerializeObject(new { error = $"Error in SearchComponents: {ex.Message}" });
            }
        }

        /// <summary>
        /// Determines if a component should be skipped (obsolete). Script-based components are always kept.
        /// </summary>
        private bool ShouldSkipComponent(IGH_Component component)
        {
            try
            {
                var compType = component.GetType();
                
                // Script-based components (GhPython, VBS, CS, etc.) are never skipped
                if (compType.Name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    compType.FullName?.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    compType.BaseType?.Name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                // Check if marked as obsolete using reflection
                var obsoleteProperty = compType.GetProperty("Obsolete") ?? 
                                       compType.GetProperty("IsObsolete");
                if (obsoleteProperty != null && obsoleteProperty.PropertyType == typeof(bool))
                {
                    object value = obsoleteProperty.GetValue(component);
                    if (value is bool isObsolete && isObsolete)
                    {
                        return true;
                    }
                }

                // Additional heuristic: skip if name or nickname contains "obsolete"
                if ((component.Name?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                    (component.NickName?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
                {
                    return true;
                }
            }
            catch
            {
                // Keep the component if reflection fails
            }

            return false;
        }

        /// <summary>
        /// Calculates a comprehensive fuzzy match score for a component based on search terms.
        /// Uses multiple scoring strategies: exact match, partial match, and token-based matching.
        /// </summary>
        private double CalculateMatchScore(List<string> searchTerms, string name, string description, string category)
        {
            // The score is the best over all terms; one strong term is enough, and the others do
            // not lower it.
            double maxScore = 0;

            foreach (var term in searchTerms)
            {
                if (string.IsNullOrWhiteSpace(term))
                    continue;

                // Normalize for comparison
                string normalizedTerm = term.ToLowerInvariant();
                string normalizedName = name.ToLowerInvariant();
                string normalizedDesc = description.ToLowerInvariant();
                string categoryNormalized = (category + "." + name).ToLowerInvariant();

                // Multi-strategy fuzzy matching
                // Strategy 1: Exact match in name (highest priority)
                double nameScore = Fuzz.Ratio(normalizedTerm, normalizedName) / 100.0;

                // Strategy 2: Partial match in name (for abbreviations or truncation)
                double partialNameScore = Fuzz.PartialRatio(normalizedTerm, normalizedName) / 100.0;

                // Strategy 3: Token-based match (for reordered or complex terms)
                double tokenNameScore = Fuzz.TokenSortRatio(normalizedTerm, normalizedName) / 100.0;

                // Combine name scores with weights
                // Exact match: 1.0, Partial: 0.7, Token: 0.8
                double combinedNameScore;
                // Above 0.95 the plain ratio is used unweighted. Example: ratio 0.5 with partial
                // 1.0 takes the branch below and scores 0.7.
                if (nameScore > 0.95) // Near exact match
                {
                    combinedNameScore = nameScore;
                }
                else if (partialNameScore > 0.95 && nameScore < 0.7) // High quality partial match
                {
                    combinedNameScore = partialNameScore * 0.7;
                }
                else // Otherwise use the best available match
                {
                    // Partial scores are scaled by 0.7 and token scores by 0.8. Example: ratio
                    // 0.6, partial 0.9, token 0.85 gives max(0.6, 0.63, 0.68) = 0.68.
                    combinedNameScore = Math.Max(Math.Max(nameScore, partialNameScore * 0.7), tokenNameScore * 0.8);
                }

                // Description matching (secondary priority)
                double descScore = 0;
                // The description is only scored when the name score is below 0.6, and its weight
                // of 0.7 caps it at 0.7.
                if (!string.IsNullOrWhiteSpace(description) && combinedNameScore < 0.6)
                {
                    // Only consider description if name score is not already strong
                    double partialDescScore = Fuzz.PartialRatio(normalizedTerm, normalizedDesc) / 100.0;
                    double tokenDescScore = Fuzz.TokenSortRatio(normalizedTerm, normalizedDesc) / 100.0;
                    descScore = Math.Max(partialDescScore, tokenDescScore) * 0.7; // Weight description lower
                }

                // Category matching (tertiary priority)
                double categoryScore = 0;
                double fullPath = Fuzz.Ratio(normalizedTerm, categoryNormalized) / 100.0;
                // Category plus name is compared as "category.name"; below 0.85 it adds nothing,
                // and above it at most 0.6. Example: 0.9 gives 0.54.
                if (fullPath > 0.85) // Only boost if quite confident
                {
                    categoryScore = fullPath * 0.6;
                }

                // Use the best of all matching strategies
                double termScore = Math.Max(Math.Max(combinedNameScore, descScore), categoryScore);
                maxScore = Math.Max(maxScore, termScore);
            }

            return maxScore;
        }

        /// <summary>
        /// Builds component information object for JSON serialization.
        /// </summary>
        private object BuildComponentInfo(IGH_Component component, string name, string category, ComponentLocatorService locator)
        {
            var inputInfo = component.Params.Input.Select(p => new
            {
                name = p.Name,
                description = p.Description,
                optional = p.Optional
            }).ToList();

            var outputInfo = component.Params.Output.Select(p => new
            {
                name = p.Name,
                description = p.Description,
                optional = p.Optional
            }).ToList();

            // Components go through the locator for fullName; parameters below just join category
            // and name with a dot.
            string disambiguatedName = locator.GetDisambiguatedComponentName(name, category);

            var info = new
            {
                name = name,
                fullName = disambiguatedName,
                category = category,
                type = "Component",
                description = component.Description,
                inputs = inputInfo,
                outputs = outputInfo,
            };

            return info;
        }

        /// <summary>
        /// Builds parameter information object for JSON serialization.
        /// </summary>
        private object BuildParameterInfo(IGH_Param param, string name, string category)
        {
            var info = new
            {
                name = name,
                fullName = category + "." + name,
                category = category,
                type = "Param",
                description = param.Description
            };

            return info;
        }
    }
}
