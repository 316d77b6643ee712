/*
 * The SQL list page of the restore window (pnlSQLRestore), which the Designer wires and the other
 * pieces call but no piece declares: the account's SQL machines in cmbMachines, the databases
 * backed up from the chosen machine in dgvDatabases (check one, its Timeline link lists its backups),
 * Back to the restore-type page and Next to the SQL options page. The backups chosen for a database
 * (by default its newest full backup, the newest differential of that full backup and the logs
 * taken after them) go to DicRestoreCriteria, which the options page restores from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Dalvonia.CommonTypes;
using Dalvonia.SQLBackupManager;
using Dalvonia.Theme;
using LanreNor;
using QuavaNix;

namespace Dalvonia
{
    public partial class RestoreForm : Form
    {
        // Columns of dgvDatabases; each row's Tag is the database's folder on the server.
        private const int SQLColSelect = 0, SQLColDatabaseName = 1, SQLColLastBackup = 2, SQLColSelectedTime = 3, SQLColTimeline = 4;

        private void InitializeRestoreSQLPanel()
        {
            lblSQLRestoreTitle.Text = GHelper.GetResourceString("RESTORE_TITLE");
            lblPCName.Text = GHelper.GetResourceString("LBL_COMPUTER_NAME") + ":";
            btnRefresh2.BackgroundImage = (Image)GHelper.GetResourceImage("BTN_REFRESH", this);
            imgSQLLoader.Image = (Image)GHelper.GetResourceImage("RESTORE_LOADER", this);
            btnSQLRestoreBack.Image = (Image)GHelper.GetResourceImage("IMG_BACK", this);
            btnSQLRestoreBack.Text = GHelper.GetResourceString("BTN_BACK");
            btnSQLRestoreNext.Image = (Image)GHelper.GetResourceImage("IMG_NEXT", this);
            btnSQLRestoreNext.Text = GHelper.GetResourceString("BTN_NEXT");
            pnlSQLRestoreHeader.BackColor = ThemeLoader.GetColor(ColorIds.HeaderBackgroundColor);
            lblSQLRestoreTitle.ForeColor = ThemeLoader.GetColor(ColorIds.HeaderFontColor);
            ColorBandSQLRestore.BackColor = ThemeLoader.GetColor(ColorIds.ColorBand1);
            pnlSQLRestoreFooter.BackColor = ThemeLoader.GetColor(ColorIds.FooterBackgroundColor);
            pnlSQLLoader.Visible = false;
        }

        private void SetSQLBrowserWorkingState()
        {
            if (InvokeRequired)
            {
                _delSetSQLBrowseWork = new SetSQLBrowserWorkingStateDelegate(SetSQLBrowserWorkingState);
                Invoke(_delSetSQLBrowseWork);
                return;
            }
            pnlSQLLoader.BringToFront();
            pnlSQLLoader.Visible = true;
            cmbMachines.Enabled = false;
            btnRefresh2.Enabled = false;
            btnSQLRestoreNext.Enabled = false;
        }

        private void SetSQLBrowserIdleState()
        {
            if (InvokeRequired)
            {
                _delSetSQLBrowseIdel = new SetSQLBrowseIdleStateDelegate(SetSQLBrowserIdleState);
                Invoke(_delSetSQLBrowseIdel);
                return;
            }
            pnlSQLLoader.Visible = false;
            cmbMachines.Enabled = true;
            btnRefresh2.Enabled = true;
            btnSQLRestoreNext.Enabled = true;
        }

        void GetSQLMachines()
        {
            SetSQLBrowserWorkingState();
            if (_GetSQLMachinesThread != null && _GetSQLMachinesThread.IsAlive)
            {
                _GetSQLMachinesThread.Abort();
                _GetSQLMachinesThread.Join();
            }
            _GetSQLMachinesThread = new Thread(() => sqlbrowserManager.GetSQLMachinesList(_UserInfo));
            _GetSQLMachinesThread.Name = "GetSQLMachines";
            _GetSQLMachinesThread.Start();
        }

        private void SQLPopulateMachineListView(List<QuavaNix.SQLBrowserManager.MachineItem> Machines)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                _SQLmachinesList.Clear();
                foreach (QuavaNix.SQLBrowserManager.MachineItem item in Machines)
                    _SQLmachinesList[item.MachineGUID] = item;
                cmbMachines.SelectedValueChanged -= SQLMachineSelectionChanged;
                cmbMachines.DataSource = Machines;
                cmbMachines.DisplayMember = "MachineName";
                cmbMachines.ValueMember = "MachineGUID";
                cmbMachines.SelectedValueChanged += SQLMachineSelectionChanged;
                SetSQLBrowserIdleState();
                if (Machines.Count == 0)
                {
                    dgvDatabases.Rows.Clear();
                    GHelper.GMessageBox(GHelper.GetResourceString("ERR_NO_MACHINES"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    return;
                }
                SQLMachineSelectionChanged(this, null);
            }));
        }

        private void SQLPopulateMachinesError(DalvoniaErrorCodes code)
        {
            BeginInvoke(new SQLListMachinesErrorDelegate(SQLListMachinesErrorHandler), code);
        }

        /// <summary>
        /// The SQL machines could not be listed: the error is handled as for the file machines.
        /// </summary>
        private void SQLListMachinesErrorHandler(DalvoniaErrorCodes code)
        {
            SetSQLBrowserIdleState();
            ListMachinesErrorHandler(code);
        }

        private void SQLMachineSelectionChanged(object sender, EventArgs e)
        {
            if (cmbMachines.SelectedValue == null)
                return;
            string guid = cmbMachines.SelectedValue.ToString();
            if (!_SQLmachinesList.TryGetValue(guid, out _SQLCurrentMachine))
                return;
            _UserInfo.GUID = guid;
            _UserInfo.MachineFlags = _SQLCurrentMachine.MachineFlags;
            _UserInfo.MachineStatus = _SQLCurrentMachine.MachineStatus;
            FetchDatabases();
        }

        private void FetchDatabases()
        {
            SetSQLBrowserWorkingState();
            dgvDatabases.Rows.Clear();
            DicRestoreCriteria.Clear();
            GetFilesAndFolders.UserInfo info = new GetFilesAndFolders.UserInfo(_UserInfo);
            _FetchDatabasesThread = new Thread(() => sqlbrowserManager.GetDatabasesList(info));
            _FetchDatabasesThread.Name = "GetDatabases";
            _FetchDatabasesThread.Start();
        }

        private void btnRefresh2_Click(object sender, EventArgs e)
        {
            if (_SQLCurrentMachine != null)
                FetchDatabases();
        }

        private void PopulateDatabasesListView(ArrayList databases)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                dgvDatabases.Rows.Clear();
                Databases = databases;
                int index = 0;
                foreach (Files database in databases)
                {
                    int row = dgvDatabases.Rows.Add(false, database.Text, "", "", GHelper.GetResourceString("IDS_TIMELINE"), "", index++);
                    dgvDatabases.Rows[row].Tag = database.FilePath;
                }
                SetSQLBrowserIdleState();
            }));
        }

        private void ListDatabasesError(DalvoniaErrorCodes code)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                SetSQLBrowserIdleState();
                if (DialogResult.Retry == GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION"), GHelper.GetResourceString("APP_TITLE"),
                        MessageBoxButtons.RetryCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1))
                {
                    FetchDatabases();
                }
            }));
        }

        /// <summary>
        /// A click on the check column selects that database alone; a click on its Timeline link
        /// lists the database's backups.
        /// </summary>
        private void dgvDatabases_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != SQLColSelect)
                return;
            // The grid's empty row for a new entry (Mono shows it on a read-only grid too) is no database.
            foreach (DataGridViewRow row in dgvDatabases.Rows)
                if (!row.IsNewRow)
                    row.Cells[SQLColSelect].Value = row.Index == e.RowIndex && !Equals(row.Cells[SQLColSelect].Value, true);
            dgvDatabases.CurrentCell = dgvDatabases.Rows[e.RowIndex].Cells[SQLColDatabaseName];
        }

        private void dgvDatabases_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != SQLColTimeline)
                return;
            DBIndex = e.RowIndex;
            TimeLineIndex = e.RowIndex;
            dgvDatabases.CurrentCell = dgvDatabases.Rows[e.RowIndex].Cells[SQLColDatabaseName];
            FetchBackupTypes(e.RowIndex);
        }

        private void dgvDatabases_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && (e.ColumnIndex == SQLColTimeline || e.ColumnIndex == SQLColSelect))
                dgvDatabases.Cursor = Cursors.Hand;
        }

        private void dgvDatabases_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            dgvDatabases.Cursor = Cursors.Default;
        }

        private void dgvDatabases_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex == SQLColDatabaseName || e.ColumnIndex == SQLColLastBackup)
            {
                DataGridViewColumn column = dgvDatabases.Columns[e.ColumnIndex];
                System.ComponentModel.ListSortDirection direction = column.HeaderCell.SortGlyphDirection == SortOrder.Ascending
                    ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending;
                dgvDatabases.Sort(column, direction);
            }
        }

        private void FetchBackupTypes(int rowIndex)
        {
            DataGridViewRow row = dgvDatabases.Rows[rowIndex];
            string folder = (string)row.Tag;
            dbName = (string)row.Cells[SQLColDatabaseName].Value;
            SetSQLBrowserWorkingState();
            sqlbrowserManager.eventListBackuptTypesComplete -= RetrieveDefaultBackups;
            sqlbrowserManager.eventListBackupTypesError -= BackupTypesError;
            sqlbrowserManager.eventListBackuptTypesComplete += RetrieveDefaultBackups;
            sqlbrowserManager.eventListBackupTypesError += BackupTypesError;
            GetFilesAndFolders.UserInfo info = new GetFilesAndFolders.UserInfo(_UserInfo);
            _FetchBackupTypesThread = new Thread(() => sqlbrowserManager.GetBackupTypesList(info, folder));
            _FetchBackupTypesThread.Name = "GetBackupTypes";
            _FetchBackupTypesThread.Start();
        }

        /// <summary>
        /// Chooses the default backups of a database: its newest full backup, the newest
        /// differential taken from it, then the logs taken after the last of those two.
        /// </summary>
        private void RetrieveDefaultBackups(string databaseFolder, List<TimelineSelection> backups)
        {
            List<TimelineSelection> chain = new List<TimelineSelection>();
            TimelineSelection full = null, diff = null;
            foreach (TimelineSelection backup in backups)
            {
                if (backup.BackupType == (int)SharedClass.RestorationType.Complete)
                    full = backup;
            }
            if (full != null)
            {
                string fullFolder = full.Path.Substring(0, full.Path.LastIndexOf('/') + 1);
                chain.Add(full);
                foreach (TimelineSelection backup in backups)
                {
                    if (backup.BackupType == (int)SharedClass.RestorationType.Diff && backup.Path.StartsWith(fullFolder))
                        diff = backup;
                }
                if (diff != null)
                    chain.Add(diff);
                DateTime after = diff != null ? diff.BackupTime : full.BackupTime;
                foreach (TimelineSelection backup in backups)
                {
                    if (backup.BackupType == (int)SharedClass.RestorationType.Trans && backup.Path.StartsWith(fullFolder) && backup.BackupTime > after)
                        chain.Add(backup);
                }
            }

            BeginInvoke(new MethodInvoker(delegate
            {
                SetSQLBrowserIdleState();
                foreach (DataGridViewRow row in dgvDatabases.Rows)
                {
                    if ((string)row.Tag != databaseFolder)
                        continue;
                    if (chain.Count == 0)
                    {
                        GHelper.GMessageBox(GHelper.GetResourceString("MISSING_BACKUP_FILE"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                        return;
                    }
                    lastBackupDate = backups[backups.Count - 1].BackupTime.ToLocalTime();
                    selectedBackupDate = chain[chain.Count - 1].BackupTime.ToLocalTime();
                    row.Cells[SQLColLastBackup].Value = lastBackupDate.ToString();
                    row.Cells[SQLColSelectedTime].Value = selectedBackupDate.ToString();
                    DicRestoreCriteria.Clear();
                    DicRestoreCriteria[(string)row.Cells[SQLColDatabaseName].Value] = chain;
                }
            }));
        }

        private void BackupTypesError(DalvoniaErrorCodes code)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                SetSQLBrowserIdleState();
                GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERR_FAILED_CONNECTION"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }));
        }

        private void btnSQLRestoreBack_Click(object sender, MouseEventArgs e)
        {
            GotoPage(Pages.PageResType);
        }

        /// <summary>
        /// Next on the SQL list page: one database must be checked; its default backups are looked
        /// up (unless its timeline was already read) and the SQL options page opens.
        /// </summary>
        private void btnSQLRestoreOptionsNext_Click(object sender, MouseEventArgs e)
        {
            DataGridViewRow selected = null;
            foreach (DataGridViewRow row in dgvDatabases.Rows)
            {
                if (Equals(row.Cells[SQLColSelect].Value, true))
                    selected = row;
            }
            if (selected == null)
            {
                GHelper.GMessageBox(GHelper.GetResourceString("RESTORE_ERROR_NO_FILES_SELECTED"), GHelper.GetResourceString("APP_TITLE"), MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                return;
            }
            dgvDatabases.CurrentCell = selected.Cells[SQLColDatabaseName];
            if (!DicRestoreCriteria.ContainsKey((string)selected.Cells[SQLColDatabaseName].Value))
                FetchBackupTypes(selected.Index);
            GotoPage(Pages.PageResSQLOptions);
        }
    }
}
