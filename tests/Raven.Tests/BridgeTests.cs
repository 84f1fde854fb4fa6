/*
 * Checks, through the shared Host session, that loading the plug-in registers its library,
 * launcher proxy, canvas widget and artist. It also checks that the chat bridge pushes its
 * function manifest to the page and answers good, unknown and malformed calls.
 */
using System.Linq;
using Grasshopper;
using Raven.WebChat.Launcher;
using Xunit;

namespace Raven.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void PluginLoadAddsLibraryWidgetsAndArtistToTheCanvas()
        {
            var session = Host.Session;
            Assert.Contains(Instances.ComponentServer.Libraries, l => l.Name == "Raven" && !l.IsCoreLibrary);
            Assert.Contains(Instances.ComponentServer.ObjectProxies, p => p.Type == typeof(RavenLauncher));
            Assert.Single(session.Canvas.Widgets, w => w.Name == "Raven UI");
            Assert.Single(session.Canvas.TagArtists.OfType<Raven.CanvasUI.RavenCanvasArtist>());
        }

        [Fact]
        public void ChatWindowPushesManifestAndAnswersCalls()
        {
            var session = Host.Session;
            Assert.NotNull(session.ChatWindow);
            // The manifest must already have been pushed to the page as a script, and it must name
            // EditScript.
            Assert.Contains(session.Scripts, s => s.StartsWith("window.__registerPublished(") && s.Contains("\"EditScript\""));
            Host.NewDocument();
            var (ok, result) = Host.Call("QueryDoc");
            Assert.True(ok);
            Assert.Empty(result["Nodes"]);
            var (unknownOk, message) = Host.Call("NoSuchFunction");
            Assert.False(unknownOk);
            Assert.Contains("not found", (string)message);
            // A string where a list is expected is answered with a failed call.
            var (badOk, _) = Host.Call("QueryNodes", "not-a-list");
            Assert.False(badOk);
        }
    }
}
