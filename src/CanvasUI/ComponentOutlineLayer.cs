using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.CanvasUI;

/// <summary>
/// Draws a thin coloured outline (with a soft halo) around components
/// tagged via <see cref="ComponentOverlayStateStore"/>.
/// </summary>
public sealed class ComponentOutlineLayer : CanvasLayerBase
{
    // ---- Palette ---------------------------------------------------------

    /// <summary>Corner-radius cap (in document units) for the outline.</summary>
    private const float Radius = 3.5f;

    /// <summary>Width of the soft halo, in document units.</summary>
    private const float HaloWidth = 7.5f;

    /// <summary>Edge stroke width, in document units.</summary>
    private const float EdgeWidth = 3.0f;

    // Track whether we should schedule another repaint this frame (an active
    // entry is mid-fade and about to expire). Avoids a no-op repaint after
    // the last fade completes.
    private bool _hasExpiring;

    /// <summary>
    /// The layer turns off when the store has no entries.
    /// </summary>
    public override bool IsEnabled => !ComponentOverlayStateStore.IsEmpty;

    public override GH_CanvasChannel Channel => GH_CanvasChannel.Wires;

    /// <summary>
    /// Expired entries are purged once per frame, before any RenderObject call. The expiring flag
    /// is captured for PostRender.
    /// </summary>
    public override void PreRender(CanvasRenderContext ctx)
    {
        ComponentOverlayStateStore.PurgeExpired();
        _hasExpiring = ComponentOverlayStateStore.HasExpiring;
    }

    public override void RenderObject(CanvasRenderContext ctx, IGH_DocumentObject obj, RectangleF bounds)
    {
        if (obj is null) return;
        if (!ComponentOverlayStateStore.TryGet(obj.InstanceGuid, out var state)) return;
        // Checked again because an entry can expire between PreRender and this call.
        if (state.IsExpired) return;

        // Any other tag draws nothing.
        switch (state.Tag)
        {
            case OverlayTag.Deleted:
                DrawOutline(ctx.Graphics, bounds, _deletedEdgePen, _deletedHaloBrush);
                break;
            case OverlayTag.Added:
                DrawOutline(ctx.Graphics, bounds, _addedEdgePen, _addedHaloBrush);
                break;
            case OverlayTag.Highlighted:
                DrawOutline(ctx.Graphics, bounds, _highlightEdgePen, _highlightHaloBrush);
                break;
        }
    }

    /// <summary>
    /// Groups never get an outline.
    /// </summary>
    public override void RenderGroup(CanvasRenderContext ctx, GH_Group group, RectangleF bounds)
    {
    }

    public override void PostRender(CanvasRenderContext ctx)
    {
        // While a fade is in flight, ask the canvas for another frame soon
        // so the timer expiry is reflected without waiting for an unrelated
        // input event.
        if (_hasExpiring)
        {
            // 16 ms asks for the next regen about one frame later at 60 Hz, so the fade ends
            // without waiting for user input.
            ctx.Canvas?.ScheduleRegen(16);
        }
    }

    // ---- Approved palette ------------------------------------------------

    /// <summary>Deleted — red edge.</summary>
    private static readonly Color DeletedEdgeColor =
        HsvToColor(h: 0f, s: 84f, v: 73f, a: 255);
    /// <summary>
    /// Halos use alpha 190 so the canvas stays partly visible under the ring.
    /// </summary>
    private static readonly Color DeletedHaloColor =
        HsvToColor(h: 0f, s: 66f, v: 81f, a: 190);

    /// <summary>Added — green edge.</summary>
    private static readonly Color AddedEdgeColor =
        HsvToColor(h: 145f, s: 78f, v: 50f, a: 255);
    private static readonly Color AddedHaloColor =
        HsvToColor(h: 150f, s: 55f, v: 65f, a: 190);

    /// <summary>Highlighted — blue edge.</summary>
    private static readonly Color HighlightEdgeColor =
        HsvToColor(h: 229f, s: 92f, v: 90f, a: 255);
    private static readonly Color HighlightHaloColor =
        HsvToColor(h: 223f, s: 70f, v: 100f, a: 190);

    // ---- Cached pens / brushes -------------------------------------------

