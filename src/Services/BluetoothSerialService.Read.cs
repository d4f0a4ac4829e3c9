using System;
using System.IO;
using System.Threading;

namespace PowerPulseWin.Services;

public partial class BluetoothSerialService
{
    /// <summary>
    /// Reads the open stream until the token is cancelled. Each chunk is handed to the listener on
    /// this reading thread (the views marshal to the UI themselves), or queued while none is
    /// attached. End of stream or a read error, other than one caused by cancelling, ends the
    /// connection and is reported the same way.
    /// </summary>
    private void ReadLoop(CancellationToken token)
    {
        var stream = _stream;
        if (stream is null) return;
        var buffer = new byte[1024];
        try
        {
            while (!token.IsCancellationRequested)
            {
                int count = stream.Read(buffer, 0, buffer.Length);
                if (count <= 0) throw new EndOfStreamException();
                var data = buffer[..count];
                lock (_lock)
                {
                    if (_listener is not null)
                        _listener.OnSerialRead(data);
                    else
                        _queue.Enqueue(new QueueItem(QueueType.Read, data));
                }
            }
        }
        catch (Exception e) when (!token.IsCancellationRequested)
        {
            _connected = false;
            lock (_lock)
            {
                if (_listener is not null)
                    _listener.OnSerialIoError(e);
                else
                    _queue.Enqueue(new QueueItem(QueueType.IoError, null, e));
            }
        }
    }
}
