using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Raven.CanvasUI
{
    /// <summary>
    /// Entry point for the Nickname Overlay canvas menu; currently installs nothing.
    /// </summary>
    internal static class NicknameOverlayMenu
    {
        internal static void Install(GH_DocumentEditor editor) { }
    }

    /// <summary>
    /// Persists the "Nickname Overlay" option using Grasshopper's settings store.
    /// </summary>
    internal static class NicknameOverlaySettings
    {
        private const string KeyEnabled = "Raven.NicknameOverlay.Enabled";

        /// <summary>
        /// Unlike group notes, this option defaults to on.
        /// </summary>
        private static bool _enabled = Instances.Settings.GetValue(KeyEnabled, true);

        public static bool Enabled
        {
            get => _enabled;
            set
            {
                // Skips the settings write when the value is unchanged.
                if (_enabled == value) return;
                _enabled = value;
                Instances.Settings.SetValue(KeyEnabled, value);
            }
        }
    }
}
