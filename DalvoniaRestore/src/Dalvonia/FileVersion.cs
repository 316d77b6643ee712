/*
 * The one file version chosen in the versions dialog of the browse page.
 */
namespace Dalvonia
{
    public class FileVersion
    {
        public string SelectedFile;
        public int VersionNumber;
    }
}
