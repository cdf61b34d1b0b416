/*
 * Lists the pairs of an XY data set in a list view. Title is fixed to "Spectrum" and ToString
 * returns it, so the control is shown by that title wherever its string form is used.
 */
using System.Windows.Controls;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;

namespace SelvaTor.Processing.Steps.Views
{
    public partial class SpectrumSelectionView : UserControl
    {
        public string Title { get; set; }

        public SpectrumSelectionView(IXYData xyData)
        {
            InitializeComponent();

            listView.ItemsSource = xyData.GetXYPairs();
            Title = "Spectrum";
        }


        public override string ToString()
        {
            return Title;
        }
    }
}
