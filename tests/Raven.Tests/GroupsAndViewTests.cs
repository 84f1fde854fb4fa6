/*
 * Tests the canvas-editing functions by calling them through Host and checking the resulting
 * Grasshopper objects: groups, node and group moves, preview visibility, relayout, selection and
 * view framing. Most tests start from Build, which creates a five-node graph with EditScript so
 * that nodes can be addressed by Raven's integer ids. The helpers map those ids, and group ids,
 * back to Grasshopper objects through RavenObjectStore. Several tests chain calls, so later
 * assertions depend on the state that earlier calls left, such as a moved group or a hand-placed
 * node.
 */
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;
using Xunit;

namespace Raven.Tests
{
    /// <summary>Groups, moving, preview, layout, selection and view (jobs 6-9 and 13), through the chat bridge.</summary>
    public class GroupsAndViewTests
    {
        /// <summary>A fresh document with sliders 1 and 2 into an addition 3, feeding construct points 4 and 5.</summary>
        private static GH_Document Build()
        {
            // Each test gets a new document pinned as Raven's target, so ids 1 to 5 refer to this
            // graph alone.
            var doc = Host.NewDocument();
            var slider = new JObject { ["RangeMin"] = 0, ["RangeMax"] = 10, ["Value"] = 3, ["DecimalPlaces"] = 0 };
            // Builds one input entry wired from the named output of the node with the given
            // integer id.
            JObject Wire(string input, int from, string output) =>
                new JObject { ["Name"] = input, ["Connections"] = new JArray(new JObject { ["ComponentID"] = from, ["ParamName"] = output }) };
            var nodes = new JArray(
                new JObject { ["ID"] = 1, ["Name"] = "Number Slider", ["Internal"] = slider },
                new JObject { ["ID"] = 2, ["Name"] = "Number Slider", ["Internal"] = slider },
                new JObject { ["ID"] = 3, ["Name"] = "Addition", ["Inputs"] = new JArray(Wire("A", 1, "N"), Wire("B", 2, "N")) },
                new JObject { ["ID"] = 4, ["Name"] = "Construct Point", ["Inputs"] = new JArray(Wire("X", 3, "R")) },
                new JObject { ["ID"] = 5, ["Name"] = "Construct Point", ["Inputs"] = new JArray(Wire("Y", 3, "R")) });
            // EditScript gets the node list and a second, empty array; all five nodes must be
            // created so the ids used in the tests exist.
            Assert.Equal(5, (int)Host.Result("EditScript", nodes, new JArray())["created_count"]);
            return doc;
        }

        /// <summary>
        /// Value throws if the store has no GUID for the id, which fails the test at the lookup.
        /// </summary>
        private static IGH_DocumentObject Node(GH_Document doc, int id) => doc.FindObject(RavenObjectStore.For(doc).GetGuid(id).Value, true);
        private static PointF Pivot(GH_Document doc, int id) => Node(doc, id).Attributes.Pivot;
        /// <summary>
        /// The as cast gives null if the GUID belongs to something other than a group.
        /// </summary>
        private static GH_Group Group(GH_Document doc, string id) => doc.FindObject(RavenObjectStore.For(doc).GetGroupGuid(id).Value, true) as GH_Group;
        /// <summary>
        /// The cast throws for a node that cannot show a preview, so only preview-capable ids may
        /// be passed.
        /// </summary>
        private static bool Hidden(GH_Document doc, int id) => ((IGH_PreviewObject)Node(doc, id)).Hidden;

        /// <summary>
        /// Builds one EditGroups operation; the fields a caller leaves out are sent as null.
        /// </summary>
        private static JObject Op(string action, string id, int[] nodeIds = null, string nickname = null, string description = null, string color = null) =>
            new JObject { ["action"] = action, ["ID"] = id, ["nodeIds"] = nodeIds == null ? null : new JArray(nodeIds), ["nickname"] = nickname, ["description"] = description, ["color"] = color };

        /// <summary>
        /// All operations go in one array, so a single call applies them in order.
        /// </summary>
        private static JToken EditGroups(params JObject[] ops) => Host.Result("EditGroups", new JArray(ops));

