/*
 * One row of the browse list: a backed-up file or folder with its server path and kind.
 */
using System.Windows.Forms;

namespace DalvoniaListViewLib
{
    public class MyListViewItem : ListViewItem
    {
        public string ItemPath;
        public bool IsFolder;
        public bool IsSpecial;
        public bool IsColdStorage;
        public bool IsColdStorageRoot;

        /// <summary>
        /// The row's check box as a CheckState (the list shows checked and unchecked rows).
        /// </summary>
        public CheckState CheckState
        {
            get { return Checked ? CheckState.Checked : CheckState.Unchecked; }
            set { Checked = value == CheckState.Checked; }
        }
    }
}
