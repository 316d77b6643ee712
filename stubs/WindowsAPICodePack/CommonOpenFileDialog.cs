// Stands in for Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog of the Windows API Code
// Pack (Shell): asks for a folder (IsFolderPicker) or a file; the folder picker hands on to
// Windows Forms' FolderBrowserDialog and the file picker to OpenFileDialog; those are released
// as each ShowDialog ends, so Dispose has nothing left to release.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog : System.IDisposable
    {
        public bool IsFolderPicker { get; set; }
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = Title;
                    if (!string.IsNullOrEmpty(InitialDirectory))
                        dialog.SelectedPath = InitialDirectory;
                    if (dialog.ShowDialog() != DialogResult.OK)
                        return CommonFileDialogResult.Cancel;
                    FileName = dialog.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = Title;
                if (!string.IsNullOrEmpty(InitialDirectory))
                    dialog.InitialDirectory = InitialDirectory;
                if (dialog.ShowDialog() != DialogResult.OK)
                    return CommonFileDialogResult.Cancel;
                FileName = dialog.FileName;
                return CommonFileDialogResult.Ok;
            }
        }

        public void Dispose()
        {
        }
    }
}
