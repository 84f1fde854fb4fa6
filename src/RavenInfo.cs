/*
 * Supplies Grasshopper's plug-in metadata for this assembly: display name, icon, description, a
 * fixed identifier, author fields and a version read at runtime.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Raven.Resources;

namespace Raven;

public class RavenInfo : GH_AssemblyInfo
{
    public override string Name => "Raven";
    public override Bitmap Icon => IconResources.Raven24x24;
    public override string Description => "Raven generates Grasshopper scripts using generative AI.";
    public override Guid Id => new Guid("f0471559-29e0-4ad5-b90b-29d6f9989ed7");
    public override string AuthorName => "Example Studio";
    public override string AuthorContact => "https://plugin-vendor.example";
    /// <summary>
    /// Reads the version from the loaded assembly's metadata on each access, so it follows the
    /// built assembly instead of a hard-coded string.
    /// </summary>
    public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
}
