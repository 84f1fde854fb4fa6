/*
 * Finds Grasshopper objects whose proxies have no concrete type, treated here as user objects, and
 * ranks them by fuzzy similarity between search terms and their name, description and category.
 * SearchUserObjects splits the terms, instantiates each visible, non-obsolete proxy to learn
 * whether it is a component or a parameter, scores it with CalculateMatchScore, keeps scores above
 * 0.3, and returns the best ones as a JSON array of objects built by BuildComponentInfo or
 * BuildParameterInfo. Bad input and any exception come back as a JSON object with an error field
 * instead of a thrown exception.
 */
using FuzzySharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;

namespace Raven.Core.Services
{
    /// <summary>
    /// Service for searching user-created custom components (aggregate components and saved user objects).
    /// </summary>
    public class UserObjectSearchService
    {
        /// <summary>
        /// Searches for user-created custom components that match the specified search terms.
        /// </summary>
        /// <param name="searchTerms">A comma-separated string of terms to search for. Components matching any term will be returned.</param>
        /// <param name="maxResults">Optional maximum number of results to return. Default is 3. Set to a higher value for more comprehensive searches.</param>
        /// <returns>A JSON string containing the list of matching user objects or an error object.</returns>
        [Description("Searches for user-created custom components that match the specified search terms. Supports fuzzy searching and keyword, category, and description matching.")]
        public string SearchUserObjects(string searchTerms, int? maxResults = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(searchTerms))
                    return JsonConvert.SerializeObject(new { error = "Search terms cannot be null or empty." });

                // Commas and semicolons both separate terms, and empty pieces are dropped: "loft;
                // sweep,,pipe " gives loft, sweep and pipe.
                var terms = searchTerms
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();

                // Needed for input such as ",;," which is not blank but leaves no terms after
                // splitting.
                if (terms == null || !terms.Any())
                    return JsonConvert.SerializeObject(new { error = "At least one search term is required." });

                Log.Debug($"[UserObjectSearchService] Search called with terms: {string.Join(", ", terms)}, maxResults: {maxResults}");

                // A null limit gives 3, while zero or a negative limit gives 5.
                int limit = maxResults.GetValueOrDefault(3);
                if (limit <= 0) limit = 5;

                var candidates = new List<(object Info, double Score)>();
                var locator = new ComponentLocatorService();

                foreach (IGH_ObjectProxy proxy in Instances.ComponentServer.ObjectProxies)
                {
                    // Proxies with a concrete Type are skipped, so compiled components never
                    // appear in the results.
                    if (proxy.Type != null)
                        continue; // Only consider user objects/special proxies that don't have a concrete type

                    if (proxy.Exposure == GH_Exposure.hidden || proxy.Obsolete)
                        continue;

                    // The instance is created only to tell components from parameters and to read
                    // a component's parameter lists; the finally block disposes it whether scoring
                    // succeeded or threw.
                    object instance = null;
                    try
                    {
                        instance = proxy.CreateInstance();
                        if (instance is IGH_Component comp)
                        {
                            string objName = proxy.Desc.Name ?? string.Empty;
                            string objDesc = proxy.Desc.Description ?? string.Empty;
                            string objCat = proxy.Desc.Category ?? string.Empty;

                            double score = CalculateMatchScore(terms, objName, objDesc, objCat);
                            // Only scores strictly above 0.3 are kept, so a score of exactly 0.3
                            // is dropped.
                            if (score > 0.3)
                            {
                                var info = BuildComponentInfo(comp, objName, objCat, locator, proxy.Guid);
                                candidates.Add((info, score));
                            }
                        }
                        else if (instance is IGH_Param p)
                        {
                            // Parameters fall back to NickName when Name is null; components get
                            // no such fallback.
                            string objName = proxy.Desc.Name ?? proxy.Desc.NickName ?? string.Empty;
                            string objDesc = proxy.Desc.Description ?? string.Empty;
                            string objCat = proxy.Desc.Category ?? string.Empty;

                            double score = CalculateMatchScore(terms, objName, objDesc, objCat);
                            if (score > 0.3)
                            {
                                var info = BuildParameterInfo(p, objName, objCat);
                                candidates.Add((info, score));
                            }
                        }
                    }
                    catch (Exception instantiationError)
                    {
                        // A proxy that fails to instantiate or describe itself is skipped, and the
                        // search goes on with the next proxy.
                        Log.Debug($"[UserObjectSearchService] Skipping user object '{proxy.Desc?.Name}' due to instantiation error: {instantiationError.Message}");
                    }
                    finally
                    {
                        if (instance is IDisposable disposable) disposable.Dispose();
                    }
                }

