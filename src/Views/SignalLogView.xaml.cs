/*
 * Each reading from the device link is written to the log database on a worker task. Each scan-end
 * marker triggers Refresh, which reloads the frequency choices, the total, the chart points and up
 * to 200 raw rows for the chosen frequency over the chosen range ending now. DrawChart renders the
 * points as minimum, maximum and average lines, and reruns on resize. The buttons refresh, export
 * the whole log to CSV in Documents, or delete readings, each deletion followed by Refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PowerPulseWin.Database;
using PowerPulseWin.Helpers;
using PowerPulseWin.Models;

namespace PowerPulseWin.Views
{
    /// <summary>
    /// Logs every reading to signal_log.db and shows the log for the chosen frequency and time
    /// range: the total, a chart of the average with its minimum and maximum, and the newest
    /// readings; it also exports and prunes the log.
    /// </summary>
    public partial class SignalLogView : UserControl, IDisposable
    {
        /// <summary>
        /// RangeMs reads this by the range box's SelectedIndex, so entry 0 is one hour, 1 is 24
        /// hours and 2 is seven days.
        /// </summary>
        private static readonly TimeSpan[] _ranges = [TimeSpan.FromHours(1), TimeSpan.FromHours(24), TimeSpan.FromDays(7)];

        private readonly SignalLogDbHelper _db = new();
        private readonly DeviceLink _link;
        private List<int> _freqs = new();
        private List<LogPoint> _points = new();
        /// <summary>
        /// Bounds of the window last loaded, in Unix milliseconds; DrawChart maps timestamps
        /// between them onto the canvas width.
        /// </summary>
        private long _start, _end;
        /// <summary>
        /// Set while Refresh rebuilds the frequency box, so the selection changes it makes there do
        /// not start Refresh again.
        /// </summary>
        private bool _suppressFilterEvent;

        public SignalLogView()
        {
            InitializeComponent();
            _link = new DeviceLink(txtStatus, OnPacket);
            Loaded += async (_, _) =>
            {
                Refresh();
                await _link.ConnectAsync();
            };
            Unloaded += (_, _) => Dispose();
        }

        private void OnPacket(ParsedPacket pkt)
        {
            if (pkt.IsScanEnd)
            {
                Refresh();
                return;
            }
            int freq = pkt.Frequency, rssi = pkt.Rssi, deviceId = pkt.DeviceId ?? 0;
            // 20·log10 of the RSSI's magnitude, with 0 kept as 0 since log10(0) has no finite
            // value: RSSI -100 gives 40.0.
            double rssiDb = rssi == 0 ? 0 : 20 * Math.Log10(Math.Abs(rssi));
            // Not awaited, so a Refresh started right after may not yet see this reading.
            Task.Run(() => _db.InsertReading(freq, rssi, rssiDb, deviceId));
        }

        private long RangeMs => (long)_ranges[cmbRange.SelectedIndex].TotalMilliseconds;

        private void Refresh()
        {
            // The frequency list is rebuilt from the log, keeping the chosen frequency; "all" is 0.
            int freq = cmbFreq.SelectedIndex > 0 ? _freqs[cmbFreq.SelectedIndex - 1] : 0;
            _suppressFilterEvent = true;
            _freqs = _db.GetLoggedFrequencies();
            cmbFreq.Items.Clear();
            cmbFreq.Items.Add(LocaleHelper.S("label_all_frequencies"));
            foreach (int f in _freqs) cmbFreq.Items.Add($"{f} kHz");
            // IndexOf gives -1 when the kept frequency is 0 or no longer logged, and the +1 turns
            // that into index 0, the all-frequencies entry.
            cmbFreq.SelectedIndex = _freqs.IndexOf(freq) + 1;
            _suppressFilterEvent = false;

            long range = RangeMs;
            _end = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _start = _end - range;

            txtTotal.Text = LocaleHelper.S("label_total_readings_fmt", _db.GetTotalCount());
            // The last argument is a sixtieth of the range in milliseconds: 60000 for one hour,
            // 1440000 for 24 hours.
            _points = _db.GetAggregatedData(freq, _start, _end, range / 60);
            DrawChart();
            lstReadings.ItemsSource = _db.GetRawData(freq, _start, _end, 200).Select(r => new
            {
                Time = DateTimeOffset.FromUnixTimeMilliseconds(r.Timestamp).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                r.FreqKhz,
                r.Rssi,
                RssiDb = r.RssiDb.ToString("F1"),
                r.DeviceId
            }).ToList();
        }

        private void DrawChart()
        {
            chartCanvas.Children.Clear();
            if (_points.Count == 0) return;

            // One y scale, from the lowest minimum to the highest maximum, is shared by all three
            // lines; a log with a single value gets a range of 1.
            double min = _points.Min(p => p.MinRssi), max = _points.Max(p => p.MaxRssi);
            double rssiRange = Math.Max(1, max - min);
            double width = chartCanvas.ActualWidth, height = chartCanvas.ActualHeight;

            Polyline Line(Func<LogPoint, double> value, Color color, double thickness)
            {
                var line = new Polyline { Stroke = new SolidColorBrush(color), StrokeThickness = thickness };
                foreach (var p in _points)
                    line.Points.Add(new Point(
                        (double)(p.Timestamp - _start) / (_end - _start) * width,
                        height - (value(p) - min) / rssiRange * height));
                return line;
            }

            chartCanvas.Children.Add(Line(p => p.MinRssi, Color.FromRgb(0x4F, 0x8C, 0xFF), 1));
            chartCanvas.Children.Add(Line(p => p.MaxRssi, Color.FromRgb(0xFF, 0x4D, 0x6A), 1));
            // The average is drawn last and thicker so it lies on top of the minimum and maximum
            // lines.
            chartCanvas.Children.Add(Line(p => p.AvgRssi, Colors.White, 2.5));
        }

        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection events before the view is loaded are ignored, as are those Refresh causes
            // itself.
            if (_suppressFilterEvent || !IsLoaded) return;
            Refresh();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Refresh();

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var rows = _db.GetAllDataForExport();
                if (rows.Count == 0)
                {
                    MessageBox.Show(LocaleHelper.S("msg_no_data_export"), "CSV", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string fn = $"PowerPulse_SignalLog_{DateTime.Now:yyyyMMdd_HHmmss}.csv";

                // Overwrites any file of that name; Invariant formatting below keeps a dot as the
                // decimal separator of RssiDb whatever the culture.
                using var sw = new StreamWriter(System.IO.Path.Combine(dir, fn), false, Encoding.UTF8);
                sw.WriteLine("Timestamp,FreqKhz,Rssi,RssiDb,DeviceId");
                foreach (var r in rows)
                    sw.WriteLine(FormattableString.Invariant($"{r.Timestamp},{r.FreqKhz},{r.Rssi},{r.RssiDb},{r.DeviceId}"));

                MessageBox.Show(string.Format(LocaleHelper.S("msg_csv_saved_fmt"), fn, dir), LocaleHelper.S("dialog_export"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(LocaleHelper.S("msg_csv_failed_fmt"), ex.Message), LocaleHelper.S("dialog_error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDeleteOlder_Click(object sender, RoutedEventArgs e)
        {
            // The cut-off is now minus the selected range, so with 24 hours chosen everything
            // older than a day is removed.
            int deleted = _db.DeleteOlderThan(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - RangeMs);
            MessageBox.Show(LocaleHelper.S("msg_readings_deleted_fmt", deleted));
            Refresh();
        }

        private void BtnDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(LocaleHelper.S("msg_all_deleted_confirm"), LocaleHelper.S("msg_all_deleted_title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            _db.DeleteAll();
            Refresh();
        }

        public void Dispose() => _link.Dispose();
    }
}
