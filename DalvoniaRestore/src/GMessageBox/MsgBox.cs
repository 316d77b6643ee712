/*
 * The window's message box and the window-raising call its dialogs use.
 */
using System;
using System.Windows.Forms;

namespace GMessageBox
{
    public static class MsgBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(text, caption, buttons, icon, defaultButton);
        }
    }

    public static class Win32
    {
        /// <summary>
        /// Brings the form that owns the window handle to the front and activates it.
        /// </summary>
        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            Control control = Control.FromHandle(hWnd);
            Form form = control == null ? null : control.FindForm();
            if (form == null)
                return false;
            form.BringToFront();
            form.Activate();
            return true;
        }
    }
}
