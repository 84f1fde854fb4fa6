using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;

namespace Raven.Core.Services;

/// <summary>
/// Lists the components and parameters one loaded add-on registers with the Grasshopper component
/// server, building a catalog entry for each one that survives the assembly and visibility filters.
/// </summary>
public class PluginComponentCatalogService
{
    // Cache for assembly validation to avoid repeatedly checking the same assembly
    // This significantly improves performance when processing multiple proxies from the same plugin
    private static readonly Dictionary<string, bool> _assemblyValidationCache = new();

    private readonly ComponentLocatorService _componentLocatorService;

    public PluginComponentCatalogService()
    {
        _componentLocatorService = new ComponentLocatorService();
    }

    /// <summary>
    /// Never throws for a missing or empty plugin. It returns a result whose Errors list explains
    /// why, with Items empty and both counts zero.
    /// </summary>
    public PluginComponentCatalogResult BuildCatalogForPlugin(Guid pluginGuid)
    {
        var result = new PluginComponentCatalogResult
        {
            PluginId = pluginGuid.ToString()
        };

        // Only libraries loaded in this session are listed, so an add-on that is installed but
        // failed to load is reported as not installed.
        var library = Grasshopper.Instances.ComponentServer.Libraries.FirstOrDefault(lib => lib.Id == pluginGuid);
        if (library == null)
        {
            result.Errors = new List<string> { "Plugin is not installed or not currently loaded." };
            return result;
        }

        result.PluginName = library.Name;
        result.PluginDescription = library.Description;

        var proxies = Grasshopper.Instances.ComponentServer.ObjectProxies
            .Where(p => p.LibraryGuid == pluginGuid)
            .ToList();

        if (!proxies.Any())
        {
            result.Errors = new List<string> { "No Grasshopper components or parameters were found for this plugin." };
            return result;
        }

        var components = new List<ComponentCatalogEntry>();
        var parameters = new List<ComponentCatalogEntry>();
        var errors = new List<string>();


        // A failure in one proxy is recorded in errors and the loop moves on, so a single broken
        // component never prevents the rest of the catalog from being built.
        foreach (var proxy in proxies)
        {
            var descriptionRecord = proxy.Desc;
            var name = descriptionRecord?.Name ?? proxy.Guid.ToString();
            
            // Skip proxies that might have assembly issues before trying to create instances
            if (ShouldSkipProxyDueToAssemblyIssues(proxy))
            {
                Log.Debug($"[PluginComponentCatalogService] Skipping proxy '{name}' due to potential assembly issues");
                errors.Add($"Skipped '{name}': Potential assembly resolution issues");
                continue;
            }
            
            // Proxy description values are used only when the live instance leaves the matching
            // field null or blank, following the rules in Normalize and the ?? chains.
            var fallbackName = descriptionRecord?.Name;
            var fallbackCategory = descriptionRecord?.Category;
            var fallbackSubcategory = descriptionRecord?.SubCategory;
            var fallbackDescription = descriptionRecord?.Description;

            object? instance = null;
            try
            {
                instance = proxy.CreateInstance();
                if (instance is IGH_Component component)
                {
                    // A skipped component or param leaves no entry in errors, unlike assembly and
                    // construction failures, so it disappears from the result without any trace.
                    if (ShouldSkipComponent(component)) continue;
                    components.Add(BuildComponentEntry(component, fallbackName, fallbackCategory, fallbackSubcategory, fallbackDescription));
                }
                else if (instance is IGH_Param param)
                {
                    if (ShouldSkipParam(param)) continue;
                    parameters.Add(BuildParameterEntry(param, fallbackName, fallbackCategory, fallbackSubcategory, fallbackDescription));
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[PluginComponentCatalogService] Failed to process proxy '{name}': {ex.Message}");
                errors.Add($"Failed to process '{name}': {ex.Message}");
                // Continue processing remaining proxies instead of failing completely
            }
            finally
            {
                // Runs even on continue or after an exception, so every instance this loop creates
                // is disposed before the next proxy is processed.
                if (instance is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
        }

        // Sorting is case-insensitive by category, then subcategory, then name. Components all
        // come before parameters in Items, and each group is sorted separately.
        components = components
            .OrderBy(c => c.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Subcategory, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        parameters = parameters
            .OrderBy(p => p.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Subcategory, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        result.Items.AddRange(components);
        result.Items.AddRange(parameters);

        result.ComponentCount = components.Count;
        result.ParamCount = parameters.Count;

        // Errors stays null when nothing failed, and the JSON setting then omits the errors key
        // entirely instead of writing an empty array.
        if (errors.Count > 0)
        {
            result.Errors = errors;
        }

        return result;
    }

    private ComponentCatalogEntry BuildComponentEntry(IGH_Component component, string? fallbackName, string? fallbackCategory, string? fallbackSubcategory, string? fallbackDescription)
    {
        // The component's name comes before its nickname, unlike BuildParameterEntry, where a null
        // Name falls back to NickName before the proxy name.
        var name = component.Name ?? fallbackName ?? "Unnamed";
        var category = Normalize(component.Category, fallbackCategory);
        var subcategory = Normalize(component.SubCategory, fallbackSubcategory);

        var entry = new ComponentCatalogEntry
        {
            Name = name,
            NickName = component.NickName ?? string.Empty,
            QualifiedName = BuildQualifiedName(category, name),
            Category = category,
            Subcategory = subcategory,
            Kind = "Component",
            ComponentGuid = component.ComponentGuid.ToString(),
            Description = component.Description ?? fallbackDescription ?? string.Empty,
            Inputs = BuildPortInfo(component.Params?.Input),
            Outputs = BuildPortInfo(component.Params?.Output)
        };

        return entry;
    }

    private ComponentCatalogEntry BuildParameterEntry(IGH_Param param, string? fallbackName, string? fallbackCategory, string? fallbackSubcategory, string? fallbackDescription)
    {
        // A param entry has no ComponentGuid, Inputs or Outputs, so those keys are left out of the
        // JSON because their values are null.
        var name = param.Name ?? param.NickName ?? fallbackName ?? "Unnamed";
        var category = Normalize(param.Category, fallbackCategory);
        var subcategory = Normalize(param.SubCategory, fallbackSubcategory);

        var entry = new ComponentCatalogEntry
        {
            Name = name,
            NickName = param.NickName ?? string.Empty,
            QualifiedName = BuildQualifiedName(category, name),
            Category = category,
            Subcategory = subcategory,
            Kind = "Param",
            Description = param.Description ?? fallbackDescription ?? string.Empty
        };

        return entry;
    }

    /// <summary>
    /// A null port list becomes an empty list, so component entries always serialize Inputs and
    /// Outputs, even when those arrays are empty.
    /// </summary>
    private static List<PortInfo> BuildPortInfo(IEnumerable<IGH_Param>? parameters)
    {
        if (parameters == null)
        {
            return new List<PortInfo>();
        }

        return parameters
            .Select(p => new PortInfo
            {
                Name = p.Name ?? string.Empty,
                Description = p.Description ?? string.Empty,
                Optional = p.Optional
            })
            .ToList();
    }

    /// <summary>
    /// A primary value that is only whitespace counts as missing. The fallback, however, is
    /// returned as given, blank or not, and null becomes an empty string.
    /// </summary>
    private static string Normalize(string? primary, string? fallback)
    {
        if (!string.IsNullOrWhiteSpace(primary))
        {
            return primary;
        }

        return fallback ?? string.Empty;
    }

    /// <summary>
    /// For example, category "Mesh" and name "Smooth" give "Mesh.Smooth". A blank category gives
    /// just "Smooth".
    /// </summary>
    private static string BuildQualifiedName(string category, string name)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return name;
        }

        return $"{category}.{name}";
    }

    private static bool ShouldSkipComponent(IGH_Component component)
    {
        if (component == null) return true;
        
        // Don't filter based on Platform.Visible - third-party components might not set this properly
        // Only check for explicit hiding via Exposure
        if (component.Exposure == GH_Exposure.hidden) return true;
        
        return ShouldSkipObject(component);
    }

    private static bool ShouldSkipParam(IGH_Param param)
    {
        if (param == null) return true;
        
        // Don't filter based on Platform.Visible - third-party components might not set this properly
        // Only check for explicit hiding via Exposure
        if (param.Exposure == GH_Exposure.hidden) return true;
        
        return ShouldSkipObject(param);
    }

    /// <summary>
    /// Checks if a proxy should be skipped due to potential assembly resolution issues.
    /// This prevents crashes when trying to create instances of components from problematic assemblies.
    /// Uses caching to avoid repeatedly checking the same assembly, improving performance.
    /// </summary>
    private static bool ShouldSkipProxyDueToAssemblyIssues(IGH_ObjectProxy proxy)
    {
        // A proxy whose type or assembly cannot be resolved is skipped outright, and the result is
        // not cached.
        if (proxy?.Type?.Assembly == null)
            return true;

        var assembly = proxy.Type.Assembly;
        
        // Create a cache key from assembly information
        var assemblyKey = assembly.FullName ?? assembly.Location ?? proxy.Type.FullName ?? string.Empty;
        
        // Check cache first
        if (_assemblyValidationCache.TryGetValue(assemblyKey, out var cachedResult))
        {
            return cachedResult;
        }
        
        try
        {
            // Touch basic assembly metadata; failures here mean the assembly can't be used safely
            _ = assembly.FullName;
            assembly.GetName();
            
            var location = assembly.Location;
            if (!string.IsNullOrEmpty(location) && !assembly.GlobalAssemblyCache)
            {
                // This is a case-insensitive substring match on the whole path, so any folder
                // whose name contains "temp" or "cache" anywhere in its path causes the assembly
                // to be skipped.
                if (location.IndexOf("Temp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    location.IndexOf("Cache", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return CacheResult(assemblyKey, true); // Skip temp/cache assemblies
                }
                
                // Check if the file actually exists before trying to access it
                if (!File.Exists(location))
                {
                    return CacheResult(assemblyKey, true); // Skip missing files
                }
            }
            
            // Creating an instance surfaces missing dependencies and load errors before catalog building
            try
            {
                // The load-related exception types listed below mark the assembly as skipped. Any
                // other exception is the component's own constructor failing: it says nothing of
                // the assembly, so nothing is cached and the catalog loop reports that component.
                var instance = proxy.CreateInstance();
                if (instance is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            catch (FileNotFoundException)
            {
                return CacheResult(assemblyKey, true); // Skip assemblies with missing dependencies
            }
            catch (FileLoadException)
            {
                return CacheResult(assemblyKey, true); // Skip assemblies with load errors
            }
            catch (BadImageFormatException)
            {
                return CacheResult(assemblyKey, true); // Skip corrupted assemblies
            }
            catch (TypeLoadException)
            {
                return CacheResult(assemblyKey, true); // Skip assemblies with type load errors
            }
            catch (ReflectionTypeLoadException)
            {
                return CacheResult(assemblyKey, true); // Skip assemblies with reflection type load errors
            }
            catch (SecurityException)
            {
                return CacheResult(assemblyKey, true); // Skip assemblies with security issues
            }
            catch (UnauthorizedAccessException)
            {
                return CacheResult(assemblyKey, true); // Skip assemblies with access issues
            }
            catch (Exception)
            {
                return false;
            }
        }
        catch
        {
            // If we can't validate the assembly, skip it to be safe
            // This prevents crashes when assembly info is corrupted or inaccessible
            return CacheResult(assemblyKey, true);
        }
        
        // Valid assembly - cache the result
        return CacheResult(assemblyKey, false);
    }
    
    /// <summary>
    /// Caches the assembly validation result and returns it.
    /// </summary>
    private static bool CacheResult(string key, bool shouldSkip)
    {
        // Prevent unbounded cache growth - clear cache if it gets too large
        if (_assemblyValidationCache.Count > 500)
        {
            _assemblyValidationCache.Clear();
        }
        
        _assemblyValidationCache[key] = shouldSkip;
        return shouldSkip;
    }

    /// <summary>
    /// Filters out script, obsolete and otherwise unwanted objects.
    /// </summary>
    private static bool ShouldSkipObject(IGH_DocumentObject obj)
    {
        try
        {
            // Skip all script/custom components
            var type = obj.GetType();
            // Matches "Script" in the type name, its full name including the namespace, or the
            // direct base type name. A namespace containing "Script" therefore hides every type in
            // it.
            if (type.Name?.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.FullName?.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.BaseType?.Name?.IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Check for obsolete components
            var obsoleteProperty = type.GetProperty("Obsolete") ?? type.GetProperty("IsObsolete");
            if (obsoleteProperty != null && obsoleteProperty.PropertyType == typeof(bool))
            {
                var obsoleteValue = obsoleteProperty.GetValue(obj);
                bool isObsolete = obsoleteValue is bool ? (bool)obsoleteValue : false;
                if (isObsolete)
                {
                    return true;
                }
            }

            // Check name/nickname for "obsolete"
            var name = (obj as IGH_Component)?.Name ?? (obj as IGH_Param)?.Name ?? string.Empty;
            var nickname = (obj as IGH_Component)?.NickName ?? (obj as IGH_Param)?.NickName ?? string.Empty;
            // Matching is on substrings, so a name like "NonObsoleteSolver" is hidden too.
            if (name?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                nickname?.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        catch
        {
            // If obsolete check fails, allow component (better to show than hide incorrectly)
        }

        return false;
    }

}

public class PluginComponentCatalogResult
{
    [JsonProperty("pluginId")]
    public string PluginId { get; set; } = string.Empty;

    [JsonProperty("pluginName", NullValueHandling = NullValueHandling.Ignore)]
    public string? PluginName { get; set; }

    [JsonProperty("pluginDescription", NullValueHandling = NullValueHandling.Ignore)]
    public string? PluginDescription { get; set; }

    /// <summary>
    /// Read-only list that is filled by AddRange. It always serializes, as an empty array when
    /// nothing was added.
    /// </summary>
    [JsonProperty("items")]
    public List<ComponentCatalogEntry> Items { get; } = new();

    [JsonProperty("componentCount")]
    public int ComponentCount { get; set; }

    [JsonProperty("paramCount")]
    public int ParamCount { get; set; }

    [JsonProperty("errors", NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? Errors { get; set; }
}

public class ComponentCatalogEntry
{
    [JsonProperty("Name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("NickName")]
    public string NickName { get; set; } = string.Empty;

    [JsonProperty("QualifiedName")]
    public string QualifiedName { get; set; } = string.Empty;

    [JsonProperty("Category")]
    public string Category { get; set; } = string.Empty;

    [JsonProperty("Subcategory")]
    public string Subcategory { get; set; } = string.Empty;

    /// <summary>
    /// Set only to "Component" or "Param" by the builders in the catalog service.
    /// </summary>
    [JsonProperty("Kind")]
    public string Kind { get; set; } = string.Empty; // Component or Param

    [JsonProperty("ComponentGuid", NullValueHandling = NullValueHandling.Ignore)]
    public string? ComponentGuid { get; set; }

    [JsonProperty("Description")]
    public string Description { get; set; } = string.Empty;

    [JsonProperty("Inputs", NullValueHandling = NullValueHandling.Ignore)]
    public List<PortInfo>? Inputs { get; set; }

    [JsonProperty("Outputs", NullValueHandling = NullValueHandling.Ignore)]
    public List<PortInfo>? Outputs { get; set; }
}

public class PortInfo
{
    [JsonProperty("Name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("Description")]
    public string Description { get; set; } = string.Empty;

    [JsonProperty("Optional")]
    public bool Optional { get; set; }
}
