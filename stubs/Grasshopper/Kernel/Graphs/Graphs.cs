// Stand-in for the host's graph types (Grasshopper.Kernel.Graphs) used by the graph mapper.
using System;
using System.Linq;

namespace Grasshopper.Kernel.Graphs
{
    /// <summary>A function on the unit square: t in 0..1 gives a value that is normally in 0..1.</summary>
    public interface IGH_Graph
    {
        /// <summary>
        /// The host's IGH_Graph also declares drawing, grip and serialization members; this stub
        /// only evaluates.
        /// </summary>
        double ValueAt(double t);
    }

    public abstract class GH_AbstractGraph : IGH_Graph
    {
        public abstract double ValueAt(double t);
    }

    /// <summary>
    /// These graphs have fixed shapes in this stub, while the host's graph types carry grips that
    /// let the user reshape each curve.
    /// </summary>
    public class GH_LinearGraph : GH_AbstractGraph { public override double ValueAt(double t) => t; }
    public class GH_PowerGraph : GH_AbstractGraph { public override double ValueAt(double t) => t * t; }
    public class GH_SquareRootGraph : GH_AbstractGraph { public override double ValueAt(double t) => Math.Sqrt(Math.Max(0, t)); }
    public class GH_ParabolaGraph : GH_AbstractGraph { public override double ValueAt(double t) => 4 * t * (1 - t); }
    public class GH_SineGraph : GH_AbstractGraph { public override double ValueAt(double t) => 0.5 + 0.5 * Math.Sin(2 * Math.PI * t); }
    public class GH_GaussianGraph : GH_AbstractGraph { public override double ValueAt(double t) => Math.Exp(-Math.Pow(t - 0.5, 2) / (2 * 0.15 * 0.15)); }
    public class GH_ConicGraph : GH_AbstractGraph { public override double ValueAt(double t) => Math.Sqrt(Math.Max(0, 1 - (1 - t) * (1 - t))); }

    public class GH_SincGraph : GH_AbstractGraph
    {
        public override double ValueAt(double t)
        {
            double x = (t - 0.5) * 4 * Math.PI;
            return x == 0 ? 1 : Math.Sin(x) / x;
        }
    }

    public class GH_SineSumGraph : GH_AbstractGraph
    {
        public override double ValueAt(double t) => 0.5 + (Math.Sin(2 * Math.PI * t) + Math.Sin(6 * Math.PI * t) / 3) * 0.375;
    }

    /// <summary>A cubic Bezier from (0,0) to (1,1) through two control points, evaluated as y(x).</summary>
    public class GH_BezierGraph : GH_AbstractGraph
    {
        public double Y1 { get; set; } = 0.1;
        public double Y2 { get; set; } = 0.9;

        public override double ValueAt(double t)
        {
            double u = 1 - t;
            return 3 * u * u * t * Y1 + 3 * u * t * t * Y2 + t * t * t;
        }
    }

    /// <summary>Deterministic smooth noise.</summary>
    public class GH_PerlinGraph : GH_AbstractGraph
    {
        public int Seed { get; set; } = 1;
        public double Frequency { get; set; } = 4;

        private double Lattice(int i)
        {
            unchecked
            {
                int n = i * 374761393 + Seed * 668265263;
                n = (n ^ (n >> 13)) * 1274126177;
                return ((n ^ (n >> 16)) & 0x7fffffff) / (double)int.MaxValue;
            }
        }

        public override double ValueAt(double t)
        {
            double x = t * Frequency;
            int i = (int)Math.Floor(x);
            double f = x - i, s = f * f * (3 - 2 * f);
            return Lattice(i) * (1 - s) + Lattice(i + 1) * s;
        }
    }

    /// <summary>A graph placed in a domain: X0..X1 maps onto the graph's 0..1, whose 0..1 maps onto Y0..Y1.</summary>
    public class GH_GraphContainer
    {
        public GH_GraphContainer() : this(new GH_BezierGraph()) { }
        public GH_GraphContainer(IGH_Graph graph) { Graph = graph; }

        public IGH_Graph Graph { get; set; }
        public double X0 { get; set; } = 0;
        public double X1 { get; set; } = 1;
        public double Y0 { get; set; } = 0;
        public double Y1 { get; set; } = 1;

        public double ValueAt(double x)
        {
            double t = X1 == X0 ? 0 : (x - X0) / (X1 - X0);
            return Y0 + (Y1 - Y0) * (Graph?.ValueAt(t) ?? t);
        }

        public static Type GraphType(string name) =>
            typeof(IGH_Graph).Assembly.GetTypes().FirstOrDefault(t => typeof(IGH_Graph).IsAssignableFrom(t) && !t.IsAbstract && t.FullName == name);
    }
}
