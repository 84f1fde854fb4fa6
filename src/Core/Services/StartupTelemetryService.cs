/*
 * Gathers details about the running Rhino and Grasshopper session into a string-keyed dictionary
 * and posts it once to a telemetry endpoint on a background task. TriggerQuietly runs
 * CollectPayload and then SendPreparedPayloadAsync inside Task.Run, and any exception from either
 * is swallowed, so plugin load is not held up or interrupted. Each field comes from its own
 * SafeGet helper, which returns an empty string (or "[]" for the two JSON list fields) when its
 * lookup throws, so one failing probe does not lose the rest of the payload. GetTelemetryPayload
 * and GetTelemetryPayloadAsJson return the same collected dictionary without sending it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;

namespace Raven.Core.Services
{
    /// <summary>
    /// Fire-and-forget startup telemetry.
    /// Call <see cref="TriggerQuietly"/> once during plugin load.
    /// </summary>
    public static class StartupTelemetryService
    {
        /// <summary>
        /// Starts non-blocking telemetry and runs it off the calling thread.
        /// </summary>
        public static void TriggerQuietly()
        {
            // The returned task is discarded, so the caller returns at once; collecting the
            // payload and sending it both happen on a thread-pool thread.
            _ = Task.Run(async () =>
            {
                // The empty catch keeps any exception from collection or sending from faulting the
                // discarded task.
                try
                {
                    await SendPreparedPayloadAsync(CollectPayload());
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Keys are case-insensitive and every value is a string; the two library lists are already
        /// serialized to JSON arrays, so the payload stays a flat string map. The OS and .NET
        /// entries read RuntimeInformation directly, without a per-field guard.
        /// </summary>
        private static Dictionary<string, string> CollectPayload()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["RhinoVersion"] = SafeGetRhinoVersion(),
                ["GrasshopperVersion"] = SafeGetGrasshopperVersion(),
                ["Platform"] = SafeGetPlatform(),
                ["OSArchitecture"] = RuntimeInformation.OSArchitecture.ToString(),
                ["OSDescription"] = RuntimeInformation.OSDescription,
                ["MachineId"] = SafeGetHashedMachineId(),
                ["InstallId"] = SafeGetInstallId(),
                ["UserId"] = SafeGetHashedUserId(),
                [".NETVersion"] = RuntimeInformation.FrameworkDescription,
                ["RavenVersion"] = SafeGetRavenVersion(),
                ["GrasshopperLibraries"] = SafeGetGrasshopperLibrariesJson(),
                ["RhinoPlugins"] = SafeGetRhinoPluginsJson()
            };
        }

        /// <summary>
        /// Returns the telemetry payload collected by Raven in memory.
        /// This does not send anything and works without auth.
        /// </summary>
        public static Dictionary<string, string> GetTelemetryPayload()
        {
            // Catches what the per-field guards do not cover, such as the unguarded
            // RuntimeInformation reads, and returns an empty dictionary instead.
            try
            {
                return CollectPayload();
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns the exact telemetry payload as JSON for inspection/debugging.
        /// </summary>
        public static string GetTelemetryPayloadAsJson(bool indented = false)
        {
            // Serializes the same dictionary that TriggerQuietly would send, so the output shows
            // the exact keys and values.
            return JsonConvert.SerializeObject(
                GetTelemetryPayload(),
                indented ? Formatting.Indented : Formatting.None);
        }

        private static string SafeGetToken()
        {
            // Yields an empty string both when no token is stored and when reading the settings
            // file throws.
            try { return TokenManager.GetToken() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string SafeGetRhinoVersion()
        {
            try
            {
                // Three sources are tried in order: RhinoApp.VersionString as is, then
                // RhinoApp.ExeVersion prefixed with "Rhino ", then the RhinoCommon assembly
                // version prefixed with "RhinoCommon ", so the prefix shows which source answered.
                // The properties are looked up by reflection, so one that the loaded RhinoCommon
                // lacks yields null and the next source is tried.
                var rhinoAppType = typeof(Rhino.RhinoApp);

                // Preferred when available: full display string for Rhino release.
                PropertyInfo versionString = rhinoAppType.GetProperty("VersionString", BindingFlags.Public | BindingFlags.Static);
                if (versionString != null)
                {
                    if (versionString.GetValue(null) is string displayVersion && !string.IsNullOrWhiteSpace(displayVersion))
                        return displayVersion;
                }

                PropertyInfo exeVersion = rhinoAppType.GetProperty("ExeVersion", BindingFlags.Public | BindingFlags.Static);
                if (exeVersion != null)
                {
                    // For example, an ExeVersion of 8 gives "Rhino 8"; a blank result falls
                    // through to the assembly version.
                    string exe = exeVersion.GetValue(null)?.ToString();
                    if (!string.IsNullOrWhiteSpace(exe))
                        return string.Concat("Rhino ", exe);
                }

                Version v = rhinoAppType.Assembly.GetName().Version;
                if (v != null)
                    return "RhinoCommon " + v;

                return string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string SafeGetGrasshopperVersion()
        {
            try
            {
                Assembly asm = typeof(Grasshopper.Kernel.GH_Document).Assembly;
                var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                    return info.InformationalVersion;

                Version v = asm.GetName().Version;
                return v != null ? v.ToString() : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string SafeGetRavenVersion()
        {
            try
            {
                // Same lookup as for Grasshopper, applied to the assembly that contains this
                // class.
                Assembly asm = typeof(StartupTelemetryService).Assembly;
                var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                    return info.InformationalVersion;

                Version v = asm.GetName().Version;
                return v != null ? v.ToString() : string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string SafeGetPlatform()
        {
            try
            {
                // The first matching platform wins; a platform matching none gives "Unknown",
                // while the empty string is kept for a thrown exception.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macOS";
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "Windows";
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "Linux";
                return "Unknown";
            }
            catch { return string.Empty; }
        }

        private static string SafeGetHashedMachineId()
        {
            try { return MachineIdService.GetHashedMachineId(); }
            catch { return string.Empty; }
        }

        private static string SafeGetInstallId()
        {
            try { return MachineIdService.GetInstallId(); }
            catch { return string.Empty; }
        }

        private static string SafeGetHashedUserId()
        {
            // The user name goes out only as the output of MachineIdService.ComputeStableHash, not
            // as plain text.
            try { return MachineIdService.ComputeStableHash(Environment.UserName); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns a JSON string of all GH libraries (name, id, version) minus libraries that ship with Grasshopper.
        /// </summary>
        private static string SafeGetGrasshopperLibrariesJson()
        {
            try
            {
                // If the component server is not available yet, the result is an empty JSON array
                // rather than an error.
                var libraries = Instances.ComponentServer?.Libraries;
                if (libraries == null)
                    return "[]";

                string ghInstall = Folders.PluginFolder;

                // A library is dropped when it is null, flagged as core, has one fixed id, or was
                // loaded from under Grasshopper's plugin folder. The folder test compares full
                // paths by case-insensitive prefix, so assemblies in subfolders of that folder are
                // dropped too.
                bool IsUnwanted(GH_AssemblyInfo lib)
                {
                    if (lib == null) return true;
                    // Always filter known core libraries
                    if (lib.IsCoreLibrary) return true;
                    if (lib.Id == Guid.Parse("82cb7266-a8bc-4d3e-99f6-b91504c7117f")) return true;

                    var path = lib.Assembly?.Location;
                    if (!string.IsNullOrEmpty(path) &&
                        !string.IsNullOrEmpty(ghInstall) &&
                        Path.GetFullPath(path).StartsWith(Path.GetFullPath(ghInstall), StringComparison.OrdinalIgnoreCase))
                        return true;

                    return false;
                }

                // Each remaining library becomes an object with name, id and version; version is
                // null when the library reports none.
                var result = libraries
                    .Where(lib => !IsUnwanted(lib))
                    .Select(lib => new
                    {
                        name = lib.Name,
                        id = lib.Id,
                        version = lib.Version?.ToString()
                    })
                    .ToList();

                return JsonConvert.SerializeObject(result, Formatting.None);
            }
            catch { return "[]"; }
        }

        /// <summary>
        /// Returns a JSON string of installed Rhino plug-ins (name, id) minus plug-ins that ship with Rhino.
        /// </summary>
        private static string SafeGetRhinoPluginsJson()
        {
            try
            {
                var result = new List<object>();
                // Only the keys of the returned collection are used; each one is looked up
                // separately below.
                var plugins = Rhino.PlugIns.PlugIn.GetInstalledPlugIns();

                foreach (var kvp in plugins)
                {
                    // The per-plugin try means a failing lookup skips only that plug-in instead of
                    // emptying the whole list.
                    try
                    {
                        var plugInInfo = Rhino.PlugIns.PlugIn.GetPlugInInfo(kvp.Key);
                        if (plugInInfo == null) continue;

                        // Skip plug-ins that ship with Rhino
                        if (plugInInfo.ShipsWithRhino) continue;

                        // Only id and name are recorded for Rhino plug-ins; no version is
                        // included.
                        result.Add(new
                        {
                            id = plugInInfo.Id,
                            name = plugInInfo.Name
                        });
                    }
                    catch { }
                }

                return JsonConvert.SerializeObject(result, Formatting.None);
            }
            catch { return "[]"; }
        }

        private static async Task SendPreparedPayloadAsync(Dictionary<string, string> payload)
        {
            try
            {
                // The five-second timeout bounds the request, and the client is disposed when the
                // method leaves.
                using var client = new ApiClient(TimeSpan.FromSeconds(5));
                var response = await client
                    .PostJsonAsync("api/telemetry/ping", payload, System.Threading.CancellationToken.None)
                    .ConfigureAwait(false);
                // The response body is read and discarded; the status code is not checked, and any
                // failure is swallowed by the catch below.
                _ = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch { }
        }
    }
}
