/*
 * Tests drive the plug-in's tool calls through Host.Result and check the answers, the Grasshopper
 * document and its undo history. Covered areas are snapshot storage and restore, export through a
 * polled job, loading .ghx from base64, XML or uploaded chunks, pending-run reviews and
 * highlights, and undo of EditScript. Most tests start from Build or Host.NewDocument, take a
 * QueryDoc answer as the reference, change the document and expect the same answer back through
 * AssertSameGraph. Snapshot files, upload sessions and reviews outlive a single test, so tests
 * delete or cancel what they create.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Raven.CanvasUI;
using Raven.Core.Services;
using Xunit;

namespace Raven.Tests
{
    /// <summary>Snapshots, pending-run review and highlights, .ghx import, export (jobs 15-18) and undo around canvas edits (job 3).</summary>
    public class ArchiveTests
    {
        /// <summary>A fresh document: slider 1 -> addition 2 (B persistent) -> construct point 3 -> panel 4, toggle 5, swatch 6, expression 7, group g1.</summary>
        private static GH_Document Build()
        {
            // Build's calls below act on this new document; tests read it back through the
            // returned doc.
            var doc = Host.NewDocument();
            // Wire builds one input entry that names its source by node ID and output parameter.
            // For example, Wire("A", 1, "N") feeds the slider's N into the addition's A.
            JObject Wire(string input, int from, string output) =>
                new JObject { ["Name"] = input, ["Connections"] = new JArray(new JObject { ["ComponentID"] = from, ["ParamName"] = output }) };
            // These numeric IDs are the ones GuidOf later maps to instance guids. The addition's B
            // gets the fixed value 4 instead of a wire, and the slider feeds both node 2 and node
            // 7.
            var nodes = new JArray(
                new JObject { ["ID"] = 1, ["Name"] = "Number Slider", ["Internal"] = new JObject { ["RangeMin"] = 0, ["RangeMax"] = 10, ["Value"] = 3, ["DecimalPlaces"] = 0 } },
                new JObject { ["ID"] = 2, ["Name"] = "Addition", ["Inputs"] = new JArray(Wire("A", 1, "N"), new JObject { ["Name"] = "B", ["Value"] = 4 }) },
                new JObject { ["ID"] = 3, ["Name"] = "Construct Point", ["Inputs"] = new JArray(Wire("X", 2, "R")) },
                new JObject { ["ID"] = 4, ["Name"] = "Panel", ["Internal"] = new JObject { ["UserText"] = "hello" }, ["Inputs"] = new JArray(Wire("Panel", 3, "Pt")) },
                new JObject { ["ID"] = 5, ["Name"] = "Boolean Toggle", ["Internal"] = new JObject { ["Value"] = true } },
                new JObject { ["ID"] = 6, ["Name"] = "Colour Swatch", ["Internal"] = new JObject { ["H"] = 200, ["S"] = 70, ["V"] = 72, ["A"] = 255 } },
                new JObject { ["ID"] = 7, ["Name"] = "Expression", ["Internal"] = new JObject { ["Expression"] = "x*2" }, ["Inputs"] = new JArray(Wire("x", 1, "N")) });
            // An empty deletion list makes this call add nodes only.
            Assert.Equal("success", (string)Host.Result("EditScript", nodes, new JArray())["status"]);
            // The seven nodes plus this group are the eight objects that
            // BadInputComesBackAsThePluginsOwnErrorAndLeavesTheDocument expects after Build.
            Host.Result("EditGroups", new JArray(new JObject { ["action"] = "add", ["ID"] = "g1", ["nodeIds"] = new JArray(1, 2), ["nickname"] = "Inputs" }));
            return doc;
        }

        private static JToken Edit(JArray nodes, JArray deletions) => Host.Result("EditScript", nodes, deletions);
        /// <summary>
        /// Only ID, Name and the new Value are sent, so the test relies on EditScript updating node
        /// 1 in place and keeping its range and wires.
        /// </summary>
        private static JToken SetSlider(double value) =>
            Edit(new JArray(new JObject { ["ID"] = 1, ["Name"] = "Number Slider", ["Internal"] = new JObject { ["Value"] = value } }), new JArray());
        /// <summary>
        /// Deletion entries carry just the key "Id".
        /// </summary>
        private static JArray Delete(params int[] ids) => new JArray(ids.Select(id => new JObject { ["Id"] = id }));
        /// <summary>
        /// Looks the numeric node ID up in the object store kept for this document and gives the
        /// component's instance guid.
        /// </summary>
        private static Guid GuidOf(GH_Document doc, int id) => RavenObjectStore.For(doc).GetGuid(id).Value;

        /// <summary>
        /// Polls at most 200 times, 20 ms apart, so about four seconds, before giving up with
        /// TimeoutException.
        /// </summary>
        private static JObject Export()
        {
            var job = (string)Host.Result("FetchGhxStart")["job_id"];
            for (int i = 0; i < 200; i++)
            {
                var answer = (JObject)Host.Result("FetchGhxResult", job);
                // The nullable cast treats a missing "pending" field as finished, so error answers
                // are returned too.
                if ((bool?)answer["pending"] != true) return answer;
                Thread.Sleep(20);
            }
            throw new TimeoutException("export still pending");
        }

        private static void AssertSameGraph(JToken expected, GH_Document doc)
        {
            // The whole QueryDoc answer must match, not just the node count.
            Assert.True(JToken.DeepEquals(expected, Host.Result("QueryDoc")), "the graph differs from the stored one");
            // Several callers delete node 7 before restoring or loading, so this checks the
            // ID-to-guid map resolves it again.
            Assert.NotEqual(Guid.Empty, GuidOf(doc, 7));
        }

        [Fact]
        public void StoreRestoreAndDeleteSnapshots()
        {
            var doc = Build();
            var stored = Host.Result("QueryDoc");
            // The guids are kept so the restore must bring back the same instances, not fresh
            // copies.
            var guids = doc.Objects.Select(o => o.InstanceGuid).ToList();
            var id = (string)Host.Result("StoreSnapshot")["id"];
            // Adding node 8 and deleting 6 and 7 means the restore has to both remove and recreate
            // objects.
            Edit(new JArray(new JObject { ["ID"] = 8, ["Name"] = "Boolean Toggle" }), Delete(6, 7));
            Assert.Equal("success", (string)Host.Result("RestoreSnapshot", id)["status"]);
            AssertSameGraph(stored, doc);
            Assert.Equal(guids, doc.Objects.Select(o => o.InstanceGuid));
            // "requested" counts all four entries, including the duplicate, the empty and the
            // unknown one. "deleted" is 1 because the same snapshot is removed only once.
            var deleted = Host.Result("DeleteSnapshots", new JArray(id, id, "", "no-such"));
            Assert.Equal((4, 1), ((int)deleted["requested"], (int)deleted["deleted"]));
            Assert.Contains("not found", (string)Host.Result("RestoreSnapshot", id)["error"]);
        }

        [Fact]
        public void ExportGivesTheDocumentAsBase64WithItsHash()
        {
            var doc = Build();
            var export = Export();
            Assert.True((bool)export["ok"]);
            var bytes = Convert.FromBase64String((string)export["file_base64"]);
            using (var sha = SHA256.Create())
                Assert.Equal((string)export["sha256_hex"], BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant());
            var archive = new GH_Archive();
            // The decoded bytes must be a binary archive holding the definition under the chunk
            // name "Definition".
            Assert.True(archive.Deserialize_Binary(bytes));
            var copy = new GH_Document();
            Assert.True(archive.ExtractObject(copy, "Definition"));
            Assert.Equal(doc.Objects.Select(o => o.InstanceGuid), copy.Objects.Select(o => o.InstanceGuid));
            // The "raven.ids" value travels inside the file, so the exported copy keeps the same
            // node ID mapping.
            Assert.Equal(doc.ValueTable.GetValue("raven.ids", null), copy.ValueTable.GetValue("raven.ids", null));
            Assert.Equal("invalid_job_id", (string)Host.Result("FetchGhxResult", "no-such-job")["error"]);
        }

        [Fact]
        public void LoadGhxFileTakesTheExportAndRawXmlBack()
        {
            var doc = Build();
            ((GH_Panel)doc.FindObject(GuidOf(doc, 4), true)).UserText = " ";
            var stored = Host.Result("QueryDoc");
            var export = Export();
            var archive = new GH_Archive();
            // This XML is written by the test straight from the document, unlike the export, which
            // comes from the plug-in.
            archive.AppendObject(doc, "Definition");
            var xml = archive.Serialize_Xml();
            Edit(new JArray(new JObject { ["ID"] = 8, ["Name"] = "Boolean Toggle" }), Delete(5, 6));
            Assert.Equal("success", (string)Host.Result("LoadGhxFile", (string)export["file_base64"], true)["status"]);
            AssertSameGraph(stored, doc);
            // Deleting the first three nodes makes the XML load restore wired nodes as well.
            Edit(new JArray(), Delete(1, 2, 3));
            Assert.Equal("success", (string)Host.Result("LoadGhxFile", xml, true)["status"]);
            AssertSameGraph(stored, doc);
        }

        [Fact]
        public void ChunkedUploadLoadsTheDocumentFromThreeChunks()
        {
            var doc = Build();
            var stored = Host.Result("QueryDoc");
            var data = (string)Export()["file_base64"];
            Edit(new JArray(), Delete(4, 5, 6, 7));
            var upload = (string)Host.Result("InitiateGhxUpload", 3)["uploadId"];
            // Ceiling division: a 100-character string gives size 34, so the chunks are 34, 34 and
            // 32 characters, with Math.Min trimming the last.
            int size = (data.Length + 2) / 3;
            // Chunks are sent in the order 1, 2, 0 to show they are joined by index, not by
            // arrival.
            foreach (int k in new[] { 1, 2, 0 })
                Assert.Equal("success", (string)Host.Result("UploadGhxChunk", upload, k, data.Substring(k * size, Math.Min(size, data.Length - k * size)))["status"]);
            Assert.Equal("success", (string)Host.Result("CompleteGhxUpload", upload, true)["status"]);
            AssertSameGraph(stored, doc);
            var cancelled = (string)Host.Result("InitiateGhxUpload", 2)["uploadId"];
            Host.Result("CancelGhxUpload", cancelled);
            // A cancelled upload refuses further chunks with this exact message.
            Assert.Equal("Failed to upload chunk 0.", (string)Host.Result("UploadGhxChunk", cancelled, 0, "abc")["error"]);
        }

        [Fact]
        public void PendingReviewReportsTheChangeAfterFinalize()
        {
            var doc = Build();
            var snapshot = (string)Host.Result("StoreSnapshot", "EditScript")["id"];
            var registered = Host.Result("RegisterPendingRunReviewSnapshot", "review-a", snapshot);
            // Registration echoes the snapshot ID and the ID of the current document.
            Assert.Equal((snapshot, doc.DocumentID.ToString()), ((string)registered["baseSnapshotId"], (string)registered["documentId"]));
            // Finalizing returns a 64-character fingerprint of the document.
            Assert.Equal(64, ((string)Host.Result("FinalizePendingRunReview", "review-a")["fingerprint"]).Length);
            Assert.True((bool)Host.Result("GetPendingRunReviewState", "review-a")["fingerprintMatchesCurrent"]);
            // Changing the slider after finalizing must make the stored fingerprint stop matching.
            SetSlider(9);
            Assert.False((bool)Host.Result("GetPendingRunReviewState", "review-a")["fingerprintMatchesCurrent"]);
            Assert.True((bool)Host.Result("ClearPendingRunReview", "review-a")["removed"]);
            Assert.False((bool)Host.Result("GetPendingRunReviewState", "review-a")["exists"]);
            Host.Result("RegisterPendingRunReviewSnapshot", "review-b", snapshot);
            // ClearAllPendingRunReviews also removes reviews that were never finalized.
            Host.Result("ClearAllPendingRunReviews");
            Assert.False((bool)Host.Result("GetPendingRunReviewState", "review-b")["exists"]);
        }

        [Fact]
        public void HighlightsTagResolvedNodesUntilCleared()
        {
            var doc = Build();
            // A node counts as tagged only when its overlay entry exists with the Added tag.
            bool Tagged(int id) => ComponentOverlayStateStore.TryGet(GuidOf(doc, id), out var s) && s.Tag == OverlayTag.Added;
            // ID 99 has no node, so 3 IDs are requested but only 2 are attributed.
            var set = Host.Result("SetPendingRunHighlights", "review-h", new JArray(1, 2, 99));
            Assert.Equal((3, 2), ((int)set["requested"], (int)set["attributed"]));
            // Node 2 is highlighted by both review-h and review-i.
            Host.Result("SetPendingRunHighlights", "review-i", new JArray(2, 3));
            Assert.True(Tagged(1) && Tagged(2) && Tagged(3));
            Assert.True((bool)Host.Result("ClearPendingRunHighlights", "review-h")["removed"]);
            Assert.False(Tagged(1));
            // Clearing review-h untags node 1 but leaves node 2, which review-i still holds.
            Assert.True(Tagged(2) && Tagged(3));
            Host.Result("ClearAllPendingRunHighlights");
            Assert.False(Tagged(2) || Tagged(3));
            // After ClearAllPendingRunHighlights, review-i is already gone, so clearing it reports
            // nothing removed.
            Assert.False((bool)Host.Result("ClearPendingRunHighlights", "review-i")["removed"]);
        }

        [Fact]
        public void UndoTakesBackAnEditScriptCall()
        {
            var doc = Build();
            var before = Host.Result("QueryDoc");
            int count = doc.UndoServer.UndoCount;
            // One call that both changes the slider and deletes the addition must add exactly one
            // undo record, named after the tool.
            Edit(new JArray(new JObject { ["ID"] = 1, ["Name"] = "Number Slider", ["Internal"] = new JObject { ["Value"] = 7 } }), Delete(2));
            Assert.Equal(count + 1, doc.UndoServer.UndoCount);
            Assert.Equal("EditScript", doc.UndoServer.UndoNames.First());
            Assert.True(Host.Session.Undo());
            // Undo reverts both changes: the slider is back at its built value 3 (CurrentValue is
            // decimal) and the graph matches.
            Assert.Equal(3m, ((GH_NumberSlider)doc.FindObject(GuidOf(doc, 1), true)).CurrentValue);
            AssertSameGraph(before, doc);
            // Redo brings back the value 7 and the deletion together.
            Assert.True(Host.Session.Undo(redo: true));
            Assert.Equal(7m, ((GH_NumberSlider)doc.FindObject(GuidOf(doc, 1), true)).CurrentValue);
            Assert.DoesNotContain(doc.Objects, o => o.Name == "Addition");
        }

        // ---- rules ----

        [Theory]
        [InlineData("empty edit")]
        [InlineData("delete of an unknown id")]
        public void UndoRecordIsKeptOnlyWhenTheCallChangedTheDocument(string edit)
        {
            var doc = Build();
            int count = doc.UndoServer.UndoCount;
            if (edit == "empty edit") Edit(new JArray(), new JArray());
            else Edit(new JArray(), Delete(99));
            // Neither call changes the document, so no undo record may be left.
            Assert.Equal(count, doc.UndoServer.UndoCount);
        }

        [Theory]
        [InlineData("finalized, edited and undone", true)]
        [InlineData("not finalized", null)]
        [InlineData("finalized, other document shown", false)]
        public void ReviewFingerprintIsComparedWithTheCurrentDocument(string state, bool? matches)
        {
            Build();
            Host.Result("RegisterPendingRunReviewSnapshot", "review-f", (string)Host.Result("StoreSnapshot")["id"]);
            // Expected results by row: not finalized gives null; edited then undone gives true
            // again, since the content is compared, not the history; another document shown gives
            // false.
            if (state.StartsWith("finalized")) Host.Result("FinalizePendingRunReview", "review-f");
            if (state.Contains("edited")) SetSlider(1);
            if (state.Contains("undone")) Assert.True(Host.Session.Undo());
            if (state.Contains("other document")) Host.NewDocument();
            Assert.Equal(matches, (bool?)Host.Result("GetPendingRunReviewState", "review-f")["fingerprintMatchesCurrent"]);
            Host.Result("ClearPendingRunReview", "review-f");
        }

        [Theory]
        [InlineData("2,0,1", true)]
        [InlineData("0,2", false)]
        [InlineData("0,1,2,3", true)]
        public void ChunksAreJoinedByIndexAndAllMustArrive(string order, bool loads)
        {
            var doc = Host.NewDocument();
            var xml = "<Archive><chunk name=\"Definition\"><item name=\"ObjectCount\" type=\"int\">0</item></chunk></Archive>";
            var upload = (string)Host.Result("InitiateGhxUpload", 3)["uploadId"];
            var parts = new[] { xml.Substring(0, 20), xml.Substring(20, 40), xml.Substring(60) };
            // IDs below 3 send the matching part; index 3 sends extra text beyond the three chunks
            // declared.
            var answers = order.Split(',').Select(int.Parse).Select(k => Host.Result("UploadGhxChunk", upload, k, k < 3 ? parts[k] : "extra")).ToList();
            // Only the out-of-range index 3 is rejected. In the row "0,1,2,3" the three valid
            // chunks still load.
            Assert.Equal(order.EndsWith("3"), answers.Last()["error"] != null);
            // Row "0,2" lacks chunk 1, so completing gives no status.
            Assert.Equal(loads, Host.Result("CompleteGhxUpload", upload, true)["status"] != null);
            // Whether it loaded or not, the session is gone after completion and refuses chunk 0.
            Assert.NotNull(Host.Result("UploadGhxChunk", upload, 0, parts[0])["error"]);
        }

        [Fact]
        public void UploadSessionsExpireFiveMinutesAfterTheyStart()
        {
            var old = (string)Host.Result("InitiateGhxUpload", 1)["uploadId"];
            // Reads the private static upload table by reflection so the session's start time can
            // be moved back six minutes.
            var uploads = (IDictionary)typeof(GhxLoaderService).GetField("_activeUploads", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var session = uploads[old];
            session.GetType().GetProperty("CreatedAt").SetValue(session, DateTime.UtcNow.AddMinutes(-6));
            var fresh = (string)Host.Result("InitiateGhxUpload", 1)["uploadId"];
            // The backdated session is refused while the fresh one still accepts a chunk.
            Assert.NotNull(Host.Result("UploadGhxChunk", old, 0, "<Archive/>")["error"]);
            Assert.Equal("success", (string)Host.Result("UploadGhxChunk", fresh, 0, "<Archive/>")["status"]);
            Host.Result("CancelGhxUpload", fresh);
        }

        [Fact]
        public void OnlyTheTwentyNewestSnapshotsAreKept()
        {
            Host.NewDocument();
            var ids = Enumerable.Range(0, 21).Select(_ => (string)Host.Result("StoreSnapshot")["id"]).ToList();
            // Of 21 snapshots only the oldest is gone, so 20 are kept.
            Assert.Contains("not found", (string)Host.Result("RestoreSnapshot", ids[0])["error"]);
            Assert.All(ids.Skip(1), id => Assert.Equal("success", (string)Host.Result("RestoreSnapshot", id)["status"]));
            Host.Result("DeleteSnapshots", new JArray(ids));
        }

        [Fact]
        public void OldestSnapshotsMakeRoomWhenTheTotalSizeIsReached()
        {
            Host.NewDocument();
            var ids = Enumerable.Range(0, 3).Select(_ => (string)Host.Result("StoreSnapshot")["id"]).ToList();
            try
            {
                // The first two stand for snapshots of large documents: 200 MB each fill the 400 MB total.
                foreach (var id in ids.Take(2))
                    using (var file = System.IO.File.OpenWrite(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RavenDocumentSnapshots", id + ".snapshot")))
                        file.SetLength(200L << 20);
                ids.Add((string)Host.Result("StoreSnapshot")["id"]);
                // Storing must still succeed when the size limit is reached.
                Assert.NotNull(ids[3]);
                // Only the oldest file is dropped. The 200 MB second file and the two small ones
                // stay within the total.
                Assert.Contains("not found", (string)Host.Result("RestoreSnapshot", ids[0])["error"]);
                Assert.All(ids.Skip(2), id => Assert.Equal("success", (string)Host.Result("RestoreSnapshot", id)["status"]));
            }
            finally { Host.Result("DeleteSnapshots", new JArray(ids.Where(id => id != null))); }
        }

        [Theory]
        [InlineData("RestoreSnapshot", " ", "Snapshot ID cannot be null or empty.")]
        [InlineData("CompleteGhxUpload", "no-such-upload", "Error loading GHX file: Failed to complete upload. Check logs for details.")]
        [InlineData("LoadGhxFile", "<Archive><chunk name=\"Definition\">", "Error loading GHX file: Failed to load GHX file. Check logs for details.")]
        [InlineData("LoadGhxFile", "not base64, not xml", "Error loading GHX file: Failed to load GHX file. Check logs for details.")]
        [InlineData("LoadGhxFile", "AAECAwQF", "Error loading GHX file: Failed to load GHX file. Check logs for details.")]
        public void BadInputComesBackAsThePluginsOwnErrorAndLeavesTheDocument(string name, string arg, string error)
        {
            var doc = Build();
            // RestoreSnapshot takes one argument; the loading tools get the extra true.
            var answer = name == "RestoreSnapshot" ? Host.Result(name, arg) : Host.Result(name, arg, true);
            Assert.Equal(error, (string)answer["error"]);
            // Each failing call must leave all eight objects from Build in place.
            Assert.Equal(8, doc.ObjectCount);
        }
    }
}
