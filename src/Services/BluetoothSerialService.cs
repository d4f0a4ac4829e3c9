using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace PowerPulseWin.Services;

/// <summary>
/// Bluetooth SPP connection service via 32feet.NET.
/// Uses BluetoothClient.Connect(BluetoothEndPoint) with the SerialPort service UUID.
/// Events raised while no listener is attached are buffered in a queue and
/// replayed when a listener attaches.
/// </summary>
public partial class BluetoothSerialService : IDisposable
{
    /// <summary>
    /// All fields are written from the worker task inside ConnectAsync and read from the caller's
    /// thread; only the queue and the listener are guarded by _lock.
    /// </summary>
    private BluetoothClient? _client;
    private Stream? _stream;
    private ISerialListener? _listener;
    private CancellationTokenSource? _cts;
    private bool _connected;
    private readonly object _lock = new();

    // Event queue for when the UI is not yet attached (post-connect early buffer).
    private readonly System.Collections.Generic.Queue<QueueItem> _queue = new();

    /// <summary>
    /// One queued notification; Data is set only for Read and Error only for ConnectError and
    /// IoError.
    /// </summary>
    private record QueueItem(
        QueueType Type, byte[]? Data = null, Exception? Error = null);

    private enum QueueType { Connect, ConnectError, Read, IoError }

    public bool IsConnected => _connected;

    // ── Helpers ────────────────────────────────────────────────────────

    /// <summary>Normalizes a colon- or dash-delimited MAC address to 12 unseparated, zero-padded digits.</summary>
    private static string NormalizeAddress(string address)
    {
        // "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF"; a shorter string is left-padded, so "1:2"
        // becomes "000000000012".
        return address.Replace(":", "").Replace("-", "").PadLeft(12, '0');
    }

    // ── Connect / Disconnect ──────────────────────────────────────────────

    /// <summary>
    /// Connects asynchronously to a device with the given address string (AA:BB:CC:DD:EE:FF).
    /// Attempts up to 3 times with 800ms delays between them.
    /// </summary>
    public async Task ConnectAsync(string address)
    {
        // A fresh token source per call; the read loop started below observes this token, and
        // Disconnect cancels it.
        _cts = new CancellationTokenSource();

        string normalizedAddress = NormalizeAddress(address);
        await Task.Run(() =>
        {
            Exception? lastError = null;
            // Three attempts with an 800 ms sleep before the second and third, so a full failure
            // waits at least 1.6 s plus the connect timeouts.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0)
                    Thread.Sleep(800);

                try
                {
                    var btAddress = InTheHand.Net.BluetoothAddress.Parse(normalizedAddress);
                    _client = new BluetoothClient();

                    // RFCOMM connection via SPP UUID — 32feet.NET.
                    var endpoint = new BluetoothEndPoint(btAddress, BluetoothService.SerialPort, 0);
                    _client.Connect(endpoint);

                    _stream    = _client.GetStream();
                    _connected = true;
                    // A Disconnect while this attempt was connecting closes the new link too.
                    if (_cts.IsCancellationRequested) { Disconnect(); return; }

                    Notify(new QueueItem(QueueType.Connect),
                        l => Application.Current.Dispatcher.Invoke(l.OnSerialConnect));
                    // Returning here skips the error report below, which runs only after all three
                    // attempts fail.
                    return; // Started successfully
                }
                catch (Exception e)
                {
                    lastError = e;
                    // The failed client is closed and cleared so that the next attempt, or the
                    // final state, holds no half-open socket.
                    try { _client?.Close(); } catch { }
                    _client = null;
                    _stream = null;
                }
            }

            // All 3 attempts failed — report only the last error.
            _connected = false;
            Notify(new QueueItem(QueueType.ConnectError, null, lastError),
                l => Application.Current.Dispatcher.Invoke(() => l.OnSerialConnectError(lastError!)));
        });

