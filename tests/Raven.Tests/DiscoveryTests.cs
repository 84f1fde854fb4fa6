/*
 * Exercises component discovery through the bridge: category listing with slug ids, parameter
 * summaries per category, fuzzy and qualified name search and resolution, plug-in catalogs, and
 * user-object search and browsing. Results arrive as JSON from Host.Result, and failures are
 * checked against the exact messages the functions return. User objects are loaded into the shared
 * component server once per run. AwayProbe and SteadyProbe form a small plug-in whose failing
 * constructor is switched by a static flag.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Raven.Tests
{
    /// <summary>Component discovery and user objects (jobs 10 and 11), through the chat bridge.</summary>
    public class DiscoveryTests
    {
        /// <summary>
        /// Static, so the folder is loaded at most once across this class's tests in one run.
        /// </summary>
        private static bool _userObjectsLoaded;

        /// <summary>Loads the two user objects shipped in example/UserObjects (copied beside the tests), as the host does at start.</summary>
        private static void LoadUserObjects()
        {
            // Reads Host.Session first, as the other tests do, so the host is up before the
            // component server is used.
            var session = Host.Session;
            if (_userObjectsLoaded) return;
            Instances.ComponentServer.LoadUserObjects(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserObjects"));
            _userObjectsLoaded = true;
        }

        // --- one test per job ---

        [Fact]
        public void ListComponentCategoriesGivesTabsAndPanelsWithSlugIds()
        {
            var categories = (JArray)Host.Result("ListComponentCategories");
            var vector = categories.Single(c => (string)c["name"] == "Vector");
            // A tab id is the lower-case slug of the tab name. A panel id joins the tab slug and
            // the panel slug with a hyphen, as in vector-point.
            Assert.Equal("vector", (string)vector["id"]);
            Assert.Contains(vector["subgroups"], s => (string)s["id"] == "vector-point" && (string)s["name"] == "Point");
            Assert.Contains(categories, c => (string)c["id"] == "params" && c["subgroups"].Any(s => (string)s["id"] == "params-util"));
        }

        [Fact]
        public void GetComponentsInfoListsParametersForCategoryAndSubcategorySlugs()
        {
            // The first argument filters by category slugs and the second by subcategory slugs.
            // Each component is written as its name, an In line and an Out line, and carriage
            // returns are removed so the check holds for either line ending.
            var maths = (string)Host.Result("GetComponentsInfo", new[] { "maths" }, new string[0]);
            Assert.Contains("Addition\nIn:A,B\nOut:Result", maths.Replace("\r", ""));
            Assert.DoesNotContain("Construct Point", maths);
            var points = (string)Host.Result("GetComponentsInfo", new string[0], new[] { "vector-point" });
            Assert.Contains("Construct Point\nIn:X coordinate,Y coordinate,Z coordinate\nOut:Point", points.Replace("\r", ""));
            Assert.DoesNotContain("Addition", points);
        }

        [Fact]
        public void FallbackComponentSearchFindsMisspeltAndCategoryQualifiedNames()
        {
            var misspelt = (JArray)Host.Result("FallbackComponentSearch", "Multiplcation");
            Assert.Equal("Multiplication", (string)misspelt[0]["name"]);
            Assert.Equal(new[] { "A", "B" }, misspelt[0]["inputs"].Select(i => (string)i["name"]));
            // A Category.Name query with a category filter and a limit of 1 must return exactly
            // one compiled component.
            var qualified = (JArray)Host.Result("FallbackComponentSearch", "Maths.Addition", "Maths", 1);
            Assert.Equal("Addition", (string)qualified.Single()["name"]);
            Assert.Equal("Component", (string)qualified[0]["type"]);
        }

        [Fact]
        public void ResolveComponentFindsMisspeltAndCategoryQualifiedNames()
        {
            var misspelt = Host.Result("ResolveComponent", "Substraction");
            Assert.True((bool)misspelt["resolved"]);
            Assert.Equal("Subtraction", (string)misspelt["name"]);
            var qualified = Host.Result("ResolveComponent", "Vector.Construct Point");
            Assert.Equal("Construct Point", (string)qualified["name"]);
            // The resolved entry carries the component's guid as a string.
            Assert.Equal("c9af2c98-d8cc-42ba-bd91-025cf98386f3", (string)qualified["guid"]);
        }

        [Fact]
        public void GetPluginComponentCatalogsListsRavensLibraryByGuid()
        {
            // The three inputs are Raven's own id, a malformed string and a random id. The
            // malformed one is reported under invalidInputs, while the random id gets a plugin
            // entry of its own that carries an error.
            var result = Host.Result("GetPluginComponentCatalogs", (object)new[] { new RavenInfo().Id.ToString(), "not-a-guid", Guid.NewGuid().ToString() });
            var raven = result["plugins"][0];
            Assert.Equal("Raven", (string)raven["pluginName"]);
            // Raven's library contributes a single component, listed by its Category.Name
            // qualified name.
            Assert.Equal(1, (int)raven["componentCount"]);
            Assert.Equal("Params.Raven", (string)raven["items"].Single()["qualifiedName"]);
            Assert.Equal("Invalid GUID format.", (string)result["invalidInputs"].Single()["reason"]);
            Assert.Equal("Plugin is not installed or not currently loaded.", (string)result["plugins"][1]["errors"].Single());
        }

        /// <summary>
        /// This assembly loaded as a plug-in: its first component's constructor fails while its device is away,
        /// which leaves the plug-in's other component in the catalog and names the failing one.
        /// </summary>
        [Fact]
        public void GetPluginComponentCatalogsKeepsAPluginsComponentsBesideOneThatFails()
        {
            _ = Host.Session;
            var assembly = typeof(AwayProbe).Assembly;
            // Loads this test assembly as a library, so the two probe classes below form one
            // plug-in.
            Instances.ComponentServer.LoadAssembly(assembly);
            var id = Instances.ComponentServer.Libraries.Single(l => l.Assembly == assembly).Id.ToString();
            // With the flag set, constructing AwayProbe throws. The catalog must still list Steady
            // Probe and report one error naming the failed component. The flag is reset in finally
            // because it is shared static state.
            AwayProbe.DeviceAway = true;
            try
            {
                var plugin = Host.Result("GetPluginComponentCatalogs", (object)new[] { id })["plugins"].Single();
                Assert.Equal(new[] { "Steady Probe" }, plugin["items"].Select(i => (string)i["name"]));
                Assert.StartsWith("Failed to process 'Away Probe'", (string)plugin["errors"].Single());
            }
            finally { AwayProbe.DeviceAway = false; }
        }

        [Fact]
        public void UserObjectSearchFindsOneByATermOfItsName()
        {
            LoadUserObjects();
            // A single term that matches part of the name finds the user object, along with its
            // library and input names.
            var found = (JArray)Host.Result("UserObjectSearch", "double");
            Assert.Equal("Double It", (string)found[0]["name"]);
            Assert.Equal("UserObject", (string)found[0]["type"]);
            Assert.Equal("My Tools", (string)found[0]["library"]);
            Assert.Equal(new[] { "A", "B" }, found[0]["inputs"].Select(i => (string)i["name"]));
        }

        [Fact]
        public void UserObjectsExplorerListsOpensCategoryAndSubcategory()
        {
            LoadUserObjects();
            // Actions and category names match regardless of case, as the mixed spellings in these
            // calls show.
            var list = Host.Result("UserObjectsExplorer", "list_categories");
            var tools = list["Categories"].Single();
            Assert.Equal("My Tools", (string)tools["Name"]);
            Assert.Equal(2, (int)tools["UserObjectCount"]);
            Assert.Equal(new[] { "Math", "Points" }, tools["Subcategories"].Select(s => (string)s));
            var category = Host.Result("UserObjectsExplorer", "OPEN_CATEGORY", "my tools");
            Assert.Equal(new[] { "Math", "Points" }, category["Subcategories"].Select(s => (string)s["Name"]));
            var points = Host.Result("UserObjectsExplorer", "open_subcategory", "My Tools", "Points");
            var lift = points["UserObjects"].Single();
            Assert.Equal("Lift Point", (string)lift["Name"]);
            // A user object's input names are joined with a comma and a space.
            Assert.Equal("X coordinate, Y coordinate, Z coordinate", (string)lift["Inputs"]);
        }

        // --- the rules the jobs rest on ---

        [Fact]
        public void UserObjectsAppearAsTabsWithMultiWordSlugs()
        {
            LoadUserObjects();
            var tools = ((JArray)Host.Result("ListComponentCategories")).Single(c => (string)c["name"] == "My Tools");
            // Spaces in a multi-word tab name become hyphens in its slug, and each subgroup slug
            // extends the tab slug.
            Assert.Equal("my-tools", (string)tools["id"]);
            Assert.Equal(new[] { "my-tools-math", "my-tools-points" }, tools["subgroups"].Select(s => (string)s["id"]));
            var info = (string)Host.Result("GetComponentsInfo", new string[0], new[] { "my-tools-points" });
            Assert.StartsWith("Lift Point\nIn:X coordinate", info.Replace("\r", ""));
        }

        [Theory]
        [InlineData("Vector.Point.Deconstruct Point", "Deconstruct Point")]
        [InlineData("maths . multiplication", "Multiplication")]
        [InlineData("Vector.Addition", "Addition")] // nothing in the category: the global search still finds it
        [InlineData("Text / Addition", "Text")] // slash alternatives: the first one found exactly wins
        public void ResolveComponentParsesCategorySubcategoryAndName(string query, string expected)
        {
            // Query parts are split on dots, trimmed and compared regardless of case.
            Assert.Equal(expected, (string)Host.Result("ResolveComponent", query)["name"]);
        }

        [Theory]
        [InlineData("Adittion", false)]    // fuzzy score 88: rejected, with the candidate named
        public void ResolveComponentAcceptsFuzzyMatchesOnlyFromScore92(string query, bool resolved)
        {
            // A rejected fuzzy match comes back with resolved set to false and an error that names
            // the threshold of 92.
            var result = Host.Result("ResolveComponent", query);
            Assert.Equal(resolved, (bool)result["resolved"]);
            if (!resolved) Assert.Contains("is below threshold 92", (string)result["error"]);
        }

        [Theory]
        [InlineData(null, 3)]
        [InlineData(0, 5)]
        [InlineData(2, 2)]
        public void FallbackSearchKeepsMatchesAboveThresholdUpToTheLimit(int? maxResults, int expected)
        {
            // More than five objects score above 0.3 for "mathematical" (the operators by their descriptions).
            var found = (JArray)Host.Result("FallbackComponentSearch", "mathematical", null, maxResults);
            // No limit gives 3 results, a limit of 0 gives 5, and a limit of 2 gives 2. A query
            // that matches nothing yields an empty array.
            Assert.Equal(expected, found.Count);
            Assert.Empty((JArray)Host.Result("FallbackComponentSearch", "qqqqqqqqqqqqqqqqq"));
        }

        [Fact]
        public void UserObjectFilterSkipsCompiledComponents()
        {
            LoadUserObjects();
            // Terms are separated by commas. Construct Point is a compiled component, so only user
            // objects such as Lift Point come back. A category holding only compiled components is
            // reported as not found.
            var found = (JArray)Host.Result("UserObjectSearch", "Construct Point, Lift Point", 10);
            Assert.Equal("Lift Point", (string)found[0]["name"]);
            Assert.All(found, f => Assert.Equal("UserObject", (string)f["type"]));
            Assert.DoesNotContain(found, f => (string)f["name"] == "Construct Point");
            var explorer = Host.Result("UserObjectsExplorer", "open_category", "Maths");
            Assert.Equal("Category 'Maths' not found or has no user objects.", (string)explorer["Error"]);
        }

        [Theory]
        [InlineData("UserObjectSearch", " , ", "At least one search term is required.")]
        [InlineData("UserObjectSearch", "", "Search terms cannot be null or empty.")]
        [InlineData("FallbackComponentSearch", "", "Search terms cannot be null or empty.")]
        [InlineData("ResolveComponent", "", "Component name cannot be empty.")]
        public void EmptyQueriesAreAnsweredWithThePluginsOwnMessage(string function, string query, string message)
        {
            // The empty string hits the null-or-empty check. " , " gets past that check but splits
            // into blank terms only, which gives the second message. These functions use a
            // lower-case error key, while the explorer uses Error.
            Assert.Equal(message, (string)Host.Result(function, query)["error"]);
        }

        [Theory]
        [InlineData("browse", null, null, "Unknown action: 'browse'. Use 'list_categories', 'open_category', or 'open_subcategory'.")]
        [InlineData("open_category", null, null, "'category' parameter is required for open_category action")]
        [InlineData("open_subcategory", "My Tools", null, "'category' and 'subcategory' parameters are required for open_subcategory action")]
        public void ExplorerAnswersUnknownActionsAndMissingNamesWithItsOwnMessage(string action, string category, string subcategory, string message)
        {
            // Unknown actions and missing category or subcategory names are reported under Error.
            Assert.Equal(message, (string)Host.Result("UserObjectsExplorer", action, category, subcategory)["Error"]);
        }
    }

    /// <summary>A plug-in component that cannot be made while its device is away (the host made one at load).</summary>
    public class AwayProbe : GH_Component
    {
        /// <summary>
        /// Public and static so a test can make the constructor fail. It must be false again
        /// afterwards, or every later construction of this component throws.
        /// </summary>
        public static bool DeviceAway;

        /// <summary>
        /// Both probes share the Probes category and the Device subcategory.
        /// </summary>
        public AwayProbe() : base("Away Probe", "Away", "Reads a device", "Probes", "Device")
        {
            if (DeviceAway) throw new InvalidOperationException("The device is not connected.");
        }

        /// <summary>
        /// A fixed guid gives every instance the same identity. The component has no parameters and
        /// computes nothing.
        /// </summary>
        public override Guid ComponentGuid => new Guid("33f4c0e8-9dec-47ce-9fd9-0ce3c6793eb5");
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
        protected override void SolveInstance(IGH_DataAccess DA) { }
    }

    /// <summary>The same plug-in's other component, which is always made.</summary>
    public class SteadyProbe : GH_Component
    {
        /// <summary>
        /// Same category as AwayProbe, but its constructor never throws.
        /// </summary>
        public SteadyProbe() : base("Steady Probe", "Steady", "Reads nothing", "Probes", "Device") { }

        /// <summary>
        /// Its own fixed guid keeps it separate from AwayProbe in the component server.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6370236d-8ba5-43e3-95ed-4c94a298087c");
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
        protected override void SolveInstance(IGH_DataAccess DA) { }
    }
}
