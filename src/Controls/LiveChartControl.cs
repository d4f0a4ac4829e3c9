/*
 * Keeps a bounded queue of integer samples and paints them as a polyline. AddPoint only stores a
 * sample; the screen updates through a 50 ms DispatcherTimer, which Start and Stop switch on and
 * off, and each tick invalidates the visual so OnRender runs. Every frame rescales the line to the
 * current minimum and maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace PowerPulseWin.Controls;

/// <summary>
/// Scrolling line chart of the latest points (the oldest dropped), scaled to their own min..max
/// and redrawn on a timer while started.
/// </summary>
public class LiveChartControl : FrameworkElement
{
    private const int MaxPoints = 200;
    private static readonly Brush Background = new SolidColorBrush(Color.FromRgb(0x14, 0x1A, 0x2A));
    private static readonly Pen LinePen = new(new SolidColorBrush(Color.FromRgb(0x4F, 0x8C, 0xFF)), 2);

    private readonly Queue<int> _points = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };

    public LiveChartControl()
    {
        _timer.Tick += (_, _) => InvalidateVisual();
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    public void AddPoint(int value)
    {
        _points.Enqueue(value);
        if (_points.Count > MaxPoints) _points.Dequeue();
    }

    public void ClearChart()
    {
        _points.Clear();
        // Redrawn at once so the cleared chart shows even while the timer is stopped.
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Background, null, new Rect(RenderSize));
        if (_points.Count < 2) return;

        int min = _points.Min(), max = _points.Max();
        // A flat series, where max equals min, uses a range of 1, so every point sits at the
        // bottom instead of dividing by zero.
        double range = Math.Max(1, max - min);
        // Spacing assumes a full queue: with 100 of 200 points the line covers only about the left
        // half of the width.
        double step = ActualWidth / (MaxPoints - 1);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            int i = 0;
            foreach (int value in _points)
            {
                var point = new Point(i * step, ActualHeight - (value - min) / range * ActualHeight);
                if (i++ == 0) ctx.BeginFigure(point, false, false);
                else ctx.LineTo(point, true, false);
            }
        }
        dc.DrawGeometry(null, LinePen, geometry);
    }
}
