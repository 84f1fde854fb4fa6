// Stand-in for the host's Rhino.Runtime.HostUtils; the plug-in only names the type.
namespace Rhino.Runtime
{
    public static class HostUtils
    {
    }
}
