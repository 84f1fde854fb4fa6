// Stand-in for the host's document: objects, solutions, events, value table, undo server and (de)serialisation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel
{
    public class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(GH_Document document, IList<IGH_DocumentObject> objects) { Document = document; Objects = objects; }
        public GH_Document Document { get; }
        public IList<IGH_DocumentObject> Objects { get; }
        public int ObjectCount => Objects.Count;
    }

    public class GH_Document : GH_ISerializable
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> _scheduled = new List<GH_ScheduleDelegate>();
        private bool _enabled = true;
        private bool _solving;

        public GH_Document()
        {
            UndoServer = new GH_UndoServer(this);
        }

        public Guid DocumentID { get; private set; } = Guid.NewGuid();
        public string FilePath { get; set; }
        public string DisplayName => string.IsNullOrEmpty(FilePath) ? "unnamed" : System.IO.Path.GetFileNameWithoutExtension(FilePath);
        public bool Nested { get; set; }
        public IGH_DocumentOwner Owner { get; set; }
        public GH_ValueTable ValueTable { get; } = new GH_ValueTable();
        public GH_UndoServer UndoServer { get; }

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public int ObjectCount => _objects.Count;

        public event EventHandler<GH_DocObjectEventArgs> ObjectsAdded;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsDeleted;

        /// <summary>A disabled document runs no solutions; enabling it runs one.</summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (value) NewSolution(false);
            }
        }

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, _objects.Count);

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || _objects.Contains(obj)) return false;
            _objects.Insert(Math.Max(0, Math.Min(index, _objects.Count)), obj);
            if (obj is GH_DocumentObject d) d.m_document = this;
            if (obj.Attributes == null) obj.CreateAttributes();
            obj.AddedToDocument(this);
            ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(this, new[] { obj }));
            if (update) obj.ExpireSolution(true);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (obj == null || !_objects.Remove(obj)) return false;
            var params_ = obj is IGH_Component c ? c.Params.ToList() : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
            foreach (var param in params_)
            {
                param.RemoveAllSources();
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            }
            foreach (var group in _objects.OfType<Special.GH_Group>()) group.ObjectIDs.Remove(obj.InstanceGuid);
            obj.RemovedFromDocument(this);
            if (obj is GH_DocumentObject d) d.m_document = null;
            ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(this, new[] { obj }));
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Finds an object by id; unless topLevelOnly, component parameters are searched too.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (!topLevelOnly && obj is IGH_Component c)
                {
                    var param = c.Params.FirstOrDefault(p => p.InstanceGuid == id);
                    if (param != null) return param;
                }
            }
            return null;
        }

        public IEnumerable<IGH_ActiveObject> ActiveObjects() => _objects.OfType<IGH_ActiveObject>();

        /// <summary>Solves every expired object, sources before recipients.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (!_enabled || _solving) return;
            _solving = true;
            try
            {
                if (expireAllObjects) foreach (var obj in ActiveObjects()) obj.ClearData();
                var visiting = new HashSet<IGH_ActiveObject>();
                foreach (var obj in ActiveObjects().ToList()) Solve(obj, visiting);
            }
            finally { _solving = false; }
        }

        private void Solve(IGH_ActiveObject obj, HashSet<IGH_ActiveObject> visiting)
        {
            if (!(obj is GH_ActiveObject active) || active.Solved || !_objects.Contains(obj) || !visiting.Add(obj)) return;
            foreach (var upstream in active.UpstreamObjects().Distinct().ToList())
                Solve(upstream, visiting);
            try { active.ComputeData(); }
            catch (Exception ex) { active.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
            visiting.Remove(obj);
        }

        /// <summary>The callback runs on the host's next idle, then a solution runs.</summary>
        public void ScheduleSolution(int interval, GH_ScheduleDelegate callback)
        {
            // The interval argument is not used here: the callback waits only for the next Rhino
            // idle. Grasshopper instead waits that many milliseconds before it runs the scheduled
            // solution.
            if (_scheduled.Count == 0) Rhino.RhinoApp.Idle += OnIdle;
            _scheduled.Add(callback);
        }

        private void OnIdle(object sender, EventArgs e)
        {
            Rhino.RhinoApp.Idle -= OnIdle;
            var callbacks = _scheduled.ToList();
            _scheduled.Clear();
            foreach (var callback in callbacks) callback?.Invoke(this);
            NewSolution(false);
        }

        public bool Write(GH_IWriter writer)
        {
            writer.SetGuid("DocumentID", DocumentID);
            writer.SetInt32("ObjectCount", _objects.Count);
            for (int i = 0; i < _objects.Count; i++)
            {
                var obj = _objects[i];
                var chunk = writer.CreateChunk("Object", i);
                chunk.SetGuid("GUID", obj.ComponentGuid);
                chunk.SetString("TypeName", obj.GetType().AssemblyQualifiedName);
                chunk.SetString("Name", obj.Name ?? "");
                if (!obj.Write(chunk.CreateChunk("Container"))) return false;
            }
            return ValueTable.Write(writer.CreateChunk("ValueTable"));
        }

        /// <summary>Adds the archived objects (with their wires) and values to this document.</summary>
        public bool Read(GH_IReader reader)
        {
            var added = new List<IGH_DocumentObject>();
            var remap = new Dictionary<Guid, Guid>();
            int count = reader.GetInt32("ObjectCount");
            for (int i = 0; i < count; i++)
            {
                var chunk = reader.FindChunk("Object", i);
                var container = chunk?.FindChunk("Container");
                if (container == null) continue;
                var obj = CreateObject(chunk.GetGuid("GUID"), chunk.GetString("TypeName"));
                if (obj == null || !obj.Read(container)) continue;
                var ids = AllIds(obj).ToList();
                if (ids.Any(id => FindObject(id, false) != null || added.Any(a => AllIds(a).Contains(id))))
                {
                    obj.NewInstanceGuid();
                    var fresh = AllIds(obj).ToList();
                    for (int k = 0; k < ids.Count && k < fresh.Count; k++) remap[ids[k]] = fresh[k];
                }
                added.Add(obj);
            }
            var groups = added.OfType<Special.GH_Group>().ToList();
            foreach (var group in groups)
                for (int k = 0; k < group.ObjectIDs.Count; k++)
                    if (remap.TryGetValue(group.ObjectIDs[k], out var fresh)) group.ObjectIDs[k] = fresh;
            foreach (var obj in added) AddObject(obj, false);
            IGH_Param Resolve(Guid id) => FindObject(remap.TryGetValue(id, out var fresh) ? fresh : id, false) as IGH_Param;
            foreach (var obj in added)
                foreach (var param in obj is IGH_Component c ? c.Params.ToList() : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>())
                    (param as IGH_ParamInternals)?.ConnectPendingSources(Resolve);
            var values = reader.FindChunk("ValueTable");
            if (values != null) ValueTable.Read(values);
            return true;
        }

        private static IEnumerable<Guid> AllIds(IGH_DocumentObject obj)
        {
            yield return obj.InstanceGuid;
            if (obj is IGH_Component c) foreach (var p in c.Params) yield return p.InstanceGuid;
        }

        private static IGH_DocumentObject CreateObject(Guid componentGuid, string typeName)
        {
            var obj = Instances.ComponentServer.EmitObject(componentGuid);
            if (obj != null) return obj;
            var type = Type.GetType(typeName);
            return type == null || type.GetConstructor(Type.EmptyTypes) == null ? null : Activator.CreateInstance(type) as IGH_DocumentObject;
        }
    }

    /// <summary>String values stored inside a document (and saved with it).</summary>
    public class GH_ValueTable
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string GetValue(string key, string @default) => _values.TryGetValue(key, out var value) ? value : @default;
        public void SetValue(string key, string value) => _values[key] = value;
        public void Clear() => _values.Clear();

        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("Count", _values.Count);
            int i = 0;
            foreach (var pair in _values)
            {
                var entry = writer.CreateChunk("Entry", i++);
                entry.SetString("Key", pair.Key);
                entry.SetString("Value", pair.Value ?? "");
            }
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            int count = reader.GetInt32("Count");
            for (int i = 0; i < count; i++)
            {
                var entry = reader.FindChunk("Entry", i);
                if (entry != null) _values[entry.GetString("Key")] = entry.GetString("Value");
            }
            return true;
        }
    }

    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        private readonly List<GH_Document> _documents = new List<GH_Document>();

        public void AddDocument(GH_Document document)
        {
            if (document != null && !_documents.Contains(document)) _documents.Add(document);
        }

        public IEnumerator<GH_Document> GetEnumerator() => _documents.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
