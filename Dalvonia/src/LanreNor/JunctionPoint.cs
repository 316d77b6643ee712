using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LanreNor
{
    // Junctions and symbolic links of folders.
    public static class JunctionPoint
    {
        // True when the reparse point's target can be listed.
        public static bool IsReparsePointAccessible(string path)
        {
            try
            {
                string target = GetTarget(path);
                return target != null && Directory.Exists(target) && Directory.GetFileSystemEntries(target) != null;
            }
            catch
            {
                return false;
            }
        }

        // The folder a junction or symbolic link points at, as a full path.
        public static string GetTarget(string path)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(path.TrimEnd('/', '\\'), buffer, buffer.Length);
            if (length < 0)
                return null;
            string target = Encoding.UTF8.GetString(buffer, 0, length);
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path.TrimEnd('/', '\\')), target));
        }

        // The target of a junction; with bNormalize it is given as a full path with no trailing
        // separator, otherwise as the link holds it.
        public static string GetTarget(string path, bool bNormalize)
        {
            if (bNormalize)
            {
                string target = GetTarget(path);
                return target == null ? null : target.TrimEnd('/', '\\');
            }
            byte[] buffer = new byte[4096];
            int length = readlink(path.TrimEnd('/', '\\'), buffer, buffer.Length);
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);
    }
}
