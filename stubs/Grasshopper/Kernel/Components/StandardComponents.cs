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

        /// <summary>
        /// Both operands are plain number inputs in this stub, so only doubles ever reach Operate.
        /// Grasshopper's own operator components also take other kinds of data, such as vectors and
        /// points.
        /// </summary>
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
        public override Guid ComponentGuid => new Guid("79a647de-0fef-480a-88f8-8f5ed06acaf9");
        protected override double? Operate(double a, double b) => a + b;
    }

    public class Component_Subtraction : GH_OperatorComponent
    {
        public Component_Subtraction() : base("Subtraction", "A-B", "Mathematical subtraction") { }
        public override Guid ComponentGuid => new Guid("d46af945-3a66-4755-a336-2c61957d5868");
        protected override double? Operate(double a, double b) => a - b;
    }

    public class Component_Multiplication : GH_OperatorComponent
    {
        public Component_Multiplication() : base("Multiplication", "A×B", "Mathematical multiplication") { }
        public override Guid ComponentGuid => new Guid("11b4902f-ff14-4f1b-97db-ca08edcbd678");
        protected override double? Operate(double a, double b) => a * b;
    }

    /// <summary>Division; a zero divisor gives no result and a warning.</summary>
    public class Component_Division : GH_OperatorComponent
    {
        public Component_Division() : base("Division", "A/B", "Mathematical division") { }
        public override Guid ComponentGuid => new Guid("d96b5d57-9d9f-4f87-b59b-2e8198172754");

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
        public override Guid ComponentGuid => new Guid("c9af2c98-d8cc-42ba-bd91-025cf98386f3");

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
        public override Guid ComponentGuid => new Guid("8da601f5-85a4-45f6-bd63-c9bd5647b154");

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
