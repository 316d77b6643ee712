/*
 * Checks an uncompressed copy by comparing the byte lengths of the destination and source files
 * through ZetaLongPaths. A missing or empty path, a missing file, a size mismatch, or any
 * exception from the file calls is caught by the single try, logged through the shared logger, and
 * turned into false; true comes back only when both files exist and their sizes match.
 */
using System;
using ZetaLongPaths;
using Dalvonia.CommonTypes;

namespace LanreNor
{
    public class StaticHelpers
    {
        public static bool VerifyNormalCopyResult(string sourceFile, string destinationFile)
        {
            try
            {
                long destLength;
                // The destination is checked before the source, so when both are missing the
                // logged message names only the destination.
                if (!string.IsNullOrEmpty(destinationFile) && ZlpIOHelper.FileExists(destinationFile))
                {
                    ZlpFileInfo destInfo = new ZlpFileInfo(destinationFile);
                    destLength = destInfo.Length;
                }
                else
                {
                    throw new Exception("Destination file cannot be found");
                }

                long sourceLength;
                if (!string.IsNullOrEmpty(sourceFile) && ZlpIOHelper.FileExists(sourceFile))
                {
                    ZlpFileInfo sourceInfo = new ZlpFileInfo(sourceFile);
                    sourceLength = sourceInfo.Length;
                }
                else
                {
                    throw new Exception("Source file cannot be found");
                }
                // Both sizes are logged only after both files were found.
                CoreStaticMembers.ologger.LogToFile("Source Size: " + sourceLength.ToString());
                CoreStaticMembers.ologger.LogToFile("Destination Size: " + destLength.ToString());
                // Only length is compared, not content: 1024 and 1024 bytes pass even if the bytes
                // differ.
                if (destLength != sourceLength)
                {
                    throw new Exception("Source does not match destination size for non compressed file: " + sourceFile);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The caller gets only false, so the log is the one place that shows which check
                // failed.
                CoreStaticMembers.ologger.LogException(ex.Message, ex);
                return false;
            }

        }

    }
}
