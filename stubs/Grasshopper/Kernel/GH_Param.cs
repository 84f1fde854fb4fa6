// Stand-in for the host's parameter base classes: wires, volatile data and persistent data.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Expressions;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>What components and documents do to parameters behind the public surface.</summary>
    internal interface IGH_ParamInternals
    {
        void SetOwner(IGH_Component owner, GH_ParamKind kind);
        void AddVolatileData(GH_Path path, object item);
        /// <summary>Reading a document resolves wires once every object exists.</summary>
        void ConnectPendingSources(Func<Guid, IGH_Param> resolve);
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_PreviewObject, IGH_ParamInternals where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        private List<Guid> _pendingSources;
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        private IGH_Component m_owner;
        private GH_ParamKind m_kind = GH_ParamKind.floating;

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access = GH_ParamAccess.item)
            : base(name, nickname, description, category, subCategory)
        {
            Access = access;
        }

        public GH_ParamKind Kind => m_owner == null ? GH_ParamKind.floating : m_kind;
        public IGH_Component Owner => m_owner;
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public bool MutableNickName { get; set; } = true;
        public Type Type => typeof(T);
        public virtual string TypeName => typeof(T).IsInterface || typeof(T).IsAbstract
            ? "Generic Data"
            : ((IGH_Goo)Activator.CreateInstance(typeof(T))).TypeName;

        public int SourceCount => _sources.Count;
        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;

        public GH_DataMapping DataMapping { get; set; }
        public bool Simplify { get; set; }
        public bool Reverse { get; set; }
        public string Expression { get; set; } = "";
        public bool UseExpression { get; set; }
        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => typeof(IGH_GeometricGoo).IsAssignableFrom(typeof(T));

        public IGH_Structure VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public override GH_Document OnPingDocument() => m_owner?.OnPingDocument() ?? base.OnPingDocument();

        public override void CreateAttributes()
        {
            if (m_owner?.Attributes != null) Attributes = new GH_Attributes(this, m_owner.Attributes);
            else base.CreateAttributes();
        }

        public void AddSource(IGH_Param source)
        {
            if (source == null || ReferenceEquals(source, this) || _sources.Contains(source)) return;
            _sources.Add(source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
            ExpireSolution(false);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (source == null || !_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            foreach (var source in _sources.ToList()) RemoveSource(source);
        }

        public override void ExpireSolution(bool recompute)
        {
            if (m_owner is GH_ActiveObject owner) owner.ExpireSolution(recompute);
            else base.ExpireSolution(recompute);
        }

        public override void ClearData()
        {
            base.ClearData();
            m_data.Clear();
        }

        protected internal override IEnumerable<IGH_ActiveObject> UpstreamObjects() =>
            _sources.Select(s => (IGH_ActiveObject)s.Owner ?? s);

        protected internal override IEnumerable<IGH_ActiveObject> DownstreamObjects() =>
            _recipients.Select(r => (IGH_ActiveObject)r.Owner ?? r);

        /// <summary>Fills the volatile data from the sources, or from the parameter's own data when nothing is wired.</summary>
        public override void CollectData()
        {
            m_data.Clear();
            if (_sources.Count > 0)
            {
                foreach (var source in _sources)
                {
                    var data = source.VolatileData;
                    foreach (var path in data.Paths)
                        foreach (var item in data.get_Branch(path))
                            m_data.Append(ConvertItem(item), path);
                }
            }
            else
            {
                CollectLocalData();
            }
            PostProcessData();
        }

        /// <summary>Data an unwired parameter supplies by itself (persistent data, a slider value ...).</summary>
        protected virtual void CollectLocalData() { }

        public override void ComputeData()
        {
            if (Kind != GH_ParamKind.output) CollectData();
            Solved = true;
        }

        protected T ConvertItem(object item)
        {
            if (item == null) return null;
            var converted = GH_GooConvert.ToGoo(item, typeof(T)) as T;
            if (converted == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Data conversion failed from {(item as IGH_Goo)?.TypeName ?? item.GetType().Name} to {TypeName}");
            return converted;
        }

        void IGH_ParamInternals.AddVolatileData(GH_Path path, object item) => m_data.Append(ConvertItem(item), path);

        void IGH_ParamInternals.SetOwner(IGH_Component owner, GH_ParamKind kind)
        {
            m_owner = owner;
            m_kind = kind;
        }

        private void PostProcessData()
        {
            if (UseExpression && !string.IsNullOrWhiteSpace(Expression)) ApplyExpression();
            if (DataMapping != GH_DataMapping.None || Reverse || Simplify)
            {
                var branches = m_data.Paths.Select(p => new KeyValuePair<GH_Path, List<T>>(p, ((List<T>)m_data.get_Branch(p)).ToList())).ToList();
                m_data.Clear();
                if (Simplify) branches = SimplifyPaths(branches);
                foreach (var branch in branches)
                {
                    var items = branch.Value;
                    if (Reverse) items.Reverse();
                    for (int i = 0; i < items.Count; i++)
                    {
                        var path = DataMapping == GH_DataMapping.Flatten ? new GH_Path(0)
                                 : DataMapping == GH_DataMapping.Graft ? branch.Key.AppendElement(i)
                                 : branch.Key;
                        m_data.Append(items[i], path);
                    }
                    if (items.Count == 0 && DataMapping == GH_DataMapping.None) m_data.EnsurePath(branch.Key);
                }
            }
        }

        private void ApplyExpression()
        {
            var parser = new GH_ExpressionParser();
            foreach (var path in m_data.Paths)
            {
                var branch = (List<T>)m_data.get_Branch(path);
                for (int i = 0; i < branch.Count; i++)
                {
                    if (branch[i] == null) continue;
                    try
                    {
                        // This stub binds x only to a number: TryCast leaves x at 0 when an item
                        // is not numeric, so text or point items enter the expression as 0,
                        // whereas host expressions can also work on text and points.
                        GH_GooConvert.TryCast(branch[i], out double x);
                        parser.SetVariable("x", x);
                        branch[i] = ConvertItem(parser.Evaluate(Expression));
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Expression failed: " + ex.Message);
                        branch[i] = null;
                    }
                }
            }
        }

        /// <summary>Drops the path indices that every branch shares, keeping at least one.</summary>
        private static List<KeyValuePair<GH_Path, List<T>>> SimplifyPaths(List<KeyValuePair<GH_Path, List<T>>> branches)
        {
            if (branches.Count == 0) return branches;
            int min = branches.Min(b => b.Key.Length);
            var shared = Enumerable.Range(0, min).Where(i => branches.All(b => b.Key[i] == branches[0].Key[i])).ToList();
            if (shared.Count >= min) shared = shared.Take(min - 1).ToList();
            return branches.Select(b => new KeyValuePair<GH_Path, List<T>>(
                new GH_Path(Enumerable.Range(0, b.Key.Length).Where(i => !shared.Contains(i)).Select(i => b.Key[i]).ToArray()), b.Value)).ToList();
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Access", (int)Access);
            writer.SetBoolean("Optional", Optional);
            writer.SetInt32("Mapping", (int)DataMapping);
            writer.SetBoolean("Simplify", Simplify);
            writer.SetBoolean("Reverse", Reverse);
            writer.SetString("Expression", Expression ?? "");
            writer.SetBoolean("UseExpression", UseExpression);
            writer.SetBoolean("Hidden", Hidden);
            writer.SetInt32("SourceCount", _sources.Count);
            for (int i = 0; i < _sources.Count; i++) writer.SetGuid("Source_" + i, _sources[i].InstanceGuid);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Access = (GH_ParamAccess)reader.GetInt32("Access");
            Optional = reader.GetBoolean("Optional");
            DataMapping = (GH_DataMapping)reader.GetInt32("Mapping");
            Simplify = reader.GetBoolean("Simplify");
            Reverse = reader.GetBoolean("Reverse");
            Expression = reader.GetString("Expression");
            UseExpression = reader.GetBoolean("UseExpression");
            Hidden = reader.GetBoolean("Hidden");
            int count = reader.GetInt32("SourceCount");
            _pendingSources = Enumerable.Range(0, count).Select(i => reader.GetGuid("Source_" + i)).ToList();
            return true;
        }

        void IGH_ParamInternals.ConnectPendingSources(Func<Guid, IGH_Param> resolve)
        {
            var pending = _pendingSources;
            _pendingSources = null;
            if (pending == null) return;
            foreach (var id in pending)
            {
                var source = resolve(id);
                if (source != null && !_sources.Contains(source))
                {
                    _sources.Add(source);
                    if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
                }
            }
        }
    }

    /// <summary>A parameter that also stores data of its own, used whenever nothing is wired into it.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        /// <summary>
        /// Unlike the host's GH_PersistentParam, this stub declares no abstract Prompt_Singular or
        /// Prompt_Plural, so a subclass needs only a constructor and a ComponentGuid.
        /// </summary>
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access = GH_ParamAccess.item)
            : base(name, nickname, description, category, subCategory, access) { }

        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
        public int PersistentDataCount => PersistentData.DataCount;

        public void SetPersistentData(IGH_Goo value) => SetPersistentData(new[] { value });

        public void SetPersistentData(IEnumerable<IGH_Goo> values)
        {
            PersistentData.Clear();
            foreach (var value in values) PersistentData.Append(ConvertItem(value), new GH_Path(0));
        }

        protected override void CollectLocalData()
        {
            foreach (var path in PersistentData.Paths)
                m_data.AppendRange(((List<T>)PersistentData.get_Branch(path)).Select(g => g == null ? null : (T)g.Duplicate()), path);
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            return PersistentData.Write(writer.CreateChunk("PersistentData"));
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var chunk = reader.FindChunk("PersistentData");
            return chunk == null || PersistentData.Read(chunk);
        }
    }
}
