// The sample package's plug-in: the build compiles this file to SampleTools.gha beside a copy of manifest.yml.
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: Guid("5b0e3c52-7d1f-4a8e-9c36-2f4d8a61b0c7")]

namespace SampleTools
{
    public static class Greeting
    {
        public static string Hello(string name) => "Hello, " + name + "!";
    }
}
