using System;
using System.Windows;
using System.Windows.Controls;
using PowerPulseWin.Helpers;

namespace PowerPulseWin.Views
{
    /// <summary>
    /// Shows the latest reading large: its frequency, its RSSI and the RSSI's difference from a
    /// zero reference that the ZERO button takes.
    /// </summary>
    public partial class FrqOhmTerraView : UserControl, IDisposable
    {
        private readonly DeviceLink _link;
        private int _lastRssi;
        private int _zeroRssi;

        public FrqOhmTerraView()
        {
            InitializeComponent();
            txtZeroValue.Text = LocaleHelper.S("label_zero_format", _zeroRssi);
            _link = new DeviceLink(txtStatus, OnPacket);
            Loaded += async (_, _) => await _link.ConnectAsync();
            Unloaded += (_, _) => Dispose();
        }

        private void OnPacket(ParsedPacket pkt)
        {
            // Scan-end markers carry no reading.
            if (pkt.IsScanEnd) return;
            _lastRssi = pkt.Rssi;
            txtFreq.Text = $"{pkt.Frequency} kHz";
            txtRssi.Text = $"RSSI: {pkt.Rssi}";
            txtDelta.Text = $"Δ {pkt.Rssi - _zeroRssi}";
        }

        private void BtnZero_Click(object sender, RoutedEventArgs e)
        {
            _zeroRssi = _lastRssi;
            txtZeroValue.Text = LocaleHelper.S("label_zero_format", _zeroRssi);
            txtDelta.Text = "Δ 0";
        }

        public void Dispose() => _link.Dispose();
    }
}
