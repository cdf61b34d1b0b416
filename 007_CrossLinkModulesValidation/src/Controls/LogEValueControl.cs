/*
 * Draws a bar that places Value against Threshold on a logarithmic scale running from MinimumValue
 * to MaximumValue. The control's horizontal center stands for the threshold. A value above it
 * grows a red bar to the right, and a value at or below it grows a green bar to the left. A thin
 * gray frame then outlines the whole area. The four inputs are plain dependency properties that
 * are read only inside OnRender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CrossLink.Modules.Validation.Controls
{
  public class LogEValueControl : UserControl
  {
    #region Dependency Properties
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(LogEValueControl));
    public static readonly DependencyProperty ThresholdProperty = DependencyProperty.Register("Threshold", typeof(double), typeof(LogEValueControl));
    public static readonly DependencyProperty MinimumValueProperty = DependencyProperty.Register("MinimumValue", typeof(double), typeof(LogEValueControl));
    public static readonly DependencyProperty MaximumValueProperty = DependencyProperty.Register("MaximumValue", typeof(double), typeof(LogEValueControl));
    public double Value
    {
      get { return (double)GetValue(ValueProperty); }
      set { SetValue(ValueProperty, value); }
    }
    public double Threshold
    {
      get { return (double)GetValue(ThresholdProperty); }
      set { SetValue(ThresholdProperty, value); }
    }

    public double MinimumValue
    {
      get { return (double)GetValue(MinimumValueProperty); }
      set { SetValue(MinimumValueProperty, value); }
    }
    public double MaximumValue
    {
      get { return (double)GetValue(MaximumValueProperty); }
      set { SetValue(MaximumValueProperty, value); }
    }
    #endregion
    #region Protected Methods
    protected override void OnRender(DrawingContext drawingContext)
    {
      base.OnRender(drawingContext);
      // Drawing stops here, frame included, when the control is too small or when the range or
      // threshold is inconsistent.
      if (ActualWidth < 2 || ActualHeight < 2)
      {
        return;
      }
      double min = MinimumValue;
      double max = MaximumValue;
      double val = Value;
      double t = Threshold;

      if (max <= min)
      {
        return; // invalid;
      }
      if (t < min)
      {
        return; //invalid
      }
      if (t > max)
      {
        return; //invalid
      }

      // Clamping to [min, max] keeps each log ratio between 0 and 1, so a bar never grows past
      // half the width.
      double v = val;
      if(val < min)
      {
        v = min;
      }
      if (val > max)
      {
        v = max;
      }
      double logV = Math.Log(v); // must be greater than 0, if 0 log returns -infinity
      double logT = Math.Log(t);
      double logMin =  Math.Log(min);
      double logMax = Math.Log(max);

      if (logV > logT)
      {
        // The width is the value's share of the log distance from the threshold up to the maximum,
        // scaled to half the control.
        double w = (ActualWidth / 2) * ((logV - logT) / (logMax - logT));
        drawingContext.DrawRectangle(Brushes.Red, null, new Rect(ActualWidth / 2, 0.0, w, ActualHeight));
      }
      else
      {
         // Example: min 1e-10, max 1, threshold 0.01 and value 1e-6 give (-13.8 + 4.6) / (-23.0 +
         // 4.6) = 0.5, so the green bar covers one quarter of the width and ends at the center.
         double w = (ActualWidth / 2) * ((logV - logT) / (logMin - logT));
        drawingContext.DrawRectangle(Brushes.Green, null, new Rect((ActualWidth / 2) - w, 0.0, w, ActualHeight));
      }
      drawingContext.DrawRectangle(null, new Pen(Brushes.Gray, 0.5), new Rect(0.0, 0.0, ActualWidth, ActualHeight));
    }
    #endregion
  }
}
