// Stand-in for the host's model document: units, tolerances, dimension styles, objects and views.
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public enum UnitSystem { None, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet }

    public class RhinoDoc
    {
        /// <summary>The document the host shows; the host starts with an empty untitled one.</summary>
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();

        public RhinoDoc() { Views = new ViewTable(this); }

        public string Name { get; set; } = "Untitled";
        public string Path { get; set; } = "";
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceDegrees { get; set; } = 1.0;
        public int ModelDistanceDisplayPrecision { get; set; } = 3;
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public ObjectTable Objects { get; } = new ObjectTable();
        public ViewTable Views { get; }
    }
}
