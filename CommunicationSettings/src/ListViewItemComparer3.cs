/*
 * Orders ListView rows by one column for IComparer-based sorting. Column 0 compares the item text,
 * column 1 compares integer values, and any other column compares subitem text. Descending order
 * negates the result.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;

namespace CommunicationSettings
{
    class ListViewItemComparer3 : IComparer
    {
        private int col;
        private SortOrder order;
        public ListViewItemComparer3()
        {
            col = 0;
            order = SortOrder.Ascending;
        }
        public ListViewItemComparer3(int column, SortOrder order)
        {
            col = column;
            this.order = order;
        }
        public int Compare(object x, object y)
        {
            int returnVal;
            if (col == 0)
            {
                returnVal = String.Compare(((ListViewItem)x).Text, ((ListViewItem)y).Text);
            }
            else if (col == 1)
            {
                // Comparing as integers gives 10 vs 9 → 1, whereas a text compare would put "10"
                // before "9". Text that is not a number throws from int.Parse.
                returnVal = int.Parse(((ListViewItem)x).SubItems[col].Text) - int.Parse(((ListViewItem)y).SubItems[col].Text);
            }
            else 
            {
                returnVal = String.Compare(((ListViewItem)x).SubItems[col].Text, ((ListViewItem)y).SubItems[col].Text);
            }
            // Negating flips the order, so a result of 5 becomes -5.
            if (order == SortOrder.Descending)
                returnVal *= -1;
            return returnVal;
        }
    }
}
