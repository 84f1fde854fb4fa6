// Stand-in for the Eto platform the host provides: headless handlers for the Eto widgets the plug-in creates.
using CancelEventArgs = System.ComponentModel.CancelEventArgs;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
    internal class StandInPlatform : Platform
    {
        public StandInPlatform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<Panel.IHandler>(() => new PanelHandler<Panel, Control.ICallback>());
            Add<WebView.IHandler>(() => new WebViewHandler());
            Add<TextArea.IHandler>(() => new TextAreaHandler());
            Add<MessageBox.IHandler>(() => new MessageBoxHandler());
        }

        public override string ID => "StandIn";
        public override bool IsDesktop => true;
    }

    /// <summary>Invoke runs inline on the UI thread and waits for the UI loop elsewhere; AsyncInvoke queues for the next idle.</summary>
    internal class ApplicationHandler : WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
    {
        public void Invoke(Action action)
        {
            if (EtoStandIn.IsUiThread) { action(); return; }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            RhinoApp.Post(() => { try { action(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
            done.Wait();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public void AsyncInvoke(Action action) => RhinoApp.Post(action);
        public void RunIteration() => RhinoApp.RaiseIdle();
        /// <summary>The host drives the loop itself through RhinoApp.RaiseIdle.</summary>
        public void Run() { }
        public void Attach(object context) { }
        public void Quit() { }
        public void Open(string url) { }
        public void OnMainFormChanged() { }
        public void Restart() { }
        public bool QuitIsSupported => false;
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        public bool IsActive => true;
        public Theme Theme { get; set; }
        public override void AttachEvent(string id) { }
    }

    /// <summary>A control with no screen behind it: its state is kept as plain values.</summary>
    internal class ControlHandler<TWidget, TCallback> : WidgetHandler<object, TWidget, TCallback>, Control.IHandler
        where TWidget : Control where TCallback : Control.ICallback
    {
        public override void AttachEvent(string id) { }
        public void Invalidate(bool invalidateChildren) { }
        public void Invalidate(Rectangle rect, bool invalidateChildren) { }
        public void SuspendLayout() { }
        public void ResumeLayout() { }
        public void Focus() => HasFocus = true;
        public void OnPreLoad(EventArgs e) { }
        public void OnLoad(EventArgs e) { }
        public void OnLoadComplete(EventArgs e) { }
        public void OnUnLoad(EventArgs e) { }
        public void SetParent(Container oldParent, Container newParent) { }
        public void MapPlatformCommand(string systemCommand, Command command) { }
        /// <summary>
        /// Screen and control coordinates are treated as the same here; an Eto platform converts
        /// between them.
        /// </summary>
        public PointF PointFromScreen(PointF point) => point;
        public PointF PointToScreen(PointF point) => point;
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public Window GetNativeParentWindow()
        {
            for (Control c = Widget; c != null; c = c.Parent) if (c is Window w) return w;
            return null;
        }
        /// <summary>
        /// Gives back the stored Size, whereas an Eto platform measures the control's content.
        /// </summary>
        public SizeF GetPreferredSize(SizeF availableSize) => Size;
        public void UpdateLayout() { }
        public bool CaptureMouse() => IsMouseCaptured = true;
        public void ReleaseMouseCapture() => IsMouseCaptured = false;
        public void AddGesture(Gesture gesture) { }
        public void ClearGestures() { }
        public void RemoveGesture(Gesture gesture) { }

        public Color BackgroundColor { get; set; }
        public Size Size { get; set; }
        public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
        public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }
        public bool Enabled { get; set; } = true;
        public bool HasFocus { get; private set; }
        public bool Visible { get; set; } = true;
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        public Point Location { get; set; }
        public string ToolTip { get; set; }
        public Cursor Cursor { get; set; }
        public int TabIndex { get; set; }
        public bool TabStop { get; set; } = true;
        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
        public bool AllowDrop { get; set; }
        public bool IsMouseCaptured { get; private set; }
        public ContextMenu ContextMenu { get; set; }
    }

    internal class PanelHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>, Panel.IHandler
        where TWidget : Panel where TCallback : Control.ICallback
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public Size ClientSize { get => Size; set => Size = value; }
        public bool RecurseToChildren => true;
        public override IEnumerable<Control> VisualControls => Content == null ? Enumerable.Empty<Control>() : new[] { Content };
    }

    /// <summary>Show marks the form open and raises Shown; Close raises Closing (cancellable), then Closed.</summary>
    internal class FormHandler : PanelHandler<Form, Window.ICallback>, Form.IHandler
    {
        public void Show()
        {
            Visible = true;
            if (EtoStandIn.IsOpen(Widget)) return;
            EtoStandIn.Opened(Widget);
            Callback.OnShown(Widget, EventArgs.Empty);
        }

        public void Close()
        {
            if (!EtoStandIn.IsOpen(Widget)) return;
            var closing = new CancelEventArgs();
            Callback.OnClosing(Widget, closing);
            if (closing.Cancel) return;
            Visible = false;
            EtoStandIn.Closed(Widget);
            Callback.OnClosed(Widget, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing drops the form from the open list without raising Closing or Closed.
            if (disposing) EtoStandIn.Closed(Widget);
            base.Dispose(disposing);
        }

        public void BringToFront() { }
        public void SendToBack() { }
        public void SetOwner(Window owner) { }
        public ToolBar ToolBar { get; set; }
        public Rectangle Bounds { get => new Rectangle(Location, Size); set { Location = value.Location; Size = value.Size; } }
        public double Opacity { get; set; } = 1;
        public string Title { get; set; }
        public Screen Screen => null;
        public MenuBar Menu { get; set; }
        public Icon Icon { get; set; }
        public bool Resizable { get; set; } = true;
        public bool Maximizable { get; set; } = true;
        public bool Minimizable { get; set; } = true;
        public bool Closeable { get; set; } = true;
        public bool ShowInTaskbar { get; set; } = true;
        public bool Topmost { get; set; }
        public WindowState WindowState { get; set; }
        public Rectangle RestoreBounds => Bounds;
        public WindowStyle WindowStyle { get; set; }
        public float LogicalPixelSize => 1f;
        public bool MovableByWindowBackground { get; set; }
        public bool AutoSize { get; set; }
        public bool ShowActivated { get; set; } = true;
        public bool CanFocus { get; set; } = true;
    }

    /// <summary>
    /// Keeps the URL; each navigation raises DocumentLoading (the page side may cancel it), then Navigated and
    /// DocumentLoaded. Scripts run by the page's host go to <see cref="EtoStandIn.ScriptExecuted"/>.
    /// </summary>
    internal class WebViewHandler : ControlHandler<WebView, WebView.ICallback>, WebView.IHandler
    {
        private Uri _url;

        public Uri Url { get => _url; set => Navigate(value); }
        public string Html { get; private set; }

        private void Navigate(Uri uri)
        {
            var loading = new WebViewLoadingEventArgs(uri, true);
            Callback.OnDocumentLoading(Widget, loading);
            if (loading.Cancel) return;
            _url = uri;
            Callback.OnNavigated(Widget, new WebViewLoadedEventArgs(uri));
            Callback.OnDocumentLoaded(Widget, new WebViewLoadedEventArgs(uri));
        }

        public void LoadHtml(string html, Uri baseUri)
        {
            Html = html;
            Navigate(baseUri ?? new Uri("about:blank"));
        }

        public string ExecuteScript(string script)
        {
            EtoStandIn.RaiseScriptExecuted(script);
            // Always returns an empty string, whereas a real web view returns the script's result
            // as text.
            return "";
        }

        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult(ExecuteScript(script));
        public void Reload() { if (_url != null) Navigate(_url); }
        /// <summary>
        /// No history is kept, so going back or forward does nothing, unlike a browser control.
        /// </summary>
        public void GoBack() { }
        public void GoForward() { }
        public void Stop() { }
        public void ShowPrintDialog() { }
        public bool CanGoBack => false;
        public bool CanGoForward => false;
        /// <summary>
        /// Always empty, where a real web view reports the loaded page's title.
        /// </summary>
        public string DocumentTitle => "";
        public bool BrowserContextMenuEnabled { get; set; } = true;
    }

    internal class TextAreaHandler : ControlHandler<TextArea, TextArea.ICallback>, TextArea.IHandler
    {
        private string _text = "";

        public string Text
        {
            get => _text;
            set
            {
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                Callback.OnTextChanged(Widget, EventArgs.Empty);
            }
        }

        public void Append(string text, bool scrollToCursor) => Text += text;
        public void SelectAll() => Selection = new Range<int>(0, _text.Length - 1);
        public void ScrollTo(Range<int> range) { }
        public void ScrollToStart() { }
        public void ScrollToEnd() { }
        public Color TextColor { get; set; }
        public Font Font { get; set; }
        public bool ReadOnly { get; set; }
        public bool Wrap { get; set; } = true;
        public string SelectedText
        {
            get => Selection.Length() > 0 ? _text.Substring(Selection.Start, Selection.Length()) : "";
            set => Text = _text.Substring(0, Selection.Start) + value + _text.Substring(Selection.Start + Selection.Length());
        }
        public Range<int> Selection { get; set; } = new Range<int>(0, -1);
        public int CaretIndex { get; set; }
        public bool AcceptsTab { get; set; } = true;
        public bool AcceptsReturn { get; set; } = true;
        public TextReplacements TextReplacements { get; set; }
        public TextReplacements SupportedTextReplacements => TextReplacements.None;
        public TextAlignment TextAlignment { get; set; }
        public bool SpellCheck { get; set; }
        public bool SpellCheckIsSupported => false;
        public BorderType Border { get; set; }
        public int TextLength => _text.Length;
    }

    /// <summary>There is nobody to read it: the message goes to the command line and the default answer is taken.</summary>
    internal class MessageBoxHandler : MessageBox.IHandler
    {
        public string Text { get; set; }
        public string Caption { get; set; }
        public MessageBoxType Type { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            RhinoApp.WriteLine($"[{Type}] {Caption}: {Text}");
            if (DefaultButton == MessageBoxDefaultButton.No) return DialogResult.No;
            if (DefaultButton == MessageBoxDefaultButton.Cancel) return DialogResult.Cancel;
            return Buttons == MessageBoxButtons.YesNo || Buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.Ok;
        }
    }
}
