// Stand-in for the host's canvas widgets and canvas mouse events.
using System.Drawing;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI
{
    /// <summary>A mouse event on the canvas, in control pixels and in canvas coordinates.</summary>
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(Point controlLocation, PointF canvasLocation)
        {
            ControlLocation = controlLocation;
            CanvasLocation = canvasLocation;
        }

        public Point ControlLocation { get; }
        public PointF CanvasLocation { get; }
    }
}

namespace Grasshopper.GUI.Widgets
{
    /// <summary>Something drawn over the canvas that can take mouse input.</summary>
    public interface IGH_Widget
    {
        string Name { get; }
        string Description { get; }
        Bitmap Icon_24x24 { get; }
        bool Visible { get; set; }
        void Render(GH_Canvas canvas);
        bool Contains(Point pt_control, PointF pt_canvas);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    public abstract class GH_Widget : IGH_Widget
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract Bitmap Icon_24x24 { get; }
        public virtual bool Visible { get; set; } = true;
        public abstract void Render(GH_Canvas canvas);
        public abstract bool Contains(Point pt_control, PointF pt_canvas);
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }
}
