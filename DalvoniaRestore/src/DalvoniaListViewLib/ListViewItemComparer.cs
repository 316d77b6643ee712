/*
 * Sorts the browse list by one column. A column whose cells carry a number in their Tag (the
 * modification date as a file time, the size in bytes) sorts by that number, any other by text.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace DalvoniaListViewLib
{
    public class ListViewItemComparer : IComparer
    {
        private readonly int _column;
        private readonly SortOrder _order;

        public ListViewItemComparer(int column, SortOrder order)
        {
            _column = column;
            _order = order;
        }

        public int Compare(object x, object y)
        {
            ListViewItem a = (ListViewItem)x;
            ListViewItem b = (ListViewItem)y;
            int result;
            long na, nb;
            if (_column > 0 && _column < a.SubItems.Count && _column < b.SubItems.Count &&
                long.TryParse(a.SubItems[_column].Tag as string, out na) && long.TryParse(b.SubItems[_column].Tag as string, out nb))
            {
                result = na.CompareTo(nb);
            }
            else
            {
                string ta = _column < a.SubItems.Count ? a.SubItems[_column].Text : "";
                string tb = _column < b.SubItems.Count ? b.SubItems[_column].Text : "";
                result = string.Compare(ta, tb, StringComparison.CurrentCultureIgnoreCase);
            }
            return _order == SortOrder.Descending ? -result : result;
        }
    }
}
