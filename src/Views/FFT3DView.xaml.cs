using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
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
                var btTask = _link.ConnectAsync();
                try { await InitWebView(); } catch { /* WebView init must not block BT */ }
                await btTask;
            };
            Unloaded += (_, _) => Dispose();
        }

        private async Task InitWebView()
        {
            var env = await CoreWebView2Environment.CreateAsync();
            await webView.EnsureCoreWebView2Async(env);
            webView.CoreWebView2.Settings.IsScriptEnabled = true;

            string assetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "graphics3d.html");
            if (File.Exists(assetPath))
            {
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping("assets.local", Path.GetDirectoryName(assetPath)!, CoreWebView2HostResourceAccessKind.Allow);
                webView.CoreWebView2.Navigate("https://assets.local/graphics3d.html");
            }
            else
            {
                webView.CoreWebView2.NavigateToString("<html><body style='color:white;background:#080B14'>Chart asset not found</body></html>");
            }

            webView.CoreWebView2.NavigationCompleted += (_, _) => { _chartReady = true; Dispatcher.Invoke(RenderChart); };
        }

        private void OnPacket(ParsedPacket pkt)
        {
            var sweep = _sweep.Add(pkt);
            if (sweep == null || sweep.Count == 0) return;

            var row = sweep.Select(r => r.Value).ToArray();
            // Rows of another length cannot share the surface, so a changed sweep starts it anew.
            if (_rows.Count > 0 && _rows[0].Length != row.Length) _rows.Clear();
            _rows.Add(row);
            if (_rows.Count > MaxRows) _rows.RemoveAt(0);
            RenderChart();
        }

        private async void RenderChart()
        {
            if (!_chartReady || _rows.Count == 0) return;

            int min = _rows.Min(r => r.Min()), max = _rows.Max(r => r.Max());
            string rows = "[" + string.Join(",", _rows.Select(r => "[" + string.Join(",", r) + "]")) + "]";
            string js = $"window.renderAll({rows},{min},{max},'{Constants.StyleValues[0]}','{Constants.Colorscales[0]}',false,false,true,1,[]);";
            await webView.CoreWebView2.ExecuteScriptAsync(js);
        }

        public void Dispose() => _link.Dispose();
    }
}
