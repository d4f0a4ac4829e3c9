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
                Notify(new QueueItem(QueueType.Read, data), l => l.OnSerialRead(data));
            }
        }
        catch (Exception e) when (!token.IsCancellationRequested)
        {
            _connected = false;
            Notify(new QueueItem(QueueType.IoError, null, e), l => l.OnSerialIoError(e));
        }
    }
}