        // After the connection is established, launch the read loop on a separate task.
        if (_connected && _stream is not null)
        {
            // The read loop only starts after a successful connect; on failure no loop runs and
            // the error has already been delivered or queued.
            _ = Task.Run(() => ReadLoop(_cts.Token));
        }
    }

    /// <summary>Closes the connection.</summary>
    public void Disconnect()
    {
        // Clearing the flag first makes Write throw at once, even while the stream is still
        // closing.
        _connected = false;
        _cts?.Cancel();
        try { _stream?.Close(); } catch { }
        try { _client?.Close(); } catch { }
        _stream = null;
        _client = null;
    }

    // ── Write ─────────────────────────────────────────────────────────

    /// <summary>Sends raw byte data to the device.</summary>
    public void Write(byte[] data)
    {
        if (!_connected || _stream is null)
            throw new IOException("Not connected");

        // Flush after each write so a short command is sent at once rather than held in a buffer.
        _stream.Write(data, 0, data.Length);
        _stream.Flush();
    }

    /// <summary>Sends an ASCII-encoded command string to the device.</summary>
    public void Write(string text) => Write(Encoding.ASCII.GetBytes(text));

    // ── Listener / Queue ───────────────────────────────────────────────

    /// <summary>
    /// Sets the listener. First, the queued events are replayed,
    /// then the listener remains active for future notifications.
    /// This mechanism means that events that occurred before the UI was ready are not lost.
    /// </summary>
    public void Attach(ISerialListener listener)
    {
        // Replay happens under the lock on the caller's thread, so queued events arrive in their
        // original order before any live event.
        lock (_lock)
        {
            _listener = listener;
            while (_queue.Count > 0)
            {
                var item = _queue.Dequeue();
                switch (item.Type)
                {
                    case QueueType.Connect:      listener.OnSerialConnect();                 break;
                    case QueueType.ConnectError: listener.OnSerialConnectError(item.Error!); break;
                    case QueueType.Read:         listener.OnSerialRead(item.Data!);          break;
                    case QueueType.IoError:      listener.OnSerialIoError(item.Error!);      break;
                }
            }
        }
    }

    /// <summary>
    /// Hands an event to the listener, or queues it while none is attached. The check and the
    /// enqueue share the lock with Attach, so an event cannot slip between a replay and the
    /// listener being set. The listener is called after the lock is released, so a UI thread
    /// waiting in Attach or Detach cannot deadlock with a dispatcher call.
    /// </summary>
    private void Notify(QueueItem item, Action<ISerialListener> deliver)
    {
        ISerialListener? listener;
        lock (_lock)
        {
            listener = _listener;
            if (listener is null)
                _queue.Enqueue(item);
        }
        if (listener is not null)
            deliver(listener);
    }

    /// <summary>Releases the listener.</summary>
    public void Detach() { lock (_lock) { _listener = null; } }

    // ── Paired Device Listing (Static) ─────────────────────────────────────────

    /// <summary>
    /// Lists previously paired Bluetooth devices (name, address) on the system.
    /// Devices named as gradiometers or magnetometers are sorted first, then named
    /// devices by name, then unnamed devices by address.
    /// </summary>
    /// <returns>Pairs in the form "(Name, Address)". Empty list if it cannot be read.</returns>
    public static System.Collections.Generic.List<(string Name, string Address)>
        GetPairedDevices()
    {
        var list = new System.Collections.Generic.List<(string Name, string Address)>();
        try
        {
            using var client = new BluetoothClient();
            foreach (var dev in client.PairedDevices)
            {
                string name = dev.DeviceName ?? "";
                // The address text from the library may lack colons; it is padded to 12 digits and
                // split into six pairs below.
                string addr = dev.DeviceAddress.ToString() ?? "";

                // Convert to colon-separated "AA:BB:CC:DD:EE:FF" format
                if (!addr.Contains(':'))
                {
                    addr = addr.PadLeft(12, '0');
                    addr = string.Join(":", Enumerable.Range(0, 6)
                        .Select(i => addr.Substring(i * 2, 2)));
                }

                list.Add((name, addr));
            }

            // Gradiometer / Magnetometer named devices go first
            list.Sort((a, b) =>
            {
                // Names containing GRADIOMETER or MAGNETOMETER in any case sort ahead of all
                // others.
                bool aGrad = a.Name.Contains("GRADIOMETER", StringComparison.OrdinalIgnoreCase)
                          || a.Name.Contains("MAGNETOMETER", StringComparison.OrdinalIgnoreCase);
                bool bGrad = b.Name.Contains("GRADIOMETER", StringComparison.OrdinalIgnoreCase)
                          || b.Name.Contains("MAGNETOMETER", StringComparison.OrdinalIgnoreCase);
                if (aGrad && !bGrad) return -1;
                if (!aGrad && bGrad) return 1;
                // Continue by name
                bool aNamed = !string.IsNullOrEmpty(a.Name);
                bool bNamed = !string.IsNullOrEmpty(b.Name);
                // Within a group, named devices sort by ordinal name, then unnamed ones by
                // address.
                if (aNamed && bNamed) return string.Compare(a.Name, b.Name, StringComparison.Ordinal);
                if (aNamed) return -1;
                if (bNamed) return  1;
                return string.Compare(a.Address, b.Address, StringComparison.Ordinal);
            });
        }
        catch { }
        // Any failure to read paired devices, such as no adapter, yields the partial or empty list
        // instead of throwing.
        return list;
    }

    public void Dispose() => Disconnect();
}
