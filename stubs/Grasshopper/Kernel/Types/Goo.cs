// Stand-in for the host's Grasshopper.Kernel.Types: the "goo" wrappers that carry data along wires.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Grasshopper's IGH_Goo declares more members than this stub, among them EmitProxy,
    /// IsValidWhyNot and TypeDescription.
    /// </summary>
    public interface IGH_Goo : GH_ISerializable
    {
        bool IsValid { get; }
        string TypeName { get; }
        IGH_Goo Duplicate();
        object ScriptVariable();
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
    }

    /// <summary>
    /// Grasshopper's IGH_GeometricGoo also covers bounding boxes, transforms and morphs, which this
    /// stub leaves out.
    /// </summary>
    public interface IGH_GeometricGoo : IGH_Goo
    {
        bool IsReferencedGeometry { get; }
        Guid ReferenceID { get; set; }
        bool LoadGeometry(Rhino.RhinoDoc doc);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo() { }
        protected GH_Goo(T value) { Value = value; }

        public virtual T Value { get; set; }
        public virtual bool IsValid => Value != null;
        public abstract string TypeName { get; }
        public virtual IGH_Goo Duplicate() => (IGH_Goo)MemberwiseClone();
        public virtual object ScriptVariable() => Value;

        public virtual bool CastFrom(object source)
        {
            if (source is GH_Goo<T> goo) { Value = goo.Value; return true; }
            if (source is T value) { Value = value; return true; }
            if (source is IGH_Goo other) return CastFrom(other.ScriptVariable());
            if (source is string text) return CastFromString(text.Trim());
            return source != null && CastFromOther(source);
        }

        protected virtual bool CastFromString(string text) => false;
        protected virtual bool CastFromOther(object source) => false;

        public virtual bool CastTo<Q>(out Q target)
        {
            if (this is Q self) { target = self; return true; }
            if (Value is Q value) { target = value; return true; }
            target = default;
            return false;
        }

        public override string ToString() => Value == null ? "Null" : Convert.ToString(Value, CultureInfo.InvariantCulture);

        public virtual bool Write(GH_IWriter writer) { writer.SetString("text", ToString()); return true; }
        public virtual bool Read(GH_IReader reader) => CastFrom(reader.GetString("text"));

        protected static double? ToDouble(object source)
        {
            switch (source)
            {
                case double d: return d;
                case float f: return f;
                case decimal m: return (double)m;
                case int i: return i;
                case long l: return l;
                case bool b: return b ? 1 : 0;
                case string s when double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed): return parsed;
                default: return null;
            }
        }

        protected static string Format(double value) => value.ToString("0.###############", CultureInfo.InvariantCulture);

        protected static double[] ParseNumbers(string text)
        {
            var parts = text.Trim('{', '}', '(', ')', '[', ']', ' ').Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result[i])) return null;
            return result;
        }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
        public override bool IsValid => !double.IsNaN(Value) && !double.IsInfinity(Value);
        protected override bool CastFromString(string text) => CastFromOther(text);
        protected override bool CastFromOther(object source)
        {
            var d = ToDouble(source);
            if (d.HasValue) Value = d.Value;
            return d.HasValue;
        }
        public override string ToString() => Format(Value);
        public override bool Write(GH_IWriter writer) { writer.SetDouble("number", Value); return true; }
        public override bool Read(GH_IReader reader) { Value = reader.GetDouble("number"); return true; }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";
        protected override bool CastFromString(string text) => CastFromOther(text);
        protected override bool CastFromOther(object source)
        {
            var d = ToDouble(source);
            if (!d.HasValue || d.Value > int.MaxValue || d.Value < int.MinValue) return false;
            Value = (int)Math.Round(d.Value);
            return true;
        }
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public override bool Write(GH_IWriter writer) { writer.SetInt32("integer", Value); return true; }
        public override bool Read(GH_IReader reader) { Value = reader.GetInt32("integer"); return true; }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
        protected override bool CastFromString(string text)
        {
            switch (text.ToLowerInvariant())
            {
                case "true": case "yes": case "1": Value = true; return true;
                case "false": case "no": case "0": Value = false; return true;
                default: return false;
            }
        }
        protected override bool CastFromOther(object source)
        {
            var d = ToDouble(source);
            if (d.HasValue) Value = d.Value != 0;
            return d.HasValue;
        }
        public override string ToString() => Value ? "True" : "False";
        public override bool Write(GH_IWriter writer) { writer.SetBoolean("boolean", Value); return true; }
        public override bool Read(GH_IReader reader) { Value = reader.GetBoolean("boolean"); return true; }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
        protected override bool CastFromString(string text) { Value = text; return true; }
        public override bool CastFrom(object source)
        {
            if (source is string s) { Value = s; return true; }
            if (source is IGH_Goo goo && !(goo is GH_String)) { Value = goo.ToString(); return true; }
            if (source != null && !(source is IGH_Goo)) { Value = Convert.ToString(source, CultureInfo.InvariantCulture); return true; }
            return base.CastFrom(source);
        }
        public override string ToString() => Value ?? "";
        public override bool Write(GH_IWriter writer) { writer.SetString("string", Value ?? ""); return true; }
        public override bool Read(GH_IReader reader) { Value = reader.GetString("string"); return true; }
    }

    public class GH_Guid : GH_Goo<Guid>
    {
        public GH_Guid() { }
        public GH_Guid(Guid value) : base(value) { }
        public override string TypeName => "Guid";
        protected override bool CastFromString(string text)
        {
            if (!Guid.TryParse(text, out var g)) return false;
            Value = g;
            return true;
        }
        public override bool Write(GH_IWriter writer) { writer.SetGuid("guid", Value); return true; }
        public override bool Read(GH_IReader reader) { Value = reader.GetGuid("guid"); return true; }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override string TypeName => "Colour";
        protected override bool CastFromString(string text)
        {
            var n = ParseNumbers(text);
            if (n != null && (n.Length == 3 || n.Length == 4))
            {
                var c = n.Select(v => (int)Math.Max(0, Math.Min(255, Math.Round(v)))).ToArray();
                Value = c.Length == 3 ? Color.FromArgb(c[0], c[1], c[2]) : Color.FromArgb(c[0], c[1], c[2], c[3]);
                return true;
            }
            var named = Color.FromName(text);
            if (!named.IsKnownColor) return false;
            Value = named;
            return true;
        }
        protected override bool CastFromOther(object source)
        {
            if (!(source is int argb)) return false;
            Value = Color.FromArgb(argb);
            return true;
        }
        public override string ToString() => $"{Value.R},{Value.G},{Value.B}" + (Value.A == 255 ? "" : $",{Value.A}");
        public override bool Write(GH_IWriter writer) { writer.SetInt32("argb", Value.ToArgb()); return true; }
        public override bool Read(GH_IReader reader) { Value = Color.FromArgb(reader.GetInt32("argb")); return true; }
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override string TypeName => "Vector";
        protected override bool CastFromString(string text)
        {
            var n = ParseNumbers(text);
            if (n == null || n.Length < 2 || n.Length > 3) return false;
            Value = new Vector3d(n[0], n[1], n.Length == 3 ? n[2] : 0);
            return true;
        }
        protected override bool CastFromOther(object source)
        {
            if (!(source is Point3d p)) return false;
            Value = new Vector3d(p.X, p.Y, p.Z);
            return true;
        }
        public override string ToString() => "{" + Format(Value.X) + ", " + Format(Value.Y) + ", " + Format(Value.Z) + "}";
        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("x", Value.X); writer.SetDouble("y", Value.Y); writer.SetDouble("z", Value.Z);
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            Value = new Vector3d(reader.GetDouble("x"), reader.GetDouble("y"), reader.GetDouble("z"));
            return true;
        }
    }

    public class GH_Point : GH_Goo<Point3d>, IGH_GeometricGoo
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public GH_Point(Guid referenceId) { ReferenceID = referenceId; Value = Point3d.Unset; }
        public override string TypeName => "Point";
        public override bool IsValid => Value.IsValid;
        public Guid ReferenceID { get; set; }
        public bool IsReferencedGeometry => ReferenceID != Guid.Empty;

        public bool LoadGeometry(Rhino.RhinoDoc doc)
        {
            if (!IsReferencedGeometry) return IsValid;
            var obj = doc?.Objects.FirstOrDefault(o => o.Id == ReferenceID);
            if (obj == null) return false;
            var box = obj.BoundingBox;
            // This stub reads any referenced object as the centre of its bounding box, whereas
            // Grasshopper loads the referenced point's own geometry.
            Value = new Point3d((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, (box.Min.Z + box.Max.Z) / 2);
            return true;
        }

        protected override bool CastFromString(string text)
        {
            var n = ParseNumbers(text);
            if (n == null || n.Length < 2 || n.Length > 3) return false;
            Value = new Point3d(n[0], n[1], n.Length == 3 ? n[2] : 0);
            return true;
        }
        protected override bool CastFromOther(object source)
        {
            switch (source)
            {
                case Vector3d v: Value = new Point3d(v.X, v.Y, v.Z); return true;
                case PointF p: Value = new Point3d(p.X, p.Y, 0); return true;
                case Guid g: ReferenceID = g; Value = Point3d.Unset; return true;
                default: return false;
            }
        }
        public override string ToString() => IsValid
            ? "{" + Format(Value.X) + ", " + Format(Value.Y) + ", " + Format(Value.Z) + "}"
            : IsReferencedGeometry ? "Referenced point " + ReferenceID : "Invalid point";

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("x", Value.X); writer.SetDouble("y", Value.Y); writer.SetDouble("z", Value.Z);
            writer.SetGuid("ref", ReferenceID);
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            Value = new Point3d(reader.GetDouble("x"), reader.GetDouble("y"), reader.GetDouble("z"));
            ReferenceID = reader.GetGuid("ref");
            return true;
        }
    }

    /// <summary>A curve, held as the polyline through its vertices.</summary>
    public class GH_Curve : GH_Goo<Point3d[]>, IGH_GeometricGoo
    {
        public GH_Curve() { }
        public GH_Curve(Guid referenceId) { ReferenceID = referenceId; }
        public override string TypeName => "Curve";
        public override bool IsValid => Value != null && Value.Length >= 2;
        public Guid ReferenceID { get; set; }
        public bool IsReferencedGeometry => ReferenceID != Guid.Empty;

        public double Length
        {
            get
            {
                double length = 0;
                for (int i = 1; i < (Value?.Length ?? 0); i++) length += (Value[i] - Value[i - 1]).Length;
                return length;
            }
        }

        public bool LoadGeometry(Rhino.RhinoDoc doc)
        {
            if (!IsReferencedGeometry) return IsValid;
            var obj = doc?.Objects.FirstOrDefault(o => o.Id == ReferenceID);
            if (obj == null) return false;
            // Grasshopper's GH_Curve holds a Rhino curve and loads the referenced object's real
            // geometry; this stub keeps just a two-point line between the corners of its bounding
            // box.
            Value = new[] { obj.BoundingBox.Min, obj.BoundingBox.Max };
            return true;
        }

        protected override bool CastFromOther(object source)
        {
            switch (source)
            {
                case IEnumerable<Point3d> points: Value = points.ToArray(); return Value.Length >= 2;
                case Guid g: ReferenceID = g; return true;
                default: return false;
            }
        }

        public override string ToString() => IsValid
            ? $"Polyline Curve (L = {Format(Length)})"
            : IsReferencedGeometry ? "Referenced curve " + ReferenceID : "Invalid curve";

        public override bool Write(GH_IWriter writer)
        {
            writer.SetGuid("ref", ReferenceID);
            writer.SetString("vertices", string.Join(";", (Value ?? new Point3d[0]).Select(p => p.ToString())));
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            ReferenceID = reader.GetGuid("ref");
            var text = reader.GetString("vertices");
            Value = text.Length == 0 ? null : text.Split(';').Select(s => ParseNumbers(s)).Select(n => new Point3d(n[0], n[1], n[2])).ToArray();
            return true;
        }
    }

    /// <summary>Wraps any object that has no goo type of its own.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override string TypeName => Value == null ? "Generic Data" : Value.GetType().Name;
        public override bool CastFrom(object source)
        {
            Value = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            return true;
        }
        public override bool Read(GH_IReader reader) { Value = reader.GetString("text"); return true; }
    }

    /// <summary>Converts values into goo of a wanted type (used by parameters and data access).</summary>
    public static class GH_GooConvert
    {
        public static IGH_Goo ToGoo(object value, Type gooType)
        {
            if (value == null) return null;
            if (gooType.IsInstanceOfType(value)) return (IGH_Goo)value;
            if (gooType.IsInterface || gooType.IsAbstract)
                return value as IGH_Goo ?? Wrap(value);
            var goo = (IGH_Goo)Activator.CreateInstance(gooType);
            return goo.CastFrom(value) ? goo : null;
        }

        /// <summary>The goo a plain .NET value would naturally travel as.</summary>
        public static IGH_Goo Wrap(object value)
        {
            switch (value)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case decimal m: return new GH_Number((double)m);
                case int i: return new GH_Integer(i);
                case long l: return new GH_Number(l);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Guid g: return new GH_Guid(g);
                case Color c: return new GH_Colour(c);
                case Point3d p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                default: return new GH_ObjectWrapper(value);
            }
        }

        /// <summary>Reads goo into a wanted .NET or goo type.</summary>
        public static bool TryCast<T>(IGH_Goo goo, out T target)
        {
            target = default;
            if (goo == null) return false;
            if (goo.CastTo(out target)) return true;
            var raw = goo.ScriptVariable();
            if (raw is T direct) { target = direct; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsInterface && !typeof(T).IsAbstract)
            {
                var converted = ToGoo(goo, typeof(T));
                if (converted == null) return false;
                target = (T)converted;
                return true;
            }
            try
            {
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (raw is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    target = (T)Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }
}
