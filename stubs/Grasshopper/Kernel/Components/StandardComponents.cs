// Stand-in for a few of the host's ordinary components (arithmetic and points).
using System;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Components
{
    /// <summary>A two-input arithmetic operator, A op B = R, item by item.</summary>
    public abstract class GH_OperatorComponent : GH_Component
    {
        protected GH_OperatorComponent(string name, string nickname, string description)
            : base(name, nickname, description, "Maths", "Operators") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("A", "A", "First operand", GH_ParamAccess.item);
            pManager.AddNumberParameter("B", "B", "Second operand", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Result", "R", "Result of the operation", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double a = 0, b = 0;
            if (!DA.GetData(0, ref a) || !DA.GetData(1, ref b)) return;
            var result = Operate(a, b);
            if (result.HasValue) DA.SetData(0, result.Value);
        }

        protected abstract double? Operate(double a, double b);
    }

    public class Component_Addition : GH_OperatorComponent
    {
        public Component_Addition() : base("Addition", "A+B", "Mathematical addition") { }
        public override Guid ComponentGuid => new Guid("433884d9-ce2b-485f-a14f-4f4341de9a89");
        protected override double? Operate(double a, double b) => a + b;
    }

    public class Component_Subtraction : GH_OperatorComponent
    {
        public Component_Subtraction() : base("Subtraction", "A-B", "Mathematical subtraction") { }
        public override Guid ComponentGuid => new Guid("f554f4d9-d52c-4c99-b43a-9a0eb09a64c0");
        protected override double? Operate(double a, double b) => a - b;
    }

    public class Component_Multiplication : GH_OperatorComponent
    {
        public Component_Multiplication() : base("Multiplication", "A×B", "Mathematical multiplication") { }
        public override Guid ComponentGuid => new Guid("ca4acbde-336f-4e5a-bbbe-d2bed951ad9a");
        protected override double? Operate(double a, double b) => a * b;
    }

    /// <summary>Division; a zero divisor gives no result and a warning.</summary>
    public class Component_Division : GH_OperatorComponent
    {
        public Component_Division() : base("Division", "A/B", "Mathematical division") { }
        public override Guid ComponentGuid => new Guid("74696bd8-5ecc-4c84-b881-e8ab1fab2ca9");

        protected override double? Operate(double a, double b)
        {
            if (b != 0) return a / b;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Division by zero");
            return null;
        }
    }

    public class Component_ConstructPoint : GH_Component
    {
        public Component_ConstructPoint() : base("Construct Point", "Pt", "Construct a point from {xyz} coordinates", "Vector", "Point") { }
        public override Guid ComponentGuid => new Guid("b185ff1b-4e18-4d99-b8f4-0152c6cd6849");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("X coordinate", "X", "{x} coordinate", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Y coordinate", "Y", "{y} coordinate", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Z coordinate", "Z", "{z} coordinate", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Point", "Pt", "Point coordinate", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double x = 0, y = 0, z = 0;
            if (!DA.GetData(0, ref x) || !DA.GetData(1, ref y) || !DA.GetData(2, ref z)) return;
            DA.SetData(0, new Point3d(x, y, z));
        }
    }

    public class Component_DeconstructPoint : GH_Component
    {
        public Component_DeconstructPoint() : base("Deconstruct Point", "pDecon", "Deconstruct a point into its component parts", "Vector", "Point") { }
        public override Guid ComponentGuid => new Guid("0a59d575-0ea4-4b93-9d6a-a295a0781739");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Point", "P", "Input point", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("X component", "X", "Point {x} component", GH_ParamAccess.item);
            pManager.AddNumberParameter("Y component", "Y", "Point {y} component", GH_ParamAccess.item);
            pManager.AddNumberParameter("Z component", "Z", "Point {z} component", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var point = Point3d.Unset;
            if (!DA.GetData(0, ref point)) return;
            DA.SetData(0, point.X);
            DA.SetData(1, point.Y);
            DA.SetData(2, point.Z);
        }
    }
}
