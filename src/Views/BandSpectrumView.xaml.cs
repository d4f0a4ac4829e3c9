/*
 * Passes each packet from the device link into a sweep accumulator. When a sweep completes with at
 * least two frequencies, it becomes the stored sweep, the peak label is updated and the canvas is
 * rebuilt. The stored sweep is drawn again on every canvas resize. The link connects on Loaded and
 * is disposed on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PowerPulseWin.Helpers;

namespace PowerPulseWin.Views
{
    /// <summary>
    /// Draws each completed device sweep as a line of RSSI over frequency and names its strongest
    /// reading.
    /// </summary>
    public partial class BandSpectrumView : UserControl, IDisposable
    {
        private readonly DeviceLink _link;
        private readonly SpectrumSweep _sweep = new();
        /// <summary>
        /// Kept so a resize can redraw the last sweep; empty until the first complete one arrives.
        /// </summary>
        private List<KeyValuePair<int, int>> _lastSweep = new();

        public BandSpectrumView()
        {
            InitializeComponent();
            _link = new DeviceLink(txtStatus, OnPacket);
            Loaded += async (_, _) => await _link.ConnectAsync();
            Unloaded += (_, _) => Dispose();
        }

        private void OnPacket(ParsedPacket pkt)
        {
            var sweep = _sweep.Add(pkt);
            // A sweep of fewer than two frequencies has no line to draw.
            if (sweep == null || sweep.Count < 2) return;

            _lastSweep = sweep;
            // MaxBy gives the first pair with the highest RSSI, and the sweep is in ascending
            // frequency, so on a tie the lowest frequency is named.
            var peak = sweep.MaxBy(r => r.Value);
            txtPeak.Text = LocaleHelper.S("spectrum_peak_fmt", peak.Key, peak.Value);
            DrawSweep();
        }

        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawSweep();

        private void DrawSweep()
        {
            chartCanvas.Children.Clear();
            if (_lastSweep.Count < 2) return;

            // First and last keys span the x axis; the keys are unique and there are at least two,
            // so maxFreq - minFreq is above zero.
            int minFreq = _lastSweep[0].Key, maxFreq = _lastSweep[^1].Key;
            int minRssi = _lastSweep.Min(r => r.Value), maxRssi = _lastSweep.Max(r => r.Value);
            double rssiRange = Math.Max(1, maxRssi - minRssi);
            double width = chartCanvas.ActualWidth, height = chartCanvas.ActualHeight;

            var line = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(0x4F, 0x8C, 0xFF)), StrokeThickness = 2 };
            foreach (var (freq, rssi) in _lastSweep)
                line.Points.Add(new Point(
                    (double)(freq - minFreq) / (maxFreq - minFreq) * width,
                    height - (rssi - minRssi) / rssiRange * height));
            chartCanvas.Children.Add(line);
        }

        public void Dispose() => _link.Dispose();
    }
}
