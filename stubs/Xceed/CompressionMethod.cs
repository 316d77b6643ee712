// Stand-in for Xceed Zip for .NET (commercial): Xceed.Compression.CompressionMethod.
// The value is the zip format's method number, as DotNetZip's Ionic.Zip.CompressionMethod numbers it.
namespace Xceed.Compression
{
    public enum CompressionMethod
    {
        Deflated = 8
    }
}
