using System;
using System.Threading;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using RavenHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Raven.Tests
{
    /// <summary>
    /// One host for the whole run, started as the example starts it (the host's statics live once per process):
    /// Raven loaded as a plug-in, a canvas, the chat window opened by a click on the chat button.
    /// </summary>
    public static class Host
    {
        private static RavenHostSession _session;

        public static RavenHostSession Session
        {
            get
            {
                if (_session != null) return _session;
                Environment.SetEnvironmentVariable("RAVEN_API_BASE_URL", "http://127.0.0.1:9");
                Environment.SetEnvironmentVariable("RAVEN_CHAT_BASE_URL", "http://127.0.0.1:5173/");
                // The plug-in's files (install id, settings) go to a folder of the run, not the user's.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "raven-tests-config"));
                var session = new RavenHostSession();
                session.Start();
                session.ClickChatButton();
                return _session = session;
            }
        }

        /// <summary>A fresh document on the canvas, pinned as Raven's target through the bridge.</summary>
        public static GH_Document NewDocument()
        {
            var doc = Session.NewDocument();
            Call("SetRavenTargetDocument", doc.DocumentID.ToString());
            return doc;
        }

        /// <summary>Calls a published function as the page does; returns (ok, result) decoded from the answer script.</summary>
        public static (bool Ok, JToken Result) Call(string name, params object[] args)
        {
            var script = Session.Call(name, JArray.FromObject(args));
            Assert.NotNull(script);
            var (ok, result) = RavenHostSession.ParseAnswer(script);
            if (result.Type == JTokenType.String)
            {
                var text = (string)result;
                try { if (text.TrimStart().StartsWith("{") || text.TrimStart().StartsWith("[")) result = JToken.Parse(text); } catch { }
            }
            return (ok, result);
        }

        /// <summary>Calls a published function that must succeed; returns its decoded result.</summary>
        public static JToken Result(string name, params object[] args)
        {
            var (ok, result) = Call(name, args);
            Assert.True(ok);
            return result;
        }
    }
}
