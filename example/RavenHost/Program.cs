using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace RavenHost
{
    /// <summary>
    /// RavenHost [--ghx FILE] [--canvas-png FILE] CALLS.jsonl
    /// Each line of the calls file is {"name": ..., "args": [...]}, or `undo`, or `open PATH`.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] argv)
        {
            string ghx = null, png = null, calls = null;
            for (int i = 0; i < argv.Length; i++)
            {
                if (argv[i] == "--ghx") ghx = argv[++i];
                else if (argv[i] == "--canvas-png") png = argv[++i];
                else calls = argv[i];
            }
            var session = new RavenHostSession(script => Console.WriteLine("page <- " + script));
            session.Start(ghx);
            if (!session.ClickChatButton() || session.ChatWindow == null)
            {
                Console.Error.WriteLine("The chat window did not open.");
                return 1;
            }
            if (calls != null)
            {
                foreach (var raw in File.ReadAllLines(calls))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    Console.WriteLine("page -> " + line);
                    if (line == "undo") Console.WriteLine("undo: " + session.Undo());
                    else if (line.StartsWith("open ")) Console.WriteLine("opened: " + session.Open(line.Substring(5).Trim()).DisplayName);
                    else
                    {
                        var call = JObject.Parse(line);
                        session.Call((string)call["name"], call["args"] as JArray);
                    }
                }
            }
            if (png != null) session.SaveCanvasPng(png);
            session.CloseChatWindow();
            return 0;
        }
    }
}
