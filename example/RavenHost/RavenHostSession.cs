using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.UI;

namespace RavenHost
{
    /// <summary>
    /// Does the host's part around the plug-in: starts the stand-in host, loads Raven.dll as a plug-in,
    /// opens a canvas, clicks the chat button and plays the chat page through the chat window's web view.
    /// </summary>
    public class RavenHostSession
    {
        private readonly Action<string> _output;
        private int _nextId = 1;

        /// <summary>Every script the plug-in ran in the chat page, in order.</summary>
        public List<string> Scripts { get; } = new List<string>();
        public GH_Canvas Canvas { get; private set; }
        public Eto.Forms.Window ChatWindow => EtoStandIn.FindForm("Raven Chat");

        public RavenHostSession(Action<string> output = null)
        {
            _output = output ?? (_ => { });
        }

        /// <summary>Host start-up: Eto platform, component server with the core libraries and Raven, canvas, first idle.</summary>
        public void Start(string ghxPath = null, string userObjectFolder = null)
        {
            EtoStandIn.Initialize();
            EtoStandIn.ScriptExecuted += OnScript;
            var server = Instances.ComponentServer;
            server.LoadAssembly(typeof(MathComponents.ExpressionComponents.Component_Expression).Assembly, coreLibrary: true);
            server.LoadAssembly(typeof(Raven.RavenInfo).Assembly);
            var folder = userObjectFolder ?? Folders.DefaultUserObjectFolder;
            if (Directory.Exists(folder)) server.LoadUserObjects(folder);
            var doc = ghxPath == null ? new GH_Document() : ReadDocument(ghxPath);
            Instances.DocumentServer.AddDocument(doc);
            Canvas = Instances.CreateCanvas(doc);
            RhinoApp.RaiseIdle();
        }

        /// <summary>Renders the canvas and clicks the chat button where it was drawn, then lets the host go idle.</summary>
        public bool ClickChatButton()
        {
            Canvas.Refresh();
            var widget = Canvas.Widgets.FirstOrDefault(w => w.Name == "Raven UI");
            if (widget == null) return false;
            for (int y = Canvas.Height - 1; y >= 0; y -= 4)
                for (int x = Canvas.Width - 1; x >= 0; x -= 4)
                {
                    var pt = new Point(x, y);
                    if (!widget.Contains(pt, Canvas.Viewport.UnprojectPoint(pt))) continue;
                    Canvas.SendMouseMove(pt);
                    Canvas.SendMouseDown(pt);
                    RhinoApp.RaiseIdle();
                    return true;
                }
            return false;
        }

        /// <summary>Renders the canvas and presses the mouse on the first point of the group's box that the group-notes widget claims; true when one was found.</summary>
        public bool ClickGroupNote(Grasshopper.Kernel.Special.GH_Group group)
        {
            Canvas.Refresh();
            var widget = Canvas.Widgets.FirstOrDefault(w => w.Name == "Group Description");
            var box = group.Attributes.Bounds;
            for (float y = box.Top; widget != null && y <= box.Bottom; y += 2)
                for (float x = box.Right; x >= box.Left; x -= 2)
                {
                    var pt = Point.Round(Canvas.Viewport.ProjectPoint(new PointF(x, y)));
                    if (!widget.Contains(pt, Canvas.Viewport.UnprojectPoint(pt))) continue;
                    Canvas.SendMouseMove(pt);
                    Canvas.SendMouseDown(pt);
                    Canvas.SendMouseUp(pt);
                    RhinoApp.RaiseIdle();
                    return true;
                }
            return false;
        }

        /// <summary>Clicks the note icon of the group named nickname, types text into the editor and closes it.</summary>
        public string EditGroupNote(string nickname, string text)
        {
            var group = Canvas.Document?.Objects.OfType<Grasshopper.Kernel.Special.GH_Group>().FirstOrDefault(g => g.NickName == nickname);
            if (group == null || !ClickGroupNote(group)) return "no note icon for group " + nickname;
            var editor = EtoStandIn.FindForm("Group Description");
            if (editor?.Content is Eto.Forms.TextArea area) area.Text = text;
            EtoStandIn.Close(editor);
            RhinoApp.RaiseIdle();
            return $"{group.Description} (undo records: {Canvas.Document.UndoServer.UndoCount})";
        }

        /// <summary>Plays one call of the chat page: navigates the web view to the raven: URI; returns the bridge's answer script.</summary>
        public string Call(string name, JArray args)
        {
            var webView = ChatWindow?.Content as Eto.Forms.WebView
                ?? throw new InvalidOperationException("The chat window is not open.");
            int id = _nextId++;
            var data = new JObject { ["id"] = id, ["name"] = name, ["args"] = args ?? new JArray() };
            int before = Scripts.Count;
            webView.Url = new Uri("raven:call?data=" + Uri.EscapeDataString(data.ToString(Formatting.None)));
            RhinoApp.RaiseIdle();
            var prefix = $"window.__resolveRavenBridgeCall({id},";
            return Scripts.Skip(before).FirstOrDefault(s => s.StartsWith(prefix));
        }

        /// <summary>Splits an answer script window.__resolveRavenBridgeCall(id, ok, result) into ok and its result.</summary>
        public static (bool Ok, JToken Result) ParseAnswer(string script)
        {
            var body = script.Substring(script.IndexOf(',') + 1).TrimEnd(';', ')', ' ');
            var comma = body.IndexOf(',');
            return (body.Substring(0, comma).Trim() == "true", JToken.Parse(body.Substring(comma + 1)));
        }

        /// <summary>The user's Ctrl+Z (or, with redo, Ctrl+Y) on the document shown on the canvas; false when there is nothing to take.</summary>
        public bool Undo(bool redo = false)
        {
            var server = Canvas.Document?.UndoServer;
            bool any = server != null && (redo ? server.RedoCount : server.UndoCount) > 0;
            if (redo) server?.Redo(); else server?.Undo();
            RhinoApp.RaiseIdle();
            return any;
        }

        /// <summary>File &gt; Open: reads a .ghx into a new document and shows it on the canvas.</summary>
        public GH_Document Open(string path)
        {
            var doc = ReadDocument(path);
            Instances.DocumentServer.AddDocument(doc);
            Canvas.Document = doc;
            RhinoApp.RaiseIdle();
            return doc;
        }

        /// <summary>File &gt; New: an empty document shown on the canvas.</summary>
        public GH_Document NewDocument()
        {
            var doc = new GH_Document();
            Instances.DocumentServer.AddDocument(doc);
            Canvas.Document = doc;
            RhinoApp.RaiseIdle();
            return doc;
        }

        public void SaveCanvasPng(string path) => Canvas.RenderToBitmap().Save(path, System.Drawing.Imaging.ImageFormat.Png);

        public void CloseChatWindow()
        {
            var window = ChatWindow;
            if (window != null) EtoStandIn.Close(window);
            RhinoApp.RaiseIdle();
        }

        private static GH_Document ReadDocument(string path)
        {
            var archive = new GH_Archive();
            if (!archive.Deserialize_Xml(File.ReadAllText(path)))
                throw new InvalidDataException($"Not a readable .ghx file: {path}");
            var doc = new GH_Document { FilePath = Path.GetFullPath(path) };
            archive.ExtractObject(doc, "Definition");
            return doc;
        }

        private void OnScript(string script)
        {
            Scripts.Add(script);
            _output(script);
        }
    }
}
