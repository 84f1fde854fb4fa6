// Stand-in for the host's package manager command-line tool: search, install, list and uninstall packages
// between a local source folder and an install folder.

namespace Yak
{
    /// <summary>
    /// A package is a folder holding manifest.yml ("name: ...", "version: ...",
    /// "description: ..." lines) beside its plug-in files (.rhp, .gha, .dll). Packages are taken from the source
    /// folder (YAK_SOURCE) and installed to &lt;install folder&gt;/&lt;name&gt;/&lt;version&gt;/ (YAK_PACKAGES_DIR);
    /// one version of a package is installed at a time.
    /// Output: search prints "name version - description" lines, list prints "name version" lines.
    /// Exit code 0 on success, 1 on failure (message on stderr), 2 on bad usage.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both folders are local, whereas the real yak tool searches and installs from the
            // online package server unless given another source.
            var source = Folder("YAK_SOURCE", "source");
            var installed = Folder("YAK_PACKAGES_DIR", "packages");
            var command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            try
            {
                switch (command)
                {
                    case "search" when args.Length == 2: return Search(source, args[1]);
                    case "install" when args.Length == 2: return Install(source, installed, args[1]);
                    case "list" when args.Length == 1: return List(installed);
                    case "uninstall" when args.Length == 2: return Uninstall(installed, args[1]);
                }
                Console.Error.WriteLine("usage: yak search <term> | install <name> | list | uninstall <name>");
                return 2;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
            {
                Console.Error.WriteLine("error: " + ex.Message);
                return 1;
            }
        }

        /// <summary>The folder named by the environment variable, or ~/.yak/&lt;name&gt; when it is not set.</summary>
        public static string Folder(string variable, string name)
        {
            var path = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrWhiteSpace(path)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".yak", name)
                : path;
        }

        private static int Search(string source, string term)
        {
            var found = SourcePackages(source)
                .Where(p => Contains(p.Name, term) || Contains(p.Description, term))
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(p => p.Version, VersionComparer.Instance).First())
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var p in found)
                Console.WriteLine(string.IsNullOrEmpty(p.Description) ? $"{p.Name} {p.Version}" : $"{p.Name} {p.Version} - {p.Description}");
            return 0;
        }

        private static int Install(string source, string installed, string name)
        {
            var package = SourcePackages(source)
                .Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.Version, VersionComparer.Instance)
                .FirstOrDefault();
            if (package == null)
            {
                Console.Error.WriteLine($"error: package '{name}' not found in {source}");
                return 1;
            }

            var packageFolder = Path.Combine(installed, package.Name);
            if (Directory.Exists(packageFolder)) Directory.Delete(packageFolder, true);
            var target = Path.Combine(packageFolder, package.Version);
            Directory.CreateDirectory(target);
            CopyFolder(package.Location, target);
            Console.WriteLine($"Installed {package.Name} {package.Version} to {target}");
            return 0;
        }

        private static int List(string installed)
        {
            foreach (var p in InstalledPackages(installed).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                Console.WriteLine($"{p.Name} {p.Version}");
            return 0;
        }

        private static int Uninstall(string installed, string name)
        {
            var package = InstalledPackages(installed).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (package == null)
            {
                Console.Error.WriteLine($"error: package '{name}' is not installed");
                return 1;
            }
            Directory.Delete(Path.GetDirectoryName(package.Location), true);
            Console.WriteLine($"Uninstalled {package.Name} {package.Version}");
            return 0;
        }

        private static IEnumerable<Package> SourcePackages(string source)
        {
            if (!Directory.Exists(source)) yield break;
            foreach (var dir in Directory.GetDirectories(source))
            {
                var manifest = Path.Combine(dir, "manifest.yml");
                // Here a package is a plain folder, whereas real yak packages are .yak archive
                // files holding manifest.yml.
                if (File.Exists(manifest)) yield return Package.Parse(File.ReadAllText(manifest), dir);
            }
        }

        /// <summary>Installed packages; Location is the version folder.</summary>
        private static IEnumerable<Package> InstalledPackages(string installed) =>
            !Directory.Exists(installed) ? Enumerable.Empty<Package>() :
            from nameDir in Directory.GetDirectories(installed)
            from versionDir in Directory.GetDirectories(nameDir)
            let manifest = Path.Combine(versionDir, "manifest.yml")
            where File.Exists(manifest)
            select Package.Parse(File.ReadAllText(manifest), versionDir);

        private static void CopyFolder(string from, string to)
        {
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, dir.Substring(from.Length + 1)));
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(to, file.Substring(from.Length + 1)), true);
        }

        private static bool Contains(string text, string term) => text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public class Package
    {
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string Description { get; private set; }
        public string Location { get; private set; }

        /// <summary>Reads the "key: value" lines of a manifest; a missing name or version is invalid data.</summary>
        public static Package Parse(string manifest, string location)
        {
            var values = manifest.Split('\n')
                .Select(line => line.Split(new[] { ':' }, 2))
                .Where(kv => kv.Length == 2)
                .GroupBy(kv => kv[0].Trim().ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First()[1].Trim().Trim('"', '\''));
            values.TryGetValue("name", out var name);
            values.TryGetValue("version", out var version);
            values.TryGetValue("description", out var description);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(version) || name.Contains(" ") || version.Contains(" "))
                throw new InvalidDataException($"bad manifest in {location}: needs a name and a version without spaces");
            return new Package { Name = name, Version = version, Description = description ?? "", Location = location };
        }
    }

    /// <summary>Orders "1.10.0" after "1.9.2"; text that is no version number is compared as text.</summary>
    public class VersionComparer : IComparer<string>
    {
        public static readonly VersionComparer Instance = new VersionComparer();

        public int Compare(string a, string b) =>
            System.Version.TryParse(a?.Split('-')[0], out var va) && System.Version.TryParse(b?.Split('-')[0], out var vb) && va != vb
                ? va.CompareTo(vb)
                : string.CompareOrdinal(a, b);
    }
}
