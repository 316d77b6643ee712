// Stand-in for Xceed Zip for .NET (commercial): Xceed.Zip.ReaderWriter.Licenser.
// The key is accepted and stored; no key is checked or supplied here.
namespace Xceed.Zip.ReaderWriter
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
