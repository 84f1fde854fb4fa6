// Stand-in for the host's cluster: a component whose behaviour is an inner document with input/output hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>Inside a cluster: hands the data arriving at one cluster input to the inner document.</summary>
    public class GH_ClusterInputHook : GH_Param<IGH_Goo>
    {
        public GH_ClusterInputHook() : base("Cluster Input", "Input", "Cluster input parameter", "Params", "Util") { }
        public override Guid ComponentGuid => new Guid("0104be36-9660-4f7c-b50b-44950f2f1bda");

        internal IGH_Structure ExternalData { get; set; }

        protected override void CollectLocalData()
        {
            if (ExternalData == null) return;
            foreach (var path in ExternalData.Paths)
                foreach (var item in ExternalData.get_Branch(path)) m_data.Append(item as IGH_Goo, path);
        }
    }

    /// <summary>Inside a cluster: the data wired into it leaves through one cluster output.</summary>
    public class GH_ClusterOutputHook : GH_Param<IGH_Goo>
    {
        public GH_ClusterOutputHook() : base("Cluster Output", "Output", "Cluster output parameter", "Params", "Util") { }
        public override Guid ComponentGuid => new Guid("91a008b2-27b6-4494-b466-e65694fe383a");
    }

    public class GH_Cluster : GH_Component, IGH_DocumentOwner
    {
        private GH_Document _document;

        public GH_Cluster() : base("Cluster", "Cluster", "A definition packed into one component", "Params", "Util") { }

        public override Guid ComponentGuid => new Guid("ea004b46-8fd4-4c56-b3cb-84fb3eea4c32");

        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
        protected override void SolveInstance(IGH_DataAccess DA) { }

        /// <summary>The inner document; a password protects nothing in this host.</summary>
        public GH_Document Document(string password = null) => _document;

        private static List<T> Hooks<T>(GH_Document doc) where T : IGH_DocumentObject =>
            doc == null ? new List<T>() : doc.Objects.OfType<T>().OrderBy(h => h.Attributes?.Pivot.Y ?? 0).ToList();

        /// <summary>Makes the document the cluster's definition: one input per input hook, one output per output hook.</summary>
        public void CreateFromDocument(GH_Document document)
        {
            foreach (var p in Params.ToList()) Params.UnregisterParameter(p, true);
            SetDocument(document);
            foreach (var hook in Hooks<GH_ClusterInputHook>(document))
                Params.RegisterInputParam(new Param_GenericObject { Name = hook.NickName, NickName = hook.NickName, Description = hook.Description, Optional = true });
            foreach (var hook in Hooks<GH_ClusterOutputHook>(document))
                Params.RegisterOutputParam(new Param_GenericObject { Name = hook.NickName, NickName = hook.NickName, Description = hook.Description });
            Params.OnParametersChanged();
        }

        private void SetDocument(GH_Document document)
        {
            _document = document;
            if (document == null) return;
            document.Nested = true;
            document.Owner = this;
        }

        public override void ComputeData()
        {
            CollectData();
            foreach (var p in Params.Output) p.ClearData();
            Solved = true;
            if (_document == null) return;
            var inputs = Hooks<GH_ClusterInputHook>(_document);
            for (int i = 0; i < inputs.Count; i++)
                inputs[i].ExternalData = i < Params.Input.Count ? Params.Input[i].VolatileData : null;
            _document.NewSolution(true);
            var outputs = Hooks<GH_ClusterOutputHook>(_document);
            for (int i = 0; i < outputs.Count && i < Params.Output.Count; i++)
            {
                var data = outputs[i].VolatileData;
                foreach (var path in data.Paths)
                    foreach (var item in data.get_Branch(path))
                        (Params.Output[i] as IGH_ParamInternals)?.AddVolatileData(path, item);
            }
            foreach (var inner in _document.ActiveObjects())
            {
                foreach (var m in inner.RuntimeMessages(GH_RuntimeMessageLevel.Error)) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{inner.NickName}: {m}");
                foreach (var m in inner.RuntimeMessages(GH_RuntimeMessageLevel.Warning)) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{inner.NickName}: {m}");
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            return _document == null || _document.Write(writer.CreateChunk("Document"));
        }

        public override bool Read(GH_IReader reader)
        {
            var chunk = reader.FindChunk("Document");
            if (chunk != null)
            {
                var document = new GH_Document { Enabled = false };
                document.Read(chunk);
                SetDocument(document);
                document.Enabled = true;
            }
            return base.Read(reader);
        }
    }
}
