// Stand-in for the host's plug-in registry: loads plug-in assemblies and lists what is installed and loaded.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Rhino.PlugIns
{
    public enum LoadPlugInResult { Success, SuccessAlreadyLoaded, ErrorUnknown }

    public class PlugInInfo
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public string Version { get; internal set; }
        public string FileName { get; internal set; }
        public bool IsLoaded { get; internal set; }
        public bool ShipsWithRhino { get; internal set; }
    }

    public abstract class PlugIn
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<Guid, PlugInInfo> Registry = new Dictionary<Guid, PlugInInfo>();

        /// <summary>Every plug-in the host knows of: id to name.</summary>
        public static Dictionary<Guid, string> GetInstalledPlugIns()
        {
            lock (Gate) return Registry.Values.ToDictionary(p => p.Id, p => p.Name);
        }

        /// <summary>What the host knows of one plug-in, or null for an unknown id.</summary>
        public static PlugInInfo GetPlugInInfo(Guid pluginId)
        {
            lock (Gate) return Registry.TryGetValue(pluginId, out var info) ? info : null;
        }

        /// <summary>
        /// Loads the plug-in assembly at <paramref name="path"/> (.rhp, .gha or .dll) into the process and registers
        /// it as installed and loaded. Its id is the assembly's Guid attribute, or one derived from its name. A file
        /// that is already loaded is not loaded twice. ErrorUnknown when the file is missing or is no loadable assembly.
        /// </summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid pluginId)
        {
            pluginId = Guid.Empty;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return LoadPlugInResult.ErrorUnknown;
            var fullPath = System.IO.Path.GetFullPath(path);
            lock (Gate)
            {
                var known = Registry.Values.FirstOrDefault(p => string.Equals(p.FileName, fullPath, StringComparison.OrdinalIgnoreCase));
                if (known != null) { pluginId = known.Id; return LoadPlugInResult.SuccessAlreadyLoaded; }
            }

            Assembly assembly;
            try { assembly = Assembly.LoadFrom(fullPath); }
            catch (Exception ex) when (ex is BadImageFormatException || ex is FileLoadException || ex is IOException)
            {
                return LoadPlugInResult.ErrorUnknown;
            }

            var name = assembly.GetName();
            var guidAttribute = assembly.GetCustomAttribute<GuidAttribute>();
            var id = guidAttribute != null && Guid.TryParse(guidAttribute.Value, out var g) ? g : NameGuid(name.Name);
            lock (Gate)
            {
                Registry[id] = new PlugInInfo
                {
                    Id = id, Name = name.Name, Version = name.Version?.ToString(), FileName = fullPath,
                    IsLoaded = true,
                };
            }
            pluginId = id;
            return LoadPlugInResult.Success;
        }

        private static Guid NameGuid(string name)
        {
            using var md5 = MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name.ToLowerInvariant())));
        }
    }
}
