/*
 * Runs a grid-sampling view backed by DatabaseHelperProjeler. A project sets an Adim × Sira grid,
 * and its cell values are kept both in the database and in the _data matrix, which a WebView
 * showing graphics3d.html draws through window.renderAll. Bytes from the Bluetooth service are
 * parsed into packets, and each packet becomes a delta against a zeroed baseline on the UI thread.
 * A sample stores that delta in the active cell and steps to the next cell, but only after Zero
 * has been pressed. Loaded connects and Unloaded disconnects, display choices persist in
 * AppSettings, and the grid exports as PDF or CSV.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using PowerPulseWin.Database;
using PowerPulseWin.Helpers;
using PowerPulseWin.Models;
using PowerPulseWin.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PowerPulseWin.Views;

public partial class TerminalView : UserControl, ISerialListener, IDisposable
{
    /// <summary>
    /// Chart style keys passed to the page as the fourth renderAll argument, chosen by _styleIndex;
    /// _styleLabels holds the matching button captions at the same positions, so both arrays must
    /// keep the same length and order.
    /// </summary>
    private static readonly string[] _styles = ["surface_grid", "surface", "terrain", "terrain_grid", "contour", "projections", "glass", "floor_map"];
    private static readonly string[] _styleLabels = ["Grid", "Surface", "Terrain", "Terrain+", "Contour", "Proj", "Glass", "Floor"];
    /// <summary>
    /// Colorscale names, used both as the renderAll argument and as the visible label, chosen by
    /// _colorIndex.
    /// </summary>
    private static readonly string[] _colorscales = ["Rainbow", "Hot", "Viridis", "Cividis", "Earth", "Electric", "Portland", "Blackbody", "Greens", "Blues", "YlOrRd", "RdBu", "Jet", "Picnic"];

    private readonly ProtocolParser _parser = new();
    private BluetoothSerialService? _btService;
    private Proje? _proje;
    /// <summary>
    /// Cell values indexed as [sira][adim], so each inner array is one Sira row with Adim columns;
    /// LoadData rebuilds it and sets [[0]] when no usable project exists.
    /// </summary>
    private int[][] _data = Array.Empty<int[]>();
    private int _aktifAdim, _aktifSira, _sinyal, _varsayilanSinyal, _aktifDeger;
    private bool _reverse, _sifirlandiMi, _tamamlandiMi;
    private string _projeId = "1";
    private int _balance = Constants.DefaultBalance;
    private int _aktifThreshold = Constants.DefaultThreshold;
    private bool _showCellNumbers = true, _showGridLines = true;
    /// <summary>
    /// One-based row-major cell numbers sampled since the last load, sent to the page so those
    /// cells can be marked.
    /// </summary>
    private readonly HashSet<int> _highlightedCells = [];
    private bool _chartReady;
    private bool _disposed;
    /// <summary>
    /// Set while code changes cmbProjects itself, so CmbProjects_SelectionChanged does not
    /// overwrite the edit fields.
    /// </summary>
    private bool _suppressComboEvent;
    /// <summary>
    /// Starts at -1 so the first packet carrying any other device id updates the main window label.
    /// </summary>
    private int _lastDeviceId = -1;
    private bool _goFreqMode;
    private int _styleIndex, _colorIndex;

    public TerminalView()
    {
        InitializeComponent();
        LoadPrefs();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A view shown again opens a new connection, which its next Dispose must close.
        _disposed = false;
        LoadData();
        LoadProjectList();
        SyncToggleStates();

        // The Bluetooth connection is started before the WebView await so both run at once; the
        // empty catch keeps a WebView failure from skipping the await of btTask.
        var btTask = ConnectBluetooth();
        // The callback runs on each completed navigation, sets _chartReady and redraws on the UI
        // thread, so the first render waits for the page rather than for LoadData.
        try { await InitWebView(webView, () => { _chartReady = true; Dispatcher.Invoke(RenderChart); }); } catch { /* WebView init must not block BT */ }
        await btTask;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Dispose();
    }

    /// <summary>
    /// Pushes the field values into the checkboxes and text boxes, since LoadPrefs and LoadData set
    /// only fields and not these controls.
    /// </summary>
    private void SyncToggleStates()
    {
        chkReverse.IsChecked = _reverse;
        chkCellNumbers.IsChecked = _showCellNumbers;
        chkGridLines.IsChecked = _showGridLines;
        txtZeroValue.Text = _varsayilanSinyal.ToString();
        txtThresholdValue.Text = _balance.ToString();
        if (_proje != null)
        {
            txtProjeAdi.Text = _proje.Adi;
            txtAdimlar.Text = _proje.Adim.ToString();
            txtSiralar.Text = _proje.Sira.ToString();
        }
    }

    /// <summary>Loads Assets/graphics3d.html into a chart WebView (FFT3DView's too).</summary>
    internal static async Task InitWebView(Microsoft.Web.WebView2.Wpf.WebView2 webView, Action onNavigated)
    {
        var env = await CoreWebView2Environment.CreateAsync();
        await webView.EnsureCoreWebView2Async(env);
        webView.CoreWebView2.Settings.IsScriptEnabled = true;

        string assetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "graphics3d.html");
        // With the asset present, its folder is mapped to the host name assets.local and loaded
        // over https; without it, a one-line message page is shown, so a missing file appears as
        // text instead of throwing.
        if (File.Exists(assetPath))
        {
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping("assets.local", Path.GetDirectoryName(assetPath)!, CoreWebView2HostResourceAccessKind.Allow);
            webView.CoreWebView2.Navigate("https://assets.local/graphics3d.html");
        }
        else
        {
            webView.CoreWebView2.NavigateToString("<html><body style='color:white;background:#080B14'>Chart asset not found</body></html>");
        }

        webView.CoreWebView2.NavigationCompleted += (_, _) => onNavigated();
    }

    private void LoadData()
    {
        // The project id comes from AppSettings.DefaultProjeId; if that project is gone, the first
        // project in the list is used instead.
        _projeId = AppSettings.DefaultProjeId;
        var db = new DatabaseHelperProjeler();
        _proje = db.GetProje(_projeId);

        if (_proje == null)
        {
            var list = db.GetProjeList();
            if (list.Count > 0)
            {
                _proje = list[0];
                _projeId = _proje.Id;
            }
        }

        if (_proje != null && _proje.Adim > 0 && _proje.Sira > 0)
        {
            _aktifAdim = _proje.AktifAdim;
            _aktifSira = _proje.AktifSira;

            var dataList = db.GetDataList(_projeId);
            int expected = _proje.Adim * _proje.Sira;
            // Each cell has one database row, so a count other than Adim × Sira triggers a
            // rebuild: a 4 × 3 project expects 12 rows, and any other count deletes them, inserts
            // 12 zeros and moves the position back to the first cell.
            if (dataList.Count != expected)
            {
                db.DeleteData(_projeId);
                for (int s = 0; s < _proje.Adim; s++)
                    for (int r = 0; r < _proje.Sira; r++)
                        db.AddData(_projeId, s, r, 0);
                _aktifAdim = 0; _aktifSira = 0;
                dataList = db.GetDataList(_projeId);
            }

            _data = new int[_proje.Sira][];
            for (int i = 0; i < _proje.Sira; i++)
                _data[i] = new int[_proje.Adim];

            // Rows whose Sira or Adim falls outside the grid are skipped, so stray database
            // entries cannot index past _data.
            foreach (var item in dataList)
                if (item.Sira >= 0 && item.Sira < _proje.Sira && item.Adim >= 0 && item.Adim < _proje.Adim)
                    _data[item.Sira][item.Adim] = item.Deger;

            AppSettings.Set("varsayilanProje", _projeId);
            txtProjectName.Text = LocaleHelper.S("label_project") + " " + (_proje.Adi ?? "-");
        }
        else
        {
            // A 1 × 1 zero matrix keeps RenderChart and the exports working when no project has
            // valid dimensions.
            _data = [[0]];
        }

        // Reloading clears the completed flag and the highlights, so a reopened or rebuilt project
        // can be sampled again.
        _tamamlandiMi = false;
        _highlightedCells.Clear();
        UpdateSampleLabel();
    }

    private void LoadProjectList()
    {
        // Replacing ItemsSource and SelectedItem would raise SelectionChanged; the flag makes the
        // handler ignore those changes.
        _suppressComboEvent = true;
        var db = new DatabaseHelperProjeler();
        var list = db.GetProjeList();
        cmbProjects.ItemsSource = list;

        if (_proje != null)
        {
            var found = list.FirstOrDefault(p => p.Id == _projeId);
            if (found != null) cmbProjects.SelectedItem = found;
        }
        _suppressComboEvent = false;
    }

    private async void RenderChart()
    {
        if (!_chartReady || _data.Length == 0) return;

        // Minimum and maximum are taken over every cell, and DefaultIfEmpty gives 0 when the rows
        // are empty, so Max and Min never throw.
        int maxVal = _data.SelectMany(r => r).DefaultIfEmpty(0).Max();
        int minVal = _data.SelectMany(r => r).DefaultIfEmpty(0).Min();

        // The z scale is _aktifThreshold × 0.25 and is formatted with the invariant culture so the
        // decimal point is valid JavaScript; for example 4 gives "1.00" and 1 gives "0.25".
        string scaleJs = (_aktifThreshold * 0.25).ToString("F2", CultureInfo.InvariantCulture);
        string highlightsJs = "[" + string.Join(",", _highlightedCells) + "]";
        string reverseJs = _reverse ? "true" : "false";
        string cellNumJs = _showCellNumbers ? "true" : "false";
        string gridLinesJs = _showGridLines ? "true" : "false";

        // Argument order for renderAll: matrix, min, max, style, colorscale, reverse, cell
        // numbers, grid lines, z scale, highlighted cells.
        string js = $"window.renderAll({MatrixToJson(_data)},{minVal},{maxVal},'{_styles[_styleIndex]}','{_colorscales[_colorIndex]}',{reverseJs},{cellNumJs},{gridLinesJs},{scaleJs},{highlightsJs});";
        await webView.CoreWebView2.ExecuteScriptAsync(js);
    }

    /// <summary>
    /// Builds a JSON array of arrays by hand; for example [[1,2],[3,4]] becomes "[[1,2],[3,4]]".
    /// </summary>
    private static string MatrixToJson(int[][] m)
    {
        var sb = new StringBuilder("[");
        for (int r = 0; r < m.Length; r++)
        {
            if (r > 0) sb.Append(',');
            sb.Append('[');
            sb.Append(string.Join(",", m[r].AsEnumerable()));
            sb.Append(']');
        }
        sb.Append(']');
        return sb.ToString();
    }

    private async Task ConnectBluetooth()
    {
        string addr = AppSettings.DeviceAddress;
        // Without a stored device address no service is created, so _btService stays null and
        // Send, OrnekAl and BtnGoFreq_Click treat the view as not connected.
        if (string.IsNullOrEmpty(addr))
        {
            SetStatus(LocaleHelper.S("status_device_not_selected"));
            return;
        }
        try
        {
            SetStatus(LocaleHelper.S("status_connecting"));
            _btService = new BluetoothSerialService();
            // Attaches this view before connecting so the service can report connect, read and
            // error events back through the ISerialListener methods.
            _btService.Attach(this);
            await _btService.ConnectAsync(addr);
        }
        catch (Exception ex) { OnSerialConnectError(ex); }
    }

    public void OnSerialConnect()
    {
        // The listener callbacks may arrive off the UI thread, so each one touches controls only
        // inside Dispatcher.Invoke.
        Dispatcher.Invoke(() =>
        {
            SetStatus(LocaleHelper.S("status_connected"));
            // Sends two ASCII commands once the link is up, each ending in a carriage return like
            // every command passed to Send.
            Send("G\r");
            Send("I?\r");
        });
    }

    public void OnSerialConnectError(Exception e)
    {
        Dispatcher.Invoke(() =>
        {
            SetStatus(string.Format(LocaleHelper.S("status_connection_failed"), e.Message));
        });
    }

    public void OnSerialRead(byte[] data)
    {
        // Bytes are fed into the parser, and the loop then takes every complete packet now
        // buffered, so one read can yield zero, one or several packets; scan-end packets are
        // skipped.
        _parser.Feed(data);
        for (ParsedPacket? pkt = _parser.TryParseNext(); pkt != null; pkt = _parser.TryParseNext())
        {
            if (pkt.IsScanEnd) continue;
            // Gives the lambda its own copy of the loop variable, which is reassigned on each
            // pass.
            var capturedPkt = pkt;
            Dispatcher.Invoke(() => { ProcessPacket(capturedPkt); });
        }
    }

    public void OnSerialIoError(Exception e)
    {
        Dispatcher.Invoke(() => SetStatus(string.Format(LocaleHelper.S("status_connection_lost"), e.Message)));
    }

    private void ProcessPacket(ParsedPacket pkt)
    {
        if (pkt.DeviceId.HasValue && pkt.DeviceId.Value != _lastDeviceId)
        {
            _lastDeviceId = pkt.DeviceId.Value;
            MainWindow.Instance?.SetDeviceInfo(string.Format(LocaleHelper.S("label_device_fmt"), _lastDeviceId));
        }

        _sinyal = pkt.Rssi;
        // The delta is the signal above the zeroed baseline divided by _balance using integer
        // division, which truncates toward zero: signal 120, baseline 100 and balance 5 give 4,
        // while a difference of -7 gives -1 and a difference of 4 gives 0.
        _aktifDeger = (_sinyal - _varsayilanSinyal) / _balance;
        txtSignalValue.Text = _sinyal.ToString();
        txtDeltaValue.Text = $"Δ {_aktifDeger}";

        // delta cell rengi
        if (_aktifDeger >= 1)
            txtDeltaValue.Foreground = _reverse
                ? new SolidColorBrush(Color.FromRgb(0x4F, 0x8C, 0xFF))
                : new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x6A));
        else if (_aktifDeger <= -1)
            txtDeltaValue.Foreground = _reverse
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x6A))
                : new SolidColorBrush(Color.FromRgb(0x4F, 0x8C, 0xFF));
        else
            txtDeltaValue.Foreground = new SolidColorBrush(Colors.White);

        // While the Go Freq overlay is open, every packet also updates its large readout.
        if (_goFreqMode)
            txtGoFreqRssiBig.Text = $"RSSI: {_sinyal}";
    }

    private void Send(string cmd)
    {
        // Commands are dropped silently when there is no service or no open connection.
        if (_btService == null || !_btService.IsConnected) return;
        _btService.Write(Encoding.ASCII.GetBytes(cmd));
    }

    private void SetStatus(string text)
    {
        txtStatus.Text = text;
        MainWindow.Instance?.SetStatus(text);
    }

    private void LoadPrefs()
    {
        _aktifThreshold = AppSettings.Threshold;
        _balance = AppSettings.Balance;
        _varsayilanSinyal = AppSettings.GetInt("varsayilanSinyal", 0);
        _reverse = AppSettings.GetBool("reverse");
        _showCellNumbers = !AppSettings.GetBool("cellNumbersOff");
        _showGridLines = !AppSettings.GetBool("gridLinesOff");
        _styleIndex = AppSettings.GetInt("rf3d_styleIndex", 0);
        _colorIndex = AppSettings.GetInt("rf3d_colorIndex", 0);
        // Stored indices at or beyond the array length fall back to 0, so a shorter style or
        // colorscale list cannot index out of range.
        if (_styleIndex >= _styles.Length) _styleIndex = 0;
        if (_colorIndex >= _colorscales.Length) _colorIndex = 0;
        txtStyleLabel.Text = _styleLabels[_styleIndex];
        txtColorLabel.Text = _colorscales[_colorIndex];
    }

    private void UpdateSampleLabel()
    {
        if (txtSampleInfo != null && _proje != null)
        {
            // Shows the position one-based, so the first cell reads [1,1]; the fallback format is
            // used when no localized string is returned.
            string label = LocaleHelper.S("label_pick_sample") ?? "Sample [{0},{1}]";
            txtSampleInfo.Text = string.Format(label, _aktifAdim + 1, _aktifSira + 1);
        }
        else if (txtSampleInfo != null)
        {
            txtSampleInfo.Text = LocaleHelper.S("label_pick_sample") ?? "Click to sample";
        }
    }

    private Storyboard? _spinnerStoryboard;

    private void ShowLoading(string message, string detail = "")
    {
        txtLoadingMessage.Text = message;
        txtLoadingDetail.Text = detail;
        loadingOverlay.Visibility = Visibility.Visible;

        // The storyboard is built once, and the target name is registered in the spinner's name
        // scope so SetTargetName can resolve the rotation transform.
        if (_spinnerStoryboard == null)
        {
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever };
            _spinnerStoryboard = new Storyboard();
            _spinnerStoryboard.Children.Add(anim);
            Storyboard.SetTargetName(anim, "spinnerRotation");
            Storyboard.SetTargetProperty(anim, new PropertyPath(RotateTransform.AngleProperty));
            spinner.RegisterName("spinnerRotation", spinnerRotation);
        }
        // Starting it as controllable is what lets HideLoading stop it later with Stop(spinner).
        _spinnerStoryboard.Begin(spinner, true);
    }

    private void HideLoading()
    {
        _spinnerStoryboard?.Stop(spinner);
        loadingOverlay.Visibility = Visibility.Collapsed;
    }

    // === Project actions ===
    private void CmbProjects_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only fills the edit fields from the selected project; nothing is loaded until Open or
        // Save is pressed.
        if (_suppressComboEvent) return;
        if (cmbProjects.SelectedItem is Proje selected)
        {
            txtProjeAdi.Text = selected.Adi;
            txtAdimlar.Text = selected.Adim.ToString();
            txtSiralar.Text = selected.Sira.ToString();
        }
    }

    private async void BtnKaydet_Click(object sender, RoutedEventArgs e)
    {
        string name = txtProjeAdi.Text.Trim();
        if (string.IsNullOrEmpty(name)) { MessageBox.Show(LocaleHelper.S("msg_enter_project_name"), LocaleHelper.S("dialog_warning"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!int.TryParse(txtAdimlar.Text.Trim(), out int adim) || adim < 1) { MessageBox.Show(LocaleHelper.S("msg_enter_valid_steps"), LocaleHelper.S("dialog_warning"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!int.TryParse(txtSiralar.Text.Trim(), out int sira) || sira < 1) { MessageBox.Show(LocaleHelper.S("msg_enter_valid_rows"), LocaleHelper.S("dialog_warning"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        ShowLoading(LocaleHelper.S("msg_saving_project"), $"{name} ({adim}×{sira})");
        await Task.Run(() =>
        {
            var db = new DatabaseHelperProjeler();
            // The combo is read through the Dispatcher because this code runs on a worker thread.
            // If the selected project is the one already loaded, it is updated in place and its
            // cells are rebuilt as zeros at the new size; otherwise, including after New clears
            // the selection, a new project is created.
            if (_proje != null && Dispatcher.Invoke(() => cmbProjects.SelectedItem as Proje)?.Id == _projeId)
            {
                _proje.Adi = name; _proje.Adim = adim; _proje.Sira = sira;
                db.UpdateProjeInfo(_proje);
                db.DeleteData(_projeId);
                // Rows are inserted for every (s, r) pair, so a 10 × 10 project gets 100
                // zero-valued rows.
                for (int s = 0; s < adim; s++)
                    for (int r = 0; r < sira; r++)
                        db.AddData(_projeId, s, r, 0);
                _proje.AktifAdim = 0; _proje.AktifSira = 0;
                db.UpdateProje(_proje);
            }
            else
            {
                string newId = db.AddProjeAndGetId(name, adim, sira);
                _projeId = newId;
                // The new id is stored under varsayilanProje before LoadData, which picks its
                // project through AppSettings.DefaultProjeId.
                AppSettings.Set("varsayilanProje", _projeId);
                for (int s = 0; s < adim; s++)
                    for (int r = 0; r < sira; r++)
                        db.AddData(_projeId, s, r, 0);
            }
        });

        // After the worker finishes, the view clears its highlights and zero state and then
        // reloads, so the new grid must be zeroed again before sampling.
        _highlightedCells.Clear();
        _sifirlandiMi = false;
        LoadData();
        LoadProjectList();
        RenderChart();
        HideLoading();
        SetStatus(string.Format(LocaleHelper.S("msg_project_saved_fmt"), name));
    }

    private async void BtnSil_Click(object sender, RoutedEventArgs e)
    {
        if (_proje == null) return;
        if (MessageBox.Show(LocaleHelper.S("msg_all_deleted_confirm") ?? "Tüm veriler silinecek. Emin misiniz?", LocaleHelper.S("msg_all_deleted_title") ?? "Sil",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        ShowLoading(LocaleHelper.S("msg_deleting_data"), _proje.Adi);
        // Dimensions and id are copied into locals before Task.Run, so the worker uses the values
        // from the moment of confirmation.
        int adim = _proje.Adim, sira = _proje.Sira;
        string projeId = _projeId;
        await Task.Run(() =>
        {
            var db = new DatabaseHelperProjeler();
            db.DeleteData(projeId);
            for (int s = 0; s < adim; s++)
                for (int r = 0; r < sira; r++)
                    db.AddData(projeId, s, r, 0);
        });
        // The position goes back to the first cell and is saved before LoadData, which reads
        // AktifAdim and AktifSira from the database.
        _proje.AktifSira = 0; _proje.AktifAdim = 0;
        _highlightedCells.Clear();
        new DatabaseHelperProjeler().UpdateProje(_proje);
        _sifirlandiMi = false;
        LoadData();
        RenderChart();
        UpdateSampleLabel();
        btnZero.Visibility = Visibility.Visible;
        HideLoading();
        SetStatus(LocaleHelper.S("msg_data_deleted"));
    }

    private async void BtnAc_Click(object sender, RoutedEventArgs e)
    {
        if (cmbProjects.SelectedItem is not Proje selected)
        {
            MessageBox.Show(LocaleHelper.S("msg_select_from_list"), LocaleHelper.S("dialog_warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ShowLoading(LocaleHelper.S("msg_opening_project"), $"{selected.Adi} ({selected.Adim}×{selected.Sira})");
        _projeId = selected.Id;
        AppSettings.Set("varsayilanProje", _projeId);
        _highlightedCells.Clear();
        _sifirlandiMi = false;
        // The short delay yields to the dispatcher so the loading overlay can draw before the
        // synchronous reload.
        await Task.Delay(50);
        LoadData();
        LoadProjectList();
        RenderChart();
        SyncToggleStates();
        HideLoading();
        SetStatus($"📂 \"{selected.Adi}\" açıldı");
    }

    private void BtnYeni_Click(object sender, RoutedEventArgs e)
    {
        // Selection is cleared under suppression, which leaves the fields empty and makes the next
        // Save take the new-project branch.
        _suppressComboEvent = true;
        cmbProjects.SelectedItem = null;
        _suppressComboEvent = false;
        txtProjeAdi.Text = "";
        txtAdimlar.Text = "10";
        txtSiralar.Text = "10";
        txtProjeAdi.Focus();
    }

    // === Sampling ===
    private void BtnOrnekAl_Click(object sender, RoutedEventArgs e) => OrnekAl();
    private void SignalDisplay_Click(object sender, MouseButtonEventArgs e) => OrnekAl();

    private void OrnekAl()
    {
        // Checks run in this order: a loaded project, not completed, connected, and zeroed; the
        // first failing check shows its message and stops.
        if (_proje == null) return;
        if (_tamamlandiMi) { MessageBox.Show(LocaleHelper.S("msg_project_completed") ?? "Proje tamamlandı."); return; }
        if (_btService == null || !_btService.IsConnected) { MessageBox.Show(LocaleHelper.S("msg_not_connected_bt") ?? "Bluetooth bağlı değil."); return; }
        if (!_sifirlandiMi) { MessageBox.Show(LocaleHelper.S("msg_reset_first") ?? "Önce ZERO ile sıfırlayın."); return; }

        var db = new DatabaseHelperProjeler();
        // The database is written before the in-memory matrix, and both use the current delta from
        // the latest packet.
        db.UpdateData(_projeId, _aktifAdim, _aktifSira, _aktifDeger);
        _data[_aktifSira][_aktifAdim] = _aktifDeger;

        // One-based row-major cell number: with Adim 10, sira 2 and adim 3 it is 2 × 10 + 3 + 1 =
        // 24.
        int pos = _aktifSira * _proje.Adim + _aktifAdim + 1;
        _highlightedCells.Add(pos);
        // The end check is taken before Sonraki, because Sonraki does not move past the last cell;
        // only then is the project marked complete, which blocks further samples until a reload.
        bool sonNokta = _aktifAdim == _proje.Adim - 1 && _aktifSira == _proje.Sira - 1;
        RenderChart();
        Sonraki();

        if (sonNokta)
            _tamamlandiMi = true;
    }

    private void BtnOnceki_Click(object sender, RoutedEventArgs e)
    {
        if (_proje == null) return;
        Onceki();
    }

    private void BtnSonraki_Click(object sender, RoutedEventArgs e)
    {
        if (_proje == null) return;
        // Stops at the last cell with a message; Sonraki repeats this check for its other caller.
        if (_aktifAdim == _proje.Adim - 1 && _aktifSira == _proje.Sira - 1)
        {
            MessageBox.Show(LocaleHelper.S("msg_endpoint_reached") ?? "Son noktaya ulaşıldı.");
            return;
        }
        Sonraki();
    }

    /// <summary>
    /// Steps back one cell in row-major order, wrapping from the first column to the last column of
    /// the previous row; it does nothing at [0,0], and its caller has already checked _proje.
    /// </summary>
    private void Onceki()
    {
        if (_aktifAdim == 0 && _aktifSira == 0) return;
        if (_aktifAdim == 0) { _aktifAdim = _proje!.Adim - 1; _aktifSira--; }
        else _aktifAdim--;
        UpdateProje();
        UpdateSampleLabel();
    }

    private void Sonraki()
    {
        if (_proje == null) return;
        if (_aktifAdim == _proje.Adim - 1 && _aktifSira == _proje.Sira - 1) return;
        // At the last column it wraps to column 0 of the next row: with Adim 10, going from adim 9
        // and sira 0 lands on adim 0 and sira 1.
        if (_aktifAdim == _proje.Adim - 1) { _aktifAdim = 0; _aktifSira++; }
        else _aktifAdim++;
        UpdateProje();
        UpdateSampleLabel();
    }

    private void BtnZero_Click(object sender, RoutedEventArgs e)
    {
        // The current signal becomes the baseline for all later deltas and is saved. The z scale
        // is reset to 1, which takes effect on the next render.
        _varsayilanSinyal = _sinyal;
        _sifirlandiMi = true;
        _aktifThreshold = 1;
        txtScaleValue.Text = "1";
        txtZeroValue.Text = _varsayilanSinyal.ToString();
        AppSettings.Set("varsayilanSinyal", _varsayilanSinyal);
    }

    /// <summary>
    /// Saves the position after every move, so LoadData resumes from the same cell when the project
    /// is reopened.
    /// </summary>
    private void UpdateProje()
    {
        if (_proje == null) return;
        _proje.AktifAdim = _aktifAdim;
        _proje.AktifSira = _aktifSira;
        new DatabaseHelperProjeler().UpdateProje(_proje);
    }

    // === Settings ===
    private void ChkReverse_Click(object sender, RoutedEventArgs e)
    {
        _reverse = chkReverse.IsChecked == true;
        AppSettings.Set("reverse", _reverse);
        RenderChart();
    }

    private void ChkCellNumbers_Click(object sender, RoutedEventArgs e)
    {
        _showCellNumbers = chkCellNumbers.IsChecked == true;
        // Stored as an "off" flag that LoadPrefs negates on load.
        AppSettings.Set("cellNumbersOff", !_showCellNumbers);
        RenderChart();
    }

    private void ChkGridLines_Click(object sender, RoutedEventArgs e)
    {
        _showGridLines = chkGridLines.IsChecked == true;
        AppSettings.Set("gridLinesOff", !_showGridLines);
        RenderChart();
    }

    /// <summary>
    /// Changes only the z scale, which ApplyZScale sends on its own without re-sending the matrix;
    /// the down button stops at 1.
    /// </summary>
    private void BtnScaleUp_Click(object sender, RoutedEventArgs e)
    {
        _aktifThreshold++;
        txtScaleValue.Text = _aktifThreshold.ToString();
        ApplyZScale();
    }

    private void BtnScaleDown_Click(object sender, RoutedEventArgs e)
    {
        if (_aktifThreshold <= 1) return;
        _aktifThreshold--;
        txtScaleValue.Text = _aktifThreshold.ToString();
        ApplyZScale();
    }

    private void BtnThresholdUp_Click(object sender, RoutedEventArgs e)
    {
        // Adjusts _balance, the divisor in the delta calculation, and saves it at once; the down
        // button stops at 1, so the buttons never take it to zero.
        _balance++;
        txtThresholdValue.Text = _balance.ToString();
        AppSettings.Balance = _balance;
    }

    private void BtnThresholdDown_Click(object sender, RoutedEventArgs e)
    {
        if (_balance <= 1) return;
        _balance--;
        txtThresholdValue.Text = _balance.ToString();
        AppSettings.Balance = _balance;
    }

    private async void ApplyZScale()
    {
        // Does nothing before the page has loaded, because RenderChart will then send the current
        // scale itself.
        if (!_chartReady) return;
        string scaleVal = (_aktifThreshold * 0.25).ToString("F2", CultureInfo.InvariantCulture);
        await webView.CoreWebView2.ExecuteScriptAsync($"window.setZScale({scaleVal});");
    }

    // === Go Freq ===
    private void BtnGoFreq_Click(object sender, RoutedEventArgs e)
    {
        if (_btService == null || !_btService.IsConnected)
        {
            MessageBox.Show(LocaleHelper.S("msg_not_connected_bt") ?? "Bluetooth bağlı değil.");
            return;
        }
        // Accepts whole numbers from 1 to 30000; for example 1500 is sent as "F:1500\r".
        if (!int.TryParse(etGoFreqInput.Text.Trim(), out int f) || f < 1 || f > 30000)
        {
            MessageBox.Show(LocaleHelper.S("spectrum_invalid_params") ?? "Geçersiz frekans (1-30000).");
            return;
        }
        AppSettings.Set("rf3d_gofreq_last", f);
        Send($"F:{f}\r");
        _goFreqMode = true;
        goFreqOverlay.Visibility = Visibility.Visible;
        txtGoFreqBig.Text = $"{f} kHz";
        txtGoFreqRssiBig.Text = "RSSI: ---";
    }

    private void GoFreqOverlay_Close(object sender, MouseButtonEventArgs e) => CloseGoFreq();
    private void GoFreqOverlay_CloseBtn(object sender, RoutedEventArgs e) => CloseGoFreq();
    private void CloseGoFreq()
    {
        _goFreqMode = false;
        goFreqOverlay.Visibility = Visibility.Collapsed;
    }

    // === Style/Colorscale ===
    private void BtnStyle_Click(object sender, RoutedEventArgs e)
    {
        // Cycles through the eight styles, wrapping from the last index back to 0.
        _styleIndex = (_styleIndex + 1) % _styles.Length;
        txtStyleLabel.Text = _styleLabels[_styleIndex];
        AppSettings.Set("rf3d_styleIndex", _styleIndex);
        RenderChart();
    }

    private void BtnColorscale_Click(object sender, RoutedEventArgs e)
    {
        _colorIndex = (_colorIndex + 1) % _colorscales.Length;
        txtColorLabel.Text = _colorscales[_colorIndex];
        AppSettings.Set("rf3d_colorIndex", _colorIndex);
        RenderChart();
    }

    // === Export ===
    private async void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ShowLoading(LocaleHelper.S("msg_please_wait"));
            byte[]? chartImage = null;
            // The chart is captured as PNG on the UI thread, and every value the PDF needs is
            // copied into locals, so the worker thread reads no controls or fields.
            if (webView.CoreWebView2 != null)
            {
                using var ms = new MemoryStream();
                await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                chartImage = ms.ToArray();
            }
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string fn = $"PowerPulse_RF3D_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            string fullPath = Path.Combine(dir, fn);
            string projeName = _proje?.Adi ?? "-";
            int adim = _proje?.Adim ?? 0;
            int sira = _proje?.Sira ?? 0;
            string pos = $"[{_aktifAdim + 1},{_aktifSira + 1}]";
            int scale = _aktifThreshold;
            int thresh = _balance;
            var now = DateTime.Now;

            await Task.Run(() =>
            {
                // The license type is set before Document.Create, inside the worker, before any
                // PDF is generated.
                QuestPDF.Settings.License = LicenseType.Community;
                Document.Create(container =>
                {
                    container.Page(p =>
                    {
                        p.Size(PageSizes.A4.Landscape());
                        p.Margin(20, Unit.Point);
                        p.DefaultTextStyle(x => x.FontSize(12));

                        p.Header().Column(col =>
                        {
                            col.Item().Text("Power Pulse — RF 3D").FontSize(22).Bold();
                            col.Item().PaddingTop(4, Unit.Point).Text(t =>
                            {
                                t.Span($"{LocaleHelper.S("terminal_project")}: {projeName}  |  Grid: {adim}×{sira}  |  ").FontSize(11);
                                t.Span($"{LocaleHelper.S("label_position")}: {pos}  |  Scale: {scale}  |  Threshold: {thresh}").FontSize(11);
                            });
                            col.Item().PaddingTop(2, Unit.Point).Text($"{now:yyyy-MM-dd HH:mm:ss}").FontSize(10).FontColor("#888888");
                        });

                        p.Content().PaddingVertical(10, Unit.Point).Column(col =>
                        {
                            // A capture of 100 bytes or fewer is treated as failed, and a red
                            // message is printed in place of the image.
                            if (chartImage != null && chartImage.Length > 100)
                                col.Item().Image(chartImage).FitWidth();
                            else
                                col.Item().PaddingVertical(20, Unit.Point).Text(LocaleHelper.S("msg_chart_capture_failed"))
                                    .FontSize(14).FontColor("#FF4D6A");
                        });
                    });
                }).GeneratePdf(fullPath);
            });

            HideLoading();
            MessageBox.Show(string.Format(LocaleHelper.S("msg_pdf_saved_fmt"), fn, dir), LocaleHelper.S("dialog_export"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            HideLoading();
            MessageBox.Show(string.Format(LocaleHelper.S("msg_pdf_failed_fmt"), ex.Message), LocaleHelper.S("dialog_error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Export needs at least one cell; the column count comes from the first row.
            if (_data.Length == 0 || _data[0].Length == 0)
            {
                MessageBox.Show(LocaleHelper.S("msg_no_data_export"), "CSV", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Characters invalid in file names become separators; for example "a/b" becomes "a_b".
            string safeName = string.Join("_", (_proje?.Adi ?? "PowerPulse").Split(Path.GetInvalidFileNameChars()));
            string fn = $"{safeName}_RF3D_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            string fullPath = Path.Combine(dir, fn);

            int rows = _data.Length;
            int cols = _data[0].Length;

            // Writes one X,Y,Z line per cell, with X the one-based column and Y the one-based row,
            // so a 2 × 3 matrix gives a header and six lines.
            using var sw = new StreamWriter(fullPath, false, Encoding.UTF8);
            sw.WriteLine("X,Y,Z");
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    sw.WriteLine($"{c + 1},{r + 1},{_data[r][c]}");

            MessageBox.Show(string.Format(LocaleHelper.S("msg_csv_saved_fmt"), fn, dir), LocaleHelper.S("dialog_export"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(string.Format(LocaleHelper.S("msg_csv_failed_fmt"), ex.Message), LocaleHelper.S("dialog_error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // === Cleanup ===
    public void Dispose()
    {
        // Dispose can be reached more than once, since Unloaded can fire repeatedly. The flag
        // makes the disconnect happen only once per load.
        if (_disposed) return;
        _disposed = true;
        _btService?.Disconnect();
    }
}
