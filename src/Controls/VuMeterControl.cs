/*
 * Paints a signed level as a bar growing up or down from the vertical middle, repainted whenever
 * SetValue stores a new clamped value.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PowerPulseWin.Controls;

/// <summary>
/// A bar from the centre line: up for positive, down for negative values, full at ±100 (clamped).
/// </summary>
public class VuMeterControl : FrameworkElement
{
    private static readonly Brush Background = new SolidColorBrush(Color.FromRgb(0x14, 0x1A, 0x2A));
    private static readonly Brush PositiveBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x6A));
    private static readonly Brush NegativeBrush = new SolidColorBrush(Color.FromRgb(0x4F, 0x8C, 0xFF));
    private static readonly Pen CentrePen = new(Brushes.White, 1);

    private float _value;

    public void SetValue(float value)
    {
        _value = Math.Clamp(value, -100f, 100f);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double mid = ActualHeight / 2;
        // Bar length scales the clamped magnitude to half the height: value -50 on a 200-high
        // control gives mid 100 and a 50-high bar running from 100 down to 150.
        double height = Math.Abs(_value) / 100 * mid;
        dc.DrawRectangle(Background, null, new Rect(RenderSize));
        dc.DrawRectangle(_value >= 0 ? PositiveBrush : NegativeBrush, null,
            new Rect(0, _value >= 0 ? mid - height : mid, ActualWidth, height));
        // The centre line is drawn last so the bar never covers it.
        dc.DrawLine(CentrePen, new Point(0, mid), new Point(ActualWidth, mid));
    }
}
