// Stand-in for the host's standard parameters (Grasshopper.Kernel.Parameters).
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("d44e1a79-d387-4ae4-920d-b178b67b2c56");
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("ba316733-12fa-4331-8856-ed9c220566e9");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("bc47b37d-1317-4b0a-bdfd-5f0c22006810");
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("801a660f-677d-4a7e-89b6-80c49fc45eaa");
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("a19a064b-eb91-4336-9e6c-3ea34af05282");
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("d52b4e5d-624f-4051-abbd-ee93ba2d0e74");
    }

    public class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour() : base("Colour", "Col", "Contains a collection of colours", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("b1c748a7-d0e1-4ccd-966f-816b05acb0e8");
    }

    public class Param_Guid : GH_PersistentParam<GH_Guid>
    {
        public Param_Guid() : base("Guid", "ID", "Contains a collection of globally unique identifiers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("dff8b3f4-3772-4afb-a59e-45ffc6819320");
    }

    /// <summary>Curves; with Reparameterize the domain of each curve is read as 0 to 1.</summary>
    public class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("5737fdc3-b978-4345-bd02-63390ef4958e");
        public bool Reparameterize { get; set; }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("Reparameterize", Reparameterize);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            Reparameterize = reader.ItemExists("Reparameterize") && reader.GetBoolean("Reparameterize");
            return base.Read(reader);
        }
    }

    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Data", "D", "Contains a collection of generic data", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("28603135-d290-4060-bb3a-d4971dbe12eb");
    }
}
