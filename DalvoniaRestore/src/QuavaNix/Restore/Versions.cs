/*
 * The versions dialog of the browse page: lists the stored versions of one backed-up file (newest
 * first) and returns the one chosen with Restore in SelectedVersion.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.Forms;
using LanreNor;

namespace QuavaNix.Restore
{
    public class Versions : Form
    {
        private readonly GetFilesAndFolders.UserInfo _info;
        private readonly string _path;
        private readonly bool _isColdStorage;
        private readonly ListView _list = new ListView();
        private readonly Button _btnRestore;

        public int SelectedVersion { get; private set; }

        public Versions(GetFilesAndFolders.UserInfo info, string path, bool isColdStorage)
        {
            _info = info;
            _path = path;
            _isColdStorage = isColdStorage;
            SelectedVersion = -1;

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.MultiSelect = false;
            _list.HideSelection = false;
            _list.Width = 560;
            _list.Height = 240;
            _list.Columns.Add(GHelper.GetResourceString("IDS_VERSION"), 80);
            _list.Columns.Add(GHelper.GetResourceString("LISTVIEW_DATEMOD_HEADER"), 170);
            _list.Columns.Add(GHelper.GetResourceString("LISTVIEW_SIZE_HEADER"), 110);
            _list.Columns.Add(GHelper.GetResourceString("BACKUP_FILE"), 190);
            _list.SelectedIndexChanged += delegate { _btnRestore.Enabled = _list.SelectedItems.Count > 0; };

            _btnRestore = DialogLayout.Button(GHelper.GetResourceString("IDS_RESTORE_VERSION"), DialogResult.OK);
            _btnRestore.Enabled = false;
            _btnRestore.Click += delegate { SelectedVersion = (int)_list.SelectedItems[0].Tag; };
            DialogLayout.Build(this, _path, new Control[] { _list }, _btnRestore,
                DialogLayout.Button(GHelper.GetResourceString("CANCEL"), DialogResult.Cancel));
            Load += delegate { new Thread(FetchVersions) { IsBackground = true, Name = "ListFileVersions" }.Start(); };
        }

        private void FetchVersions()
        {
            Settings settings = Settings.GetInstance();
            settings.LoadOnlineSettings(_info.UserName, _info.Password, _info.GUID, "", "", "", "");
            settings._Configurations.TempServiceURL = _info.Server;
            MachineInfo machine = new MachineInfo();
            machine.AccountEmail = _info.UserName;
            machine.AccountPassWord = _info.Password;
            machine.MachineGUID = _info.GUID;
            machine.Flags = _info.MachineFlags;

            ListFileVersions handler = new ListFileVersions();
            handler.eventVersionsComplete += delegate(List<ListFileVersions.VersionItem> versions) { BeginInvoke(new MethodInvoker(delegate { Fill(versions); })); };
            handler.eventVersionsError += delegate(DalvoniaErrorCodes code)
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    DialogResult = DialogResult.Cancel;
                }));
            };
            handler.SetSettings(settings);
            try
            {
                handler.GetVersions(machine, _path, _isColdStorage);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed listing file versions", ex);
            }
        }

        private void Fill(List<ListFileVersions.VersionItem> versions)
        {
            _list.Items.Clear();
            foreach (ListFileVersions.VersionItem version in versions)
            {
                ListViewItem row = new ListViewItem(version.Number.ToString());
                row.Tag = version.Number;
                row.SubItems.Add(version.ModificationDate > DateTime.MinValue ? version.ModificationDate.ToString() : "");
                row.SubItems.Add(GHelper.SizeFormat((ulong)version.Size));
                row.SubItems.Add(version.BackupDate > DateTime.MinValue ? version.BackupDate.ToString() : "");
                _list.Items.Add(row);
            }
        }
    }
}
