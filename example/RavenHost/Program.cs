using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace RavenHost
{
    /// <summary>
    /// RavenHost [--ghx FILE] [--canvas-png FILE] [--user-objects DIR] [--setting KEY=VALUE] CALLS.jsonl
    /// Each line of the calls file is {"name": ..., "args": [...]}, or `undo`, `redo`, or `open PATH`, or
    /// `note GROUP = TEXT` (click the group's note icon, type TEXT in the editor, close it).
    /// A call line may add "as": NAME (keep its result), "poll": true (repeat while the answer is pending);
    /// an argument "$NAME.PATH" (or "$NAME.PATH[K/N]", the K-th of N slices) is taken from a kept result.
    /// --user-objects DIR loads the .ghuser files of DIR (e.g. example/UserObjects) instead of the host's user-object folder.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] argv)
        {
            string ghx = null, png = null, userObjects = null, calls = null;
            for (int i = 0; i < argv.Length; i++)
            {
                if (argv[i] == "--ghx") ghx = argv[++i];
                else if (argv[i] == "--canvas-png") png = argv[++i];
                else if (argv[i] == "--user-objects") userObjects = argv[++i];
                else if (argv[i] == "--setting")
                {
                    // A saved host setting, e.g. Raven.GroupNotes.Enabled=true.
                    var pair = argv[++i].Split(new[] { '=' }, 2);
                    Grasshopper.Instances.Settings.SetValue(pair[0], pair.Length > 1 ? pair[1] : "");
                }
                else calls = argv[i];
            }
            var session = new RavenHostSession(script => Console.WriteLine("page <- " + script));
            session.Start(ghx, userObjects);
            if (!session.ClickChatButton() || session.ChatWindow == null)
            {
                Console.Error.WriteLine("The chat window did not open.");
                return 1;
            }
            var saved = new Dictionary<string, JToken>();
            if (calls != null)
            {
                foreach (var raw in File.ReadAllLines(calls))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    Console.WriteLine("page -> " + line);
                    if (line == "undo" || line == "redo") Console.WriteLine(line + ": " + session.Undo(line == "redo"));
                    else if (line.StartsWith("open ")) Console.WriteLine("opened: " + session.Open(line.Substring(5).Trim()).DisplayName);
                    else if (line.StartsWith("note "))
                    {
                        var parts = line.Substring(5).Split(new[] { '=' }, 2);
                        Console.WriteLine("note: " + session.EditGroupNote(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : ""));
                    }
                    else
                    {
                        var call = JObject.Parse(line);
                        var args = (JArray)Substitute(call["args"] ?? new JArray(), saved);
                        var answer = session.Call((string)call["name"], args);
                        // "poll": true repeats the call, as the page polls, while the answer says pending.
                        for (int tries = 0; (bool?)call["poll"] == true && tries < 100 && (bool?)(Result(answer) as JObject)?["pending"] == true; tries++)
                        {
                            System.Threading.Thread.Sleep(50);
                            answer = session.Call((string)call["name"], args);
                        }
                        if (call["as"] != null) saved[(string)call["as"]] = Result(answer);
                    }
                }
            }
            if (png != null) session.SaveCanvasPng(png);
            session.CloseChatWindow();
            return 0;
        }

        /// <summary>The result of an answer script window.__resolveRavenBridgeCall(id, ok, result), JSON text decoded.</summary>
        private static JToken Result(string answer)
        {
            if (answer == null) return null;
            var result = RavenHostSession.ParseAnswer(answer).Result;
            try { return result.Type == JTokenType.String ? JToken.Parse((string)result) : result; }
            catch (Newtonsoft.Json.JsonException) { return result; }
        }

        /// <summary>
        /// A string argument "$NAME.PATH" is the value at PATH in the result saved by a line with "as": "NAME";
        /// "$NAME.PATH[K/N]" is the K-th (from 0) of N equal slices of that text.
        /// </summary>
        private static JToken Substitute(JToken token, Dictionary<string, JToken> saved)
        {
            if (token is JContainer container)
            {
                var copy = container.DeepClone();
                foreach (var value in ((JContainer)copy).DescendantsAndSelf().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
                    value.Replace(Substitute(value, saved));
                return copy;
            }
            var match = Regex.Match((string)token ?? "", @"^\$(\w+)\.([^\[]+)(?:\[(\d+)/(\d+)\])?$");
            if (token.Type != JTokenType.String || !match.Success || !saved.TryGetValue(match.Groups[1].Value, out var result)) return token;
            var found = result?.SelectToken(match.Groups[2].Value)?.DeepClone() ?? JValue.CreateNull();
            if (!match.Groups[3].Success) return found;
            string text = (string)found;
            int k = int.Parse(match.Groups[3].Value), n = int.Parse(match.Groups[4].Value), size = (text.Length + n - 1) / n;
            return text.Substring(Math.Min(k * size, text.Length), Math.Max(0, Math.Min(size, text.Length - k * size)));
        }
    }
}
