using System.Drawing;
using Grasshopper.GUI.Canvas;

namespace Raven.CanvasUI;

/// <summary>
/// Per-frame snapshot of the canvas state handed to layers during a
/// paint cycle. Lets layers make visibility / LOD decisions without each
/// one re-querying the Canvas.
/// </summary>
public sealed class CanvasRenderContext
{
    /// <summary>The owning GH_Canvas.</summary>
    public GH_Canvas Canvas { get; }

    /// <summary>
    /// The current paint <see cref="Graphics"/>. Valid only inside this
    /// frame — layers must not retain references across frames.
    /// </summary>
    public Graphics Graphics { get; }

    /// <summary>
    /// The visible canvas region in document coordinates. Use this for
    /// visibility culling before issuing any per-object paint calls.
    /// </summary>
    public RectangleF VisibleRegion { get; }

    /// <summary>The canvas's current zoom factor.</summary>
    public float Zoom { get; }

    /// <summary>
    /// Nothing is checked for null; values are stored as given.
    /// </summary>
    public CanvasRenderContext(GH_Canvas canvas, Graphics graphics, RectangleF visibleRegion, float zoom)
    {
        Canvas = canvas;
        Graphics = graphics;
        VisibleRegion = visibleRegion;
        Zoom = zoom;
    }
}
