/*
 * Exercises the plug-in's environment functions end to end through the shared Host bridge:
 * viewport capture, document info, device identity, settings and Yak packages. Each test calls a
 * published function by name, reads the JSON answer and checks it against Rhino, the file system
 * or MachineIdService. Tests that change shared state restore it in a finally block, so later
 * tests in the same process see it unchanged. That state includes the active view's size, the
 * document units, the settings path override and the Yak environment variables. Settings tests run
 * inside WithSettingsFile and package tests inside WithPackageFolders, which set that state up
 * before the test body and undo it afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;
using Rhino;
using Xunit;

namespace Raven.Tests
{
    /// <summary>Viewport capture, document info, device identity, settings and Yak packages through the bridge.</summary>
    public class EnvironmentTests
    {
        /// <summary>
        /// Package name used by the package tests; searching the source folder that YAK_SOURCE
        /// points at must find it.
        /// </summary>
        private const string Sample = "sample-tools";

        /// <summary>
        /// Host.Result has already asserted that the call succeeded; the cast then throws if the
        /// result is not a JSON object.
        /// </summary>
        private static JObject Answer(string name, params object[] args) => (JObject)Host.Result(name, args);

        /// <summary>
        /// Decodes the base64 ImageData field, asserts the image is a PNG by comparing format
        /// GUIDs, and returns its pixel size.
        /// </summary>
        private static Size PngSize(JObject capture)
        {
            using var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)capture["ImageData"])));
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, image.RawFormat.Guid);
            return image.Size;
        }

        /// <summary>
        /// Each call puts the file in a new, uniquely named folder under the temp directory, so
        /// runs never share files; the folder itself is not created here.
        /// </summary>
        private static string TempPath(string name) =>
            Path.Combine(Path.GetTempPath(), "raven-env-tests-" + Guid.NewGuid().ToString("N"), name);

        // ---- viewport capture ----

        [Fact]
        public void ViewportCaptureOfTheTopViewReturnsAPngOfTheReportedSize()
        {
            // Lower-case "top" must come back as "Top", and 256 lies below the 320 floor, so the
            // image's longer side is expected to be 320.
            var capture = Answer("ViewportCapture", "top", 256);
            Assert.True((bool)capture["Success"]);
            Assert.Equal("Top", (string)capture["Metadata"]["View"]);
            var size = PngSize(capture);
            // The metadata's Width and Height must describe the decoded PNG exactly.
            Assert.Equal(new Size((int)capture["Metadata"]["Width"], (int)capture["Metadata"]["Height"]), size);
            Assert.Equal(320, Math.Max(size.Width, size.Height));
        }

        [Fact]
        public void CaptureViewportToFileWritesTheImage()
        {
            var path = TempPath("capture.png");
            var answer = Answer("CaptureViewportToFile", 640, 480, path);
            Assert.True((bool)answer["Success"]);
            using var image = Image.FromFile(path);
            Assert.Equal(new Size(640, 480), image.Size);
            // A whitespace-only path counts as empty; this answer carries its message under
            // lower-case "error", while ViewportCapture uses "Error".
            Assert.Equal("File path cannot be null or empty.", (string)Answer("CaptureViewportToFile", 0, 0, " ")["error"]);
        }

        /// <summary>
        /// With the view forced to 2000 by 1000 (2:1), the longer side follows the clamped maximum
        /// and the shorter is half of it: 0 gives 960 by 480, 1000 gives 1000 by 500, and 5000 is
        /// clamped to 1280, giving 640.
        /// </summary>
        [Theory]
        [InlineData(0, 960, 480)]
        [InlineData(1000, 1000, 500)]
        [InlineData(5000, 1280, 640)]
        public void MaxDimensionIsClampedTo320Through1280(int maxDimension, int width, int height)
        {
            var view = RhinoDoc.ActiveDoc.Views.ActiveView;
            var before = view.Size;
            // Fixing the view size makes the expected sizes independent of the host window; the
            // finally block puts the old size back even if an assertion fails.
            view.Size = new Size(2000, 1000);
            try
            {
                // ViewGeometry with an empty view name is expected to answer with the same
                // ImageData shape that PngSize reads.
                var capture = Answer("ViewGeometry", "", maxDimension);
                Assert.Equal(new Size(width, height), PngSize(capture));
            }
            finally { view.Size = before; }
        }

        /// <summary>
        /// Names are trimmed and lower-cased, spaces and hyphens become underscores, and "current"
        /// is requested as "active"; "side" is served by the Right view, and two-point perspective
        /// is captured in Perspective through a temporary view change.
        /// </summary>
        [Theory]
        [InlineData(" TOP ", "top", "Top", true, false)]
        [InlineData("side", "side", "Right", true, false)]
        [InlineData("perspective", "perspective", "Perspective", false, false)]
        [InlineData("current", "active", "Perspective", false, false)]
        [InlineData("Two-Point Perspective", "two_point_perspective", "Perspective", false, true)]
        public void ViewNamesAreNormalisedAndMatchedToOpenViews(string view, string requested, string captured, bool usedExisting, bool temporary)
        {
            var viewport = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
            // The camera direction is recorded first so the test can show that a capture, even one
            // with a temporary change, leaves the active viewport as it was.
            var direction = viewport.CameraDirection;
            var meta = Answer("ViewportCapture", view, 0)["Metadata"];
            Assert.Equal(requested, (string)meta["ViewRequested"]);
            Assert.Equal(captured, (string)meta["View"]);
            Assert.Equal(usedExisting, (bool)meta["UsedExistingView"]);
            Assert.Equal(temporary, (bool)meta["TemporaryViewChange"]);
            Assert.Equal(direction.ToString(), viewport.CameraDirection.ToString());
            // A two-point perspective capture must not leave that projection switched on
            // afterwards.
            Assert.False(viewport.IsTwoPointPerspectiveProjection);
        }

        [Fact]
        public void UnknownViewNameIsAnError()
        {
            // Only the start of the message is checked, so any text after the quoted name is
            // allowed.
            Assert.StartsWith("Unsupported viewport view 'isometric'", (string)Answer("ViewportCapture", "isometric", 0)["Error"]);
        }

        // ---- document info and device identity ----

        [Fact]
        public void GetDocInfoReportsTheRhinoDocumentAndTheGrasshopperDocument()
        {
            // NewDocument also pins this document as Raven's target, which is why its id is
            // expected under Grasshopper.active.
            var doc = Host.NewDocument();
            var rhino = RhinoDoc.ActiveDoc;
            // Units and tolerance are saved and set to known values so the assertions do not
            // depend on the template; the finally block restores both.
            var (units, tolerance) = (rhino.ModelUnitSystem, rhino.ModelAbsoluteTolerance);
            rhino.ModelUnitSystem = UnitSystem.Meters;
            rhino.ModelAbsoluteTolerance = 0.01;
            try
            {
                var answer = Answer("GetDocInfo");
                var info = answer["docInfo"];
                Assert.Equal("Meters", (string)info["Units"]["System"]);
                Assert.Equal(0.01, (double)info["Tolerances"]["Absolute"]);
                Assert.Equal("Default", (string)info["DimensionStyle"]);
                Assert.Equal(doc.DocumentID.ToString(), (string)info["Grasshopper"]["active"]["documentId"]);
                // The telemetry section must carry the same install id that MachineIdService
                // returns when called directly in this process.
                Assert.Equal(MachineIdService.GetInstallId(), (string)answer["telemetry"]["InstallId"]);
            }
            finally { (rhino.ModelUnitSystem, rhino.ModelAbsoluteTolerance) = (units, tolerance); }
        }

        [Fact]
        public void GetDeviceIdentityGivesAStableInstallIdAndAHashedMachineId()
        {
            var first = Answer("GetDeviceIdentity");
            var second = Answer("GetDeviceIdentity");
            // The install id must parse as a GUID and be identical on both calls.
            Assert.True(Guid.TryParse((string)first["installId"], out _));
            Assert.Equal((string)first["installId"], (string)second["installId"]);
            var machineId = (string)first["machineId"];
            // The machine id must be exactly 64 lower-case hex characters and must not contain the
            // lower-cased machine name.
            Assert.Matches("^[0-9a-f]{64}$", machineId);
            Assert.DoesNotContain(Environment.MachineName.ToLowerInvariant(), machineId);
        }

        [Theory]
        [InlineData("workstation-01")]
        public void StableHashIsRepeatableAndNeverItsInput(string input)
        {
            // The hash must be the same on repeated calls, differ from its input and have the same
            // 64-character hex form as the machine id.
            var hash = MachineIdService.ComputeStableHash(input);
            Assert.Equal(hash, MachineIdService.ComputeStableHash(input));
            Assert.NotEqual(input, hash);
            Assert.Matches("^[0-9a-f]{64}$", hash);
        }

        // ---- settings ----

        private static void WithSettingsFile(string json, Action<string> test)
        {
            // A fresh folder per test keeps one test's settings out of another's.
            var path = TempPath("settings.json");
            // TempPath does not create the folder, so it is created here even when no file is
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A null json leaves the file absent, so a test can start from a missing settings
            // file.
            if (json != null) File.WriteAllText(path, json);
            // The override points TokenManager at this file; clearing it in finally returns later
            // tests to the default location even if the body throws.
            TokenManager.SetSettingsPathOverrideForTesting(path);
            try { test(path); }
            finally { TokenManager.ClearSettingsPathOverrideForTesting(); }
        }

        [Fact]
        public void SetSettIsReadBackAndStoredInTheSettingsFile()
        {
            WithSettingsFile("{\"Token\": \"t-1\"}", path =>
            {
                // The value is stored as "Theme" but read as "theme", so lookups are expected to
                // ignore key case; an unknown key reads as an empty string, not as an error.
                Assert.Equal("Setting successfully set", (string)Host.Call("SetSett", "Theme", "dark").Result);
                Assert.Equal("dark", (string)Host.Call("GetSett", "theme").Result);
                Assert.Equal("", (string)Host.Call("GetSett", "Missing").Result);
                // The file must hold the new setting next to the Token that was already there, so
                // a write keeps the existing keys.
                var file = JObject.Parse(File.ReadAllText(path));
                Assert.Equal("dark", (string)file["Theme"]);
                Assert.Equal("t-1", (string)file["Token"]);
            });
        }

        [Fact]
        public void UserSettingsAreNormalisedAndStoredUnderOneKey()
        {
            WithSettingsFile(null, path =>
            {
                // "REASONING" must be lower-cased, the subgroups " a", "a" and "" must collapse to
                // just "a" (trimmed, duplicates and empty entries dropped), and a whitespace-only
                // profile id must become null.
                var json = "{\"customInstructions\": \"Keep wires short.\", \"modelMode\": \"REASONING\", \"selectedSubgroupIds\": [\" a\", \"a\", \"\"], \"selectedProfileId\": \"  \"}";
                Assert.Equal("User settings successfully set", (string)Host.Call("SetUserSettings", json).Result);
                var read = Answer("GetUserSettings");
                Assert.Equal("Keep wires short.", (string)read["customInstructions"]);
                Assert.Equal("reasoning", (string)read["modelMode"]);
                Assert.Equal(new[] { "a" }, read["selectedSubgroupIds"].Values<string>());
                Assert.Equal(JTokenType.Null, read["selectedProfileId"].Type);
                // autoProfile was not supplied, so true is expected as its default.
                Assert.True((bool)read["autoProfile"]);
                Assert.Equal("reasoning", (string)JObject.Parse(File.ReadAllText(path))["UserSettingsV2"]["modelMode"]);
            });
        }

        [Fact]
        public void LegacyKeysAreMigratedOnFirstRead()
        {
            // Legacy keys are PascalCase with string values, and SelectedSubgroups is a JSON array
            // encoded as a string, so it is parsed twice; " y " and " Modeler " need trimming, and
            // "False" must become a boolean.
            var legacy = "{\"Token\": \"t-1\", \"CustomInstructions\": \"Be brief.\", \"SelectedSubgroups\": \"[\\\"x\\\", \\\" y \\\"]\"," +
                         " \"SelectedProfileTitle\": \" Modeler \", \"AutoProfile\": \"False\", \"ModelMode\": \"Reasoning\", \"AllowScriptComponents\": \"no\"}";
            WithSettingsFile(legacy, path =>
            {
                var read = Answer("GetUserSettings");
                Assert.Equal("Be brief.", (string)read["customInstructions"]);
                Assert.Equal(new[] { "x", "y" }, read["selectedSubgroupIds"].Values<string>());
                Assert.Equal("Modeler", (string)read["selectedProfileTitle"]);
                Assert.False((bool)read["autoProfile"]);
                Assert.Equal("reasoning", (string)read["modelMode"]);
                Assert.True((bool)read["allowScriptComponents"]);
                var file = JObject.Parse(File.ReadAllText(path));
                // After migration the file keeps only Token and UserSettingsV2, in that order, so
                // every legacy key is removed once it has been read.
                Assert.Equal(new[] { "Token", "UserSettingsV2" }, file.Properties().Select(p => p.Name).ToArray());
            });
        }

        [Fact]
        public void CorruptSettingsFileReadsAsDefaults()
        {
            // Text that is not JSON is read as an empty settings file, so the calls succeed
            // instead of failing.
            WithSettingsFile("not json", path =>
            {
                Assert.Equal("", (string)Host.Call("GetSett", "Token").Result);
                // "fast" is the expected modelMode when nothing is stored.
                Assert.Equal("fast", (string)Answer("GetUserSettings")["modelMode"]);
                // Reading the settings rewrites the corrupt file, which then holds a
                // UserSettingsV2 object.
                Assert.NotNull(JObject.Parse(File.ReadAllText(path))["UserSettingsV2"]);
            });
        }

        // ---- Yak packages and plug-ins ----

        private static void WithPackageFolders(Action test)
        {
            // The test runner shadow-copies Raven.dll, so yak.exe is named rather than found beside it.
            var output = AppDomain.CurrentDomain.BaseDirectory;
            // RAVEN_YAK_PATH names the yak.exe in the test output, YAK_SOURCE a package source
            // beside it, and YAK_PACKAGES_DIR a fresh temp folder, so each call starts with
            // nothing installed.
            var variables = new[] { "RAVEN_YAK_PATH", "YAK_SOURCE", "YAK_PACKAGES_DIR" };
            var values = new[] { Path.Combine(output, "yak.exe"), Path.Combine(output, "yak-source"), TempPath("packages") };
            // The two arrays are paired by index, so their orders must stay matched.
            for (int i = 0; i < variables.Length; i++) Environment.SetEnvironmentVariable(variables[i], values[i]);
            // Clearing the variables in finally keeps these package folders from leaking into
            // later tests, even when the body fails.
            try { test(); }
            finally { foreach (var variable in variables) Environment.SetEnvironmentVariable(variable, null); }
        }

        [Fact]
        public void PackageIsSearchedInstalledLoadedAndUninstalled()
        {
            WithPackageFolders(() =>
            {
                // Single fails on zero or several results, so "sample" must match exactly one
                // package, sample-tools.
                var found = Answer("SearchYakPackages", "sample");
                Assert.Equal(Sample, (string)found["packages"].Single()["name"]);
                Assert.False((bool)Answer("IsYakPackageInstalled", Sample)["installed"]);
                Assert.True((bool)Answer("InstallYakPackage", Sample)["success"]);
                Assert.Equal(new[] { Sample }, Answer("ListInstalledYakPackages")["packages"].Select(p => (string)p["name"]));
                Assert.True((bool)Answer("IsYakPackageInstalled", Sample)["installed"]);
                Assert.True((bool)Answer("TryLoadPlugin", Sample)["loaded"]);
                Assert.True((bool)Answer("IsPluginLoaded", Sample)["loaded"]);
                // The loaded plug-in answers to both its package name and its plug-in name
                // SampleTools, and GetLoadedPluginsInfo lists it under the plug-in name with
                // version 1.0.0.0.
                Assert.True((bool)Answer("IsPluginLoaded", "SampleTools")["loaded"]);
                Assert.Contains(Answer("GetLoadedPluginsInfo")["plugins"], p => (string)p["name"] == "SampleTools" && (string)p["version"] == "1.0.0.0");
                Assert.True((bool)Answer("UninstallYakPackage", Sample)["success"]);
                Assert.False((bool)Answer("IsYakPackageInstalled", Sample)["installed"]);

                // After the uninstall above, one call must do both steps, reporting installed and
                // loaded as separate flags.
                var both = Answer("InstallAndLoadYakPackage", Sample);
                Assert.True((bool)both["installed"] && (bool)both["loaded"]);
                Assert.True((bool)Answer("UninstallYakPackage", Sample)["success"]);
            });
        }

        /// <summary>
        /// Blank names, including a single space, fail validation with a message naming the kind of
        /// input; an unknown name fails at install or uninstall, and only the combined function
        /// leaves out the Rhino console hint.
        /// </summary>
        [Theory]
        [InlineData("InstallYakPackage", "", "Package name cannot be null or empty.")]
        [InlineData("IsYakPackageInstalled", " ", "Package name cannot be null or empty.")]
        [InlineData("InstallAndLoadYakPackage", "", "Package name cannot be null or empty.")]
        [InlineData("IsPluginLoaded", "", "Plugin name cannot be null or empty.")]
        [InlineData("SearchYakPackages", "", "Search term cannot be null or empty.")]
        [InlineData("InstallYakPackage", "no-such-package", "Failed to install package 'no-such-package'. Check Rhino console for details.")]
        [InlineData("UninstallYakPackage", "no-such-package", "Failed to uninstall package 'no-such-package'. Check Rhino console for details.")]
        [InlineData("InstallAndLoadYakPackage", "no-such-package", "Failed to install package 'no-such-package'.")]
        public void EmptyOrUnknownPackagesGetThePluginsOwnErrors(string function, string name, string error)
        {
            // These are still successful calls that carry an error field, because Answer goes
            // through Host.Result, which asserts ok.
            WithPackageFolders(() => Assert.Equal(error, (string)Answer(function, name)["error"]));
        }

        [Fact]
        public void UnknownPackageIsNeitherInstalledNorLoadable()
        {
            WithPackageFolders(() =>
            {
                // For search, the installed check and loading, an unknown name is not an error:
                // the answers carry a zero count and false flags.
                Assert.Equal(0, (int)Answer("SearchYakPackages", "no-such-package")["count"]);
                Assert.False((bool)Answer("IsYakPackageInstalled", "no-such-package")["installed"]);
                Assert.False((bool)Answer("TryLoadPlugin", "no-such-package")["loaded"]);
            });
        }
    }
}
