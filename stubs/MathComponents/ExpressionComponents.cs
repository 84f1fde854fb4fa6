// Stand-in for the host's MathComponents library: the expression component with its variable inputs.
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Expressions;
using Grasshopper.Kernel.Parameters;

namespace MathComponents.ExpressionComponents
{
    /// <summary>An input of the expression component; its name is the variable it feeds.</summary>
    public class VariantParameter : Param_GenericObject
    {
        public override Guid ComponentGuid => new Guid("56bc02a5-806b-47f5-98e3-54f897c34785");
    }

    /// <summary>Evaluates Expression with one variable per input, item by item, into R.</summary>
    public class Component_Expression : GH_Component
    {
        public Component_Expression() : base("Expression", "Expression", "Evaluate an expression", "Maths", "Script") { }

        public override Guid ComponentGuid => new Guid("0fc5b1bd-d32c-48a6-b5b1-4d6a26f1f58d");

        public string Expression { get; set; } = "x";

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VariantParameter(), "x", "x", "Variable x", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Result", "R", "Result of the expression", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var parser = new GH_ExpressionParser();
            for (int i = 0; i < Params.Input.Count; i++)
            {
                double value = 0;
                if (DA.GetData(i, ref value)) parser.SetVariable(Params.Input[i].NickName, value);
            }
            DA.SetData(0, parser.Evaluate(Expression));
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("Expression", Expression ?? "");
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("Expression")) Expression = reader.GetString("Expression");
            return base.Read(reader);
        }
    }
}
