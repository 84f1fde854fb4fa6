// Stand-in for the host's document-object base classes and their canvas attributes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        public GH_InstanceDescription() { }
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }
        public GH_InstanceDescription(IGH_InstanceDescription other)
            : this(other.Name, other.NickName, other.Description, other.Category, other.SubCategory) { }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; protected set; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        private IGH_Attributes _attributes;
        internal GH_Document m_document;

        protected GH_DocumentObject() : this("", "", "", "", "") { }

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            InstanceGuid = Guid.NewGuid();
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; private set; }
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public virtual bool Obsolete => false;
        public virtual IEnumerable<string> Keywords => Enumerable.Empty<string>();
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        public IGH_Attributes Attributes
        {
            get => _attributes;
            set { _attributes = value; OnAttributesChanged(); }
        }

        protected virtual void OnAttributesChanged() { }

        /// <summary>Makes fresh attributes, as the host does: they replace any old ones and start at the canvas origin.</summary>
        public virtual void CreateAttributes() => Attributes = new GH_Attributes(this);

        public virtual GH_Document OnPingDocument()
        {
            if (m_document != null) return m_document;
            var top = Attributes?.GetTopLevel?.DocObject;
            return top != null && !ReferenceEquals(top, this) ? top.OnPingDocument() : null;
        }

        public virtual void NewInstanceGuid() => InstanceGuid = Guid.NewGuid();
        public virtual void NewInstanceGuid(Guid id) => InstanceGuid = id;

        public virtual void ExpireSolution(bool recompute)
        {
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        /// <summary>This host keeps no viewport preview caches, so there is nothing to rebuild.</summary>
        public virtual void ExpirePreview(bool redraw) { }

        /// <summary>
        /// Empty in this stub, and there is no ObjectChanged event to raise. In Grasshopper, this
        /// method raises the object's ObjectChanged event.
        /// </summary>
        public virtual void OnObjectChanged(GH_ObjectEventType eventType) { }

        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }

        /// <summary>Records the state of this object on the owning document's undo server.</summary>
        public Guid RecordUndoEvent(string name) =>
            OnPingDocument()?.UndoServer.PushUndoRecord(name, new Undo.GH_ObjectStateAction(this)) ?? Guid.Empty;

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name ?? "");
            writer.SetString("NickName", NickName ?? "");
            writer.SetString("Description", Description ?? "");
            if (Attributes != null)
            {
                var attributes = writer.CreateChunk("Attributes");
                attributes.SetDouble("PivotX", Attributes.Pivot.X);
                attributes.SetDouble("PivotY", Attributes.Pivot.Y);
                if (Attributes is GH_Attributes a && a.FixedSize.HasValue)
                {
                    attributes.SetDouble("Width", a.FixedSize.Value.Width);
                    attributes.SetDouble("Height", a.FixedSize.Value.Height);
                }
            }
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            InstanceGuid = reader.GetGuid("InstanceGuid");
            Name = reader.GetString("Name");
            NickName = reader.GetString("NickName");
            Description = reader.GetString("Description");
            var attributes = reader.FindChunk("Attributes");
            if (attributes != null)
            {
                CreateAttributes();
                Attributes.Pivot = new PointF((float)attributes.GetDouble("PivotX"), (float)attributes.GetDouble("PivotY"));
                if (attributes.ItemExists("Width") && Attributes is GH_Attributes a)
                    a.FixedSize = new SizeF((float)attributes.GetDouble("Width"), (float)attributes.GetDouble("Height"));
            }
            return true;
        }

        public override string ToString() => $"{Name} ({NickName}) {InstanceGuid}";
    }

    /// <summary>An object that takes part in solutions: it collects and computes data and keeps runtime messages.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject() { }
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        /// <summary>True once this object has computed its data in the current solution.</summary>
        public bool Solved { get; protected internal set; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel =>
            _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Key);

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.Any(m => m.Key == level && m.Value == text))
                _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public void ClearRuntimeMessages() => _messages.Clear();

        /// <summary>Drops the computed data and messages so the next solution computes this object again.</summary>
        public virtual void ClearData()
        {
            ClearRuntimeMessages();
            Solved = false;
        }

        public virtual void CollectData() { }
        public abstract void ComputeData();

        /// <summary>Expires this object and everything downstream; with recompute a new solution runs.</summary>
        public override void ExpireSolution(bool recompute)
        {
            ExpireDownstream(new HashSet<IGH_ActiveObject>());
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        internal void ExpireDownstream(HashSet<IGH_ActiveObject> visited)
        {
            if (!visited.Add(this)) return;
            ClearData();
            foreach (var recipient in DownstreamObjects())
                (recipient as GH_ActiveObject)?.ExpireDownstream(visited);
        }

        protected internal abstract IEnumerable<IGH_ActiveObject> DownstreamObjects();
        protected internal abstract IEnumerable<IGH_ActiveObject> UpstreamObjects();
    }

    /// <summary>Canvas attributes: a pivot (the top-left corner) and a size that follows from the object.</summary>
    public class GH_Attributes : IGH_Attributes
    {
        /// <summary>
        /// Grasshopper's GH_Attributes&lt;T&gt; is generic over the owner type. This one is not,
        /// and CreateAttributes uses it directly for every object.
        /// </summary>
        public GH_Attributes(IGH_DocumentObject owner, IGH_Attributes parent = null) { DocObject = owner; Parent = parent; }

        private PointF _pivot;

        public IGH_DocumentObject DocObject { get; }
        public IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;
        public bool Selected { get; set; }
        public SizeF? FixedSize { get; set; }

        public virtual PointF Pivot
        {
            get => Parent == null ? _pivot : ChildPivot();
            set => _pivot = value;
        }

        public virtual RectangleF Bounds
        {
            get => new RectangleF(Pivot, FixedSize ?? LayoutSize());
            set { _pivot = value.Location; FixedSize = value.Size; }
        }

        public string PathName => Parent == null ? DocObject.Name : Parent.PathName + " > " + DocObject.Name;

        /// <summary>
        /// Empty in this stub because Bounds recomputes the size on each read. In Grasshopper, this
        /// marks the cached layout as stale so it is rebuilt.
        /// </summary>
        public virtual void ExpireLayout() { }

        public const float ParamHeight = 20f;

        /// <summary>
        /// Fixed sizes that depend only on parameter counts. For example, a component with 2 inputs
        /// and 3 outputs is 120 by 3*20+4 = 64. Grasshopper instead measures its layout from the
        /// object's and parameters' name text.
        /// </summary>
        protected virtual SizeF LayoutSize()
        {
            switch (DocObject)
            {
                case IGH_Component component:
                    int rows = Math.Max(1, Math.Max(component.Params.Input.Count, component.Params.Output.Count));
                    return new SizeF(120, rows * ParamHeight + 4);
                case IGH_Param _ when Parent != null:
                    return new SizeF(40, ParamHeight);
                default:
                    return new SizeF(100, ParamHeight + 4);
            }
        }

        private PointF ChildPivot()
        {
            var param = DocObject as IGH_Param;
            var parentBounds = Parent.Bounds;
            var component = Parent.DocObject as IGH_Component;
            if (param == null || component == null) return parentBounds.Location;
            bool input = param.Kind == GH_ParamKind.input;
            int index = input ? component.Params.Input.IndexOf(param) : component.Params.Output.IndexOf(param);
            float x = input ? parentBounds.Left : parentBounds.Right - 40;
            return new PointF(x, parentBounds.Top + 2 + Math.Max(0, index) * ParamHeight);
        }
    }
}
