// Stand-in for the host's font server: the standard canvas fonts and text measuring.
using System;
using System.Drawing;

namespace Grasshopper.Kernel
{
    public static class GH_FontServer
    {
        private static readonly Graphics Measurer = Graphics.FromImage(new Bitmap(1, 1));

        public static Font Standard { get; } = new Font("Arial", 8f);

        public static SizeF MeasureString(string text, Font font)
        {
            lock (Measurer) return Measurer.MeasureString(text ?? "", font);
        }

        public static SizeF MeasureString(string text, Font font, float width)
        {
            lock (Measurer) return Measurer.MeasureString(text ?? "", font, (int)Math.Ceiling(width));
        }
    }
}
