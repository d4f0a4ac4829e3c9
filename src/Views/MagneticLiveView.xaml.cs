/*
 * Shows a live magnetic signal from a Bluetooth serial device as a number, a VU meter, a scrolling
 * chart and an audio tone. On load it starts the chart and connects to the address saved in
 * AppSettings. The view is attached as the listener, so received bytes go through ProtocolParser
 * and each packet is handed to the UI thread for processing. Each packet's RSSI is compared with a
 * zero reference: the raw difference drives the meter and the tone, and a scaled value drives the
 * chart. Buttons set the zero reference, pause the chart, mute, change the alert threshold, tune
 * the device to a frequency and export a PDF summary.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PowerPulseWin.Helpers;
using PowerPulseWin.Services;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace PowerPulseWin.Views
{
    public partial class MagneticLiveView : UserControl, ISerialListener, IDisposable
    {
        /// <summary>
        /// Fed with every received chunk and drained packet by packet in OnSerialRead.
        /// </summary>
        private readonly ProtocolParser _parser = new();
        private readonly ToneService _toneService = new();
        /// <summary>
        /// A new instance is created on each connect attempt; it is null until the first one, which
        /// Send and BtnGoFreq_Click check for.
        /// </summary>
        private BluetoothSerialService? _btService;
        /// <summary>
        /// Tone threshold on the absolute raw difference; the constructor replaces the 2 with
        /// AppSettings.Threshold, and the minus and plus buttons move it by one, stopping at 0 and
        /// 100, without writing it back to AppSettings here.
        /// </summary>
        private int _alertThreshold = 2;
        private int _varsayilanSinyal;
        /// <summary>
        /// Divisor for the chart's scaled value, read from AppSettings.Balance; the balance buttons
        /// and the txtBalance label work on _alertThreshold, not on this field.
        /// </summary>
        private int _balance;
        private int _lastRawValue;
        private int _lastProcessedValue;
        private int _vuBaseline;
        private int _rawBaseline;
        /// <summary>
        /// Zero references: _vuBaseline for scaled values and _rawBaseline for raw RSSI; while this
        /// flag is false, the next packet becomes the reference.
        /// </summary>
        private bool _vuBaselineSet;
        private bool _paused;
        private bool _goFreqMode;
        /// <summary>
        /// Starts at -1 so that the first packet carrying a device id updates the main window's
        /// device label.
        /// </summary>
        private int _lastDeviceId = -1;
        private bool _disposed;

        public MagneticLiveView()
        {
            InitializeComponent();

            _varsayilanSinyal = AppSettings.VarsayilanSinyal;
            _balance = AppSettings.Balance;
            _alertThreshold = AppSettings.Threshold;
            txtBalance.Text = _alertThreshold.ToString();

            int lastFreq = AppSettings.GetInt("gofreq_last", 100);
            etGoFreq.Text = lastFreq.ToString();

            _toneService.Muted = true;

            // Loaded and Unloaded pair up, so leaving the view disposes it and disconnects the
            // device.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A view shown again restarts the chart and the connection, which its next Dispose
            // must stop.
            _disposed = false;
            chartLive.Start();
            // Connection failures are caught inside ConnectBluetooth and reported through
            // OnSerialConnectError.
            await ConnectBluetooth();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Dispose();
        }

        private async Task ConnectBluetooth()
        {
            string? address = AppSettings.DeviceAddress;
            // Without a saved address only the status text changes and no service is created.
            if (string.IsNullOrEmpty(address))
            {
                SetStatus(LocaleHelper.S("status_device_not_selected"));
                return;
            }

            try
            {
                SetStatus(LocaleHelper.S("status_connecting"));
                _btService = new BluetoothSerialService();
                // Attached before ConnectAsync so the connect, read and error callbacks already
                // reach this view.
                _btService.Attach(this);
                await _btService.ConnectAsync(address);
            }
            catch (Exception ex)
            {
                OnSerialConnectError(ex);
            }
        }

        // ==================== ISerialListener ====================

        public void OnSerialConnect()
        {
            SetStatus(LocaleHelper.S("status_connected_live"), FindResource("AccentGreenBrush") as System.Windows.Media.Brush);
            // Sends two commands in order right after connecting; Send drops them if the service
            // is not connected.
            Send("G\r");
            Send("I?\r");
        }

        public void OnSerialConnectError(Exception e)
        {
            SetStatus(string.Format(LocaleHelper.S("status_connection_failed"), e.Message), FindResource("AccentRedBrush") as System.Windows.Media.Brush);
            Disconnect();
        }

        public void OnSerialRead(byte[] data)
        {
            _parser.Feed(data);

            ParsedPacket? pkt;
            while ((pkt = _parser.TryParseNext()) != null)
            {
                // Scan-end packets are skipped and never reach ProcessPacket.
                if (pkt.IsScanEnd) continue;

                // Dispatcher.Invoke runs ProcessPacket on the UI thread and waits, so packets are
                // handled one at a time in arrival order.
                Dispatcher.Invoke(() => ProcessPacket(pkt));
            }
        }

        public void OnSerialIoError(Exception e)
        {
            // Status and disconnect run on the UI thread because they touch controls.
            Dispatcher.Invoke(() =>
            {
                SetStatus(string.Format(LocaleHelper.S("status_connection_lost"), e.Message), FindResource("AccentRedBrush") as System.Windows.Media.Brush);
                Disconnect();
            });
        }

        private void ProcessPacket(ParsedPacket pkt)
        {
            if (pkt.DeviceId != null && pkt.DeviceId.Value != _lastDeviceId)
            {
                _lastDeviceId = pkt.DeviceId.Value;
                MainWindow.Instance?.SetDeviceInfo(string.Format(LocaleHelper.S("label_device_fmt"), _lastDeviceId));
            }

            if (_goFreqMode)
            {
                txtGoFreqRssi.Text = $"RSSI: {pkt.Rssi}";
            }

            // Integer division truncates toward zero: RSSI 130, _varsayilanSinyal 100 and _balance
            // 4 give (130 - 100) / 4 = 7.
            int processed = (pkt.Rssi - _varsayilanSinyal) / _balance;
            AddDataPoint(pkt.Rssi, processed);
        }

        private void AddDataPoint(int rawSinyal, int value)
        {
            _lastRawValue = rawSinyal;
            _lastProcessedValue = value;

            // Only the first packet after construction sets the references by itself; after that
            // only BtnZero_Click moves them.
            if (!_vuBaselineSet)
            {
                _vuBaseline = value;
                _rawBaseline = rawSinyal;
                _vuBaselineSet = true;
            }

            // vuValue feeds only the chart; rawDiff drives the meter and the tone, while the text
            // box shows the raw RSSI itself.
            int vuValue = value - _vuBaseline;
            int rawDiff = rawSinyal - _rawBaseline;

            vuMeter.SetValue(rawDiff);
            txtValue.Text = rawSinyal.ToString();

            int absDiff = Math.Abs(rawDiff);
            // At or below the threshold the tone stops; with a threshold of 0 any nonzero
            // difference sounds.
            if (absDiff > _alertThreshold)
            {
                // Yön bazlı ``İki tonlu dedektör modu``: rawDiff negatif → 0 tarafı
                // = 200 Hz, pozitif → N tarafı = 1200 Hz.
                int diff = absDiff - _alertThreshold;
                // Each step past the threshold moves the pitch 50 Hz from 700 Hz: with threshold
                // 2, rawDiff -7 gives diff 5 and 700 - 250 = 450 Hz, and rawDiff +15 gives diff 13
                // and 700 + 650 = 1350, capped at 1200 Hz.
                int freq = rawDiff < 0
                    ? Math.Max(200, 700 - diff * 50)
                    : Math.Min(1200, 700 + diff * 50);
                _toneService.PlayTone(freq);
            }
            else
            {
                _toneService.StopTone();
            }

            // Pausing freezes only the chart; the meter, the readout and the tone keep updating.
            if (_paused) return;

            chartLive.AddPoint(vuValue);
        }

        private void Send(string cmd)
        {
            // Commands are dropped without notice when there is no open connection.
            if (_btService == null || !_btService.IsConnected) return;
            _btService.Write(Encoding.ASCII.GetBytes(cmd));
        }

        private void Disconnect()
        {
            _btService?.Disconnect();
        }

        private void SetStatus(string text, System.Windows.Media.Brush? color = null)
        {
            txtStatus.Text = text;
            if (color != null) txtStatus.Foreground = color;
            // Mirrors the text to the main window's status bar when a main window exists.
            MainWindow.Instance?.SetStatus(text);
        }

        private void BtnZero_Click(object sender, RoutedEventArgs e)
        {
            // Takes the last received values as the new references, so the meter reads 0 and the
            // chart restarts from the current level; before any packet both references become 0.
            _vuBaseline = _lastProcessedValue;
            _rawBaseline = _lastRawValue;
            _vuBaselineSet = true;
            vuMeter.SetValue(0f);
            txtZeroRef.Text = string.Format(LocaleHelper.S("label_zero_format"), _lastRawValue);
            _toneService.StopTone();
            chartLive.ClearChart();
        }

        private void BtnPauseResume_Click(object sender, RoutedEventArgs e)
        {
            _paused = !_paused;
            txtPauseIcon.Text = _paused ? "▶" : "⏸";
            txtPauseLabel.Text = _paused ? LocaleHelper.S("label_resume") : LocaleHelper.S("label_pause");
        }

        private void BtnMute_Click(object sender, RoutedEventArgs e)
        {
            _toneService.Muted = !_toneService.Muted;
            txtMuteIcon.Text = _toneService.Muted ? "🔇" : "🔊";
            if (_toneService.Muted) _toneService.StopTone();
        }

        private void BtnBalanceMinus_Click(object sender, RoutedEventArgs e)
        {
            if (_alertThreshold > 0)
            {
                _alertThreshold--;
                txtBalance.Text = _alertThreshold.ToString();
            }
        }

        private void BtnBalancePlus_Click(object sender, RoutedEventArgs e)
        {
            if (_alertThreshold < 100)
            {
                _alertThreshold++;
                txtBalance.Text = _alertThreshold.ToString();
            }
        }

        private void BtnGoFreq_Click(object sender, RoutedEventArgs e)
        {
            if (_btService == null || !_btService.IsConnected)
            {
                MessageBox.Show(LocaleHelper.S("msg_not_connected_bt"));
                return;
            }

            // Only whole numbers from 1 to 30000 are accepted; a valid value is saved as
            // gofreq_last, which the constructor shows the next time.
            if (int.TryParse(etGoFreq.Text.Trim(), out int freq) && freq >= 1 && freq <= 30000)
            {
                AppSettings.Set("gofreq_last", freq);
                Send($"F:{freq}\r");
                // Nothing here clears this flag, so from now on every packet updates the RSSI line
                // of the overlay.
                _goFreqMode = true;
                goFreqOverlay.Visibility = Visibility.Visible;
                txtGoFreqBig.Text = $"{freq} kHz";
                txtGoFreqRssi.Text = "RSSI: ---";
            }
            else
            {
                MessageBox.Show(LocaleHelper.S("spectrum_invalid_params"));
            }
        }

        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // The timestamp in the name makes each export a new file in the Documents folder.
                string fileName = $"PowerPulse_RFLive_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                string filePath = System.IO.Path.Combine(folder, fileName);

                // QuestPDF needs a licence type set before a document is generated.
                QuestPDF.Settings.License = LicenseType.Community;
                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(QuestPDF.Helpers.PageSizes.A4.Landscape());
                        page.Margin(20);
                        page.DefaultTextStyle(x => x.FontSize(12));
                        page.Header().Text(LocaleHelper.S("pdf_title_rf_live")).Bold().FontSize(20);
                        page.Content().PaddingVertical(10).Text(text =>
                        {
                            text.Line($"{LocaleHelper.S("label_exported")}: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                            text.Line($"{LocaleHelper.S("label_last_value")}: {_lastRawValue}");
                            // The exported zero reference is the raw RSSI baseline, not the scaled
                            // one.
                            text.Line($"{LocaleHelper.S("label_zero_reference")}: {_rawBaseline}");
                        });
                    });
                }).GeneratePdf(filePath);

                MessageBox.Show(string.Format(LocaleHelper.S("msg_pdf_saved_fmt"), fileName, ""), LocaleHelper.S("dialog_export"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(LocaleHelper.S("msg_pdf_failed_fmt"), ex.Message), LocaleHelper.S("dialog_error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void Dispose()
        {
            // The flag makes repeated calls harmless, since Unloaded and outside callers can both
            // dispose; OnLoaded clears it again.
            if (_disposed) return;
            _disposed = true;
            chartLive.Stop();
            _toneService.Dispose();
            Disconnect();
        }
    }
}
