using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Raven.Core.Dto;

namespace Raven.Core.Services
{
    /// <summary>
    /// Lists the component tabs (categories) and their panels (subcategories) from the component
    /// server. Ids are slugs the front end sends back: "params" for a category and
    /// "params-geometry" for a subcategory; GetComponentsInfo maps them back to names through
    /// this same listing.
    /// </summary>
    public class ComponentCategoryService
    {
        public string GetComponentCategoriesAsJson()
        {
            return JsonConvert.SerializeObject(GetComponentCategories());
        }

        /// <summary>
        /// Categories and their subcategories in alphabetical order, each listed once (names
        /// compared without regard to case). Hidden and obsolete proxies are left out, as they
        /// have no place on a tab.
        /// </summary>
        public List<CategoryDto> GetComponentCategories()
        {
            var proxies = Instances.ComponentServer.ObjectProxies
                .Where(p => p?.Desc != null && !string.IsNullOrWhiteSpace(p.Desc.Category))
                .Where(p => p.Exposure != GH_Exposure.hidden && !p.Obsolete);

            return proxies
                .GroupBy(p => p.Desc.Category, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var categorySlug = Slugify(g.Key);
                    return new CategoryDto
                    {
                        Id = categorySlug,
                        Name = g.Key,
                        Subgroups = g
                            .Select(p => p.Desc.SubCategory)
                            .Where(s => !string.IsNullOrEmpty(s))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                            .Select(s => new SubgroupDto { Id = categorySlug + "-" + Slugify(s!), Name = s! })
                            .ToList()
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Lowercase letters and digits; every other run of characters becomes one '-'.
        /// "Maths" gives "maths", "Vector / Grid" gives "vector-grid".
        /// </summary>
        private static string Slugify(string name)
        {
            var sb = new StringBuilder();
            foreach (var c in name.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-')
                    sb.Append('-');
            }
            return sb.ToString().Trim('-');
        }
    }
}
