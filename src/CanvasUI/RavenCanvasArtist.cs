using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.TagArtists;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.CanvasUI
{
    /// <summary>
    /// Master canvas artist for all Raven renderer layers.
    ///
    /// Per-channel paint:
    ///   1. Only enabled layers targeting the painted channel take part.
    ///   2. Each layer's PreRender runs once.
    ///   3. Every visible document object is passed to RenderGroup (groups)
    ///      or RenderObject (everything else).
    ///   4. Each layer's PostRender runs once.
    /// </summary>
    public sealed class RavenCanvasArtist : GH_TagArtist
    {
        private readonly List<CanvasLayerBase> _layers;

        public RavenCanvasArtist() : base(new Guid("B3C2A1D4-5E6F-7A8B-9C0D-1E2F3A4B5C6D"))
        {
            // List order is paint order within a channel.
            _layers = new List<CanvasLayerBase>
            {
                new NicknameOverlayLayer(),
                new ComponentOutlineLayer(),
            };
        }

        /// <summary>
        /// Returns the active layer instance of type T, or null if none is registered.
        /// </summary>
        public T GetLayer<T>() where T : CanvasLayerBase
        {
            return _layers.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Paint handler invoked for every canvas channel during canvas refresh.
        /// Iterates only the layers targeted to this channel, then calls each layer's
        /// PreRender → per-object hooks → PostRender in a single frame.
        /// </summary>
        public override void Paint(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            var doc = canvas?.Document;
            if (doc == null) return;

            // Filtered per channel call, so a layer is drawn only in its own channel.
            var activeLayers = _layers
                .Where(l => l.IsEnabled && l.Channel == channel)
                .ToList();
            if (activeLayers.Count == 0) return;

            var rc = BuildContext(canvas);
            if (rc == null) return;

            foreach (var layer in activeLayers)
                layer.PreRender(rc);

            foreach (var entry in doc.Objects)
            {
                var bounds = entry?.Attributes?.Bounds ?? RectangleF.Empty;
                // Objects without positive-size bounds are skipped before any layer sees them.
                if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) continue;
                // Off-screen objects are culled against the viewport rectangle.
                if (!rc.VisibleRegion.IntersectsWith(bounds)) continue;

                if (entry is GH_Group group)
                {
                    foreach (var layer in activeLayers)
                        layer.RenderGroup(rc, group, bounds);
                    continue;
                }

                foreach (var layer in activeLayers)
                    layer.RenderObject(rc, entry, bounds);
            }

            foreach (var layer in activeLayers)
                layer.PostRender(rc);
        }

        private static CanvasRenderContext BuildContext(GH_Canvas canvas)
        {
            var g = canvas?.Graphics;
            if (g == null) return null;

            var vp = canvas.Viewport;
            var pivot = vp.MidPoint;
            float zoom = vp.Zoom;
            // A non-positive zoom would break the divisions below, so the frame is skipped.
            if (zoom <= 0f) return null;

            var clientSize = canvas.ClientSize;
            // Converts control pixels to canvas units around the viewport midpoint, e.g. an 800px
            // wide control at zoom 2 covers 400 units, 200 each side.
            float halfWidth = clientSize.Width / (2f * zoom);
            float halfHeight = clientSize.Height / (2f * zoom);
            var visibleRegion = new RectangleF(
                pivot.X - halfWidth,
                pivot.Y - halfHeight,
                halfWidth * 2f,
                halfHeight * 2f);

            return new CanvasRenderContext(canvas, g, visibleRegion, zoom);
        }
    }
}