        [Fact]
        public void GroupSettingsChangesNicknameDescriptionAndColour()
        {
            var doc = Build();
            EditGroups(Op("add", "g1", new[] { 1, 2 }, "Inputs", "The sliders"));
            // Upper-case "G1" must reach the group created as "g1", and #FF8800 must become ARGB
            // 255, 136, 0.
            var answer = Host.Result("GroupSettings", new JArray(new JObject { ["ID"] = "G1", ["Nickname"] = "Sliders", ["Description"] = "Both inputs", ["Color"] = "#FF8800" }));
            Assert.Equal("successful", (string)answer["status"]);
            var group = Group(doc, "g1");
            Assert.Equal(("Sliders", "Both inputs"), (group.NickName, group.Description));
            // The colours are compared as ARGB integers because Color equality also compares
            // names, so equal channels alone would not be enough.
            Assert.Equal(Color.FromArgb(255, 136, 0).ToArgb(), group.Colour.ToArgb());
        }

        [Fact]
        public void EditGroupsAddsRemovesUpdatesAndDeletes()
        {
            var doc = Build();
            // The batch builds g1 from nodes 1 to 3 and removes 3, then builds, updates and
            // deletes g2, so only g1 with nodes 1 and 2 should remain.
            var answer = EditGroups(
                Op("add", "g1", new[] { 1, 2, 3 }, "Inputs", "The sliders", "#3881B8"),
                Op("remove", "g1", new[] { 3 }),
                Op("add", "g2", new[] { 4, 5 }, "Points", "Both points"),
                Op("update", "g2", new[] { 4 }, "Point", "One point"),
                Op("delete", "g2"));
            // "received" counts the applied operations: all five here, with an empty error list.
            Assert.Equal(5, (int)answer["received"]);
            Assert.Empty(answer["errors"]);
            var group = Group(doc, "g1");
            // Assert.Equal on sequences also checks order, so the members must stay in the order
            // 1, 2.
            Assert.Equal(new[] { 1, 2 }.Select(id => Node(doc, id).InstanceGuid), group.ObjectIDs);
            Assert.Equal(("Inputs", "The sliders"), (group.NickName, group.Description));
            Assert.Single(doc.Objects.OfType<GH_Group>());
            // QueryDoc must list that single group under its Raven id.
            var groups = Host.Result("QueryDoc")["Groups"];
            Assert.Equal("g1", (string)groups.Single()["ID"]);
        }

        [Theory]
        [InlineData("add", null, "Operation error: missing ID.")]
        [InlineData("update", "g9", "Update error: group 'g9' not found.")]
        [InlineData("delete", "g9", "Delete error: group 'g9' not found.")]
        [InlineData("move", "g1", "Operation error: invalid action 'move'.")]
        public void EditGroupsReportsBadOperations(string action, string id, string error)
        {
            var doc = Build();
            // The bad operation is alone in its batch: it must not be counted as received, must
            // produce exactly one error and must create no group, even for add.
            var answer = EditGroups(Op(action, id, new[] { 1 }, "N", "D"));
            Assert.Equal(0, (int)answer["received"]);
            Assert.Equal(error, (string)answer["errors"].Single());
            Assert.Empty(doc.Objects.OfType<GH_Group>());
        }

        [Fact]
        public void MoveNodesPlacesOneNodeAndShiftsAnother()
        {
            var doc = Build();
            var before = Pivot(doc, 4);
            // Node 3 is placed by absolute X and Y, while node 4 is shifted by Dx alone and keeps
            // its Y; both count as moved.
            Assert.Equal("Moved 2 node(s).", (string)Host.Result("MoveNodes", new JArray(
                new JObject { ["Id"] = 3, ["X"] = 400, ["Y"] = 200 }, new JObject { ["Id"] = 4, ["Dx"] = 80 })));
            Assert.Equal(new PointF(400, 200), Pivot(doc, 3));
            Assert.Equal(new PointF(before.X + 80, before.Y), Pivot(doc, 4));
            // QueryDoc must report the same point as node 3's CanvasLocation.
            var location = Host.Result("QueryDoc")["Nodes"].Single(n => (int)n["ID"] == 3)["CanvasLocation"];
            Assert.Equal((400f, 200f), ((float)location["X"], (float)location["Y"]));
        }

