/*
 * Lists the items that cannot be restored as they are (their target path is not valid, or the
 * target drive lacks space) before a restore starts. Retry checks the listed items again;
 * Continue restores the rest and skips the listed items; Cancel restores nothing.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.Forms;

namespace QuavaNix
{
    public class NonRestorableItemsDialog : Form
    {
        private readonly Dictionary<ulong, RestoreWorkers.NonRestorableItems> _items;
        private readonly RestoreWorkers _worker;
        private readonly Dictionary<ulong, RestoreWorkers.DownloadVerificationError> _verified = new Dictionary<ulong, RestoreWorkers.DownloadVerificationError>();
        private readonly ListView _list = new ListView();
        private bool _continue;

        public NonRestorableItemsDialog(Dictionary<ulong, RestoreWorkers.NonRestorableItems> items, RestoreWorkers worker)
        {
            _items = new Dictionary<ulong, RestoreWorkers.NonRestorableItems>(items);
            _worker = worker;

            _list.View = View.Details;
            _list.Width = 560;
            _list.Height = 240;
            _list.Columns.Add(GHelper.GetResourceString("LISTVIEW_NAME_HEADER"), 380);
            _list.Columns.Add(GHelper.GetResourceString("IDS_REASON"), 170);
            Fill();

            Button retry = DialogLayout.Button(GHelper.GetResourceString("IDS_RETRY"), DialogResult.None);
            retry.Click += delegate { Retry(); };
            Button cont = DialogLayout.Button(GHelper.GetResourceString("IDS_CONTINUE"), DialogResult.OK);
            cont.Click += delegate { _continue = true; };
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_NON_RESTORABLE_INFO"), new Control[] { _list },
                retry, cont, DialogLayout.Button(GHelper.GetResourceString("CANCEL"), DialogResult.Cancel));
        }

        private void Fill()
        {
            _list.Items.Clear();
            foreach (RestoreWorkers.NonRestorableItems item in _items.Values)
            {
                ListViewItem row = new ListViewItem(item.Item.RestoreLocation);
                row.SubItems.Add(GHelper.GetResourceString(item.PreRestoreErr == RestoreWorkers.DownloadVerificationError.NotEnoughSpace ? "IDS_ERR_NOT_ENOUGH_SPACE" : "IDS_ERR_INVALID_PATH"));
                _list.Items.Add(row);
            }
        }

        /// <summary>
        /// Checks each listed item again; an item that is now restorable leaves the list.
        /// </summary>
        private void Retry()
        {
            foreach (ulong key in new List<ulong>(_items.Keys))
            {
                RestoreFileInfoItem item = _items[key].Item;
                RestoreWorkers.DownloadVerificationError result = _worker.VerifyFileDownload(ref item, false);
                _worker.AddOrUpdateItemInRestoreList(key, item, true);
                if (result == RestoreWorkers.DownloadVerificationError.NoError || result == RestoreWorkers.DownloadVerificationError.AlreadyValid)
                {
                    _verified[key] = result;
                    _items.Remove(key);
                }
                else
                {
                    _items[key].Item = item;
                    _items[key].PreRestoreErr = result;
                }
            }
            Fill();
            if (_items.Count == 0)
            {
                _continue = true;
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// The worker to go on with, or null when the restore is cancelled.
        /// </summary>
        public RestoreWorkers GetFinishedWorker()
        {
            return _continue ? _worker : null;
        }

        public IEnumerable<ulong> GetSkippedFiles()
        {
            return _items.Keys;
        }

        public IEnumerable<KeyValuePair<ulong, RestoreWorkers.DownloadVerificationError>> GetVerifiedFiles()
        {
            return _verified;
        }
    }
}
