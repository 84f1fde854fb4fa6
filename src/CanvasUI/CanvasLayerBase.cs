using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.CanvasUI
{
    /// <summary>
    /// Abstract base for all Raven canvas renderer layers.
    /// </summary>
    public abstract class CanvasLayerBase : ICanvasLayer
    {
        /// <summary>Whether this layer should participate in canvas paint.</summary>
        public abstract bool IsEnabled { get; }

        /// <summary>
        /// The Grasshopper paint layer this layer specifically targets.
        /// </summary>
        public abstract GH_CanvasChannel Channel { get; }

        /// <summary>
        /// Called once per canvas frame before any objects are rendered.
        /// Use to set graphics state defaults (anti-aliasing, text hints, etc.).
        /// </summary>
        public virtual void PreRender(CanvasRenderContext ctx) { }

        /// <summary>
        /// Called for every non-group IGH_DocumentObject in the paint queue.
        /// Bounds = canvas-space rectangle of the object.
        /// Layers that only target groups should override <see cref="RenderGroup"/> only.
        /// </summary>
        public virtual void RenderObject(CanvasRenderContext ctx, IGH_DocumentObject obj, RectangleF bounds) { }

        /// <summary>
        /// Called for every GH_Group in the paint queue.
        /// Bounds = canvas-space rectangle of the group.
        /// </summary>
        public virtual void RenderGroup(CanvasRenderContext ctx, GH_Group group, RectangleF bounds) { }

        /// <summary>
        /// Called once per frame after all objects have been rendered.
        /// Use for HUD overlays or cleanup of any state set in PreRender.
        /// </summary>
        public virtual void PostRender(CanvasRenderContext ctx) { }
    }
}