        /// <summary>Per axis: X/Y place, Dx/Dy shift, a missing axis stays (shift 0); both forms on one axis, or none, is rejected.</summary>
        [Theory]
        [InlineData("{'Dy':5}", 100f, 105f, "Moved 1 node(s).")]
        [InlineData("{'X':7,'Dy':5}", 7f, 105f, "Moved 1 node(s).")]
        [InlineData("{'X':7,'Dx':5}", 100f, 100f, "Moved 0 node(s). Error: invalid entries: Id 3: X and Dx are both given.")]
        [InlineData("{}", 100f, 100f, "Moved 0 node(s). Error: invalid entries: Id 3: no X, Y, Dx or Dy given.")]
        public void MoveNodesAbsoluteOrRelativePerAxis(string move, float x, float y, string message)
        {
            var doc = Build();
            // Placing node 3 at 100,100 first gives every case a known start.
            Host.Result("MoveNodes", new JArray(new JObject { ["Id"] = 3, ["X"] = 100, ["Y"] = 100 }));
            // JObject.Parse accepts the single-quoted JSON in the test data; the Id is added
            // afterwards.
            var entry = JObject.Parse(move);
            entry["Id"] = 3;
            Assert.Equal(message, (string)Host.Result("MoveNodes", new JArray(entry)));
            // A rejected entry leaves node 3 at 100,100; for example {'X':7,'Dy':5} takes it from
            // 100,100 to 7,105.
            Assert.Equal(new PointF(x, y), Pivot(doc, 3));
        }

        [Fact]
        public void MovesOfUnknownIdsAreReportedAndChangeNothing()
        {
            var doc = Build();
            EditGroups(Op("add", "g1", new[] { 1, 2 }, "Inputs", "The sliders"));
            // The pivots of every object, groups included, are captured so the final check sees
            // any movement at all.
            var pivots = doc.Objects.Select(o => o.Attributes.Pivot).ToList();
            Assert.Equal("Moved 0 node(s). Error: unknown IDs: 99.", (string)Host.Result("MoveNodes", new JArray(new JObject { ["Id"] = 99, ["X"] = 0, ["Y"] = 0 })));
            // In MoveGroups, the unknown id g7 and the entry without a GroupId are reported
            // separately in one message, and neither moves anything.
            Assert.Equal("Moved 0 group(s). Error: unknown IDs: g7. Error: invalid entries: GroupId missing.",
                (string)Host.Result("MoveGroups", new JArray(new JObject { ["GroupId"] = "g7", ["Dx"] = 5 }, new JObject { ["Dx"] = 5 })));
            Assert.Equal(pivots, doc.Objects.Select(o => o.Attributes.Pivot));
        }

        [Fact]
        public void MoveGroupsShiftsAllMembersByOneDelta()
        {
            var doc = Build();
            EditGroups(Op("add", "g1", new[] { 1, 2 }, "Inputs", "The sliders"));
            var p1 = Pivot(doc, 1);
            var p2 = Pivot(doc, 2);
            var p3 = Pivot(doc, 3);

            // X+Y place the group box's top-left corner.
            Assert.Equal("Moved 1 group(s).", (string)Host.Result("MoveGroups", new JArray(new JObject { ["GroupId"] = "g1", ["X"] = 20, ["Y"] = 300 })));
            var box = Group(doc, "g1").Attributes.Bounds;
            Assert.Equal(new PointF(20, 300), box.Location);
            // Node 1's shift, taken from its before and after pivots, must also have been applied
            // to node 2, while node 3, outside the group, stays put.
            var shift = new SizeF(Pivot(doc, 1).X - p1.X, Pivot(doc, 1).Y - p1.Y);
            Assert.Equal(p2 + shift, Pivot(doc, 2));
            Assert.Equal(p3, Pivot(doc, 3));

            // Dx alone: the missing Dy is 0.
            Host.Result("MoveGroups", new JArray(new JObject { ["GroupId"] = "g1", ["Dx"] = 15 }));
            // From 20,300, a Dx of 15 gives 35,300.
            Assert.Equal(new PointF(35, 300), Group(doc, "g1").Attributes.Bounds.Location);
        }

        [Fact]
        public void ValueOnlyEditScriptLeavesGroupMembersInPlace()
        {
            var doc = Build();
            EditGroups(Op("add", "g1", new[] { 1, 2 }, "Inputs", "The sliders"));
            // The edit only changes slider 1's value, so once the group is settled it should not
            // move anything.
            var edit = new JArray(new JObject { ["ID"] = 1, ["Name"] = "Number Slider", ["Internal"] = new JObject { ["Value"] = 8 } });
            Host.Result("EditScript", edit, new JArray()); // the first edit lays the group's inside out from its wiring
            // The pivots are taken after the first edit, so only the second, identical edit is
            // checked for stability.
            var pivots = new[] { 1, 2 }.Select(id => Pivot(doc, id)).ToList();
            Host.Result("EditScript", edit, new JArray());
            Assert.Equal(pivots, new[] { 1, 2 }.Select(id => Pivot(doc, id)));
        }

