/*
 * Lists the pairs of an XY data set in a list view. Title is fixed to "XIC" and ToString returns
 * it, so the control is shown by that title wherever its string form is used.
 */
using System.Windows.Controls;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;

namespace SelvaTor.Processing.Steps.Views
{
    public partial class XicSelectionView : UserControl
    {
        public string Title { get; set; }

        public XicSelectionView(IXYData xyData)
        {
            InitializeComponent();

            listView.ItemsSource = xyData.GetXYPairs();
            Title = "XIC";
        }


        public override string ToString()
        {
            return Title;
        }
    }
}
