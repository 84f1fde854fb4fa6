// Stand-in for the host's editor window and cursor server.
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Grasshopper.GUI
{
    /// <summary>The editor window that holds the canvas (never shown here).</summary>
    public class GH_DocumentEditor
    {
    }

    /// <summary>Keeps the named cursor attached to each control.</summary>
    public class GH_CursorServer
    {
        public const string DefaultCursor = "GH_Default";
        private readonly ConditionalWeakTable<Control, string> _cursors = new ConditionalWeakTable<Control, string>();

        public void AttachCursor(Control control, string name)
        {
            _cursors.Remove(control);
            _cursors.Add(control, name);
        }

        public string GetCursor(Control control) => _cursors.TryGetValue(control, out var name) ? name : DefaultCursor;
    }
}
