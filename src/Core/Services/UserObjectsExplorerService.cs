/*
 * Answers three JSON browse requests over the user objects known to Grasshopper's component
 * server: a list of categories, the subcategories of one category, and the user objects of one
 * subcategory. Execute lowercases the action, checks the required arguments and sends the request
 * to one of three private methods. Each of those methods builds an ExplorerResult, and Execute
 * serializes it. Each request reads the proxies again through GetUserObjectProxies. A null
 * category is read as "Uncategorized" and a null subcategory as "General" at every step, so names
 * that list_categories returns can be passed back to the open actions. Any exception is turned
 * into an Error field rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;

namespace Raven.Core.Services
{
    /// <summary>
    /// Service for exploring user objects registered with the Grasshopper component server.
    /// User objects are grouped by their declared category/subcategory.
    /// </summary>
    public class UserObjectsExplorerService
    {
        /// <summary>
        /// Used only by BuildUserObjectInfo, to turn a name and category into the qualified name
        /// reported for each user object.
        /// </summary>
        private readonly ComponentLocatorService _locator;

        public UserObjectsExplorerService()
        {
            _locator = new ComponentLocatorService();
        }

        /// <summary>
        /// Executes the user objects exploration action.
        /// </summary>
        /// <param name="action">The action: "list_categories", "open_category", or "open_subcategory"</param>
        /// <param name="category">Category name for open_category and open_subcategory actions</param>
        /// <param name="subcategory">Subcategory name for open_subcategory action</param>
        public string Execute(string action, string category = null, string subcategory = null)
        {
            try
            {
                Log.Debug($"[UserObjectsExplorerService] Execute called with action: {action}, category: {category}, subcategory: {subcategory}");

                // Lowercasing makes the action match regardless of case, so "List_Categories"
                // becomes "list_categories". A null action becomes an empty string and falls to
                // the unknown-action branch.
                action = action?.ToLowerInvariant() ?? string.Empty;

                // Required arguments are checked here, with whitespace-only values counted as
                // missing, so OpenCategory and OpenSubcategory can assume they get non-blank
                // names.
                ExplorerResult result = action switch
                {
                    "list_categories" => ListCategories(),
                    "open_category" => string.IsNullOrWhiteSpace(category)
                        ? new ExplorerResult { Action = action, Error = "'category' parameter is required for open_category action" }
                        : OpenCategory(category),
                    "open_subcategory" => string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(subcategory)
                        ? new ExplorerResult { Action = action, Error = "'category' and 'subcategory' parameters are required for open_subcategory action" }
                        : OpenSubcategory(category, subcategory),
                    _ => new ExplorerResult { Action = action, Error = $"Unknown action: '{action}'. Use 'list_categories', 'open_category', or 'open_subcategory'." }
                };

                return JsonConvert.SerializeObject(result, Formatting.Indented);
            }
            catch (Exception ex)
            {
                Log.Error($"[UserObjectsExplorerService] Error in Execute: {ex.Message}");
                // The error payload is serialized without indentation. By this point action holds
                // its lowercased value, or an empty string if it was null, so "unknown" appears
                // only if the failure happens before normalization.
                return JsonConvert.SerializeObject(new ExplorerResult
                {
                    Action = action ?? "unknown",
                    Error = $"An error occurred: {ex.Message}"
                });
            }
        }

        private ExplorerResult ListCategories()
        {
            Log.Debug("[UserObjectsExplorerService] Listing categories");

            var proxies = GetUserObjectProxies();
            // Grouping uses the default case-sensitive string comparison, so "Math" and "math"
            // give two entries. Only the sort ignores case.
            var categories = proxies
                .GroupBy(p => p.Desc.Category ?? "Uncategorized")
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var result = new List<CategoryInfo>();
            foreach (var catGroup in categories)
            {
                // GroupBy here only removes duplicate subcategory names. The list holds names
                // only, and the counts per subcategory come from OpenCategory.
                var subcategories = catGroup
                    .GroupBy(p => p.Desc.SubCategory ?? "General")
                    .Select(sg => sg.Key)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                result.Add(new CategoryInfo
                {
                    Name = catGroup.Key,
                    UserObjectCount = catGroup.Count(),
                    Subcategories = subcategories
                });
            }

            Log.Debug($"[UserObjectsExplorerService] Found {result.Count} categories with user objects");

            return new ExplorerResult
            {
                Action = "list_categories",
                Categories = result
            };
        }

        private ExplorerResult OpenCategory(string category)
        {
            // The category is matched without regard to case, so "MATH" also collects proxies
            // declared as "Math" or "math". The result echoes the caller's spelling.
            Log.Debug($"[UserObjectsExplorerService] Opening category '{category}'");

            // A null category is matched as "Uncategorized", the name ListCategories gives it.
            var proxies = GetUserObjectProxies()
                .Where(p => string.Equals(p.Desc.Category ?? "Uncategorized", category, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Both an unknown category and a category with no visible user objects lead to the
            // same error result.
            if (!proxies.Any())
            {
                return new ExplorerResult
                {
                    Action = "open_category",
                    Category = category,
                    Error = $"Category '{category}' not found or has no user objects."
                };
            }

            // Each SubcategoryInfo pairs a subcategory name with its own count. Grouping is
            // case-sensitive and ordering ignores case, as in ListCategories.
            var subcategories = proxies
                .GroupBy(p => p.Desc.SubCategory ?? "General")
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .Select(sg => new SubcategoryInfo
                {
                    Name = sg.Key,
                    UserObjectCount = sg.Count()
                })
                .ToList();

            Log.Debug($"[UserObjectsExplorerService] Category '{category}' has {subcategories.Count} subcategories");

            return new ExplorerResult
            {
                Action = "open_category",
                Category = category,
                Subcategories = subcategories
            };
        }

        private ExplorerResult OpenSubcategory(string category, string subcategory)
        {
            Log.Debug($"[UserObjectsExplorerService] Opening subcategory '{category}/{subcategory}'");

            // The same null fallbacks as ListCategories are applied to both keys. Entries are then
            // sorted by display name, ignoring case.
            var proxies = GetUserObjectProxies()
                .Where(p =>
                    string.Equals(p.Desc.Category ?? "Uncategorized", category, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(p.Desc.SubCategory ?? "General", subcategory, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Desc.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!proxies.Any())
            {
                return new ExplorerResult
                {
                    Action = "open_subcategory",
                    Category = category,
                    Subcategory = subcategory,
                    Error = $"Subcategory '{subcategory}' in category '{category}' not found or has no user objects."
                };
            }

            // A proxy whose info cannot be built is dropped, so UserObjects can be shorter than
            // the matched proxies. The log line below reports the count actually built.
            var userObjects = new List<UserObjectInfo>();
            foreach (var proxy in proxies)
            {
                var info = BuildUserObjectInfo(proxy);
                if (info != null)
                    userObjects.Add(info);
            }

            Log.Debug($"[UserObjectsExplorerService] Subcategory '{category}/{subcategory}' has {userObjects.Count} user objects");

            return new ExplorerResult
            {
                Action = "open_subcategory",
                Category = category,
                Subcategory = subcategory,
                UserObjects = userObjects
            };
        }

        /// <summary>
        /// A proxy with no System.Type is treated as a user object. Hidden and obsolete entries are
        /// excluded so that they never appear in counts or listings.
        /// </summary>
        private List<IGH_ObjectProxy> GetUserObjectProxies()
        {
            return Instances.ComponentServer.ObjectProxies
                .Where(p => p.Type == null)       // user objects have no System.Type
                .Where(p => p.Exposure != GH_Exposure.hidden)
                .Where(p => !p.Obsolete)
                .ToList();
        }

        private UserObjectInfo BuildUserObjectInfo(IGH_ObjectProxy proxy)
        {
            try
            {
                string name = proxy.Desc.Name ?? string.Empty;
                string category = proxy.Desc.Category ?? "Uncategorized";
                // The category passed here carries the same "Uncategorized" fallback used when
                // grouping.
                string qualifiedName = _locator.GetDisambiguatedComponentName(name, category);

                string inputs = null;
                string outputs = null;

                // A throwaway instance is created only to read its parameter names. Any failure
                // here leaves Inputs and Outputs null while the entry is still returned.
                try
                {
                    var instance = proxy.CreateInstance();
                    // An instance that is not an IGH_Component keeps null Inputs and Outputs.
                    if (instance is IGH_Component comp)
                    {
                        // Parameter names are joined in order with ", ", so a component with
                        // inputs A and B reports "A, B".
                        inputs = string.Join(", ", comp.Params.Input.Select(p => p.Name));
                        outputs = string.Join(", ", comp.Params.Output.Select(p => p.Name));
                    }
                    (instance as IDisposable)?.Dispose();
                }
                catch { /* leave null on failure */ }

                // Description is passed through as-is and may be null.
                return new UserObjectInfo
                {
                    Name = name,
                    QualifiedName = qualifiedName,
                    Description = proxy.Desc.Description,
                    Inputs = inputs,
                    Outputs = outputs
                };
            }
            catch (Exception ex)
            {
                Log.Debug($"[UserObjectsExplorerService] Error building info for user object: {ex.Message}");
                // Returning null tells OpenSubcategory to skip this proxy.
                return null;
            }
        }

        /// <summary>
        /// One entry of the list_categories result: a category name, its user-object count and its
        /// sorted subcategory names.
        /// </summary>
        public class CategoryInfo
        {
            public string Name { get; set; } = string.Empty;
            public int UserObjectCount { get; set; }
            public List<string> Subcategories { get; set; } = new List<string>();
        }

        public class SubcategoryInfo
        {
            public string Name { get; set; } = string.Empty;
            public int UserObjectCount { get; set; }
        }

        public class UserObjectInfo
        {
            public string Name { get; set; } = string.Empty;
            public string QualifiedName { get; set; } = string.Empty;
            public string Description { get; set; }
            public string Inputs { get; set; }
            public string Outputs { get; set; }
        }

        /// <summary>
        /// One shape serves every action, and only the fields that action fills are set. Newtonsoft
        /// writes the unset lists and strings as null by default.
        /// </summary>
        public class ExplorerResult
        {
            public string Action { get; set; } = string.Empty;
            public string Category { get; set; }
            public string Subcategory { get; set; }
            public string Error { get; set; }
            public List<CategoryInfo> Categories { get; set; }
            public List<SubcategoryInfo> Subcategories { get; set; }
            public List<UserObjectInfo> UserObjects { get; set; }
        }
    }
}
