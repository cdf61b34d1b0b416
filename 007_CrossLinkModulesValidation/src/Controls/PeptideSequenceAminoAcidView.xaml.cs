/*
 * Shows a peptide one residue at a time, each with the modification rules placed at that position,
 * in a WPF user control. Setting Peptide runs a callback that caches the value in a private field
 * and calls Update. Update builds SequenceMap and gives it to the items control declared in XAML.
 * Setting Color writes the brush into the control's resources under "PeptideSequenceColor", where
 * the XAML can look it up.
 */
using CrossLink.Core.Domain;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CrossLink.Modules.Validation.Controls
{
    /// <summary>
    /// Interaction logic for PeptideSequenceAminoAcidView.xaml
    /// </summary>
    public partial class PeptideSequenceAminoAcidView : UserControl
    {
        public static readonly DependencyProperty PeptideProperty = DependencyProperty.Register("Peptide", typeof(Peptide), typeof(PeptideSequenceAminoAcidView), new UIPropertyMetadata(null, new PropertyChangedCallback(OnPeptidechanged)));
        public Peptide Peptide
        {
            get { return (Peptide)GetValue(PeptideProperty); }
            set { SetValue(PeptideProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Color.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Brush), typeof(PeptideSequenceAminoAcidView), new UIPropertyMetadata(null,
                new PropertyChangedCallback(OnColorchanged)));

        /// <summary>
        /// Cached copy of the Peptide property. SequenceMap reads this field, so the map changes
        /// only after the change callback has run.
        /// </summary>
        private Peptide peptide;

        public Brush Color
        {
            get { return (Brush)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public List<Tuple<String, List<AminoAcidModificationRule>>> SequenceMap
        {
           get 
           {
               var peptideMap = new List<Tuple<String, List<AminoAcidModificationRule>>>();
               
               if (this.peptide != null && !String.IsNullOrEmpty(this.peptide.Sequence))
               {
                   // Positions are 1-based to match Item1 of ElementalModificationSites, and
                   // character i-1 is read. For "PEK", a site at position 2 attaches to "E".
                   // Residues without a site get an empty list, and a null or empty sequence gives
                   // an empty map.
                   for (int i = 1; i <= peptide.Sequence.Length; i++)
                   {
                   var mods = peptide.ElementalModificationSites.Where(mod => mod.Item1 == i).Select(mod => mod.Item2).ToList();
                   peptideMap.Add(new Tuple<String, List<AminoAcidModificationRule>>(peptide.Sequence[i - 1].ToString(), mods));
                   }
               }

               return peptideMap;
           }
        }

        private static void OnColorchanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as PeptideSequenceAminoAcidView;
            if (control != null)
            {
            control.Resources["PeptideSequenceColor"] = e.NewValue as Brush;
            }
        }

        private static void OnPeptidechanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as PeptideSequenceAminoAcidView;
            // A reference comparison, so assigning the same peptide object again skips the
            // rebuild.
            if (control != null && e.NewValue != control.peptide)
            {
                control.peptide = (Peptide)e.NewValue;
                control.Update();
            }
        }

        public PeptideSequenceAminoAcidView()
        {
            InitializeComponent();
        }

        public void Update()
        {
            // Each read of SequenceMap builds a new list. Changes made inside the peptide show
            // only after Update is called again.
            SequenceMapItemsControl.ItemsSource = SequenceMap;
        }
    }
}