    private readonly Pen _deletedEdgePen = new Pen(DeletedEdgeColor, EdgeWidth)
    {
        LineJoin = LineJoin.Round,
    };
    /// <summary>
    /// Pens and brushes are made once per layer instance, because DrawOutline runs per object per
    /// frame.
    /// </summary>
    private readonly Pen _addedEdgePen = new Pen(AddedEdgeColor, EdgeWidth)
    {
        LineJoin = LineJoin.Round,
    };
    private readonly Pen _highlightEdgePen = new Pen(HighlightEdgeColor, EdgeWidth)
    {
        LineJoin = LineJoin.Round,
    };
    private readonly SolidBrush _deletedHaloBrush = new SolidBrush(DeletedHaloColor);
    private readonly SolidBrush _addedHaloBrush = new SolidBrush(AddedHaloColor);
    private readonly SolidBrush _highlightHaloBrush = new SolidBrush(HighlightHaloColor);

    // ---- HSV→Color helper ----

    private static Color HsvToColor(float h, float s, float v, int a)
    {
        // This wraps hue into the range 0 to 360, negatives included; for example -30 becomes 330.
        // Saturation and value are clamped to 0 to 100 percent, then scaled to 0 to 1.
        h = ((h % 360f) + 360f) % 360f;
        s = Math.Max(0f, Math.Min(100f, s)) / 100f;
        v = Math.Max(0f, Math.Min(100f, v)) / 100f;
        float c = v * s;
        // Standard HSV conversion. For h=0, s=84, v=73: c=0.613 and m=0.117, giving RGB (186, 30,
        // 30).
        float x = c * (1f - Math.Abs((h / 60f % 2f) - 1f));
        float m = v - c;
        float r1, g1, b1;
        if (h < 60f) (r1, g1, b1) = (c, x, 0f);
        else if (h < 120f) (r1, g1, b1) = (x, c, 0f);
        else if (h < 180f) (r1, g1, b1) = (0f, c, x);
        else if (h < 240f) (r1, g1, b1) = (0f, x, c);
        else if (h < 300f) (r1, g1, b1) = (x, 0f, c);
        else (r1, g1, b1) = (c, 0f, x);
        int rr = ClampToByte((r1 + m) * 255f);
        int gg = ClampToByte((g1 + m) * 255f);
        int bb = ClampToByte((b1 + m) * 255f);
        return Color.FromArgb(ClampAlpha(a), rr, gg, bb);
    }

    private static int ClampAlpha(int a) => a < 0 ? 0 : (a > 255 ? 255 : a);
    /// <summary>
    /// Values are rounded, not truncated, and anything outside 0 to 255 is clamped.
    /// </summary>
    private static int ClampToByte(float value) =>
        value <= 0f ? 0 : (value >= 255f ? 255 : (int)Math.Round(value));

    // ---- Rendering -------------------------------------------------------

    private static void DrawOutline(Graphics g, RectangleF bounds, Pen edgePen, SolidBrush haloBrush)
    {
        // One path serves both as the halo exclusion and as the edge stroke, so the ring meets the
        // outline exactly.
        using var path = MakeRoundedRect(bounds, Radius);

        // Soft halo: inflate the visible bounds by the halo width and
        // exclude the inner region so we only fill the ring outside the
        // component.
        var haloBounds = bounds;
        haloBounds.Inflate(HaloWidth, HaloWidth);
        // The outer radius grows with the halo so the ring keeps an even width around the corners.
        using (var haloPath = MakeRoundedRect(haloBounds, Radius + HaloWidth))
        using (var region = new Region(haloPath))
        {
            // Excluding the inner shape stops the translucent halo from tinting the component
            // body.
            region.Exclude(path);
            g.FillRegion(haloBrush, region);
        }

        // Edge stroke
        g.DrawPath(edgePen, path);
    }

    private static GraphicsPath MakeRoundedRect(RectangleF rect, float radius)
    {
        var path = new GraphicsPath();
        // An empty rectangle gives an empty path. It is still a valid GraphicsPath, so callers can
        // fill or draw it without checks.
        if (rect.Width <= 0 || rect.Height <= 0) return path;

        // The radius is capped at half the shorter side so opposite arcs cannot overlap. For
        // example, a 4-unit-tall box gets radius 2.
        radius = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2f);
        if (radius <= 0)
        {
            path.AddRectangle(rect);
            path.CloseFigure();
            return path;
        }

        var d = radius * 2f;
        var arc = new RectangleF(rect.X, rect.Y, d, d);

        // Arcs go clockwise from the top-left corner, and GDI+ fills in the straight edges between
        // them.
        path.AddArc(arc, 180, 90);                  // top-left
        arc.X = rect.Right - d;
        path.AddArc(arc, 270, 90);                  // top-right
        arc.Y = rect.Bottom - d;
        path.AddArc(arc, 0, 90);                    // bottom-right
        arc.X = rect.Left;
        path.AddArc(arc, 90, 90);                   // bottom-left
        path.CloseFigure();
        return path;
    }
}
