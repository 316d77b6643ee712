/*
 * The tray host of the restore window. DalvoniaRestore.exe's start registers the window here; the
 * window calls ShowTray while a restore runs, UIClosing when it hides itself during a restore,
 * CloseApp when it is done, and IsInteractive to know whether a person is watching (a remote
 * restore runs with no page shown).
 */
using System;
using System.Windows.Forms;
using Dalvonia;

namespace QuavaNix
{
    public static class QuavaNixMain
    {
        private static RestoreForm _form;
        private static bool _interactive = true;
        private static NotifyIcon _tray;
        private static bool _closing;

        /// <summary>
        /// Called by the program's start: the window it runs and whether a person drives it.
        /// </summary>
        public static void Register(RestoreForm form, bool interactive)
        {
            _form = form;
            _interactive = interactive;
            _closing = false;
        }

        /// <summary>
        /// Shows the tray icon (once) and puts the restore's progress in its text; a double click
        /// brings the window back.
        /// </summary>
        public static void ShowTray()
        {
            if (_form == null || _closing)
                return;
            if (_form.InvokeRequired)
            {
                _form.BeginInvoke(new MethodInvoker(ShowTray));
                return;
            }
            if (_tray == null)
            {
                _tray = new NotifyIcon();
                _tray.Icon = _form.Icon;
                _tray.DoubleClick += delegate { _form.WakeRemoteRestoreUI(); };
            }
            RestoreProgress progress = _form.GetProgressStats();
            string text = _form.Text;
            if (progress != null && progress.progressState != RestoreProgressState.Idle)
                text = string.Format("{0} {1}%", _form.Text, progress.ProgressPercentage);
            _tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            _tray.Visible = true;
        }

        /// <summary>
        /// The window hides while a restore goes on: the tray icon stays to bring it back.
        /// </summary>
        public static void UIClosing()
        {
            ShowTray();
        }

        /// <summary>
        /// Ends the program (on the window's thread): the tray icon goes and the message loop stops.
        /// </summary>
        public static void CloseApp()
        {
            if (_form != null && _form.InvokeRequired)
            {
                _form.BeginInvoke(new MethodInvoker(CloseApp));
                return;
            }
            // Application.Exit closes the window, whose closing handler calls CloseApp again.
            if (_closing)
                return;
            _closing = true;
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
                _tray = null;
            }
            Application.Exit();
        }

        public static bool IsInteractive()
        {
            return _interactive;
        }
    }
}
