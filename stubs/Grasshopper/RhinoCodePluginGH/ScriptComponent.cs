// Stand-in for the host's script component: it holds script source text; this host has no script runtime.
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace RhinoCodePluginGH.Components
{
    public class ScriptComponent : GH_Component
    {
        private string _source = "";

        public ScriptComponent() : base("Script", "Script", "A script component (source text only)", "Maths", "Script") { }

        public override Guid ComponentGuid => new Guid("8cd285f4-d1fa-499e-ad8b-6475c19bce2f");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("x", "x", "Script input x", GH_ParamAccess.item);
            pManager.AddGenericParameter("y", "y", "Script input y", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("a", "a", "Script output a", GH_ParamAccess.item);
        }

        public bool TryGetSource(out string source)
        {
            source = _source;
            return source != null;
        }

        public bool TrySetSource(string source)
        {
            if (source == null) return false;
            _source = source;
            OnObjectChanged(GH_ObjectEventType.Custom);
            return true;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!string.IsNullOrWhiteSpace(_source))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Scripts are not run in this host");
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Source", _source ?? "");
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            _source = reader.GetString("Source");
            return true;
        }
    }
}
