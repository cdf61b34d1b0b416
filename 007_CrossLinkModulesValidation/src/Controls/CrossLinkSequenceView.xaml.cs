/*
 * A WPF control that draws one cross-linked peptide as a row of residue letters, with rows of
 * small bracket marks above and below each residue that show which fragments were matched. The
 * data comes from one of two dependency properties, CrossLinkSite or RunResult. Each property's
 * change callback copies the new value into a field and calls Update, which schedules a repaint.
 * OnRender then calls Draw, which clears every stack panel and rebuilds all cells from the cached
 * fields. If both fields are set, the site wins. The mode field, set from a combo box, decides
 * which fragment rows are filled, and SaveImage renders the finished control to an image file.
 */
using CrossLink.Core.Domain;
using ObriRia.Core.Domain;
using ObriRia.UI.Controls.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace CrossLink.Modules.Validation.Controls
{
    /// <summary>
    /// Interaction logic for CrossLinkSequenceView.xaml
    /// </summary>
    public partial class CrossLinkSequenceView : UserControl
    {
        /// <summary>
        /// Registered with RunResultChanged as its change callback, which mirrors the value into
        /// the runResult field that Draw reads.
        /// </summary>
        public static readonly DependencyProperty RunResultProperty = DependencyProperty.Register(nameof(RunResult), typeof(ValidationWrapper), typeof(CrossLinkSequenceView), new UIPropertyMetadata(RunResultChanged));
        /// <summary>
        /// Registered with CrossLinkSiteChanged as its change callback, which mirrors the value
        /// into the site field that Draw reads first.
        /// </summary>
        public static readonly DependencyProperty CrossLinkSiteProperty = DependencyProperty.Register(nameof(CrossLinkSite), typeof(CrossLinkSiteWrapper), typeof(CrossLinkSequenceView), new UIPropertyMetadata(CrossLinkSiteChanged));
        /// <summary>
        /// The value names are matched, case-sensitively, against the text of the combo box item in
        /// OnFragmentModeChanged. All fills every fragment row, and each other value fills only its
        /// own pair of forward and backward rows on each peptide.
        /// </summary>
        public enum FragmentSelection
        {
            All,
            Free,
            Crosslinked,
            Internal
        }
        /// <summary>
        /// Cached copy of RunResult; Draw uses it only when site is null.
        /// </summary>
        private ValidationWrapper runResult;
        /// <summary>
        /// Cached copy of CrossLinkSite; when set it supplies the peptide and both fragment lists,
        /// and it also marks the residues to highlight.
        /// </summary>
        private CrossLinkSiteWrapper site;
        /// <summary>
        /// Starts as All, so every fragment row is shown until the user picks another entry.
        /// </summary>
        private FragmentSelection mode = FragmentSelection.All;
        private readonly int fontSize = 12;
        private readonly FontWeight fontWeight = FontWeights.Bold;
        private readonly TextAlignment alignment = TextAlignment.Center;
        /// <summary>
        /// Every residue column and every fragment cell is cellWidth wide, so cells stacked in
        /// different panels line up by residue. The bracket coordinates in DrawForwardFragmentLines
        /// and DrawBackwardFragmentLines are derived from cellWidth and cellHeight.
        /// </summary>
        private readonly double cellWidth = 12;
        private readonly double cellHeight = 7;
        private readonly double fragmentStrokeThickenss = 2;
        /// <summary>
        /// Spacing for the panels in Draw; smallMargin separates rows that belong together, and
        /// margin separates groups of rows.
        /// </summary>
        private readonly double margin = 5;
        private readonly double smallMargin = 1;

        public CrossLinkSequenceView()
        {
            InitializeComponent();
        }

        public ValidationWrapper RunResult
        {
            get { return (ValidationWrapper)GetValue(RunResultProperty); }
            set { SetValue(RunResultProperty, value); }
        }

        public CrossLinkSiteWrapper CrossLinkSite
        {
            get { return (CrossLinkSiteWrapper)GetValue(CrossLinkSiteProperty); }
            set { SetValue(CrossLinkSiteProperty, value); }
        }

        /// <summary>
        /// The new value is compared by reference with the cached field, so setting the same object
        /// again does not redraw. Passing true runs a layout pass before the repaint.
        /// </summary>
        public static void RunResultChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            CrossLinkSequenceView view = dp as CrossLinkSequenceView;
            // The cast dp as CrossLinkSequenceView is used without a null check, so this callback
            // relies on being registered only for this control type.
            if (args.NewValue != view.runResult)
            {
                view.runResult = args.NewValue as ValidationWrapper;
                view.Update(true);
            }
        }

        /// <summary>
        /// Same pattern as RunResultChanged, but it passes false, so only a repaint is requested
        /// and no synchronous layout pass runs first.
        /// </summary>
        public static void CrossLinkSiteChanged(DependencyObject dp, DependencyPropertyChangedEventArgs args)
        {
            CrossLinkSequenceView view = dp as CrossLinkSequenceView;
            if (args.NewValue != view.site)
            {
                view.site = args.NewValue as CrossLinkSiteWrapper;
                view.Update(false);
            }
        }

        /// <summary>
        /// UpdateLayout forces a synchronous measure and arrange pass. InvalidateVisual then queues
        /// a new OnRender, and Draw runs inside it, so the panels are rebuilt on the next render
        /// pass rather than during this call.
        /// </summary>
        public void Update(bool arrangeNeeded)
        {
            if (arrangeNeeded)
            {
                UpdateLayout();
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Nothing is painted into drawingContext. Draw rebuilds child elements instead, so every
        /// render pass regenerates all cells from the current fields and mode.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Draw();
        }

        /// <summary>
        /// All fifteen containers are emptied first, so on each pass nothing is left over from the
        /// previous one, even when no data is set.
        /// </summary>
        private void Draw()
        {
            // clear out the controls
            alphaForwardInnerFragmentsStackPanel.Children.Clear();
            alphaForwardLinkedFragmentsStackPanel.Children.Clear();
            alphaForwardFragmentsStackPanel.Children.Clear();
            alphaSequenceStackPanel.Children.Clear();
            alphaBackwardFragmentsStackPanel.Children.Clear();
            alphaBackwardLinkedFragmentsStackPanel.Children.Clear();
            alphaBackwardInnerFragmentsStackPanel.Children.Clear();
            betaForwardInnerFragmentsStackPanel.Children.Clear();
            betaForwardLinkedFragmentsStackPanel.Children.Clear();
            betaForwardFragmentsStackPanel.Children.Clear();
            betaSequenceStackPanel.Children.Clear();
            betaBackwardFragmentsStackPanel.Children.Clear();
            betaBackwardLinkedFragmentsStackPanel.Children.Clear();
            betaBackwardInnerFragmentsStackPanel.Children.Clear();
            lineGrid.Children.Clear();

            // Filled by exactly one of the two branches below. If neither site nor runResult is
            // set, the method returns and the panels stay empty.
            bool selfLinked;
            IList<CrossLinkFragment> supportingFragments, unsupportingFragments;
            CrossLinkType linkType;
            CrossLinkPeptide peptide;
            if (site != null)
            {
                // Null entries are removed from both lists, so the loops below can read
                // fragment.Type without checking for null.
                peptide = site.LinkedPeptide;
                selfLinked = site.IsSelfLinked;
                supportingFragments = site.SupportingFragments.Where(f => f != null).Select(f => f).ToList();
                unsupportingFragments = site.UnsupportingFragments.Where(f => f != null).Select(f => f).ToList();
                linkType = peptide.Type;
            }
            else if (runResult != null)
            {
                // The RunResult path has no unsupported list and takes its self-link flag from the
                // peptide type, so every fragment here counts as supported and is drawn in the
                // peptide colour.
                peptide = runResult.RunResult.LinkedPeptide;
                selfLinked = peptide.Type == CrossLinkType.SelfLinked;
                supportingFragments = runResult.RunResult.SelectedCrossLinkFragments;
                unsupportingFragments = new List<CrossLinkFragment>();
                linkType = peptide.Type;
            }
            else
            {
                // Neither source is set; the panels were already cleared above, so the control
                // shows nothing.
                return;
            }

            // Union drops duplicates, so a fragment in both lists is drawn once. It is then
            // treated as supported, because isSupported checks only supportingFragments.
            var allFragments = supportingFragments.Union(unsupportingFragments).ToList();
            // The inner rows get a -3 margin toward the sequence only for CrossLinked and
            // CrossLinkedPlusDeadEnd. For other types, rows that stay empty get zero margins so
            // they add no spacing.
            alphaBackwardInnerFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked ? new Thickness(margin, margin, margin, -3) : new Thickness(0);
            alphaBackwardLinkedFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked || linkType == CrossLinkType.SelfLinked || linkType == CrossLinkType.DeadEnd ? new Thickness(margin, margin, margin, smallMargin) : new Thickness(0);
            alphaBackwardFragmentsStackPanel.Margin = new Thickness(margin, smallMargin, margin, smallMargin);
            alphaSequenceStackPanel.Margin = new Thickness(margin, 0, margin, 0);
            alphaForwardFragmentsStackPanel.Margin = new Thickness(margin, smallMargin, margin, smallMargin);
            alphaForwardLinkedFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked || linkType == CrossLinkType.SelfLinked || linkType == CrossLinkType.DeadEnd ? new Thickness(margin, smallMargin, margin, margin) : new Thickness(0); ;
            alphaForwardInnerFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked ? new Thickness(margin, -3, margin, margin) : new Thickness(0);
            // Beta panels get margins only for the two cross-linked types, because only those
            // types draw the beta peptide below.
            betaBackwardInnerFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked ? new Thickness(margin, margin, margin, -3) : new Thickness(0);
            betaBackwardLinkedFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked ? new Thickness(margin, margin, margin, smallMargin) : new Thickness(0);
            betaBackwardFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked ? new Thickness(margin, smallMargin, margin, smallMargin) : new Thickness(0);
            betaSequenceStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked ? new Thickness(margin, 0, margin, 0) : new Thickness(0);
            betaForwardFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked ? new Thickness(margin, smallMargin, margin, smallMargin) : new Thickness(0);
            betaForwardLinkedFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked ? new Thickness(margin, smallMargin, margin, margin) : new Thickness(0);
            betaForwardInnerFragmentsStackPanel.Margin = linkType == CrossLinkType.CrossLinkedPlusDeadEnd || linkType == CrossLinkType.CrossLinked ? new Thickness(margin, -3, margin, margin) : new Thickness(0);

            // The brushes come from application-wide resources under these keys; unsupportedColor
            // is a fixed light grey used for fragments that are not in supportingFragments.
            var alphaColor = (SolidColorBrush)Application.Current.Resources["XLAlphaColorBrush"];
            var betaColor = (SolidColorBrush)Application.Current.Resources["XLBetaColorBrush"];
            var linkColor = (SolidColorBrush)Application.Current.Resources["XLCrossLinkColorBrush"];
            var innerColor = (SolidColorBrush)Application.Current.Resources["XLInnerFragmentColorBrush"];
            var unsupportedColor = new SolidColorBrush(Colors.LightGray);
            Peptide alphaPeptide = peptide.AlphaPeptide;
            Peptide betaPeptide = peptide.BetaPeptide;

            // Update Alpha Peptide
            if (selfLinked)
            {
                // For self-linked peptides the beta brush is set to the alpha colour. The beta
                // loop that uses betaColor runs only for the two cross-linked types.
                betaColor = alphaColor;
            }
            // Each residue adds one letter cell to the sequence panel and builds six fragment
            // cells of the same width. All six are built even when none gets a line, so every row
            // keeps one column per residue.
            for (int i = 0; i < alphaPeptide.Sequence.Length; i++)
            {
                Grid alphaFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth };
                var alphaSequenceLabel = new TextBlock() { SnapsToDevicePixels = true };
                alphaSequenceLabel.Text = $"{alphaPeptide.Sequence[i]}";
                alphaSequenceLabel.TextAlignment = alignment;
                alphaSequenceLabel.FontSize = fontSize;
                alphaSequenceLabel.FontWeight = fontWeight;
                alphaSequenceLabel.Foreground = alphaColor;
                TextBlock alphaSequenceTextBlock = alphaSequenceLabel;
                if (site != null)
                {
                    // i is a zero-based residue index compared directly with FirstSite, and with
                    // SecondSite when the site is self-linked. A matching residue gets the link
                    // colour for its letter and that colour at alpha 0x1E as a faint cell
                    // background.
                    if (i == site.FirstSite || (site.IsSelfLinked && i == site.SecondSite))
                    {
                        alphaSequenceTextBlock.Foreground = linkColor;
                        var backColor = linkColor.Color;
                        backColor.A = 0x1E;
                        alphaFrame.Background = new SolidColorBrush(backColor);
                    }
                }
                alphaFrame.Children.Add(alphaSequenceTextBlock);
                alphaSequenceStackPanel.Children.Add(alphaFrame);

                // These frames start with no background, and AddFragmentToolTip gives a frame a
                // transparent one only when a line is drawn in it.
                var alphaForwardFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight };
                var alphaForwardLinkedFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight };
                var alphaForwardInnerFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight };

                var alphaBackwardFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight };
                var alphaBackwardLinkedFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight };
                var alphaBackwardInnerFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight };

                // Each fragment is tested against this residue's six frames. The Any() guard on
                // each frame means only the first matching fragment draws a bracket and sets the
                // tooltip; later matches for that cell are skipped.
                foreach (var fragment in allFragments)
                {
                    var isSupported = supportingFragments.Contains(fragment);
                    var endBrush = unsupportedColor;
                    if (isSupported) endBrush = alphaColor;
                    // Free fragments go to the plain rows. Forward numbers count from the start,
                    // so Number 3 marks i = 2. Backward numbers count from the end, so for a
                    // 10-residue sequence Number 3 marks i = 7, because 10 - 7 = 3.
                    if (fragment.Type == CrossLinkType.Free)
                    {
                        if (!alphaForwardFragmentFrame.Children.OfType<Line>().Any() && fragment.AlphaFragment != null && fragment.AlphaFragment.IsForwardIon && fragment.AlphaFragment.Number == i + 1)
                        {
                            DrawForwardFragmentLines(fragment, alphaForwardFragmentFrame, endBrush);
                        }
                        else if (!alphaBackwardFragmentFrame.Children.OfType<Line>().Any() && fragment.AlphaFragment != null && fragment.AlphaFragment.IsBackwardIon && fragment.AlphaFragment.Number == alphaPeptide.Sequence.Length - i)
                        {
                            DrawBackwardFragmentLines(fragment, alphaBackwardFragmentFrame, endBrush);
                        }
                    }
                    else if (fragment.Type == CrossLinkType.SelfLinked)
                    {
                        if (!alphaForwardLinkedFragmentFrame.Children.OfType<Line>().Any() && fragment.AlphaFragment != null && fragment.AlphaFragment.IsForwardIon && fragment.AlphaFragment.Number == i + 1)
                        {
                            DrawForwardFragmentLines(fragment, alphaForwardLinkedFragmentFrame, endBrush);
                        }
                        else if (!alphaBackwardLinkedFragmentFrame.Children.OfType<Line>().Any() && fragment.AlphaFragment != null && fragment.AlphaFragment.IsBackwardIon && fragment.AlphaFragment.Number == alphaPeptide.Sequence.Length - i)
                        {
                            DrawBackwardFragmentLines(fragment, alphaBackwardLinkedFragmentFrame, endBrush);
                        }
                    }
                    else if (fragment.Type == CrossLinkType.CrossLinked || fragment.Type == CrossLinkType.CrossLinkedPlusDeadEnd)
                    {
                        if (!alphaForwardLinkedFragmentFrame.Children.OfType<Line>().Any() && !fragment.AlphaFragment.IsParentIon && fragment.BetaFragment.IsParentIon && fragment.AlphaFragment.IsForwardIon && fragment.AlphaFragment.Number == i + 1)
                        {
                            DrawForwardFragmentLines(fragment, alphaForwardLinkedFragmentFrame, endBrush);
                        }
                        else if (!alphaBackwardLinkedFragmentFrame.Children.OfType<Line>().Any() && !fragment.AlphaFragment.IsParentIon && fragment.BetaFragment.IsParentIon && fragment.AlphaFragment.IsBackwardIon && fragment.AlphaFragment.Number == alphaPeptide.Sequence.Length - i)
                        {
                            DrawBackwardFragmentLines(fragment, alphaBackwardLinkedFragmentFrame, endBrush);
                        }
                        else if (!alphaForwardInnerFragmentFrame.Children.OfType<Line>().Any() && !fragment.BetaFragment.IsParentIon && !fragment.AlphaFragment.IsParentIon && fragment.AlphaFragment.IsForwardIon && fragment.AlphaFragment.Number == i + 1)
                        {
                            DrawForwardFragmentLines(fragment, alphaForwardInnerFragmentFrame, isSupported ? innerColor : unsupportedColor);
                        }
                        else if (!alphaBackwardInnerFragmentFrame.Children.OfType<Line>().Any() && !fragment.BetaFragment.IsParentIon && !fragment.AlphaFragment.IsParentIon && fragment.AlphaFragment.IsBackwardIon && fragment.AlphaFragment.Number == alphaPeptide.Sequence.Length - i)
                        {
                            DrawBackwardFragmentLines(fragment, alphaBackwardInnerFragmentFrame, isSupported ? innerColor : unsupportedColor);
                        }
                    }
                    else if (fragment.Type == CrossLinkType.DeadEnd || fragment.Type == CrossLinkType.CleavedCrossLink)
                    {
                        if (!alphaForwardLinkedFragmentFrame.Children.OfType<Line>().Any() && fragment.AlphaFragment != null && fragment.AlphaFragment.IsForwardIon && fragment.AlphaFragment.Number == i + 1)
                        {
                            DrawForwardFragmentLines(fragment, alphaForwardLinkedFragmentFrame, endBrush);
                        }
                        else if (!alphaBackwardLinkedFragmentFrame.Children.OfType<Line>().Any() && fragment.AlphaFragment != null && fragment.AlphaFragment.IsBackwardIon && fragment.AlphaFragment.Number == alphaPeptide.Sequence.Length - i)
                        {
                            DrawBackwardFragmentLines(fragment, alphaBackwardLinkedFragmentFrame, endBrush);
                        }
                    }
                }
                // A frame is added only when the current mode shows its row. A hidden row's panel
                // stays empty, while the other panels keep one cell per residue.
                if (mode == FragmentSelection.All || mode == FragmentSelection.Free)
                {
                    alphaForwardFragmentsStackPanel.Children.Add(alphaForwardFragmentFrame);
                    alphaBackwardFragmentsStackPanel.Children.Add(alphaBackwardFragmentFrame);
                }
                if (mode == FragmentSelection.All || mode == FragmentSelection.Crosslinked)
                {
                    alphaForwardLinkedFragmentsStackPanel.Children.Add(alphaForwardLinkedFragmentFrame);
                    alphaBackwardLinkedFragmentsStackPanel.Children.Add(alphaBackwardLinkedFragmentFrame);
                }
                if (mode == FragmentSelection.All || mode == FragmentSelection.Internal)
                {
                    alphaForwardInnerFragmentsStackPanel.Children.Add(alphaForwardInnerFragmentFrame);
                    alphaBackwardInnerFragmentsStackPanel.Children.Add(alphaBackwardInnerFragmentFrame);
                }

            }

            // Update Beta Peptide
            if (peptide.Type == CrossLinkType.CrossLinkedPlusDeadEnd || peptide.Type == CrossLinkType.CrossLinked)
            {
                for (int i = 0; i < betaPeptide.Sequence.Length; i++)
                {
                    Grid betaFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth };
                    var betaSequenceLabel = new TextBlock() { SnapsToDevicePixels = true };
                    betaSequenceLabel.Text = $"{betaPeptide.Sequence[i]}";
                    betaSequenceLabel.TextAlignment = alignment;
                    betaSequenceLabel.FontSize = fontSize;
                    betaSequenceLabel.FontWeight = fontWeight;
                    betaSequenceLabel.Foreground = betaColor;
                    TextBlock betaSequenceTextBlock = betaSequenceLabel;
                    // The beta residue at index SecondSite is highlighted just as the alpha link
                    // residue is.
                    if (site != null && i == site.SecondSite)
                    {
                        betaSequenceTextBlock.Foreground = linkColor;
                        var backColor = linkColor.Color;
                        backColor.A = 0x1E;
                        betaFrame.Background = new SolidColorBrush(backColor);
                    }
                    betaFrame.Children.Add(betaSequenceTextBlock);
                    betaSequenceStackPanel.Children.Add(betaFrame);

                    // Beta frames start with white at alpha 0x50. When a line is drawn,
                    // AddFragmentToolTip replaces this with a transparent background.
                    var betaForwardFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight, Background = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)) };
                    var betaForwardLinkedFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight, Background = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)) };
                    var betaForwardInnerFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight, Background = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)) };

                    var betaBackwardFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight, Background = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)) };
                    var betaBackwardLinkedFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight, Background = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)) };
                    var betaBackwardInnerFragmentFrame = new Grid() { SnapsToDevicePixels = true, Width = cellWidth, Height = cellHeight, Background = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)) };

                    foreach (var fragment in allFragments)
                    {
                        // Same colour rule as for alpha: supported fragments use betaColor, others
                        // use light grey.
                        var isSupported = supportingFragments.Contains(fragment);
                        var endBrush = unsupportedColor;
                        if (isSupported) endBrush = betaColor;
                        // Free fragments on beta read BetaFragment and use the same numbering as
                        // on alpha, with betaPeptide.Sequence.Length for backward ions.
                        if (fragment.Type == CrossLinkType.Free)
                        {
                            if (!betaForwardFragmentFrame.Children.OfType<Line>().Any() && fragment.BetaFragment != null && fragment.BetaFragment.IsForwardIon && fragment.BetaFragment.Number == i + 1)
                            {
                                DrawForwardFragmentLines(fragment, betaForwardFragmentFrame, endBrush);
                            }
                            else if (!betaBackwardFragmentFrame.Children.OfType<Line>().Any() && fragment.BetaFragment != null && fragment.BetaFragment.IsBackwardIon && fragment.BetaFragment.Number == betaPeptide.Sequence.Length - i)
                            {
                                DrawBackwardFragmentLines(fragment, betaBackwardFragmentFrame, endBrush);
                            }
                        }
                        else if (fragment.Type == CrossLinkType.CrossLinked || fragment.Type == CrossLinkType.CrossLinkedPlusDeadEnd)
                        {
                            // Mirror of the alpha cross-link case with the roles swapped: beta
                            // cleaved while alpha is the parent ion goes in the linked rows, and
                            // neither being the parent ion goes in the inner rows.
                            if (!betaForwardLinkedFragmentFrame.Children.OfType<Line>().Any() && !fragment.BetaFragment.IsParentIon && fragment.AlphaFragment.IsParentIon && fragment.BetaFragment.IsForwardIon && fragment.BetaFragment.Number == i + 1)
                            {
                                DrawForwardFragmentLines(fragment, betaForwardLinkedFragmentFrame, endBrush);
                            }
                            else if (!betaBackwardLinkedFragmentFrame.Children.OfType<Line>().Any() && !fragment.BetaFragment.IsParentIon && fragment.AlphaFragment.IsParentIon && fragment.BetaFragment.IsBackwardIon && fragment.BetaFragment.Number == betaPeptide.Sequence.Length - i)
                            {
                                DrawBackwardFragmentLines(fragment, betaBackwardLinkedFragmentFrame, endBrush);
                            }
                            else if (!betaForwardInnerFragmentFrame.Children.OfType<Line>().Any() && !fragment.BetaFragment.IsParentIon && !fragment.AlphaFragment.IsParentIon && fragment.BetaFragment.IsForwardIon && fragment.BetaFragment.Number == i + 1)
                            {
                                DrawForwardFragmentLines(fragment, betaForwardInnerFragmentFrame, isSupported ? innerColor : unsupportedColor);
                            }
                            else if (!betaBackwardInnerFragmentFrame.Children.OfType<Line>().Any() && !fragment.BetaFragment.IsParentIon && !fragment.AlphaFragment.IsParentIon && fragment.BetaFragment.IsBackwardIon && fragment.BetaFragment.Number == betaPeptide.Sequence.Length - i)
                            {
                                DrawBackwardFragmentLines(fragment, betaBackwardInnerFragmentFrame, isSupported ? innerColor : unsupportedColor);
                            }
                        }
                        else if (fragment.Type == CrossLinkType.DeadEnd || fragment.Type == CrossLinkType.CleavedCrossLink)
                        {
                            if (!betaForwardLinkedFragmentFrame.Children.OfType<Line>().Any() && fragment.BetaFragment != null && fragment.BetaFragment.IsForwardIon && fragment.BetaFragment.Number == i + 1)
                            {
                                DrawForwardFragmentLines(fragment, betaForwardLinkedFragmentFrame, endBrush);
                            }
                            else if (!betaBackwardLinkedFragmentFrame.Children.OfType<Line>().Any() && fragment.BetaFragment != null && fragment.BetaFragment.IsBackwardIon && fragment.BetaFragment.Number == betaPeptide.Sequence.Length - i)
                            {
                                DrawBackwardFragmentLines(fragment, betaBackwardLinkedFragmentFrame, endBrush);
                            }
                        }
                    }
                    if (mode == FragmentSelection.All || mode == FragmentSelection.Free)
                    {
                        betaForwardFragmentsStackPanel.Children.Add(betaForwardFragmentFrame);
                        betaBackwardFragmentsStackPanel.Children.Add(betaBackwardFragmentFrame);
                    }
                    if (mode == FragmentSelection.All || mode == FragmentSelection.Crosslinked)
                    {
                        betaForwardLinkedFragmentsStackPanel.Children.Add(betaForwardLinkedFragmentFrame);
                        betaBackwardLinkedFragmentsStackPanel.Children.Add(betaBackwardLinkedFragmentFrame);
                    }
                    if (mode == FragmentSelection.All || mode == FragmentSelection.Internal)
                    {
                        betaForwardInnerFragmentsStackPanel.Children.Add(betaForwardInnerFragmentFrame);
                        betaBackwardInnerFragmentsStackPanel.Children.Add(betaBackwardInnerFragmentFrame);
                    }
                }

                // Draw the crosslinking lines
                DrawCrossPeptideLinkages(lineGrid);
            }
            else
            {
                // For non-cross-linked types the alpha inner rows have no entries to show, so
                // their empty frames are removed and those rows take no height, matching their
                // zero margins set above.
                alphaBackwardInnerFragmentsStackPanel.Children.Clear();
                alphaForwardInnerFragmentsStackPanel.Children.Clear();
            }

        }

        /// <summary>
        /// Draws an L at the right edge of the cell, marking a cut after this residue. With
        /// cellWidth 12 and cellHeight 7, lineRight runs down x = 11 from y 0 to 6, and lineTop
        /// runs along y = 6 from x 12 to 8.
        /// </summary>
        private void DrawForwardFragmentLines(CrossLinkFragment fragment, Grid grid, Brush brush)
        {
            var lineTop = new Line();
            lineTop.X1 = cellWidth;
            lineTop.X2 = cellWidth - cellWidth / 4.0 - 1;
            lineTop.Y1 = cellHeight - 1;
            lineTop.Y2 = cellHeight - 1;
            lineTop.StrokeThickness = fragmentStrokeThickenss;
            lineTop.Stroke = brush;
            lineTop.SnapsToDevicePixels = true;

            var lineRight = new Line();
            lineRight.X1 = cellWidth - 1;
            lineRight.X2 = cellWidth - 1;
            lineRight.Y1 = 0;
            lineRight.Y2 = cellHeight - 1;
            lineRight.StrokeThickness = fragmentStrokeThickenss;
            lineRight.Stroke = brush;
            lineRight.SnapsToDevicePixels = true;

            grid.Children.Add(lineTop);
            grid.Children.Add(lineRight);

            AddFragmentToolTip(fragment, grid);
        }

        /// <summary>
        /// Draws an L at the left edge of the cell, marking a cut before this residue. With
        /// cellWidth 12 and cellHeight 7, lineLeft runs down x = 0 from y 0 to 7, and lineTop runs
        /// along y = 1 from x 0 to 3.
        /// </summary>
        private void DrawBackwardFragmentLines(CrossLinkFragment fragment, Grid grid, Brush brush)
        {
            var lineTop = new Line();
            lineTop.X1 = 0;
            lineTop.X2 = cellWidth / 4.0;
            lineTop.Y1 = 1;
            lineTop.Y2 = 1;
            lineTop.StrokeThickness = fragmentStrokeThickenss;
            lineTop.Stroke = brush;
            lineTop.SnapsToDevicePixels = true;

            var lineLeft = new Line();
            lineLeft.X1 = 0;
            lineLeft.X2 = 0;
            lineLeft.Y1 = 0;
            lineLeft.Y2 = cellHeight;
            lineLeft.StrokeThickness = fragmentStrokeThickenss;
            lineLeft.Stroke = brush;
            lineLeft.SnapsToDevicePixels = true;

            grid.Children.Add(lineTop);
            grid.Children.Add(lineLeft);

            AddFragmentToolTip(fragment, grid);
        }

        /// <summary>
        /// A transparent background makes the whole cell respond to the mouse rather than just the
        /// thin strokes, and it replaces the translucent white on beta cells. An initial delay of 0
        /// and a duration of Int32.MaxValue make the label appear at once and stay while the
        /// pointer is over the cell.
        /// </summary>
        private void AddFragmentToolTip(CrossLinkFragment fragment, Grid grid)
        {
            grid.ToolTip = new ToolTip { Content = fragment.IdentifierLabel };
            grid.Background = new SolidColorBrush(Colors.Transparent);
            ToolTipService.SetShowDuration(grid, Int32.MaxValue);
            ToolTipService.SetInitialShowDelay(grid, 0);
        }

        /// <summary>
        /// width and height are in 96-DPI units and are scaled to pixels. For example, width 800 at
        /// dpi 300 gives 300 / 96 * 800 = 2500 pixels; fractional results are truncated by the int
        /// casts. The bitmap renders this control as it is currently laid out.
        /// </summary>
        public void SaveImage(string fileName, string extension, int width, int height, int dpi)
        {
            var renderWidth = ((double)dpi) / 96 * width;
            var renderHeight = ((double)dpi) / 96 * height;

            RenderTargetBitmap bmp = new RenderTargetBitmap((int)renderWidth, (int)renderHeight, dpi, dpi, PixelFormats.Default);
            bmp.Render(this);

            // FileMode.Create replaces any existing file at fileName; the helper writes the
            // encoded image into this stream, and the stream is closed when the using block ends.
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                // The extension is compared case-insensitively and must include the leading dot;
                // any other extension is saved as TIFF.
                switch (extension.ToLower(CultureInfo.InvariantCulture))
                {
                    case ".tif":
                        ImageHelper.SaveAsTiff(bmp, stream);
                        break;
                    case ".tiff":
                    default:
                        ImageHelper.SaveAsTiff(bmp, stream);
                        break;
                    case ".bmp":
                        ImageHelper.SaveAsBmp(bmp, stream);
                        break;
                    case ".gif":
                        ImageHelper.SaveAsGif(bmp, stream);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        ImageHelper.SaveAsJpeg(bmp, stream);
                        break;
                    case ".png":
                        ImageHelper.SaveAsPng(bmp, stream);
                        break;
                    case ".wmp":
                        ImageHelper.SaveAsWmp(bmp, stream);
                        break;
                }
            }
        }

        /// <summary>
        /// The selected item's content text is matched against the enum names. If nothing matches,
        /// FirstOrDefault returns the default enum value, All. Update(false) then repaints without
        /// a layout pass, and Draw applies the new mode.
        /// </summary>
        private void OnFragmentModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Events from anything other than a ComboBox, or with a selection that is not a
            // ComboBoxItem with content, leave mode unchanged and trigger no redraw.
            if (!(sender is ComboBox cb)) return;
            if (!(cb.SelectedItem is ComboBoxItem cbItem) || cbItem.Content == null) return;
            mode = Enum.GetValues(typeof(FragmentSelection)).Cast<FragmentSelection>().FirstOrDefault(item => cbItem.Content?.ToString() == item.ToString());
            Update(false);
        }
    }
}
