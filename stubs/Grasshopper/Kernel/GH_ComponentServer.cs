// Stand-in for the host's component server: libraries, object proxies, plug-in loading and user objects.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using GH_IO;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public class GH_AssemblyInfo
    {
        public virtual string Name => Assembly?.GetName().Name ?? "";
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual string AssemblyVersion => Assembly?.GetName().Version?.ToString() ?? "";
        public string Version => AssemblyVersion;
        public Assembly Assembly { get; internal set; }
        public bool IsCoreLibrary { get; internal set; }
        public string Location => Assembly?.Location;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    /// <summary>The library made of the objects this host ships with.</summary>
    internal class GH_CoreLibraryInfo : GH_AssemblyInfo
    {
        public override string Name => "Grasshopper";
        public override string Description => "Core objects of the host.";
        public override Guid Id => new Guid("80b5ba71-f23b-4b17-a0f7-d91733ec3ecf");
        public override string AuthorName => "Host";
    }

    /// <summary>The library of a plug-in assembly that declares no GH_AssemblyInfo of its own.</summary>
    internal class GH_PlainLibraryInfo : GH_AssemblyInfo
    {
        private readonly Guid _id;
        public GH_PlainLibraryInfo(Assembly assembly)
        {
            Assembly = assembly;
            using (var md5 = System.Security.Cryptography.MD5.Create())
                _id = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(assembly.GetName().Name)));
        }
        public override Guid Id => _id;
    }

    internal class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(IGH_DocumentObject prototype, Guid library)
        {
            Desc = new GH_InstanceDescription(prototype);
            Guid = prototype.ComponentGuid;
            LibraryGuid = library;
            Type = prototype.GetType();
            Exposure = prototype.Exposure;
            Obsolete = prototype.Obsolete;
        }

        public IGH_InstanceDescription Desc { get; }
        public Guid Guid { get; }
        public Guid LibraryGuid { get; }
        public Type Type { get; }
        public GH_Exposure Exposure { get; }
        public bool Obsolete { get; }
        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    /// <summary>A user object: a saved, pre-configured object with its own name and place in the tabs (a .ghuser file).</summary>
    public class GH_UserObject : GH_ISerializable, IGH_ObjectProxy
    {
        private GH_IReader _objectChunk;

        public GH_UserObject() { }

        public Guid Guid { get; set; } = Guid.NewGuid();
        public Guid BaseGuid { get; private set; }
        private GH_InstanceDescription _desc = new GH_InstanceDescription();
        public IGH_InstanceDescription Desc => _desc;
        public GH_Exposure Exposure { get; set; } = GH_Exposure.primary;
        Guid IGH_ObjectProxy.LibraryGuid => Guid.Empty;
        Type IGH_ObjectProxy.Type => null;
        bool IGH_ObjectProxy.Obsolete => false;

        public static GH_UserObject LoadFromFile(string path)
        {
            var archive = new GH_Archive();
            var userObject = new GH_UserObject();
            return archive.Deserialize_Binary(File.ReadAllBytes(path)) && archive.ExtractObject(userObject, "UserObject") ? userObject : null;
        }

        /// <summary>A fresh copy of the saved object, with new ids and no wires.</summary>
        public IGH_DocumentObject CreateInstance()
        {
            var obj = Instances.ComponentServer.EmitObject(BaseGuid);
            if (obj == null) return null;
            if (_objectChunk != null) obj.Read(_objectChunk);
            obj.NewInstanceGuid();
            if (obj is IGH_Component c) foreach (var p in c.Params) p.RemoveAllSources();
            return obj;
        }

        /// <summary>This host only reads user objects (from .ghuser files); it saves none.</summary>
        public bool Write(GH_IWriter writer) => false;

        public bool Read(GH_IReader reader)
        {
            Guid = reader.GetGuid("Guid");
            BaseGuid = reader.GetGuid("BaseGuid");
            _desc = new GH_InstanceDescription(reader.GetString("Name"), reader.GetString("NickName"),
                reader.GetString("Description"), reader.GetString("Category"), reader.GetString("SubCategory"));
            Exposure = (GH_Exposure)reader.GetInt32("Exposure");
            _objectChunk = reader.FindChunk("Object");
            return _objectChunk != null;
        }
    }

    public class GH_ComponentServer
    {
        private readonly List<IGH_ObjectProxy> _proxies = new List<IGH_ObjectProxy>();
        private readonly List<GH_AssemblyInfo> _libraries = new List<GH_AssemblyInfo>();

        public GH_ComponentServer()
        {
            var core = new GH_CoreLibraryInfo { Assembly = typeof(GH_ComponentServer).Assembly, IsCoreLibrary = true };
            _libraries.Add(core);
            AddProxies(core.Assembly, core.Id);
        }

        public IList<IGH_ObjectProxy> ObjectProxies => _proxies.AsReadOnly();
        public IList<GH_AssemblyInfo> Libraries => _libraries.AsReadOnly();

        public IGH_ObjectProxy EmitObjectProxy(Guid id) => _proxies.FirstOrDefault(p => p.Guid == id);
        public IGH_DocumentObject EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();

        /// <summary>Finds a proxy by display name (then nickname).</summary>
        public IGH_ObjectProxy FindObjectByName(string name, bool ignoreWhitespace, bool ignoreCase)
        {
            string Norm(string s) => ignoreWhitespace ? new string((s ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray()) : s ?? "";
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var wanted = Norm(name);
            return _proxies.FirstOrDefault(p => string.Equals(Norm(p.Desc.Name), wanted, comparison))
                ?? _proxies.FirstOrDefault(p => string.Equals(Norm(p.Desc.NickName), wanted, comparison));
        }

        /// <summary>
        /// Host-only: loads a plug-in the way the host does: its GH_AssemblyInfo, its GH_AssemblyPriority
        /// classes (PriorityLoad is called) and every document object type it defines.
        /// </summary>
        public bool LoadAssembly(Assembly assembly, bool coreLibrary = false)
        {
            if (assembly == null || _libraries.Any(l => l.Assembly == assembly)) return false;
            var types = LoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract && t.IsPublic && !t.ContainsGenericParameters).ToList();
            foreach (var type in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
            {
                var priority = (GH_AssemblyPriority)Activator.CreateInstance(type);
                if (priority.PriorityLoad() == GH_LoadingInstruction.Abort) return false;
            }
            var infoType = types.FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t));
            var info = infoType == null ? new GH_PlainLibraryInfo(assembly) : (GH_AssemblyInfo)Activator.CreateInstance(infoType);
            info.Assembly = assembly;
            info.IsCoreLibrary = coreLibrary;
            _libraries.Add(info);
            AddProxies(assembly, coreLibrary ? _libraries[0].Id : info.Id);
            return true;
        }

        /// <summary>Host-only: adds a proxy for every .ghuser file in the folder.</summary>
        public int LoadUserObjects(string folder)
        {
            if (!Directory.Exists(folder)) return 0;
            int count = 0;
            foreach (var file in Directory.GetFiles(folder, "*.ghuser"))
            {
                var userObject = GH_UserObject.LoadFromFile(file);
                if (userObject == null || _proxies.Any(p => p.Guid == userObject.Guid)) continue;
                _proxies.Add(userObject);
                count++;
            }
            return count;
        }

        private void AddProxies(Assembly assembly, Guid library)
        {
            foreach (var type in LoadableTypes(assembly))
            {
                if (!type.IsClass || type.IsAbstract || !type.IsPublic || type.ContainsGenericParameters) continue;
                if (!typeof(IGH_DocumentObject).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) continue;
                IGH_DocumentObject prototype;
                try { prototype = (IGH_DocumentObject)Activator.CreateInstance(type); }
                catch (Exception) { continue; }
                if (prototype.ComponentGuid == Guid.Empty || _proxies.Any(p => p.Guid == prototype.ComponentGuid)) continue;
                _proxies.Add(new GH_ObjectProxy(prototype, library));
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }
}
