// Stand-in for Xceed Zip for .NET (commercial): the namespaces Xceed.Archive, Xceed.Zip.Licensing,
// Xceed.Zip.Lite and Xceed.Zip.ReadOnly, which the project's files name in using lines but take
// nothing from. A namespace exists in an assembly only through a type in it, so each gets an
// internal empty class.
namespace Xceed.Archive
{
    internal static class NamespaceMarker
    {
    }
}

namespace Xceed.Zip.Licensing
{
    internal static class NamespaceMarker
    {
    }
}

namespace Xceed.Zip.Lite
{
    internal static class NamespaceMarker
    {
    }
}

namespace Xceed.Zip.ReadOnly
{
    internal static class NamespaceMarker
    {
    }
}
