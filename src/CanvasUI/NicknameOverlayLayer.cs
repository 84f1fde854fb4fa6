/*
 * Draws a label of the form "id: tag" centred above each non-group object during the Wires
 * channel, reading the numeric id and the tag from the document's RavenObjectStore. It is active
 * only while its own setting is on and Grasshopper's full-name display is off. One font and one
 * semi-transparent brush are shared across all frames.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Raven.Core.Services;

namespace Raven.CanvasUI
{
    /// <summary>
    /// Canvas layer that renders "id: tag" text above each component
    /// in the wires canvas channel.
    /// Nicknames come from <see cref="RavenObjectStore"/> grid persistence.
    /// </summary>
    public sealed class NicknameOverlayLayer : CanvasLayerBase
    {
        private static readonly Font _nicknameFont = CreateNicknameFont();

        private static readonly SolidBrush _nicknameBrush =
            new SolidBrush(Color.FromArgb(178, 40, 40, 40));

        private const float TextOffsetY = 15f;
        private const float MacNicknameFontSize = 10f;
        private const float WindowsNicknameFontSize = 8f;

        public override bool IsEnabled =>
            NicknameOverlaySettings.Enabled && !CentralSettings.CanvasFullNames;
        // If user enabled canvas full names, disable nicknames to avoid duplication

        public override GH_CanvasChannel Channel => GH_CanvasChannel.Wires;

        public override void PreRender(CanvasRenderContext ctx)
        {
            // Set once per frame before any label is drawn, so every DrawString in this pass uses
            // grid-fitted anti-aliased text.
            ctx.Graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }

        public override void RenderObject(CanvasRenderContext ctx, IGH_DocumentObject obj, RectangleF bounds)
        {
            if (obj == null) return;
            // Groups are skipped here as well, so only non-group objects are labelled even if a
            // group reaches RenderObject.
            if (obj is GH_Group) return;

            var doc = ctx?.Canvas?.Document;
            if (doc == null) return;

            try
            {
                // Simple persistence lookup: InstanceGuid -> static ID -> TAG
                var store = RavenObjectStore.For(doc);
                int? staticId = store.GetId(obj.InstanceGuid);
                // Objects with no id in the store get no label, and neither do ids whose tag is
                // null or empty.
                if (!staticId.HasValue) return;

                string rawTag = store.GetTag(staticId.Value);
                if (string.IsNullOrEmpty(rawTag)) return;

                string display = $"{staticId}: {rawTag}";
                DrawNicknameAbove(ctx.Graphics, display, bounds);
            }
            catch { }
        }

        private static void DrawNicknameAbove(Graphics g, string nickname, RectangleF componentBounds)
        {
            var textSize = g.MeasureString(nickname, _nicknameFont);
            // Centres the text horizontally over the bounds and places it 15 units above the top
            // edge. For example, a 100-wide object at Left=0 with 40-wide text starts the label at
            // x=30.
            float textX = componentBounds.Left + (componentBounds.Width - textSize.Width) / 2f;
            float textY = componentBounds.Top - TextOffsetY;

            g.DrawString(nickname, _nicknameFont, _nicknameBrush, textX, textY);
        }

        private static Font CreateNicknameFont()
        {
            // Windows gets 8 pt and every other platform 10 pt. The choice is made once, when the
            // static font is created.
            float size = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? WindowsNicknameFontSize
                : MacNicknameFontSize;
            return new Font("Courier New", size, FontStyle.Bold);
        }
    }
}
