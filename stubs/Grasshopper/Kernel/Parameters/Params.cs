// Stand-in for the host's standard parameters (Grasshopper.Kernel.Parameters).
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("165a66ec-988d-4520-92ab-550bbc2f3b0f");
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("f5f83eb6-bea3-48c0-a1cc-ec2dae59ffc1");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("7f2d5021-8f83-4079-960b-95f86a14e70c");
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("04748414-cc6c-409e-b29e-11f3a1873813");
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("eed7534a-89cb-4fbe-8689-59b838c99bc0");
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("84d9487f-c8ca-4f69-a0c5-072a7c6c4f54");
    }

    public class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour() : base("Colour", "Col", "Contains a collection of colours", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("7b777f8a-3839-49e5-b6ee-a062fb54104e");
    }

    public class Param_Guid : GH_PersistentParam<GH_Guid>
    {
        public Param_Guid() : base("Guid", "ID", "Contains a collection of globally unique identifiers", "Params", "Primitive") { }
        public override Guid ComponentGuid => new Guid("f7876775-c397-4f4c-94a8-992fc5d92a4b");
    }

    /// <summary>Curves; with Reparameterize the domain of each curve is read as 0 to 1.</summary>
    public class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry") { }
        public override Guid ComponentGuid => new Guid("dd577d7f-1aaf-426e-a2da-45e569a5ac21");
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
        public override Guid ComponentGuid => new Guid("702cb421-8f14-4dac-b836-08f9edcebeac");
    }
}
