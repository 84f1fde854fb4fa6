/*
 * Defines the hooks a canvas layer exposes: an enable flag and a target channel decide whether it
 * takes part in a frame, then PreRender, per-object or per-group rendering, and PostRender run in
 * that order.
 */
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.CanvasUI
{
    /// <summary>
    /// Contract for a renderer layer painted by <see cref="RavenCanvasArtist"/>.
    /// </summary>
    public interface ICanvasLayer
    {
        bool IsEnabled { get; }

        GH_CanvasChannel Channel { get; }

        void PreRender(CanvasRenderContext ctx);

        void RenderObject(CanvasRenderContext ctx, IGH_DocumentObject obj, RectangleF bounds);

        void RenderGroup(CanvasRenderContext ctx, GH_Group group, RectangleF bounds);

        void PostRender(CanvasRenderContext ctx);
    }
}
