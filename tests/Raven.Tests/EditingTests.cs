/*
 * Exercises graph editing and reading through Host, both via the bridge and by calling the
 * services directly. EditScript creates, rewires, updates and deletes nodes from JSON node lists.
 * QueryDoc, QueryNodes and GetRuntimeMessages read the document back, so each test checks IDs,
 * wires, stored values and computed output text. Edit, Node, Wires and Content reduce that JSON to
 * plain IDs, "ID.Param" wire strings and param content. Most tests start from Host.NewDocument,
 * and counts such as the six nodes left after one deletion rely on that start. The later tests
 * drive GooConverter, the value setters, ValueRetrieverService and SetValueService on objects in a
 * fresh GH_Document, checking what each accepts and that rejected input leaves the earlier value
 * in place.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;
using Raven.Core.Services.ValueSetters;
using Raven.Core.Utils;
using RhinoCodePluginGH.Components;
using Rhino.Geometry;
using Xunit;

namespace Raven.Tests
{
    /// <summary>Graph editing and reading (jobs 5, 12 and 22) through the chat bridge, and the rules they rest on.</summary>
    public class EditingTests
    {
        /// <summary>
        /// Sends a node list and a deletion list through EditScript; both are parsed by
        /// JArray.Parse, which accepts the relaxed JSON used throughout (unquoted keys,
        /// single-quoted strings), and the default "[]" deletes nothing.
        /// </summary>
        private static JToken Edit(string nodes, string deletions = "[]")
        {
            var (ok, result) = Host.Call("EditScript", JArray.Parse(nodes), JArray.Parse(deletions));
            // Only the bridge call itself must succeed; the returned status can still be
            // "partial", so tests that care check "status" themselves.
            Assert.True(ok);
            return result;
        }

        /// <summary>
        /// Single throws when the ID is absent or appears twice, so every lookup also asserts the
        /// node is reported exactly once.
        /// </summary>
        private static JObject Node(JToken graph, int id) => (JObject)graph["Nodes"].Single(n => (int)n["ID"] == id);

        /// <summary>
        /// Searches inputs and outputs together, so the param name must be unique across both
        /// sides; a param with no Connections yields an empty array, and each wire reads like
        /// "1.Number Slider".
        /// </summary>
        private static string[] Wires(JObject node, string param) =>
            node["Inputs"].Concat(node["Outputs"]).Single(p => (string)p["Name"] == param)["Connections"]?.Select(c => $"{c["ComponentID"]}.{c["ParamName"]}").ToArray() ?? new string[0];

        /// <summary>
        /// Returns the param's Content text, such as "9" for an Addition result, or null when the
        /// param carries no Content.
        /// </summary>
        private static string Content(JObject node, string param) =>
            (string)node["Inputs"].Concat(node["Outputs"]).Single(p => (string)p["Name"] == param)["Content"];

        /// <summary>Slider 4 -> x*2 -> +1 -> divided by the panel's "0": 8, 9 and a division warning.</summary>
        private const string Graph = @"[
            {ID:1, Name:'Number Slider', Internal:{RangeMin:0, RangeMax:10, Value:4, DecimalPlaces:0}},
            {ID:2, Name:'Panel', Internal:{UserText:'0'}},
            {ID:3, Name:'Boolean Toggle', Internal:{Value:true}},
            {ID:4, Name:'Colour Swatch', Internal:{H:120, S:50, V:80, A:255}},
            {ID:5, Name:'Maths.Expression', Internal:{Expression:'x*2'}, Inputs:[{Name:'x', Connections:[{ComponentID:1, ParamName:'Number Slider'}]}]},
            {ID:6, Name:'Maths.Addition', Inputs:[{Name:'A', Connections:[{ComponentID:5, ParamName:'Result'}]}, {Name:'B', Internal:{Value:1}}]},
            {ID:7, Name:'Maths.Operators.Division', Inputs:[{Name:'A', Connections:[{ComponentID:6, ParamName:'Result'}]}, {Name:'B', Connections:[{ComponentID:2, ParamName:'Panel'}]}]}]";

        // --- one test per job ---

        [Fact]
        public void EditScriptAddsWiresSetsValuesThenUpdatesAndDeletes()
        {
            Host.NewDocument();
            // created_ids lists the seven IDs in the order the nodes were given.
            var added = Edit(Graph);
            Assert.Equal("success", (string)added["status"]);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, added["created_ids"].Select(t => (int)t));

            var doc = Host.Call("QueryDoc").Result;
            // Range, value and decimal places read back as the same fields that were written.
            Assert.True(JToken.DeepEquals(JObject.Parse("{RangeMin:0.0, RangeMax:10.0, Value:4.0, DecimalPlaces:0}"), Node(doc, 1)["Internal"]));
            Assert.Equal("0", (string)Node(doc, 2)["Internal"]["UserText"]);
            Assert.True((bool)Node(doc, 3)["Internal"]["Value"]);
            Assert.True(JToken.DeepEquals(JObject.Parse("{H:120.0, S:50.0, V:80.0, A:255.0}"), Node(doc, 4)["Internal"]));
            Assert.Equal("x*2", (string)Node(doc, 5)["Internal"]["Expression"]);
            Assert.Equal(new[] { "1.Number Slider" }, Wires(Node(doc, 5), "x"));
            Assert.Equal(new[] { "2.Panel" }, Wires(Node(doc, 7), "B"));
            // Trace: slider 4, expression x*2 gives 8, adding the internal B of 1 gives 9.
            Assert.Equal("9", Content(Node(doc, 6), "Result"));

            // Updates the slider and the expression, and deletes the toggle; deletion entries use
            // the key "Id" rather than "ID".
            var changed = Edit(@"[{ID:1, Name:'Number Slider', Internal:{RangeMax:20, Value:12.5}},
                {ID:5, Name:'Expression', Internal:{Expression:'x*3'}, Inputs:[{Name:'x', Connections:[{ComponentID:1, ParamName:'Number Slider'}]}]}]", "[{Id:3}]");
            // Only the toggle is reported as deleted; the two updated nodes are not.
            Assert.Equal(new[] { 3 }, changed["deleted_ids"].Select(t => (int)t));
            doc = Host.Call("QueryDoc").Result;
            // Seven nodes less the deleted toggle leaves six.
            Assert.Equal(6, doc["Nodes"].Count());
            Assert.Equal(12.5, (double)Node(doc, 1)["Internal"]["Value"]);
            // Trace: 12.5 times 3 is 37.5, plus 1 gives 38.5, so both the new slider value and the
            // new expression reached the addition.
            Assert.Equal("38.5", Content(Node(doc, 6), "Result"));
            // The expression's rebuilt input leaves no dangling wire behind on the slider.
            Assert.Equal(new[] { "5.x" }, Node(doc, 1)["Outputs"][0]["Connections"].Select(c => $"{c["ComponentID"]}.{c["ParamName"]}"));
        }

        [Fact]
        public void EditScriptBuildsClusterWiredThroughItsBoundary()
        {
            // The returned document is kept so the cluster's inner document can be reached
            // directly later.
            var doc = Host.NewDocument();
            // Inner wires name the cluster's own ID 2 with its param names "a" and "r" to cross
            // the boundary, in both directions.
            Edit(@"[{ID:1, Name:'Number Slider', Internal:{RangeMin:0, RangeMax:10, Value:3, DecimalPlaces:0}},
                {ID:2, Name:'Cluster', Inputs:[{Name:'a', Connections:[{ComponentID:1, ParamName:'Number Slider'}]}], Outputs:[{Name:'r'}],
                 Subgraph:[{ID:3, Name:'Addition', Inputs:[{Name:'A', Connections:[{ComponentID:2, ParamName:'a'}]}, {Name:'B', Internal:{Value:5}}],
                            Outputs:[{Name:'Result', Connections:[{ComponentID:2, ParamName:'r'}]}]}]},
                {ID:4, Name:'Multiplication', Inputs:[{Name:'A', Connections:[{ComponentID:2, ParamName:'r'}]}, {Name:'B', Internal:{Value:2}}]}]");
            // QueryNodes is asked for the cluster and the multiplication, and the cluster's entry
            // is picked out.
            var cluster = Node(Host.Call("QueryNodes", new[] { 2, 4 }).Result, 2);
            var inner = (JObject)cluster["Subgraph"].Single();
            Assert.Equal(new[] { "2.a" }, Wires(inner, "A"));
            Assert.Equal(new[] { "2.r" }, Wires(inner, "Result"));
            // Trace: slider 3 plus 5 inside the cluster is 8, times 2 outside gives 16.
            Assert.Equal("16", Content(Node(Host.Call("QueryNodes", new[] { 4 }).Result, 4), "Result"));

            // A new inner graph keeps the slider wired into the cluster.
            Edit(@"[{ID:2, Name:'Cluster', Inputs:[{Name:'a'}], Outputs:[{Name:'r'}],
                 Subgraph:[{ID:3, Name:'Addition', Inputs:[{Name:'A', Connections:[{ComponentID:2, ParamName:'a'}]}, {Name:'B', Internal:{Value:10}}],
                            Outputs:[{Name:'Result', Connections:[{ComponentID:2, ParamName:'r'}]}]}]}]");
            // The cluster input "a" lists no connection here, yet the slider still feeds it: 3
            // plus 10 is 13, times 2 is 26.
            Assert.Equal("26", Content(Node(Host.Call("QueryNodes", new[] { 4 }).Result, 4), "Result"));

            // Relays inside keep their own nickname; links still name the cluster's params.
            foreach (var relay in doc.Objects.OfType<GH_Cluster>().Single().Document().Objects.OfType<GH_Relay>()) relay.NickName = "Relay";
            // Queried again after the inner relays were renamed, so the assertion shows links are
            // named from the cluster's params and not the relay nicknames.
            inner = (JObject)Node(Host.Call("QueryNodes", new[] { 2 }).Result, 2)["Subgraph"].Single();
            Assert.Equal(new[] { "2.a", "2.r" }, Wires(inner, "A").Concat(Wires(inner, "Result")));
        }

        [Fact]
        public void EditScriptValuesLandAsGiven()
        {
            // The document is kept so the text param's stored data can be read directly at the
            // end.
            var doc = Host.NewDocument();
            // The slider sits at 10, the top of 0..10, feeding the graph mapper; Addition's A is
            // given both a single Value and a Values list.
            Edit(@"[{ID:1, Name:'Panel', Internal:{UserText:'a'}}, {ID:2, Name:'Number Slider', Internal:{RangeMin:0, RangeMax:10, Value:10}},
                {ID:3, Name:'Graph Mapper', Inputs:[{Name:'Graph Mapper', Connections:[{ComponentID:2, ParamName:'Number Slider'}]}]},
                {ID:4, Name:'Addition', Inputs:[{Name:'A', Internal:{Value:1, Values:[1, 2]}}, {Name:'B', Internal:{Value:10}}]}]");
            // A placed panel stays where it is when its text changes.
            Host.Result("MoveNodes", new JArray(new JObject { ["Id"] = 1, ["X"] = 500, ["Y"] = 300 }));
            // Only the panel text changes; no location is supplied.
            Edit("[{ID:1, Name:'Panel', Internal:{UserText:'bb'}}]");
            // The panel keeps the position set by MoveNodes rather than being placed again.
            Assert.True(JToken.DeepEquals(JObject.Parse("{X:500.0, Y:300.0}"), Node(Host.Call("QueryNodes", new[] { 1 }).Result, 1)["CanvasLocation"]));
            // Range bounds alone set the default Bezier graph: slider 10 at the top of 0..10 maps to the top of 0..5.
            Assert.Equal("success", (string)Edit("[{ID:3, Name:'Graph Mapper', Internal:{X0:0, X1:10, Y0:0, Y1:5}}]")["status"]);
            // Trace: input 10 is the top of X 0..10, so the output is the top of Y 0..5, reported
            // as "5".
            Assert.Equal("5", Content(Node(Host.Call("QueryNodes", new[] { 3 }).Result, 3), "Graph Mapper"));
            // Value holds the first of Values: the list is stored once.
            Assert.True(JToken.DeepEquals(new JArray(1.0, 2.0), Node(Host.Call("QueryNodes", new[] { 4 }).Result, 4)["Inputs"][0]["Internal"]["Values"]));
            // Digits typed into a text param stay text.
            Assert.Equal("success", (string)Edit("[{ID:5, Name:'Text', Internal:{Value:'007'}}]")["status"]);
            // The "Text" node created a single Param_String whose stored item is the string "007",
            // not a number 7; Single also asserts there is only one such param.
            Assert.Equal("007", doc.Objects.OfType<Grasshopper.Kernel.Parameters.Param_String>().Single().PersistentData.AllData(true).OfType<GH_String>().Single().Value);
        }

        [Fact]
        public void QueryDocPacksARelayBoundedGroupAsOneSnippet()
        {
            Host.NewDocument();
            // A chain slider 1 -> relay 2 -> Addition 3 -> relay 4 -> panel 5, so the nodes
            // between the two relays form a group bounded by relays.
            Edit(@"[{ID:1, Name:'Number Slider'}, {ID:2, Name:'Relay', Inputs:[{Name:'Relay', Connections:[{ComponentID:1, ParamName:'Number Slider'}]}]},
                {ID:3, Name:'Addition', Inputs:[{Name:'A', Connections:[{ComponentID:2, ParamName:'Relay'}]}]},
                {ID:4, Name:'Relay', Inputs:[{Name:'Relay', Connections:[{ComponentID:3, ParamName:'Result'}]}]},
                {ID:5, Name:'Panel', Inputs:[{Name:'Panel', Connections:[{ComponentID:4, ParamName:'Relay'}]}]}]");
            // Groups exactly the relay-bounded part, nodes 2, 3 and 4, under the nickname "Snip".
            Host.Result("EditGroups", new JArray(new JObject { ["action"] = "add", ["ID"] = "s", ["nodeIds"] = new JArray(2, 3, 4), ["nickname"] = "Snip" }));
            // QueryDoc reports the group as a single node named "Snippet" instead of its three
            // members.
            var snippet = (JObject)Host.Result("QueryDoc")["Nodes"].Single(n => (string)n["Name"] == "Snippet");
            // The snippet's subgraph holds the three grouped nodes in ID order.
            Assert.Equal(new[] { 2, 3, 4 }, snippet["Subgraph"].Select(n => (int)n["ID"]));
            // The snippet's boundary wires lead only to the outside nodes, the slider and the
            // panel.
            Assert.Equal(new[] { "1.Number Slider", "5.Panel" },
                snippet["Inputs"].Concat(snippet["Outputs"]).SelectMany(p => p["Connections"]).Select(c => $"{c["ComponentID"]}.{c["ParamName"]}"));
        }

        /// <summary>QueryNodes shows the wire into relay 2 only on the slider's output; an edit listing that output keeps it.</summary>
        [Fact]
        public void SourceOutputListingAnExistingRelayKeepsItsWire()
        {
            Host.NewDocument();
            Edit(@"[{ID:1, Name:'Number Slider', Internal:{RangeMin:0, RangeMax:10, Value:4, DecimalPlaces:0}},
                {ID:2, Name:'Relay', Inputs:[{Name:'Relay', Connections:[{ComponentID:1, ParamName:'Number Slider'}]}]},
                {ID:3, Name:'Addition', Inputs:[{Name:'A', Connections:[{ComponentID:2, ParamName:'Relay'}]}, {Name:'B', Internal:{Value:1}}]}]");
            // Lists on the slider's output the wire to relay 2 that the first edit already made
            // from the relay's side.
            Edit("[{ID:1, Outputs:[{Name:'Number Slider', Connections:[{ComponentID:2, ParamName:'Relay'}]}]}]");
            var result = Host.Call("QueryNodes", new[] { 1, 3 }).Result;
            // The wire is still reported, and only once.
            Assert.Equal(new[] { "2.Relay" }, Wires(Node(result, 1), "Number Slider"));
            // Trace: slider 4 through the relay plus 1 gives 5, so the relay still carries data
            // after the edit.
            Assert.Equal("5", Content(Node(result, 3), "Result"));
        }

        [Fact]
        public void QueryNodesGivesOnlyTheChosenNodesWithWiresValuesAndGroups()
        {
            Host.NewDocument();
            Edit(Graph);
            Host.Call("EditGroups", (object)new[] { new { action = "add", ID = "g1", nodeIds = new[] { 5, 6 }, nickname = "Maths" } });
            // Asks for nodes 5 and 7 only; the group holds 5 and 6.
            var result = Host.Call("QueryNodes", new[] { 5, 7 }).Result;
            // Only the two requested nodes come back, whatever order the service uses.
            Assert.Equal(new[] { 5, 7 }, result["Nodes"].Select(n => (int)n["ID"]).OrderBy(i => i));
            // Node 7's wire to node 6 is still listed although node 6 is not in the result.
            Assert.Equal(new[] { "6.Result" }, Wires(Node(result, 7), "A"));
            // Trace: slider 4 times 2 gives 8.
            Assert.Equal("8", Content(Node(result, 5), "Result"));
            // The group is reported because one of its members, node 5, was requested.
            Assert.Contains(result["Groups"], g => (string)g["Nickname"] == "Maths");
            // An empty ID list yields an error field instead of an empty node list.
            Assert.Equal("No node IDs provided.", (string)Host.Call("QueryNodes", new int[0]).Result["error"]);
        }

        [Fact]
        public void GetRuntimeMessagesReportsSourceErrorsOnlyOrEverything()
        {
            Host.NewDocument();
            // Panel "abc" -> the expression's x fails to convert (an error); Addition downstream only warns.
            Edit(@"[{ID:1, Name:'Panel', Internal:{UserText:'abc'}},
                {ID:2, Name:'Expression', Internal:{Expression:'x+1'}, Inputs:[{Name:'x', Connections:[{ComponentID:1, ParamName:'Panel'}]}]},
                {ID:3, Name:'Addition', Inputs:[{Name:'A', Connections:[{ComponentID:2, ParamName:'Result'}]}, {Name:'B', Internal:{Value:1}}]}]");
            // With true, only the node where a problem starts is listed: the expression that
            // cannot convert "abc".
            var sources = Host.Call("GetRuntimeMessages", true).Result["nodes"];
            var source = sources.Single();
            Assert.Equal(2, (int)source["ID"]);
            Assert.Contains("Data conversion failed", (string)source["errors"][0]);
            // With false, downstream node 3 is listed too; the panel itself has no message.
            var all = Host.Call("GetRuntimeMessages", false).Result["nodes"];
            Assert.Equal(new[] { 2, 3 }, all.Select(n => (int)n["ID"]).OrderBy(i => i));
            // The addition only warns that it could not collect data from the failed expression.
            Assert.Contains("failed to collect data", (string)all.Single(n => (int)n["ID"] == 3)["warnings"][0]);
        }

        [Fact]
        public void ObjectStoreIdsRoundTripAndCleanupDropsGoneObjects()
        {
            var doc = Host.NewDocument();
            Edit("[{ID:1, Name:'Number Slider'}]");
            // The document holds only the slider, so its GUID is unambiguous.
            var guid = doc.Objects.Single().InstanceGuid.ToString();
            // The slider's GUID already maps to 1, the ID it was created with through EditScript.
            Assert.Equal(1, (int)Host.Call("ObjectStoreGetOrAssignId", guid).Result["id"]);
            Assert.Equal(guid, (string)Host.Call("ObjectStoreGetGuid", 1).Result["guid"]);
            // A fresh GUID that belongs to no document object.
            var loose = Guid.NewGuid().ToString();
            // Such a GUID still gets an ID assigned.
            int looseId = (int)Host.Call("ObjectStoreGetOrAssignId", loose).Result["id"];
            Assert.Equal(looseId, (int)Host.Call("ObjectStoreGetId", loose).Result["id"]);
            Assert.True((bool)Host.Call("ObjectStoreCleanup").Result["ok"]);
            // After cleanup the loose GUID has no ID, returned as JSON null.
            Assert.Equal(JTokenType.Null, Host.Call("ObjectStoreGetId", loose).Result["id"].Type);
            // The slider's mapping survives cleanup because its object is still in the document.
            Assert.Equal(1, (int)Host.Call("ObjectStoreGetId", guid).Result["id"]);
            // A string that does not parse as a GUID gives an error field.
            Assert.Equal("Invalid GUID format.", (string)Host.Call("ObjectStoreGetId", "nope").Result["error"]);
        }

        // --- rules ---

        [Fact]
        public void UnknownComponentNameGivesThePluginsOwnError()
        {
            Host.NewDocument();
            // The locator returns no GUID and a message naming what was asked for.
            var (guid, message) = new ComponentLocatorService().GetComponentGuid("No Such Widget");
            Assert.Null(guid);
            Assert.Contains("No Such Widget", message);
            // EditScript reports "partial" with a node error naming ID and name, and creates
            // nothing.
            var result = Edit("[{ID:8, Name:'No Such Widget'}]");
            Assert.Equal("partial", (string)result["status"]);
            Assert.Contains("Node Error (ID 8 'No Such Widget')", (string)result["message"]);
            Assert.Empty(result["created_ids"]);
        }

        /// <summary>
        /// Each row gives an input, an optional type hint and the expected "Kind:value" description
        /// of the converted goo.
        /// </summary>
        [Theory]
        [InlineData("5", null, "Integer:5")]
        [InlineData("2.5", null, "Number:2.5")]
        [InlineData("true", null, "Boolean:True")]
        [InlineData("1,2,3", null, "Point:1,2,3")]
        [InlineData("{1,2}", null, "Point:1,2,0")]
        [InlineData("1,2,3", typeof(GH_Vector), "Vector:1,2,3")]
        [InlineData("255,0,0", typeof(GH_Colour), "Colour:255,0,0")]
        [InlineData("{X:1, Y:2}", null, "Point:1,2,0")]
        [InlineData("{H:0, S:100, V:100}", typeof(GH_Colour), "Colour:255,0,0")]
        [InlineData("{Value:'7'}", typeof(GH_Number), "Number:7")]
        [InlineData("hello", null, "Text:hello")]
        [InlineData("8f2b3c4d-0000-4000-8000-000000000001", null, "Guid:8f2b3c4d-0000-4000-8000-000000000001")]
        [InlineData(3, null, "Number:3")]
        [InlineData(3, typeof(GH_Integer), "Integer:3")]
        [InlineData(null, null, "null")]
        public void GooConverterParsesValuesStringsAndJsonShapes(object input, Type hint, string expected)
        {
            // Strings that start with "{" and contain ":" are parsed into a JObject; "{1,2}" has
            // no colon, so it stays a string and is parsed by GooConverter itself.
            object value = input is string text && text.StartsWith("{") && text.Contains(":") ? JObject.Parse(text) : input;
            Assert.Equal(expected, Describe(GooConverter.TryConvert(value, hint)));
        }

        /// <summary>
        /// Turns converted goo into "Kind:value" text; numbers use the invariant culture so 2.5
        /// prints as "2.5", and any other type prints its type name, or "null" for no goo.
        /// </summary>
        private static string Describe(IGH_Goo goo) => goo switch
        {
            GH_Integer i => "Integer:" + i.Value,
            GH_Number n => "Number:" + n.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            GH_Boolean b => "Boolean:" + b.Value,
            GH_Point p => $"Point:{p.Value.X},{p.Value.Y},{p.Value.Z}",
            GH_Vector v => $"Vector:{v.Value.X},{v.Value.Y},{v.Value.Z}",
            GH_Colour c => $"Colour:{c.Value.R},{c.Value.G},{c.Value.B}",
            GH_String s => "Text:" + s.Value,
            GH_Guid g => "Guid:" + g.Value,
            _ => goo?.GetType().Name ?? "null"
        };

        /// <summary>
        /// Host.Session is read and discarded so its getter runs before a GH_Document is built; the
        /// object is then added to a new document so OnPingDocument finds one.
        /// </summary>
        private static T InDocument<T>(T obj) where T : IGH_DocumentObject
        {
            _ = Host.Session;
            new GH_Document().AddObject(obj, false);
            return obj;
        }

        /// <summary>
        /// TrySetValue only runs when CanHandle agrees, so both a declined value and a failed set
        /// yield false.
        /// </summary>
        private static bool Set(IValueSetter setter, IGH_DocumentObject obj, object value) =>
            setter.CanHandle(obj, value, null) && setter.TrySetValue(obj, value, obj.OnPingDocument(), null);

        /// <summary>
        /// Reads the object's stored values back as the same JSON shape that setters accept.
        /// </summary>
        private static JObject Read(IGH_DocumentObject obj) => new ValueRetrieverService().RetrieveInternal(obj);

        [Fact]
        public void SliderSetterTakesRangeObjectOrNumberAndRejectsBadOnes()
        {
            var slider = InDocument(new GH_NumberSlider());
            var setter = new SliderValueSetter();
            // A full range object sets bounds, value and decimal places together.
            Assert.True(Set(setter, slider, JObject.Parse("{RangeMin:-5, RangeMax:5, Value:2, DecimalPlaces:0}")));
            Assert.True(JToken.DeepEquals(JObject.Parse("{RangeMin:-5.0, RangeMax:5.0, Value:2.0, DecimalPlaces:0}"), Read(slider)));
            // A bare 7.25 lies above the old maximum 5, and the range maximum is raised to 7.25 to
            // fit it.
            Assert.True(Set(setter, slider, new JValue(7.25)));
            Assert.Equal(7.25, (double)Read(slider)["Value"]);
            Assert.Equal(7.25, (double)Read(slider)["RangeMax"]);
            // Numeric text is accepted as a value too.
            Assert.True(Set(setter, slider, "-1"));
            Assert.Equal(-1.0, (double)Read(slider)["Value"]);
            // A minimum above the maximum and non-numeric text are both rejected.
            Assert.False(Set(setter, slider, JObject.Parse("{RangeMin:9, RangeMax:1}")) || Set(setter, slider, "abc"));
            // Neither rejected input changed the value.
            Assert.Equal(-1.0, (double)Read(slider)["Value"]);
        }

        [Fact]
        public void ToggleSetterTakesBoolShapesAndRejectsOthers()
        {
            var toggle = InDocument(new GH_BooleanToggle());
            var setter = new ToggleValueSetter();
            // A lower-case "value" key is accepted.
            Assert.True(Set(setter, toggle, JObject.Parse("{value:true}")));
            Assert.True((bool)Read(toggle)["Value"]);
            // Text is matched without regard to case.
            Assert.True(Set(setter, toggle, "FALSE"));
            Assert.False(toggle.Value);
            // The number 1 counts as true.
            Assert.True(Set(setter, toggle, new JValue(1)));
            Assert.True(toggle.Value);
            // Other text, numbers other than 1 and unknown keys such as "State" are rejected.
            Assert.False(Set(setter, toggle, "maybe") || Set(setter, toggle, new JValue(2)) || Set(setter, toggle, JObject.Parse("{State:false}")));
            // The rejected inputs left the toggle true.
            Assert.True(toggle.Value);
        }

        [Fact]
        public void SwatchSetterTakesHsvaRgbTextOrColourAndRejectsOthers()
        {
            var swatch = InDocument(new GH_ColourSwatch());
            var setter = new SwatchValueSetter();
            // Hue 240 at full saturation and value is pure blue, 0,0,255, with alpha defaulting to
            // 255.
            Assert.True(Set(setter, swatch, JObject.Parse("{H:240, S:100, V:100}")));
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), swatch.SwatchColour);
            // The colour reads back in the HSVA shape, alpha included.
            Assert.True(JToken.DeepEquals(JObject.Parse("{H:240.0, S:100.0, V:100.0, A:255.0}"), Read(swatch)));
            // Comma-separated RGB text is accepted.
            Assert.True(Set(setter, swatch, "0,128,0"));
            Assert.Equal(Color.FromArgb(255, 0, 128, 0), swatch.SwatchColour);
            // A Color value keeps its own alpha of 10.
            Assert.True(Set(setter, swatch, Color.FromArgb(10, 1, 2, 3)));
            Assert.Equal(Color.FromArgb(10, 1, 2, 3), swatch.SwatchColour);
            // Free text and a bare integer are rejected, leaving the last colour.
            Assert.False(Set(setter, swatch, "not a colour") || Set(setter, swatch, 5));
            Assert.Equal(Color.FromArgb(10, 1, 2, 3), swatch.SwatchColour);
        }

        [Fact]
        public void ScriptSetterTakesSourceTextOrLinesAndRejectsOthersWithWarnings()
        {
            var script = InDocument(new ScriptComponent());
            var setter = new ScriptValueSetter();
            // Warnings are held statically, so any left from earlier calls are drained first.
            ScriptValueSetter.DrainWarnings();
            // A Source object sets the script text.
            Assert.True(Set(setter, script, JObject.Parse("{Source:'a = x'}")));
            Assert.Equal("a = x", (string)Read(script)["Source"]);
            // Plain text is taken as the source without raising a warning.
            Assert.True(Set(setter, script, "b = y"));
            Assert.Empty(ScriptValueSetter.DrainWarnings());
            // A list of lines is joined with "\n" and a warning says so.
            Assert.True(Set(setter, script, JObject.Parse("{Source:['a = 1', 'b = 2']}")));
            Assert.Equal("a = 1\nb = 2", (string)Read(script)["Source"]);
            Assert.Contains("joined with newlines", ScriptValueSetter.DrainWarnings().Single());
            // A non-string Source is rejected with a warning.
            Assert.False(Set(setter, script, JObject.Parse("{Source:42}")));
            Assert.Contains("must be a string", ScriptValueSetter.DrainWarnings().Single());
            // The script setter declines a component that is not a script.
            Assert.False(Set(setter, InDocument(new Grasshopper.Kernel.Components.Component_Addition()), "x"));
            // The rejected inputs left the joined source in place.
            Assert.Equal("a = 1\nb = 2", (string)Read(script)["Source"]);
        }

        [Fact]
        public void PointAndConstructPointValuesReadBackAndRoundTrip()
        {
            var point = InDocument(new Grasshopper.Kernel.Parameters.Param_Point());
            // The setter service uses the object store of the point's own document.
            var service = new SetValueService(RavenObjectStore.For(point.OnPingDocument()));
            Assert.True(service.SetValue(point.OnPingDocument(), point, JObject.Parse("{X:1, Y:2, Z:3}")));
            // Captures the read shape of point 1,2,3 before it is overwritten.
            var read = Read(point);
            // Comma text sets the point to 4,5,6.
            Assert.True(service.SetValue(point.OnPingDocument(), point, "4,5,6"));
            // Feeding back the captured read restores 1,2,3, so what is read can be written again
            // unchanged.
            Assert.True(service.SetValue(point.OnPingDocument(), point, read));
            Assert.Equal(new Point3d(1, 2, 3), point.PersistentData.AllData(true).OfType<GH_Point>().Single().Value);

            var construct = InDocument(new Grasshopper.Kernel.Components.Component_ConstructPoint());
            // Brace text with three numbers sets the construct-point component.
            Assert.True(service.SetValue(construct.OnPingDocument(), construct, "{7,8,9}"));
            // The component reads back as an X, Y, Z object holding 7, 8 and 9.
            Assert.True(JToken.DeepEquals(JObject.Parse("{X:7.0, Y:8.0, Z:9.0}"), Read(construct)));
        }
    }
}
