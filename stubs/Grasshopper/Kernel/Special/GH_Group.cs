// Stand-in for the host's group object: a coloured box around a set of objects (by id).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel.Special
{
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { }

        public override Guid ComponentGuid => new Guid("e2fc1c29-7d36-4e4b-999d-9f6ccba7fdf5");
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);

        public void AddObject(Guid id)
        {
            if (id != InstanceGuid && !ObjectIDs.Contains(id)) ObjectIDs.Add(id);
        }

        public void RemoveObject(Guid id) => ObjectIDs.Remove(id);

        /// <summary>Drops member ids that no longer name an object in the document.</summary>
        public void ExpireCaches()
        {
            var doc = OnPingDocument();
            if (doc != null) ObjectIDs.RemoveAll(id => doc.FindObject(id, true) == null);
        }

        /// <summary>The member objects that the document still holds.</summary>
        public List<IGH_DocumentObject> Objects() => Members().ToList();

        internal IEnumerable<IGH_DocumentObject> Members()
        {
            var doc = OnPingDocument();
            return doc == null ? Enumerable.Empty<IGH_DocumentObject>() : ObjectIDs.Select(id => doc.FindObject(id, true)).Where(o => o != null);
        }

        public override void CreateAttributes() => Attributes = new GH_GroupAttributes(this);

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Colour", Colour.ToArgb());
            writer.SetInt32("ObjectCount", ObjectIDs.Count);
            for (int i = 0; i < ObjectIDs.Count; i++) writer.SetGuid("ObjectID_" + i, ObjectIDs[i]);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Colour = Color.FromArgb(reader.GetInt32("Colour"));
            ObjectIDs.Clear();
            int count = reader.GetInt32("ObjectCount");
            for (int i = 0; i < count; i++) ObjectIDs.Add(reader.GetGuid("ObjectID_" + i));
            return true;
        }
    }

    /// <summary>A group's box spans its members with a margin; moving the box moves the members.</summary>
    public class GH_GroupAttributes : GH_Attributes
    {
        private const float Margin = 10f;
        private readonly GH_Group _group;
        private PointF _emptyPivot;

        public GH_GroupAttributes(GH_Group group) : base(group) { _group = group; }

        private RectangleF MemberBox()
        {
            var boxes = _group.Members().Where(m => m.Attributes != null).Select(m => m.Attributes.Bounds).ToList();
            if (boxes.Count == 0) return RectangleF.Empty;
            var box = boxes.Aggregate(RectangleF.Union);
            box.Inflate(Margin, Margin);
            return box;
        }

        public override RectangleF Bounds
        {
            get
            {
                var box = MemberBox();
                return box.IsEmpty ? new RectangleF(_emptyPivot, new SizeF(100, 50)) : box;
            }
            set => Pivot = value.Location;
        }

        public override PointF Pivot
        {
            get => Bounds.Location;
            set
            {
                var current = Bounds.Location;
                float dx = value.X - current.X, dy = value.Y - current.Y;
                _emptyPivot = value;
                foreach (var member in _group.Members().Where(m => m.Attributes != null))
                    member.Attributes.Pivot = new PointF(member.Attributes.Pivot.X + dx, member.Attributes.Pivot.Y + dy);
            }
        }
    }
}
