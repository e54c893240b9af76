// Stand-in for Java.Util, Java.Nio and AndroidX.Core.App: namespaces that the app imports without calling anything in them.
namespace Java.Util
{
    internal static class Imported
    {
    }
}

namespace Java.Nio
{
    internal static class Imported
    {
    }
}

namespace AndroidX.Core.App
{
    internal static class Imported
    {
    }
}
