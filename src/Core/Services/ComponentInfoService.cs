using Grasshopper.Kernel;
using Grasshopper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.Security;

namespace Raven.Core.Services
{
    /// <summary>
    /// Every public method returns the same plain-text format. Each block holds a display name,
    /// then "In:" and "Out:" lines with comma-separated parameter names, and blocks are separated
    /// by a blank line.
    /// </summary>
    public class ComponentInfoService
    {
        /// <summary>
        /// Parsed component name with optional category and subcategory.
        /// </summary>
        private class ParsedComponentName
        {
            public string Category { get; set; }
            public string SubCategory { get; set; }
            public string ComponentName { get; set; } = string.Empty;
            public string OriginalInput { get; set; } = string.Empty;
        }

        /// <summary>
        /// Parse a component type string into category.subcategory.componentName format.
        /// Supports formats: "Surface", "Params.Curve", "Params.Param Curve", "Params.Mesh.Create Mesh"
        /// </summary>
        /// <param name="componentType">The component type string to parse</param>
        /// <returns>ParsedComponentName with parsed elements</returns>
        private ParsedComponentName ParseComponentName(string componentType)
        {
            var result = new ParsedComponentName
            {
                OriginalInput = componentType
            };

            if (string.IsNullOrWhiteSpace(componentType))
            {
                result.ComponentName = string.Empty;
                return result;
            }

            // Split by dots to handle category.subcategory.componentName format
            var parts = componentType.Split('.');
            
            switch (parts.Length)
            {
                case 1:
                    // Simple component name only
                    result.ComponentName = parts[0].Trim();
                    break;
                case 2:
                    // Category.componentName
                    result.Category = parts[0].Trim();
                    result.ComponentName = parts[1].Trim();
                    break;
                case 3:
                    // Category.subcategory.componentName
                    result.Category = parts[0].Trim();
                    result.SubCategory = parts[1].Trim();
                    result.ComponentName = parts[2].Trim();
                    break;
                // A name that itself contains a dot can only be reached with the full three-part
                // prefix, because one or two parts would put that text into the category or
                // subcategory instead.
                default:
                    // Multiple dots - join the remaining parts as component name
                    result.Category = parts[0].Trim();
                    result.SubCategory = parts[1].Trim();
                    // Four or more parts keep the first two as category and subcategory;
                    // everything after them is rejoined with dots, so "Params.Mesh.Create.Mesh"
                    // looks for the component name "Create.Mesh".
                    result.ComponentName = string.Join(".", parts.Skip(2));
                    break;
            }

            return result;
        }
        
