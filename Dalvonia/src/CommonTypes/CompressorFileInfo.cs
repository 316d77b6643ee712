/*
 * Plain data holder for one file entry: its ZetaLongPaths source info, original path, volume
 * source, custom extension, block-level flags, and a cost with a flag for using it.
 */
using System;
using ZetaLongPaths;

namespace Dalvonia.CommonTypes
{
    public class CompressorFileInfo
    {
        public IZlpFileSystemInfo SourceFileInfo;
        public string sCustomExtension = String.Empty;
        public string sOriginalFilePath = null;
        public string sVolumeSource = null;
        public bool bIsBlockLevel = false;
        public bool bIsBlockLevelRSync = false;
        public bool bIsBlockSource = false;
        public bool bUseThisFileCost = false;
        public long nFileCost = 0;
    }
}
