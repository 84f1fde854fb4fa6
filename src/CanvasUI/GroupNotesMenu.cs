/*
 * Stores an on/off setting for group notes. While it is on, it draws a note glyph at the top-right
 * of each group that has a non-blank NickName, and clicking that glyph opens a text window that
 * edits the group's Description. Render rebuilds the per-group icon rectangles on every paint.
 * Contains, RespondToMouseMove and RespondToMouseDown all hit-test against whatever the latest
 * paint stored, so only icons drawn in the last frame respond. Closing the window writes the text
 * back to the group as an undoable change, and the widget keeps at most one window open at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.CanvasUI
{
    /// <summary>
    /// Entry point for the Group Notes canvas menu; currently installs nothing.
    /// </summary>
    internal static class GroupNotesMenu
    {
        /// <summary>
        /// Takes the editor but does nothing with it, so calling this adds no menu entries.
        /// </summary>
        internal static void Install(GH_DocumentEditor editor) { }
    }

    /// <summary>
    /// Persists the "Groups Notes" option using Grasshopper's settings store.
    /// The feature defaults to OFF.
    /// </summary>
    internal static class GroupNotesSettings
    {
        /// <summary>
        /// Key under which the flag is kept in Grasshopper's settings; a different key would not
        /// see values saved under this one.
        /// </summary>
        private const string KeyEnabled = "Raven.GroupNotes.Enabled";

        /// <summary>
        /// Read once, when the class is first used. Later writes through Enabled update both this
        /// field and the store, but changes made to the store by other means are not picked up.
        /// </summary>
        private static bool _enabled = Instances.Settings.GetValue(KeyEnabled, false);

        public static bool Enabled
        {
            get => _enabled;
            set
            {
                // Returning on an unchanged value avoids writing the same setting back to the
                // store on every assignment.
                if (_enabled == value) return;
                _enabled = value;
                Instances.Settings.SetValue(KeyEnabled, value);
            }
        }
    }

    /// <summary>
    /// Adds a small note icon to the top-right corner of groups that have a non-empty NickName.
    /// Click the icon to open an Eto popup to edit the group's description.
    /// </summary>
    public sealed class GroupNotesWidget : GH_Widget
    {
        private const float IconSize = 12f;
        private const float IconPad = 4f;

        // Open editor dialog (prevents duplicate popups)
        private Form _activeDialog;

        // Hit rects for mouse down (canvas coords), keyed by group InstanceGuid
        private readonly Dictionary<Guid, RectangleF> _iconRects = new Dictionary<Guid, RectangleF>();

        public override bool Visible { get; set; } = true;

        public GroupNotesWidget() { }

        public override string Name => "Group Description";

        public override string Description =>
            "Click the note icon on a named group to edit its note.";

        /// <summary>
        /// Placeholder icon; the widget draws its own icon in canvas space.
        /// </summary>
        public override Bitmap Icon_24x24 => new Bitmap(24, 24);

        // ── rendering ────────────────────────────────────────────────────────
        public override void Render(GH_Canvas canvas)
        {
            // The whole pass is wrapped so that any exception while drawing is swallowed instead
            // of escaping into the canvas paint.
            try
            {
                // Cleared before the Enabled check, so turning the feature off also removes every
                // clickable rectangle left over from the previous frame.
                _iconRects.Clear();
                if (!GroupNotesSettings.Enabled) return;

                var doc = canvas?.Document;
                if (doc == null) return;

                foreach (var obj in doc.Objects)
                {
                    if (!(obj is GH_Group group)) continue;

                    var nick = group.NickName ?? string.Empty;
                    // A null NickName becomes empty here, and empty or whitespace-only names get
                    // no icon, so their notes cannot be opened from the canvas.
                    if (string.IsNullOrWhiteSpace(nick)) continue;

                    var b = group.Attributes?.Bounds ?? RectangleF.Empty;
                    if (b.IsEmpty) continue;

                    // Places a 12-unit square 4 units in from the right and top edges. For
                    // example, bounds with Right=300 and Top=50 give an icon spanning x 284–296
                    // and y 54–66.
                    float x = b.Right - IconPad - IconSize;
                    float y = b.Top + IconPad;
                    var r = new RectangleF(x, y, IconSize, IconSize);

                    DrawIcon(canvas, r);
                    // Keyed by InstanceGuid, so the click handler can look the group up again in
                    // the document instead of holding on to the object.
                    _iconRects[group.InstanceGuid] = r;
                }
            }
            catch
            {
                // never break canvas paint
            }
        }

        /// <summary>
        /// Claim canvas-space hits when inside an icon (with 3px inflate).
        /// </summary>
        public override bool Contains(System.Drawing.Point pt_control, PointF pt_canvas)
        {
            // Inflating by 3 units on each side makes the hit area 18 units square around the
            // 12-unit icon. The mouse handlers use the same inflate, so hover, hit claims and
            // clicks agree.
            foreach (var r in _iconRects.Values)
            {
                var ri = RectangleF.Inflate(r, 3f, 3f);
                if (ri.Contains(pt_canvas)) return true;
            }
            return false;
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            foreach (var r in _iconRects.Values)
            {
                var ri = RectangleF.Inflate(r, 3f, 3f);
                if (ri.Contains(e.CanvasLocation))
                {
                    // Shows the click cursor while the pointer is over an icon and reports the
                    // move as Handled.
                    Instances.CursorServer.AttachCursor(sender, "GH_Click");
                    return GH_ObjectResponse.Handled;
                }
            }
            return GH_ObjectResponse.Ignore;
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            try
            {
                // Walks the stored rectangles in dictionary order and acts on the first one that
                // contains the click and still resolves to a group.
                foreach (var kv in _iconRects)
                {
                    var icon = RectangleF.Inflate(kv.Value, 3f, 3f);
                    if (!icon.Contains(e.CanvasLocation)) continue;

                    var groupId = kv.Key;
                    var doc = sender.Document;
                    if (doc == null) return GH_ObjectResponse.Ignore;

                    // The group is fetched again because it may have been removed since the last
                    // paint; a missing or non-group object moves on to the next rectangle.
                    var obj = doc.FindObject(groupId, false);
                    if (!(obj is GH_Group group)) continue;

                    var current = group.Description ?? string.Empty;
                    // The callback captures this group instance and runs when the window closes.
                    // It records an undo event before assigning the new Description, so the edit
                    // can be undone.
                    ShowNoteEditor(sender, groupId, current, (text) =>
                    {
                        try
                        {
                            group.RecordUndoEvent("Edit Group Description");
                            group.Description = text ?? string.Empty;
                        }
                        catch { /* ignore */ }
                    });

                    // Handled is returned even when a window was already open and ShowNoteEditor
                    // only brought that window forward.
                    return GH_ObjectResponse.Handled;
                }

                // Dismiss visible dialog on outside click
                if (_activeDialog != null)
                {
                    // Closing raises the form's Closed handler, which saves the text and clears
                    // _activeDialog. If Close throws, the field is reset here so that a later
                    // click can still open a window.
                    try { _activeDialog.Close(); }
                    catch { _activeDialog = null; }
                    return GH_ObjectResponse.Ignore;
                }

                return GH_ObjectResponse.Ignore;
            }
            catch
            {
                return GH_ObjectResponse.Ignore;
            }
        }

        /// <summary>
        /// Draws a single glyph centred in rect by the centred StringFormat. The font's point size
        /// reuses IconSize, and all drawing objects are created and disposed for each icon on each
        /// paint.
        /// </summary>
        private void DrawIcon(GH_Canvas canvas, RectangleF rect)
        {
            var g = canvas.Graphics;

            try
            {
                using (var bg = new SolidBrush(Color.FromArgb(245, 245, 245)))
                using (var edge = new Pen(Color.FromArgb(80, 80, 80), 1f))
                using (var font = new Font("Segoe UI", IconSize, FontStyle.Bold))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var brush = new SolidBrush(Color.FromArgb(40, 40, 40)))
                {
                    g.DrawString("📝", font, brush, rect, fmt);
                }
            }
            catch
            {
                // never break canvas paint
            }
        }

        // ── Eto popup editor (multi-line, auto-size, focus trap, buttons built-in) ───────
        private void ShowNoteEditor(GH_Canvas canvas, Guid groupId, string initialText, Action<string> onDone)
        {
            // If a window is already open, it is focused and brought to front, and this request is
            // dropped, including its group id and callback. So a click on a second group does not
            // switch the open window to that group.
            if (_activeDialog != null)
            {
                try
                {
                    _activeDialog.Focus();
                    _activeDialog.BringToFront();
                }
                catch { }
                return;
            }

            // Multi-line, wrapping input that accepts Enter, so a note can hold line breaks. Null
            // initial text shows as empty.
            var ta = new TextArea
            {
                Size = new global::Eto.Drawing.Size(280, 160),
                Wrap = true,
                AcceptsReturn = true,
                Text = initialText ?? string.Empty
            };

            var form = new Form
            {
                Content   = ta,
                Padding   = new global::Eto.Drawing.Padding(6),
                Resizable = true,
                Title     = "Group Description",
                ClientSize = new global::Eto.Drawing.Size(320, 220)
            };

            // Stored before the window is shown. The Closed handler and the Show failure path
            // below are what reset it.
            _activeDialog = form;

            // Save on close
            form.Closed += (s, e) =>
            {
                // Every close passes the current box contents to onDone, whether it comes from the
                // window's own close button or from the outside-click dismissal, so closing always
                // writes the text back to the group.
                try { onDone?.Invoke(ta.Text); }
                catch { }
                _activeDialog = null;
            };

            // Set focus after the show event
            form.Shown += (s, e) =>
            {
                // Focus is requested once the window has been shown, so typing goes straight into
                // the text area.
                try { ta.Focus(); }
                catch { }
            };

            // Parent to Grasshopper's window so always on top of canvas
            var owner = Instances.EtoDocumentEditor
                     ?? Rhino.UI.RhinoEtoApp.MainWindowForDocument(Rhino.RhinoDoc.ActiveDoc)
                     ?? Rhino.UI.RhinoEtoApp.MainWindow;
            try
            {
                // The owner falls back from Grasshopper's Eto editor, to Rhino's main window for
                // the active document, to Rhino's main window. If setting it throws, the form
                // opens without an owner.
                if (owner != null) form.Owner = owner;
            }
            catch { }

            try
            {
                form.Show();
            }
            catch
            {
                // If Show throws, the slot is freed and the form disposed, so the next click can
                // try again.
                _activeDialog = null;
                try { form.Dispose(); } catch { }
            }
        }
    }
}
