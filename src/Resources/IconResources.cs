/*
 * Loads the embedded 24x24 plugin icon as a bitmap, and returns a blank 24x24 bitmap when the
 * resource is missing.
 */
using System.Drawing;

namespace Raven.Resources
{
    internal static class IconResources
    {
        private const string RavenIconResourceName = "Raven.Resources.raven_24x24.png";

        /// <summary>
        /// Each access loads a new bitmap; nothing is cached.
        /// </summary>
        internal static Bitmap Raven24x24 => LoadBitmap(RavenIconResourceName);

        private static Bitmap LoadBitmap(string resourceName)
        {
            using var stream = typeof(IconResources).Assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return new Bitmap(24, 24);
            using var originalBitmap = new Bitmap(stream);
            // Copied into a new bitmap so the result does not depend on the stream, which is
            // disposed on return.
            return new Bitmap(originalBitmap);
        }
    }
}