        /// <summary>Group ids are trimmed, lower-cased and given their "g": every spelling addresses g1.</summary>
        [Theory]
        [InlineData("g1")]
        [InlineData("G1")]
        [InlineData(" g1 ")]
        [InlineData("1")]
        public void GroupIdsAreNormalised(string spelling)
        {
            var doc = Build();
            EditGroups(Op("add", spelling, new[] { 1 }, "One", "Slider one"));
            // Every spelling normalises to "g1"; a bare "1" gains the g prefix.
            Assert.Equal("g1", RavenObjectStore.NormalizeGroupId(spelling));
            Assert.NotNull(Group(doc, "g1"));
            // MoveGroups, FocusCanvasView and GroupSettings each get the raw spelling and must all
            // address g1.
            Assert.Equal("Moved 1 group(s).", (string)Host.Result("MoveGroups", new JArray(new JObject { ["GroupId"] = spelling, ["Dy"] = 10 })));
            Assert.Equal(new[] { "g1" }, Host.Result("FocusCanvasView", new JArray(), new JArray(spelling))["groupIds"].Values<string>());
            Host.Result("GroupSettings", new JArray(new JObject { ["ID"] = spelling, ["Nickname"] = "Renamed" }));
            Assert.Equal("Renamed", Group(doc, "g1").NickName);
        }

        [Fact]
        public void SetNodeVisibilityTurnsPreviewOffForAllButOne()
        {
            var doc = Build();
            // Node 4 is turned on and "all" turns the other preview-capable nodes off, so 4 stays
            // shown and 5 ends up hidden.
            Assert.Equal("Preview turned on for 1 node(s), off for 2 node(s).", (string)Host.Result("SetNodeVisibility", new JArray("4"), new JArray("all")));
            Assert.False(Hidden(doc, 4));
            Assert.True(Hidden(doc, 5));
            // With 4 on and 5 off already, the same request changes nothing and reports both as
            // being at their target.
            Assert.Contains("No-op (already at target): 4,5.", (string)Host.Result("SetNodeVisibility", new JArray("4"), new JArray("5")));
        }

        /// <summary>
        /// "all" covers every preview-capable node and is applied first, the listed ids on top; "all" on both
        /// sides changes nothing; an id on both sides is skipped. Node 4 starts hidden, node 5 shown.
        /// </summary>
        [Theory]
        [InlineData("all", "4", true, false, "Preview turned on for 1 node(s), off for 1 node(s).")]
        [InlineData("ALL", "all", true, false, "Error: both 'on' and 'off' contain \"all\" — ambiguous, nothing changed.")]
        [InlineData("4,5", "5", false, false, "Preview turned on for 1 node(s), off for 0 node(s). Skipped (listed in both on and off): 5.")]
        public void SetNodeVisibilityAllRule(string on, string off, bool hidden4, bool hidden5, string message)
        {
            var doc = Build();
            ((IGH_PreviewObject)Node(doc, 4)).Hidden = true;
            // Each comma list is split into one string per id, so "4,5" becomes two entries.
            Assert.Equal(message, (string)Host.Result("SetNodeVisibility", new JArray(on.Split(',')), new JArray(off.Split(','))));
            Assert.Equal((hidden4, hidden5), (Hidden(doc, 4), Hidden(doc, 5)));
            // Node 3 must stay shown in every case.
            Assert.False(Hidden(doc, 3));
        }

        [Fact]
        public void RelayoutGraphKeepsUserPlacedAndGroupedNodesByFlag()
        {
            var doc = Build();
            EditGroups(Op("add", "g1", new[] { 1, 2 }, "Inputs", "The sliders"));
            // Node 4 and group g1 are put far from any computed layout, so a relayout that moves
            // either of them is easy to detect.
            Host.Result("MoveNodes", new JArray(new JObject { ["Id"] = 4, ["X"] = 3000, ["Y"] = 3000 }));
            Host.Result("MoveGroups", new JArray(new JObject { ["GroupId"] = "g1", ["X"] = -2000, ["Y"] = -2000 }));
            // Node 1's position after the group move is the reference for whether the grouped
            // nodes were laid out again.
            var grouped = Pivot(doc, 1);

            // With both flags false, the hand-placed node 4 keeps its place.
            Host.Result("RelayoutGraph", false, false);
            Assert.Equal(new PointF(3000, 3000), Pivot(doc, 4));

            // With both flags true, node 4 is laid out again but node 1, inside the group, keeps
            // its place.
            Assert.StartsWith("Successfully relayouted", (string)Host.Result("RelayoutGraph", true, true));
            Assert.NotEqual(new PointF(3000, 3000), Pivot(doc, 4));
            Assert.Equal(grouped, Pivot(doc, 1));

            // With the first flag false and the second true, the grouped node 1 moves.
            Host.Result("RelayoutGraph", false, true);
            Assert.NotEqual(grouped, Pivot(doc, 1));
        }

