/*
 * Before each row of the list is prepared, puts every column back on automatic width so that
 * columns can resize to fit the content of new rows.
 */
using System.Windows.Controls;
using System.Windows;
namespace Proteomics.Modules.Project.Controls
{
    public class AutoSizedGridView : GridView
    {
        protected override void PrepareItem(ListViewItem item)
        {
            foreach (GridViewColumn column in this.Columns)
            {
                // Setting an auto column to a fixed width and then back to NaN makes WPF measure
                // it again.
                if (double.IsNaN(column.Width))
                {
                    column.Width = column.ActualWidth;
                }
                column.Width = double.NaN;
            }

            base.PrepareItem(item);
        }


    }
}
