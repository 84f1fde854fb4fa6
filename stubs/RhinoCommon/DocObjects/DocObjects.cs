// Stand-in for the host's Rhino.DocObjects types: document objects, dimension styles and viewport snapshots.
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>An object in the model; only its extent is kept.</summary>
    public class RhinoObject
    {
        public RhinoObject(BoundingBox box) { BoundingBox = box; }
        public Guid Id { get; } = Guid.NewGuid();
        public BoundingBox BoundingBox { get; }
    }

    public class DimensionStyle
    {
        public string Name { get; set; }
    }

    /// <summary>A copy of a viewport's camera and projection, used to put a viewport back as it was.</summary>
    public class ViewportInfo
    {
        public ViewportInfo(RhinoViewport viewport)
        {
            CameraDirection = viewport.CameraDirection;
            CameraUp = viewport.CameraUp;
            IsParallelProjection = viewport.IsParallelProjection;
            IsTwoPointPerspectiveProjection = viewport.IsTwoPointPerspectiveProjection;
        }

        public Vector3d CameraDirection { get; }
        public Vector3d CameraUp { get; }
        public bool IsParallelProjection { get; }
        public bool IsTwoPointPerspectiveProjection { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class DimStyleTable
    {
        public DimensionStyle Current { get; set; } = new DimensionStyle { Name = "Default" };
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable
    {
        private readonly List<RhinoView> _views = new List<RhinoView>();

        /// <summary>A new document shows the four standard views; Perspective is active.</summary>
        public ViewTable(RhinoDoc doc)
        {
            foreach (var projection in new[] { DefinedViewportProjection.Top, DefinedViewportProjection.Front, DefinedViewportProjection.Right, DefinedViewportProjection.Perspective })
                _views.Add(new RhinoView(doc, projection.ToString(), projection));
            ActiveView = _views[_views.Count - 1];
        }

        public RhinoView ActiveView { get; set; }

        /// <summary>The model views when includeStandardViews; this host has no page (layout) views.</summary>
        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) =>
            includeStandardViews ? _views.ToArray() : new RhinoView[0];

        public void Redraw()
        {
            foreach (var view in _views) view.Redraw();
        }
    }
}