        /// <summary>
        /// Group g1 holds slider 2 and the addition 3 that slider 1, outside it, feeds: inside the group both are
        /// sources, so they share its first column, after an EditScript and after a relayout.
        /// </summary>
        [Fact]
        public void GroupMemberWiredFromOutsideSharesTheGroupsFirstColumn()
        {
            var doc = Host.NewDocument();
            // JArray.Parse accepts the unquoted keys and single quotes here; slider 1 feeds the
            // addition and slider 2 feeds the multiplication.
            Host.Result("EditScript", JArray.Parse(@"[{ID:1, Name:'Number Slider'}, {ID:2, Name:'Number Slider'},
                {ID:3, Name:'Addition', Inputs:[{Name:'A', Connections:[{ComponentID:1, ParamName:'N'}]}]},
                {ID:4, Name:'Multiplication', Inputs:[{Name:'A', Connections:[{ComponentID:2, ParamName:'N'}]}]}]"), new JArray());
            EditGroups(Op("add", "g1", new[] { 2, 3, 4 }, "Maths", "Sum and product"));
            // A value-only edit of slider 2 lays out the group's inside again, after which nodes 2
            // and 3 must share an X.
            Host.Result("EditScript", JArray.Parse("[{ID:2, Name:'Number Slider', Internal:{Value:1}}]"), new JArray());
            Assert.Equal(Pivot(doc, 2).X, Pivot(doc, 3).X);
            Host.Result("RelayoutGraph", false, true);
            Assert.Equal(Pivot(doc, 2).X, Pivot(doc, 3).X);
        }

        [Fact]
        public void AddIdsToSelectionAddsOrReplaces()
        {
            var doc = Build();
            // The ids are added to the current selection; the unknown id 99 is left out of the
            // message.
            Assert.Equal("User selected IDs: 1, 3", (string)Host.Result("AddIdsToSelection", new JArray(1, 3))["message"]);
            Assert.Equal("User selected IDs: 1, 3, 4", (string)Host.Result("AddIdsToSelection", new JArray(4, 99))["message"]);
            // The true argument replaces the selection, so node 5 must end up the only selected
            // node.
            Assert.Equal("User selected IDs: 5", (string)Host.Result("AddIdsToSelection", new JArray(5), true)["message"]);
            Assert.Equal(new[] { 5 }, new[] { 1, 2, 3, 4, 5 }.Where(id => Node(doc, id).Attributes.Selected));
        }

        [Fact]
        public void FocusCanvasViewSelectsAndFramesAGroup()
        {
            var doc = Build();
            EditGroups(Op("add", "g1", new[] { 1, 2 }, "Inputs", "The sliders"));
            // The group is moved far away, so framing has to move the view to show it.
            Host.Result("MoveGroups", new JArray(new JObject { ["GroupId"] = "g1", ["X"] = 2000, ["Y"] = 1000 }));
            // Selecting g1 also selects its members 1 and 2, which the message lists together with
            // node 5.
            var answer = Host.Result("FocusCanvasView", new JArray(5), new JArray("g1"));
            Assert.True((bool)answer["framed"]);
            Assert.Equal("User selected node IDs: 1, 2, 5; group IDs: g1", (string)answer["message"]);
            Assert.True(Group(doc, "g1").Attributes.Selected);
            var visible = Host.Session.Canvas.Viewport.VisibleRegion;
            // After framing, both the group's box and node 5's bounds must lie inside the visible
            // region.
            Assert.True(visible.Contains(Group(doc, "g1").Attributes.Bounds) && visible.Contains(Node(doc, 5).Attributes.Bounds));

            var missing = Host.Result("FocusCanvasView", new JArray(42), new JArray("g9"));
            // When none of the given ids exists, the answer is an error rather than an empty
            // selection.
            Assert.Equal("None of the given node or group IDs exists in the document.", (string)missing["error"]);
        }
    }
}
