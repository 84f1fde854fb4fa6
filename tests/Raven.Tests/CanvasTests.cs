/*
 * Drives the shared host session's canvas with painted frames, synthetic mouse events, idle ticks
 * and bridge calls, and checks what the plug-in draws, how the chat opens, how documents are
 * pinned and which notifications reach the page. All tests share one session, one canvas, the
 * Grasshopper settings and the static overlay store. For that reason each test puts back the
 * environment variables, settings and active canvas it changes, usually in a finally block. The
 * telemetry test starts extra hosts in their own application domains.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Raven.CanvasUI;
using Raven.Core;
using Raven.WebChat;
using Raven.WebChat.Launcher;
using Rhino;
using Rhino.UI;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring this attribute here lets the compiler accept [ModuleInitializer] when the target
    /// framework lacks the type, since the compiler finds it by name and namespace.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Raven.Tests
{
    /// <summary>The user's saved Grasshopper setting, in place before the host starts (the plug-in reads it once, at the first paint).</summary>
    internal static class SavedHostSettings
    {
        /// <summary>
        /// A module initializer runs once, when this test assembly loads, before any test code
        /// runs.
        /// </summary>
        [ModuleInitializer]
        internal static void Apply() => Instances.Settings.SetValue("Raven.GroupNotes.Enabled", true);
    }

    public class CanvasTests
    {
        private static RavenHost.RavenHostSession Session => Host.Session;
        private static GH_Canvas Canvas => Session.Canvas;

        /// <summary>
        /// Refreshes first, so LastFrame is a paint of the canvas as it is after the caller's
        /// latest setting or overlay change.
        /// </summary>
        private static Bitmap Frame()
        {
            Canvas.Refresh();
            return Canvas.LastFrame;
        }

        /// <summary>
        /// Projects a canvas-space point through the current viewport and rounds it to control
        /// pixels. The frame must have been painted with that same viewport, or the pixel comes
        /// from somewhere else.
        /// </summary>
        private static Color Pixel(Bitmap frame, float canvasX, float canvasY)
        {
            var pt = Point.Round(Canvas.Viewport.ProjectPoint(new PointF(canvasX, canvasY)));
            return frame.GetPixel(pt.X, pt.Y);
        }

        /// <summary>A fresh pinned document holding one tagged slider (Raven id 1), centred in the view at zoom 1.</summary>
        private static IGH_DocumentObject NewDocumentWithSlider(out GH_Document doc)
        {
            doc = Host.NewDocument();
            Assert.True(Host.Call("EditScript", new[] { new { ID = 1, Name = "Number Slider", Tag = "width" } }, new object[0]).Ok);
            // Excluding groups leaves only the slider, and Single fails the test if anything else
            // is there.
            var slider = doc.Objects.Single(o => !(o is GH_Group));
            var b = slider.Attributes.Bounds;
            // Centring on the slider at zoom 1 keeps the slider, and the strip just above it,
            // inside the frame that Pixel reads.
            Canvas.Viewport.MidPoint = new PointF(b.X + b.Width / 2f, b.Y + b.Height / 2f);
            Canvas.Viewport.Zoom = 1f;
            return slider;
        }

        /// <summary>
        /// Sets RAVEN_DEBUG and sends Console.Error to a buffer while the action runs, then returns
        /// what was written. The finally block restores both even if the action throws, so later
        /// tests see neither debug output nor a redirected stream.
        /// </summary>
        private static string WithDebugLog(Action action)
        {
            var log = new StringWriter();
            var oldError = Console.Error;
            var oldDebug = Environment.GetEnvironmentVariable("RAVEN_DEBUG");
            Environment.SetEnvironmentVariable("RAVEN_DEBUG", "1");
            Console.SetError(log);
            try { action(); }
            finally
            {
                Console.SetError(oldError);
                Environment.SetEnvironmentVariable("RAVEN_DEBUG", oldDebug);
            }
            return log.ToString();
        }

        // ---- jobs ----

        [Fact]
        public void PluginLoadShowsTheButtonAgainAfterAVersionChangeAndAutoOpensTheChat()
        {
            var session = Session;
            // An older recorded version with the button hidden is the upgrade case: the load must
            // show the button again and record this assembly's version. RAVEN_AUTO_OPEN is cleared
            // in finally so that no later load opens the chat.
            Instances.Settings.SetValue("Raven.ChatWidget.LastInstalledVersion", "0.0.0.1");
            Instances.Settings.SetValue("Widgets.Raven UI.Visible", false);
            session.CloseChatWindow();
            Environment.SetEnvironmentVariable("RAVEN_AUTO_OPEN", "1");
            try { new Raven_AssemblyPriority().PriorityLoad(); }
            finally { Environment.SetEnvironmentVariable("RAVEN_AUTO_OPEN", null); }

            Assert.True(Instances.Settings.GetValue("Widgets.Raven UI.Visible", false));
            Assert.Equal(typeof(RavenInfo).Assembly.GetName().Version.ToString(), Instances.Settings.GetValue("Raven.ChatWidget.LastInstalledVersion", ""));
            // The load itself opens no chat window; it opens on the next idle.
            Assert.Null(session.ChatWindow);
            RhinoApp.RaiseIdle();
            Assert.NotNull(session.ChatWindow);
        }

        [Fact]
        public void ChatButtonSitsBottomRightShowsTheClickCursorAndOpensTheChatWithANewDocument()
        {
            Session.CloseChatWindow();
            // With no document on the canvas, the click has to create one for the chat.
            Canvas.Document = null;
            var frame = Frame();
            var button = Canvas.Widgets.OfType<ChatWidget>().Single();
            // The point is 70 pixels in from the right edge and 15 up from the bottom, in control
            // coordinates. The button must cover it and must not cover the top-left corner.
            var corner = new Point(Canvas.Width - 70, Canvas.Height - 15);
            Assert.True(button.Contains(corner, PointF.Empty));
            Assert.False(button.Contains(new Point(10, 10), PointF.Empty));
            Assert.Equal(Color.White.ToArgb(), frame.GetPixel(corner.X, corner.Y).ToArgb());

            // Hovering must show the click cursor. The press creates a document and registers it
            // with the document server, and the chat again waits for idle.
            Canvas.SendMouseMove(corner);
            Assert.Equal("GH_Click", Instances.CursorServer.GetCursor(Canvas));
            Canvas.SendMouseDown(corner);
            Assert.NotNull(Canvas.Document);
            Assert.Contains(Canvas.Document, Instances.DocumentServer);
            Assert.Null(Session.ChatWindow);
            RhinoApp.RaiseIdle();
            Assert.NotNull(Session.ChatWindow);
        }

        [Fact]
        public void LauncherPlacedInADocumentOpensTheChatAndRemovesItself()
        {
            var doc = Host.NewDocument();
            Session.CloseChatWindow();
            var launcher = new RavenLauncher();
            // The launcher, once placed in a document, must open the chat on the next idle and
            // then be gone from that document.
            doc.AddObject(launcher, false);
            Assert.Contains(launcher, doc.Objects);
            RhinoApp.RaiseIdle();
            Assert.NotNull(Session.ChatWindow);
            Assert.DoesNotContain(launcher, doc.Objects);
        }

        [Fact]
        public void OverlayDrawsIdAndTagAboveNodesFollowingItsSettingAndOutlinesHighlightedRuns()
        {
            var slider = NewDocumentWithSlider(out _);
            var b = slider.Attributes.Bounds;
            var labelled = Frame();
            // The labelled frame is painted with full names off. Turning them on must hide the
            // labels, which gives the plain frame. The setting is reset even if painting throws.
            CentralSettings.CanvasFullNames = true;
            Bitmap plain;
            try { plain = Frame(); }
            finally { CentralSettings.CanvasFullNames = false; }
            // Counts pixels that differ between the two frames across the slider's width, in the
            // strip from 14 to 2 canvas units above its top. More than 20 differing pixels means a
            // label was drawn.
            int changed = 0;
            for (float x = b.Left; x < b.Right; x += 1f)
                for (float y = b.Top - 14f; y < b.Top - 2f; y += 1f)
                    if (Pixel(labelled, x, y) != Pixel(plain, x, y)) changed++;
            Assert.True(changed > 20, $"label pixels: {changed}");

            // Highlighting the run of Raven id 1 must attribute exactly one node. The pixel one
            // unit left of the slider at mid-height must then be green, more than 40 above both
            // red and blue.
            Assert.Contains("\"attributed\":1", Host.Call("SetPendingRunHighlights", "canvas-review", new[] { 1 }).Result.ToString(Newtonsoft.Json.Formatting.None));
            var edge = Pixel(Frame(), b.Left - 1, b.Top + b.Height / 2f);
            Assert.True(edge.G > edge.R + 40 && edge.G > edge.B + 40, $"outline {edge}");
            Host.Call("ClearPendingRunHighlights", "canvas-review");
            // That pixel lies outside the label strip, so the plain frame's full-names setting
            // cannot change it. After clearing, the two frames must match there.
            Assert.Equal(Pixel(plain, b.Left - 1, b.Top + b.Height / 2f), Pixel(Frame(), b.Left - 1, b.Top + b.Height / 2f));
        }

        [Fact]
        public void GroupNoteIconOpensTheEditorAndClosingItSavesTheTextWithOneUndoRecord()
        {
            var doc = Host.NewDocument();
            Host.Call("EditScript", new[] { new { ID = 1, Name = "Number Slider" } }, new object[0]);
            // Puts node 1 in a group with a known description, then records the undo count so the
            // test can later check for exactly one new record.
            Host.Call("EditGroups", (object)new[] { new { action = "add", ID = "g1", nodeIds = new[] { 1 }, nickname = "Inputs", description = "old note" } });
            var group = doc.Objects.OfType<GH_Group>().Single();
            int undoCount = doc.UndoServer.UndoCount;

            // Clicking the note icon must open a form whose text area starts with the current
            // description, and closing that form saves the edited text.
            Assert.True(Session.ClickGroupNote(group));
            var editor = EtoStandIn.FindForm("Group Description");
            var text = Assert.IsType<TextArea>(editor.Content);
            Assert.Equal("old note", text.Text);
            text.Text = "new note";
            Assert.True(EtoStandIn.Close(editor));

            Assert.Equal("new note", group.Description);
            Assert.Equal(undoCount + 1, doc.UndoServer.UndoCount);
        }

        [Fact]
        public void PinningListsBothOpenDocumentsAndPinsEachInTurn()
        {
            var first = Host.NewDocument();
            var second = Session.NewDocument();
            var (ok, open) = Host.Call("GetOpenDocuments");
            Assert.True(ok);
            var listed = open["documents"].Select(d => (string)d["documentId"]).ToList();
            Assert.Contains(first.DocumentID.ToString(), listed);
            Assert.Contains(second.DocumentID.ToString(), listed);

            // Pins the second document and then the first, so each pin moves the target off a
            // document that is already pinned. Each time, the target info and the single selected
            // list entry must both name the pinned document.
            foreach (var doc in new[] { second, first })
            {
                var id = doc.DocumentID.ToString();
                Assert.True((bool)Host.Call("SetRavenTargetDocument", id).Result["pinned"]);
                Assert.Equal(id, (string)Host.Call("GetRavenTargetDocumentInfo").Result["documentId"]);
                var selected = Host.Call("GetOpenDocuments").Result["documents"].Single(d => (bool)d["selected"]);
                Assert.Equal(id, (string)selected["documentId"]);
            }
        }

        [Fact]
        public void SwitchingDocumentsAndMutatingUnderAHighlightPushNotificationsToThePage()
        {
            Host.NewDocument();
            // Clears reviews and highlights left by earlier tests so they cannot trigger mutation
            // notifications. start marks where this test's scripts begin.
            Host.Call("ClearAllPendingRunReviews");
            Host.Call("ClearAllPendingRunHighlights");
            int start = Session.Scripts.Count;
            var doc = Host.NewDocument();
            Assert.Contains(Session.Scripts.Skip(start), s => s.StartsWith("window.__onRavenDocumentChanged") && s.Contains(doc.DocumentID.ToString()));

            // An edit made with no highlight must push no mutation notification, even after idle.
            Host.Call("EditScript", new[] { new { ID = 1, Name = "Number Slider" } }, new object[0]);
            RhinoApp.RaiseIdle();
            Assert.DoesNotContain(Session.Scripts.Skip(start), s => s.Contains("__onRavenCanvasMutated"));

            // With node 1 highlighted, node 2 is added and then removed; the second EditScript has
            // no additions and one removal. The highlights are cleared before idle, yet both the
            // addition and the deletion must still reach the page.
            Host.Call("SetPendingRunHighlights", "canvas-notify", new[] { 1 });
            Host.Call("EditScript", new[] { new { ID = 2, Name = "Number Slider" } }, new object[0]);
            Host.Call("EditScript", new object[0], new[] { new { Id = 2 } });
            Host.Call("ClearAllPendingRunHighlights");
            RhinoApp.RaiseIdle();
            var mutations = Session.Scripts.Skip(start).Where(s => s.StartsWith("window.__onRavenCanvasMutated")).ToList();
            Assert.Contains(mutations, s => s.Contains("\"objects_added\"") && s.Contains(doc.DocumentID.ToString()));
            Assert.Contains(mutations, s => s.Contains("\"objects_deleted\""));
        }

        /// <summary>A fresh host in its own application domain, started as the example starts it: the plug-in loads, then the host's first idle.</summary>
        private static AppDomain StartHostInItsOwnDomain()
        {
            // The new domain reuses this domain's setup information, so it resolves the same
            // assemblies. The callback captures nothing from this domain.
            var domain = AppDomain.CreateDomain("host", null, AppDomain.CurrentDomain.SetupInformation);
            domain.DoCallBack(() => new RavenHost.RavenHostSession().Start());
            return domain;
        }

        [Fact]
        public void StartupPingPostsThePayloadToTheApiAndFailsQuietlyWhenNothingAnswers()
        {
            _ = Session;   // the run's settings (API at http://127.0.0.1:9, config folder) are in place
            // Port 0 lets the system pick a free port. Only the port number is kept, and the HTTP
            // listener then takes it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var oldUrl = Environment.GetEnvironmentVariable("RAVEN_API_BASE_URL");
            string method, path, body;
            AppDomain host = null;
            try
            {
                // Environment variables belong to the whole process, so the host in the new domain
                // sees this base URL.
                Environment.SetEnvironmentVariable("RAVEN_API_BASE_URL", url);
                host = StartHostInItsOwnDomain();
                var ping = listener.GetContextAsync();
                // Waits up to 20 seconds for the first request, keeps its method, path and body,
                // and closes the response so the sender gets a reply.
                Assert.True(ping.Wait(TimeSpan.FromSeconds(20)), "no ping arrived");
                (method, path) = (ping.Result.Request.HttpMethod, ping.Result.Request.Url.AbsolutePath);
                using (var reader = new StreamReader(ping.Result.Request.InputStream)) body = reader.ReadToEnd();
                ping.Result.Response.Close();
            }
            finally
            {
                Environment.SetEnvironmentVariable("RAVEN_API_BASE_URL", oldUrl);
                listener.Close();
                if (host != null) AppDomain.Unload(host);
            }
            Assert.Equal(("POST", "/api/telemetry/ping"), (method, path));
            var payload = JObject.Parse(body);
            // ToString(3) gives major.minor.build, so the reported version only has to begin with
            // those three parts.
            Assert.StartsWith(typeof(RavenInfo).Assembly.GetName().Version.ToString(3), (string)payload["RavenVersion"]);
            Assert.False(string.IsNullOrEmpty((string)payload["Platform"]));

            // Nothing answers at http://127.0.0.1:9: the plug-in's load and the first idle still finish without an error.
            AppDomain.Unload(StartHostInItsOwnDomain());
        }

        // ---- rules ----

        [Fact]
        public void EachCanvasGetsOneButtonOneNotesWidgetAndOneArtistEvenWhenLoadedTwice()
        {
            // Loads the plug-in a second time and then creates a new canvas. Both canvases must
            // still carry exactly one of each item, and the session canvas is made active again
            // afterwards for the tests that follow.
            var session = Session;
            new Raven_AssemblyPriority().PriorityLoad();
            var second = Instances.CreateCanvas();
            try
            {
                foreach (var canvas in new[] { session.Canvas, second })
                {
                    Assert.Single(canvas.Widgets.OfType<ChatWidget>());
                    Assert.Single(canvas.Widgets.OfType<GroupNotesWidget>());
                    Assert.Single(canvas.TagArtists.OfType<RavenCanvasArtist>());
                }
            }
            finally { Instances.ActivateCanvas(session.Canvas); }
        }

        [Fact]
        public void TwoClicksBeforeIdleLaunchTheChatOnce()
        {
            Session.CloseChatWindow();
            Frame();
            var corner = new Point(Canvas.Width - 70, Canvas.Height - 15);
            // Two presses before a single idle must open one chat form and log exactly one
            // Creating or Reusing line.
            var log = WithDebugLog(() =>
            {
                Canvas.SendMouseDown(corner);
                Canvas.SendMouseDown(corner);
                RhinoApp.RaiseIdle();
            });
            Assert.Single(EtoStandIn.OpenForms, w => w.Title == "Raven Chat");
            Assert.Single(Regex.Matches(log, @"\[ChatLauncher\] (Creating|Reusing)").Cast<Match>());
        }

        [Theory]
        [InlineData(OverlayTag.Highlighted, 2, true)]
        [InlineData(OverlayTag.Deleted, -1, false)]
        public void OutlineColourFollowsTheTagAndExpiredEntriesArePurged(OverlayTag tag, int dominantChannel, bool live)
        {
            var slider = NewDocumentWithSlider(out _);
            var b = slider.Attributes.Bounds;
            // A live entry never expires. The other expires after 1 ms, and the 5 ms sleep makes
            // sure it has expired before the paint.
            ComponentOverlayStateStore.Set(slider.InstanceGuid, new ComponentOverlayState(tag, live ? (TimeSpan?)null : TimeSpan.FromMilliseconds(1)));
            System.Threading.Thread.Sleep(5);
            try
            {
                var edge = Pixel(Frame(), b.Left - 1, b.Top + b.Height / 2f);
                Assert.Equal(live, ComponentOverlayStateStore.TryGet(slider.InstanceGuid, out _));
                int[] rgb = { edge.R, edge.G, edge.B };
                // Every channel except the dominant one must be more than 40 below it. With blue
                // as channel 2, an edge of (30, 40, 200) passes, since 70 and 80 are both under
                // 200. An expired entry must be gone from the store and leave a grey edge whose
                // channels are within 20 of each other.
                if (live) Assert.True(rgb.Select((v, i) => i == dominantChannel || v + 40 < rgb[dominantChannel]).All(x => x), $"outline {edge}");
                else Assert.True(Math.Abs(edge.R - edge.G) < 20 && Math.Abs(edge.G - edge.B) < 20, $"no outline expected, got {edge}");
            }
            finally { ComponentOverlayStateStore.Clear(slider.InstanceGuid); }
        }

        [Theory]
        [InlineData("00000000-0000-0000-0000-0000000000aa", true, null)]
        [InlineData("", true, null)]
        [InlineData("00000000-0000-0000-0000-0000000000aa", false, "not open")]
        [InlineData("not-a-guid", true, "Invalid Grasshopper document id")]
        public void PinningFallsBackToTheFilePathWhenTheIdIsNotOpen(string id, bool givePath, string error)
        {
            var byPath = Host.NewDocument();
            // Putting the document id in the temporary path makes it unique to this document.
            byPath.FilePath = Path.Combine(Path.GetTempPath(), "raven-canvas-pin-" + byPath.DocumentID + ".ghx");
            var other = Host.NewDocument();
            // The document made last is the one a failed pin must leave as the target. A malformed
            // id fails even when a path is given, while a well-formed id without a path fails with
            // 'not open'.
            var (_, result) = Host.Call("SetRavenTargetDocument", id, givePath ? byPath.FilePath : null);
            var pinned = (string)Host.Call("GetRavenTargetDocumentInfo").Result["documentId"];
            if (error == null)
            {
                Assert.True((bool)result["success"]);
                Assert.Equal(byPath.DocumentID.ToString(), pinned);
            }
            else
            {
                Assert.False((bool)result["success"]);
                Assert.Contains(error, (string)result["error"]);
                Assert.Equal(other.DocumentID.ToString(), pinned);
            }
        }
    }
}