                // OrderByDescending is stable, so candidates with equal scores keep the order in
                // which the proxies were enumerated.
                var results = candidates
                    .OrderByDescending(x => x.Score)
                    .Take(limit)
                    .Select(x => x.Info)
                    .ToList();

                string resultJson = JsonConvert.SerializeObject(results);
                Log.Debug($"[UserObjectSearchService] Found {results.Count} user objects");
                return resultJson;
            }
            catch (Exception ex)
            {
                Log.Error($"[UserObjectSearchService] Error in SearchUserObjects: {ex.Message}");
                return JsonConvert.SerializeObject(new { error = "Error in SearchUserObjects: " + ex.Message });
            }
        }

        /// <summary>
        /// FuzzySharp ratios run from 0 to 100 and are divided by 100. Each term scores the best of
        /// its name, description and category-qualified name scores, and the result is the best
        /// term, so matching any single term is enough.
        /// </summary>
        private double CalculateMatchScore(List<string> searchTerms, string name, string description, string category)
        {
            double maxScore = 0.0;

            string fullName = category + "." + name;
            string nameLower = name.ToLowerInvariant();
            string descLower = description.ToLowerInvariant();
            string fullNameLower = fullName.ToLowerInvariant();

            foreach (var term in searchTerms)
            {
                if (string.IsNullOrWhiteSpace(term)) continue;
                string termLower = term.ToLowerInvariant();

                double nameScore = Fuzz.Ratio(termLower, nameLower) / 100.0;
                double namePartialScore = Fuzz.PartialRatio(termLower, nameLower) / 100.0;
                double nameTokenScore = Fuzz.TokenSortRatio(termLower, nameLower) / 100.0;

                double bestNameTermScore;
                // An exact name match scores 1.0. A term inside a longer name, such as "box" in
                // "boxmorph", has a partial ratio of 1.0 but a plain ratio near 0.55, so it is
                // capped at 0.7 and ranks below whole-name matches.
                if (nameScore > 0.95)
                {
                    bestNameTermScore = nameScore;
                }
                else if (namePartialScore > 0.95 && nameScore < 0.7)
                {
                    bestNameTermScore = namePartialScore * 0.7;
                }
                else
                {
                    // Otherwise the plain ratio competes with the partial ratio weighted 0.7 and
                    // the token-sort ratio weighted 0.8.
                    bestNameTermScore = Math.Max(Math.Max(nameScore, namePartialScore * 0.7), nameTokenScore * 0.8);
                }

                double descScore = 0.0;
                // The description counts only when the name score is under 0.6, and its weight of
                // 0.7 caps it at 0.7.
                if (!string.IsNullOrWhiteSpace(description) && bestNameTermScore < 0.6)
                {
                    double descPartialScore = Fuzz.PartialRatio(termLower, descLower) / 100.0;
                    double descTokenScore = Fuzz.TokenSortRatio(termLower, descLower) / 100.0;
                    descScore = Math.Max(descPartialScore, descTokenScore) * 0.7;
                }

                double fullNameScore = 0.0;
                double fullNameSimilarity = Fuzz.Ratio(termLower, fullNameLower) / 100.0;
                // Matches terms typed as "Category.Name"; it counts only above 0.85 similarity,
                // and its weight of 0.6 caps it at 0.6.
                if (fullNameSimilarity > 0.85)
                {
                    fullNameScore = fullNameSimilarity * 0.6;
                }

                double termScore = Math.Max(Math.Max(bestNameTermScore, descScore), fullNameScore);
                maxScore = Math.Max(maxScore, termScore);
            }

            return maxScore;
        }

        private object BuildComponentInfo(IGH_Component component, string name, string category, ComponentLocatorService locator, Guid userObjectGuid)
        {
            // Each input and output is reduced to its name, description and optional flag.
            var inputDetails = component.Params.Input.Select(p => new
            {
                name = p.Name,
                description = p.Description,
                optional = p.Optional
            }).ToList();

            var outputDetails = component.Params.Output.Select(p => new
            {
                name = p.Name,
                description = p.Description,
                optional = p.Optional
            }).ToList();

            // Components get their disambiguated name from ComponentLocatorService, whereas
            // parameters simply use "Category.Name".
            string disambiguated = locator.GetDisambiguatedComponentName(name, category);

            return new
            {
                name = name,
                disambiguatedName = disambiguated,
                library = category,
                type = "UserObject",
                description = component.Description,
                inputs = inputDetails,
                outputs = outputDetails
            };
        }

        private object BuildParameterInfo(IGH_Param param, string name, string category)
        {
            // Parameters are reported with the same type tag as components, but carry no input or
            // output lists.
            return new
            {
                name = name,
                disambiguatedName = category + "." + name,
                library = category,
                type = "UserObject",
                description = param.Description
            };
        }
    }
}
