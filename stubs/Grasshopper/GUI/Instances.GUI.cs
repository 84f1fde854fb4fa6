// Stand-in for the host's GUI-side application state: active canvas, editors, cursors, canvas creation.
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static partial class Instances
    {
        public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

        public static event CanvasCreatedEventHandler CanvasCreated;
        public static GH_Canvas ActiveCanvas { get; private set; }
        public static GH_DocumentEditor DocumentEditor { get; private set; }
        public static Eto.Forms.Window EtoDocumentEditor { get; private set; }
        public static GH_CursorServer CursorServer { get; } = new GH_CursorServer();

        /// <summary>
        /// Host side: opens the editor with a new canvas of the given size (raising GH_Canvas.WidgetListCreated),
        /// makes it the active canvas, raises <see cref="CanvasCreated"/>, then shows <paramref name="document"/> on it.
        /// </summary>
        public static GH_Canvas CreateCanvas(GH_Document document = null, int width = 1200, int height = 800)
        {
            var canvas = GH_Canvas.Create(width, height);
            DocumentEditor = new GH_DocumentEditor();
            if (EtoDocumentEditor == null && Eto.Forms.Application.Instance != null)
                EtoDocumentEditor = new Eto.Forms.Form { Title = "Grasshopper" };
            ActiveCanvas = canvas;
            CanvasCreated?.Invoke(canvas);
            canvas.Document = document;
            return canvas;
        }

        /// <summary>Host side: the user brings an open canvas's editor to the front, making that canvas the active one.</summary>
        public static void ActivateCanvas(GH_Canvas canvas) => ActiveCanvas = canvas;
    }
}
