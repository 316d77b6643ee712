// Stand-in for Xceed Zip for .NET (commercial): Xceed.Compression.CompressionLevel.
// The values are the Deflate levels, as DotNetZip's Ionic.Zlib.CompressionLevel numbers them.
namespace Xceed.Compression
{
    public enum CompressionLevel
    {
        Normal = 6,
        Level6 = 6,
        Highest = 9
    }
}
