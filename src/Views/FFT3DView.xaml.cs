using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using PowerPulseWin.Helpers;

namespace PowerPulseWin.Views
{
    /// <summary>
    /// Turns each completed device sweep into one row (RSSI in ascending frequency) and draws the
    /// latest rows as a 3D surface.
    /// </summary>
    public partial class FFT3DView : UserControl, IDisposable
    {
        private const int MaxRows = 30;

        private readonly DeviceLink _link;
        private readonly SpectrumSweep _sweep = new();
        private readonly List<int[]> _rows = new();
        private bool _chartReady;

        public FFT3DView()
        {
            InitializeComponent();
            _link = new DeviceLink(txtStatus, OnPacket);
            Loaded += async (_, _) =>
            {
                // The Bluetooth connect starts before the WebView is awaited, so both run
                // together, and a failed WebView init, which is swallowed, still lets the
                // connection finish.
                var btTask = _link.ConnectAsync();
                // Dispatcher.Invoke runs RenderChart on the UI thread whichever thread makes the
                // ready callback.
                try { await TerminalView.InitWebView(webView, () => { _chartReady = true; Dispatcher.Invoke(RenderChart); }); } catch { /* WebView init must not block BT */ }
                await btTask;
            };
            Unloaded += (_, _) => Dispose();
        }

        private void OnPacket(ParsedPacket pkt)
        {
            var sweep = _sweep.Add(pkt);
            if (sweep == null || sweep.Count == 0) return;

            var row = sweep.Select(r => r.Value).ToArray();
            // Rows of another length cannot share the surface, so a changed sweep starts it anew.
            if (_rows.Count > 0 && _rows[0].Length != row.Length) _rows.Clear();
            _rows.Add(row);
            // Only the latest MaxRows (30) rows are kept, the oldest dropped first.
            if (_rows.Count > MaxRows) _rows.RemoveAt(0);
            RenderChart();
        }

        private async void RenderChart()
        {
            // Rows that arrive before the WebView is ready are kept and drawn when its callback
            // fires.
            if (!_chartReady || _rows.Count == 0) return;

            // One min and max over all rows, so every row of the surface shares one scale.
            int min = _rows.Min(r => r.Min()), max = _rows.Max(r => r.Max());
            string rows = "[" + string.Join(",", _rows.Select(r => "[" + string.Join(",", r) + "]")) + "]";
            string js = $"window.renderAll({rows},{min},{max},'{Constants.StyleValues[0]}','{Constants.Colorscales[0]}',false,false,true,1,[]);";
            await webView.CoreWebView2.ExecuteScriptAsync(js);
        }

        public void Dispose() => _link.Dispose();
    }
}
