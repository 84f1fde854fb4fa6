// Stand-in for the host's component base class, its parameter server and the data access of a solve.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => Params.Output.Any(p => p is IGH_PreviewObject po && po.IsPreviewCapable);

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public override void CreateAttributes()
        {
            base.CreateAttributes();
            Params.CreateParamAttributes();
        }

        public override void NewInstanceGuid()
        {
            base.NewInstanceGuid();
            foreach (var p in Params) p.NewInstanceGuid();
        }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var p in Params) p.ClearData();
        }

        protected internal override IEnumerable<IGH_ActiveObject> UpstreamObjects() =>
            Params.Input.SelectMany(p => p.Sources).Select(s => (IGH_ActiveObject)s.Owner ?? s);

        protected internal override IEnumerable<IGH_ActiveObject> DownstreamObjects() =>
            Params.Output.SelectMany(p => p.Recipients).Select(r => (IGH_ActiveObject)r.Owner ?? r);

        public override void CollectData()
        {
            foreach (var p in Params.Input) p.CollectData();
        }

        /// <summary>
        /// Collects the inputs, then runs SolveInstance once per iteration: item inputs advance together
        /// (shorter lists repeat their last item), list inputs hand over all their items each time.
        /// </summary>
        public override void ComputeData()
        {
            CollectData();
            foreach (var p in Params.Output) p.ClearData();
            Solved = true;
            foreach (var p in Params.Input.Where(p => !p.Optional && p.VolatileDataCount == 0))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
            if (RuntimeMessageLevel == GH_RuntimeMessageLevel.Warning || RuntimeMessageLevel == GH_RuntimeMessageLevel.Error)
                return;

            // Each input tree is flattened here into one list, so branch structure is lost;
            // Grasshopper itself matches input data branch by branch across the trees.
            var inputs = Params.Input.Select(p => p.VolatileData.AllData(false).ToList()).ToList();
            int iterations = Params.Input.Count == 0 ? 1 : Params.Input.Select((p, i) =>
                p.Access == GH_ParamAccess.item ? inputs[i].Count : Math.Min(1, inputs[i].Count)).DefaultIfEmpty(1).Max();
            iterations = Math.Max(1, iterations);
            for (int i = 0; i < iterations; i++)
            {
                var access = new GH_DataAccess(this, inputs, i);
                try { SolveInstance(access); }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("Hidden", Hidden);
            WriteParams(writer, "Input", Params.Input);
            WriteParams(writer, "Output", Params.Output);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Hidden = reader.GetBoolean("Hidden");
            ReadParams(reader, "Input", Params.Input, true);
            ReadParams(reader, "Output", Params.Output, false);
            if (Attributes != null) Params.CreateParamAttributes();
            return true;
        }

        private static void WriteParams(GH_IWriter writer, string kind, List<IGH_Param> list)
        {
            writer.SetInt32(kind + "Count", list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                var chunk = writer.CreateChunk(kind, i);
                chunk.SetString("TypeName", list[i].GetType().AssemblyQualifiedName);
                list[i].Write(chunk);
            }
        }

        /// <summary>Reads the parameters; a component whose saved parameters differ (variable inputs) gets them rebuilt.</summary>
        private void ReadParams(GH_IReader reader, string kind, List<IGH_Param> list, bool input)
        {
            int count = reader.GetInt32(kind + "Count");
            var chunks = Enumerable.Range(0, count).Select(i => reader.FindChunk(kind, i)).ToList();
            bool same = count == list.Count && chunks.Select((c, i) => c.GetString("TypeName") == list[i].GetType().AssemblyQualifiedName).All(b => b);
            if (!same)
            {
                foreach (var p in list.ToList()) Params.UnregisterParameter(p, true);
                foreach (var chunk in chunks)
                {
                    var type = Type.GetType(chunk.GetString("TypeName"));
                    var param = type == null ? null : Activator.CreateInstance(type) as IGH_Param;
                    if (param == null) continue;
                    if (input) Params.RegisterInputParam(param); else Params.RegisterOutputParam(param);
                }
            }
            for (int i = 0; i < Math.Min(list.Count, chunks.Count); i++) list[i].Read(chunks[i]);
        }
    }

    public class GH_ComponentParamServer : IEnumerable<IGH_Param>
    {
        private readonly GH_Component _owner;

        public GH_ComponentParamServer(GH_Component owner) { _owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param param) => RegisterInputParam(param, Input.Count);
        public bool RegisterInputParam(IGH_Param param, int index) => Register(param, Input, GH_ParamKind.input, index);
        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);
        public bool RegisterOutputParam(IGH_Param param, int index) => Register(param, Output, GH_ParamKind.output, index);

        private bool Register(IGH_Param param, List<IGH_Param> list, GH_ParamKind kind, int index)
        {
            if (param == null || Input.Contains(param) || Output.Contains(param)) return false;
            SetOwner(param, _owner, kind);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), param);
            if (_owner.Attributes != null) param.CreateAttributes();
            return true;
        }

        /// <summary>Removes the parameter; with isolate its wires are cut as well.</summary>
        public bool UnregisterParameter(IGH_Param param, bool isolate)
        {
            if (!Input.Remove(param) && !Output.Remove(param)) return false;
            if (isolate)
            {
                param.RemoveAllSources();
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            }
            SetOwner(param, null, GH_ParamKind.floating);
            return true;
        }

        public void OnParametersChanged()
        {
            if (_owner.Attributes != null) CreateParamAttributes();
            _owner.OnObjectChanged(GH_ObjectEventType.Layout);
            _owner.ExpireSolution(false);
        }

        internal void CreateParamAttributes()
        {
            foreach (var p in this) p.Attributes = new GH_Attributes(p, _owner.Attributes);
        }

        private static void SetOwner(IGH_Param param, GH_Component owner, GH_ParamKind kind) =>
            (param as IGH_ParamInternals)?.SetOwner(owner, kind);

        public IEnumerator<IGH_Param> GetEnumerator() => Input.Concat(Output).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class GH_ParamManager
    {
        protected GH_ParamManager(GH_Component owner, bool input) { Owner = owner; Input = input; }
        protected GH_Component Owner { get; }
        protected bool Input { get; }
        private List<IGH_Param> List => Input ? Owner.Params.Input : Owner.Params.Output;

        public IGH_Param this[int index] => List[index];

        public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
        {
            param.Name = name; param.NickName = nickname; param.Description = description; param.Access = access;
            if (Input) Owner.Params.RegisterInputParam(param); else Owner.Params.RegisterOutputParam(param);
            return List.Count - 1;
        }

        protected int AddWithDefault<T>(GH_PersistentParam<T> param, string name, string nickname, string description, GH_ParamAccess access, IEnumerable<object> defaults)
            where T : class, IGH_Goo
        {
            int index = AddParameter(param, name, nickname, description, access);
            if (defaults != null) param.SetPersistentData(defaults.Select(GH_GooConvert.Wrap).ToList());
            return index;
        }

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Number(), name, nickname, description, access);
        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Point(), name, nickname, description, access);
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_GenericObject(), name, nickname, description, access);
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        public GH_InputParamManager(GH_Component owner) : base(owner, true) { }

        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) =>
            AddWithDefault(new Param_Number(), name, nickname, description, access, new object[] { @default });
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        public GH_OutputParamManager(GH_Component owner) : base(owner, false) { }
    }

    /// <summary>What SolveInstance sees of one iteration.</summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _component;
        private readonly List<List<IGH_Goo>> _inputs;

        public GH_DataAccess(GH_Component component, List<List<IGH_Goo>> inputs, int iteration)
        {
            _component = component; _inputs = inputs; Iteration = iteration;
        }

        public int Iteration { get; }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= _inputs.Count || _inputs[index].Count == 0) return false;
            var items = _inputs[index];
            var goo = items[Math.Min(Iteration, items.Count - 1)];
            if (!GH_GooConvert.TryCast(goo, out T value))
            {
                if (goo != null)
                    _component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo.TypeName} to {typeof(T).Name}");
                return false;
            }
            destination = value;
            return true;
        }

        public bool SetData(int index, object data)
        {
            if (index < 0 || index >= _component.Params.Output.Count) return false;
            // Every result goes to path {0}, so output trees here always have a single branch. In
            // Grasshopper, the output path follows the paths of the inputs matched in that
            // iteration.
            AddOutput(_component.Params.Output[index], new GH_Path(0), data);
            return true;
        }

        private static void AddOutput(IGH_Param param, GH_Path path, object item) =>
            (param as IGH_ParamInternals)?.AddVolatileData(path, GH_GooConvert.Wrap(item));
    }
}