        /// <summary>
        /// Get component information for a specific component by name
        /// </summary>
        /// <param name="componentName">The name of the component to search for</param>
        /// <returns>Formatted component information string</returns>
        public string GetComponentInfo(string componentName)
        {
            // Blank input returns an empty string right away instead of listing every component,
            // which would otherwise happen because an empty name would match all of them.
            if (string.IsNullOrWhiteSpace(componentName))
            {
                return string.Empty;
            }

            // Parse the component name into components
            var parsedName = ParseComponentName(componentName);
            
            // If we couldn't parse a valid component name, return empty
            if (string.IsNullOrWhiteSpace(parsedName.ComponentName))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            
            foreach (var objectProxy in Instances.ComponentServer.ObjectProxies)
            {
                // First check if category and subcategory match (if specified)
                if (!string.IsNullOrWhiteSpace(parsedName.Category) && 
                    !string.Equals(objectProxy.Desc.Category, parsedName.Category, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // Skip if category doesn't match
                }
                
                if (!string.IsNullOrWhiteSpace(parsedName.SubCategory) && 
                    !string.Equals(objectProxy.Desc.SubCategory, parsedName.SubCategory, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // Skip if subcategory doesn't match
                }
                
                // Then check if component name matches
                if (!string.Equals(objectProxy.Desc.Name, parsedName.ComponentName, StringComparison.OrdinalIgnoreCase) &&
                    objectProxy.Desc.Name.IndexOf(parsedName.ComponentName, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue; // Skip if neither exact match nor contains search term
                }

                IGH_Component component;
                try
                {
                    // Proxies that produce something other than an IGH_Component, such as
                    // standalone parameters, are skipped without being logged.
                    component = objectProxy.CreateInstance() as IGH_Component;
                    if (component == null)
                    {
                        continue;
                    }
                }
                catch (Exception createEx)
                {
                    // Some components (e.g., script/C# components) may fail to instantiate in certain environments
                    // Skip them so the listing continues
                    Log.Debug($"[ComponentInfoService] Skipping component '{objectProxy.Desc?.Name}' due to instantiation error: {createEx.Message}");
                    continue;
                }

                // The same obsolete test appears in each public method, so any change to it has to
                // be made in all three places to keep their results consistent.
                bool isObsolete = false;
                try
                {
                    Type compType = component.GetType();
                    // Types whose name, full name or base type name contains "Script" skip both
                    // obsolete tests and are always listed; only the direct base type is checked,
                    // not further ancestors.
                    bool isScriptType = compType.Name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       (compType.FullName?.IndexOf("Script", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                                       (compType.BaseType?.Name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
                    
                    if (!isScriptType)
                    {
                        // The property is read by reflection and counts only when it is declared
                        // as bool; a property of another type named Obsolete is ignored.
                        var prop = compType.GetProperty("Obsolete") ?? compType.GetProperty("IsObsolete");
                        if (prop != null && prop.PropertyType == typeof(bool))
                        {
                            object value = prop.GetValue(component);
                            if (value is bool b && b)
                            {
                                isObsolete = true;
                            }
                        }
                        
                        if (!isObsolete)
                        {
                            // A component is also treated as obsolete when its name or nickname
                            // contains "obsolete" in any letter case, even when the flag property
                            // reads false.
                            if ((component.Name?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                                (component.NickName?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
                            {
                                isObsolete = true;
                            }
                        }
                    }
                }
                catch 
                {
                }

                if (isObsolete)
                {
                    (component as IDisposable)?.Dispose();
                    continue;
                }

                // The finally block disposes the instance even if reading its parameters throws;
                // the exception still leaves the method, and text already appended for earlier
                // components is lost.
                try
                {
                    // This walks every proxy on the server again, so the cost of each listed
                    // component grows with the whole library size.
                    string displayName = GetDisambiguatedComponentName(component.Name, component.Category);
                    sb.AppendLine(displayName);
                    var inputs = component.Params.Input.Select(p => p.Name);
                    sb.Append("In:");
                    sb.AppendLine(string.Join(",", inputs));

                    var outputs = component.Params.Output.Select(p => p.Name);
                    sb.Append("Out:");
                    sb.AppendLine(string.Join(",", outputs));
                    sb.AppendLine();
                }
                finally
                {
                    (component as IDisposable)?.Dispose();
                }
            }
            

            // Each block ends with a blank line, so TrimEnd removes the trailing separator. When
            // nothing matches, the result is an empty string, the same as for blank input.
            return sb.ToString().TrimEnd();
        }
        
        /// <summary>
        /// Get disambiguated component name using the simplest unique format.
        /// Format options: "ComponentName" (if unique), "Category.ComponentName"
        /// </summary>
        /// <param name="componentName">The original component name</param>
        /// <param name="category">The component's category</param>
        /// <returns>The simplest unique component name</returns>
        private string GetDisambiguatedComponentName(string componentName, string category)
        {
            // Check if there are multiple components with the same name
            var componentsWithSameName = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            
            // Collect all components with the same name and their categories
            foreach (var objectProxy in Instances.ComponentServer.ObjectProxies)
            {
                string name = objectProxy.Desc.Name;
                string cat = objectProxy.Desc.Category;
                
                // Proxies without a name or category are left out of the duplicate count, so they
                // never cause another component to get a prefix.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(cat))
                    continue;
                    
                if (!componentsWithSameName.ContainsKey(name))
                {
                    componentsWithSameName[name] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                
                componentsWithSameName[name].Add(cat);
            }
            
            // If there are multiple components with the same name, include category
            if (componentsWithSameName.TryGetValue(componentName, out var categories))
            {
                // A category prefix is added only when the same name, ignoring case, appears under
                // more than one category. Two components with the same name in one category keep
                // the bare name and cannot be told apart.
                if (categories.Count > 1 && categories.Contains(category, StringComparer.OrdinalIgnoreCase))
                {
                    return $"{category}.{componentName}";
                }
            }
            
            // If no disambiguation needed, return original name
            return componentName;
        }
        
        /// <summary>
        /// Get all component information filtered by category and optional subcategory names.
        /// </summary>
        public string GetComponentsInfo(IEnumerable<string> categoryNames, IEnumerable<string> subCategoryNames)
        {
            // Null or empty sequences mean no filter. A list made up only of blank entries still
            // produces an empty set, which matches no category, so the result is empty.
            var categoryNameSet = categoryNames != null && categoryNames.Any()
                ? new HashSet<string>(categoryNames.Where(c => !string.IsNullOrWhiteSpace(c)), StringComparer.OrdinalIgnoreCase)
                : null;
            
            var subCategoryNameSet = subCategoryNames != null && subCategoryNames.Any()
                ? new HashSet<string>(subCategoryNames.Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase)
                : null;

            var sb = new StringBuilder();
            foreach (var objectProxy in Instances.ComponentServer.ObjectProxies)
            {
                // Set membership is an exact match, ignoring case; category names are not searched
                // for partial text here, unlike component names.
                if (categoryNameSet != null && !categoryNameSet.Contains(objectProxy.Desc.Category))
                {
                    continue;
                }
                
                if (subCategoryNameSet != null && !subCategoryNameSet.Contains(objectProxy.Desc.SubCategory))
                    continue;

                IGH_Component component;
                try
                {
                    component = objectProxy.CreateInstance() as IGH_Component;
                    if (component == null)
                    {
                        continue;
                    }
                }
                catch (Exception createEx)
                {
                    // Some components (e.g., script/C# components) may fail to instantiate in certain environments
                    // Skip them so the listing continues
                    Log.Debug($"[ComponentInfoService] Skipping component '{objectProxy.Desc?.Name}' due to instantiation error: {createEx.Message}");
                    continue;
                }

                bool isObsolete = false;
                try
                {
                    Type compType = component.GetType();
                    bool isScriptType = compType.Name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       (compType.FullName?.IndexOf("Script", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                                       (compType.BaseType?.Name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
                    
                    if (!isScriptType)
                    {
                        var prop = compType.GetProperty("Obsolete") ?? compType.GetProperty("IsObsolete");
                        if (prop != null && prop.PropertyType == typeof(bool))
                        {
                            object value = prop.GetValue(component);
                            if (value is bool b && b)
                            {
                                isObsolete = true;
                            }
                        }
                        
                        if (!isObsolete)
                        {
                            if ((component.Name?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                                (component.NickName?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
                            {
                                isObsolete = true;
                            }
                        }
                    }
                }
                catch 
                {
                }

                if (isObsolete)
                {
                    (component as IDisposable)?.Dispose();
                    continue;
                }

                try
                {
                    string displayName = GetDisambiguatedComponentName(component.Name, component.Category);
                    
                    sb.AppendLine(displayName);
                    var inputs = component.Params.Input.Select(p => p.Name);
                    sb.Append("In:");
                    sb.AppendLine(string.Join(",", inputs));

                    var outputs = component.Params.Output.Select(p => p.Name);
                    sb.Append("Out:");
                    sb.AppendLine(string.Join(",", outputs));
                    sb.AppendLine();
                }
                finally
                {
                    (component as IDisposable)?.Dispose();
                }
            }
            

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns component information filtered by exact category and subcategory match.
        /// </summary>
        /// <param name="category">The exact category name (or empty for all categories)</param>
        /// <param name="subCategory">The exact subcategory name (or empty for all subcategories)</param>
        /// <returns>Formatted component information string</returns>
        public string GetComponentsInContext(string category, string subCategory)
        {
            var sb = new StringBuilder();
            // Unlike GetComponentInfo, this method never looks at component names. With both
            // arguments blank it lists every instantiable, non-obsolete component.
            foreach (var objectProxy in Grasshopper.Instances.ComponentServer.ObjectProxies)
            {
                // Strict match category and subcategory
                if (!string.IsNullOrWhiteSpace(category) &&
                    !string.Equals(objectProxy.Desc.Category, category, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // exact category match required when provided
                }
                
                if (!string.IsNullOrWhiteSpace(subCategory) &&
                    !string.Equals(objectProxy.Desc.SubCategory, subCategory, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // exact subcategory match required when provided
                }

                IGH_Component component;
                try
                {
                    component = objectProxy.CreateInstance() as IGH_Component;
                    if (component == null)
                    {
                        continue;
                    }
                }
                catch (Exception createEx)
                {
                    // Some components (e.g., script/C# components) may fail to instantiate in certain environments
                    // Skip them so the listing continues
                    Log.Debug($"[ComponentInfoService] Skipping component '{objectProxy.Desc?.Name}' due to instantiation error: {createEx.Message}");
                    continue;
                }

                // Determine obsolete state
                bool isObsolete = false;
                try
                {
                    Type compType = component.GetType();
                    bool isScriptType = compType.Name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       (compType.FullName?.IndexOf("Script", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                                       (compType.BaseType?.Name.IndexOf("Script", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
                    
                    if (!isScriptType)
                    {
                        var prop = compType.GetProperty("Obsolete") ?? compType.GetProperty("IsObsolete");
                        if (prop != null && prop.PropertyType == typeof(bool))
                        {
                            object value = prop.GetValue(component);
                            if (value is bool b && b)
                            {
                                isObsolete = true;
                            }
                        }
                        
                        if (!isObsolete)
                        {
                            if ((component.Name?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                                (component.NickName?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
                            {
                                isObsolete = true;
                            }
                        }
                    }
                }
                catch 
                {
                }

                if (isObsolete)
                {
                    (component as IDisposable)?.Dispose();
                    continue;
                }

                try
                {
                    string displayName = GetDisambiguatedComponentName(component.Name, component.Category);

                    sb.AppendLine(displayName);
                    var inputs = component.Params.Input.Select(p => p.Name);
                    sb.Append("In:");
                    sb.AppendLine(string.Join(",", inputs));

                    var outputs = component.Params.Output.Select(p => p.Name);
                    sb.Append("Out:");
                    sb.AppendLine(string.Join(",", outputs));
                    sb.AppendLine();
                }
                finally
                {
                    (component as IDisposable)?.Dispose();
                }
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns true if the component proxy should be skipped due to assembly loading issues
        /// such as missing files or incompatible binaries.
        /// </summary>
        private static bool ShouldSkipProxyDueToAssemblyIssues(IGH_ObjectProxy proxy)
        {
            try
            {
                if (proxy == null) return true;

                Type type = proxy.Type;
                if (type == null) return true;

                // Reading the assembly can itself trigger loading, which is why this whole check
                // runs inside an outer catch.
                Assembly asm = type.Assembly; // may trigger loading
                if (asm == null) return true;

                string location = asm.Location;

                // If the assembly has a physical path, ensure it exists
                if (!string.IsNullOrEmpty(location) && !File.Exists(location))
                {
                    return true;
                }

                // Force metadata load so binary/version issues surface here
                _ = asm.FullName;
                var asmName = asm.GetName();

                // Attempt to instantiate to validate type load and dependency resolution
                try
                {
                    // Instantiating the component is the final test, and the instance is thrown
                    // away right after. Only load, format and access failures mark the proxy for
                    // skipping here; other exceptions fall through to the outer catch, which skips
                    // it as well.
                    var instance = proxy.CreateInstance();
                    (instance as IDisposable)?.Dispose();
                }
                catch (Exception ex) when (ex is FileNotFoundException 
                                         || ex is FileLoadException 
                                         || ex is BadImageFormatException 
                                         || ex is TypeLoadException 
                                         || ex is ReflectionTypeLoadException 
                                         || ex is SecurityException 
                                         || ex is UnauthorizedAccessException)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                // If anything unexpected happens, skip this component to be safe
                return true;
            }
        }
        
    }
}
