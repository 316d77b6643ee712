/*
 * The browse page's list of backed-up files and folders: a ListView whose rows are MyListViewItem
 * and whose selected row can be read and set as one item.
 */
using System.Windows.Forms;

namespace DalvoniaListViewLib
{
    public class MyListView : ListView
    {
        public MyListViewItem SelectedItem
        {
            get { return SelectedItems.Count > 0 ? SelectedItems[0] as MyListViewItem : null; }
            set
            {
                SelectedItems.Clear();
                if (value != null)
                    value.Selected = true;
            }
        }
    }
}
