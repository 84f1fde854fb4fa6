// Stand-in for the host's Grasshopper application singletons (non-GUI part), settings and folders.
using System;
using System.Collections.Generic;
using System.IO;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static partial class Instances
    {
        private static GH_ComponentServer _componentServer;

        public static GH_ComponentServer ComponentServer => _componentServer ?? (_componentServer = new GH_ComponentServer());
        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();
        public static GH_SettingsServer Settings { get; } = new GH_SettingsServer();
    }

    /// <summary>Named settings, kept in memory for the session.</summary>
    public class GH_SettingsServer
    {
        /// <summary>
        /// Values live only in this dictionary, so nothing set here outlasts the process, unlike
        /// Grasshopper's settings server, which keeps its settings in a file on disk.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string GetValue(string key, string @default) => _values.TryGetValue(key, out var v) ? v : @default;
        public bool GetValue(string key, bool @default) => _values.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : @default;

        public void SetValue(string key, string value) => _values[key] = value;
        public void SetValue(string key, bool value) => _values[key] = value.ToString();
    }

    /// <summary>Application-wide display settings.</summary>
    public static class CentralSettings
    {
        public static bool CanvasFullNames { get; set; }
        public static string PanelDefaultFontFamily { get; set; } = "Arial";
        public static float PanelDefaultFontSize { get; set; } = 8f;
    }

    public static class Folders
    {
        private static string Under(string name) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", name);

        /// <summary>Where the host's own assembly sits.</summary>
        public static string PluginFolder => Path.GetDirectoryName(typeof(Folders).Assembly.Location);
        public static string DefaultUserObjectFolder => Under("UserObjects");
    }
}
