using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PowerPulseWin.Helpers;
using PowerPulseWin.Services;

namespace PowerPulseWin.Views;

/// <summary>
/// The device link of the live views, as MagneticLiveView keeps it: connects to the saved device,
/// asks it to stream ("G", "I?"), shows the connection state and errors in the status, labels a
/// changed device id and hands every parsed packet to the view on the UI thread.
/// </summary>
public sealed class DeviceLink : ISerialListener, IDisposable
{
    private readonly ProtocolParser _parser = new();
    private readonly TextBlock _status;
    private readonly Action<ParsedPacket> _onPacket;
    private BluetoothSerialService? _btService;
    private int _lastDeviceId = -1;

    public DeviceLink(TextBlock status, Action<ParsedPacket> onPacket)
    {
        _status = status;
        _onPacket = onPacket;
    }

    public async Task ConnectAsync()
    {
        string? address = AppSettings.DeviceAddress;
        if (string.IsNullOrEmpty(address))
        {
            SetStatus(LocaleHelper.S("status_device_not_selected"));
            return;
        }

        try
        {
            SetStatus(LocaleHelper.S("status_connecting"));
            _btService = new BluetoothSerialService();
            _btService.Attach(this);
            await _btService.ConnectAsync(address);
        }
        catch (Exception ex)
        {
            OnSerialConnectError(ex);
        }
    }

    public void OnSerialConnect()
    {
        _status.Dispatcher.Invoke(() =>
        {
            SetStatus(LocaleHelper.S("status_connected"), "AccentGreenBrush");
            Send("G\r");
            Send("I?\r");
        });
    }

    public void OnSerialConnectError(Exception e)
    {
        _status.Dispatcher.Invoke(() =>
        {
            SetStatus(LocaleHelper.S("status_connection_failed", e.Message), "AccentRedBrush");
            Dispose();
        });
    }

    public void OnSerialRead(byte[] data)
    {
        _parser.Feed(data);
        for (ParsedPacket? pkt = _parser.TryParseNext(); pkt != null; pkt = _parser.TryParseNext())
        {
            var capturedPkt = pkt;
            // Invoke blocks the reader until the packet is handled, so packets reach the view in order.
            _status.Dispatcher.Invoke(() => ProcessPacket(capturedPkt));
        }
    }

    public void OnSerialIoError(Exception e)
    {
        _status.Dispatcher.Invoke(() =>
        {
            SetStatus(LocaleHelper.S("status_connection_lost", e.Message), "AccentRedBrush");
            Dispose();
        });
    }

    private void ProcessPacket(ParsedPacket pkt)
    {
        if (pkt.DeviceId != null && pkt.DeviceId.Value != _lastDeviceId)
        {
            _lastDeviceId = pkt.DeviceId.Value;
            MainWindow.Instance?.SetDeviceInfo(LocaleHelper.S("label_device_fmt", _lastDeviceId));
        }
        _onPacket(pkt);
    }

    private void Send(string cmd)
    {
        if (_btService == null || !_btService.IsConnected) return;
        _btService.Write(Encoding.ASCII.GetBytes(cmd));
    }

    private void SetStatus(string text, string? brushKey = null)
    {
        _status.Text = text;
        if (brushKey != null) _status.Foreground = (Brush)Application.Current.FindResource(brushKey);
        MainWindow.Instance?.SetStatus(text);
    }

    public void Dispose() => _btService?.Disconnect();
}
