using System;
using System.Threading;

/// <summary>
/// Moves Ethernet frames between the virtual adapter and the session: a reader thread hands each
/// frame read from the adapter to the outbound handler given to Start, and Write writes a frame to
/// it. Stop stops the reader before the adapter closes; Join waits for it after.
/// </summary>
internal sealed class PayloadPipe
{
    private readonly DeviceHandle device;
    private volatile bool running;
    private Thread reader;

    public PayloadPipe(DeviceHandle device)
    {
        this.device = device;
    }

    /// <summary>Starts reading the adapter; each frame goes to onFrame with its length.</summary>
    public void Start(Action<byte[], int> onFrame)
    {
        running = true;
        reader = new Thread(() =>
        {
            byte[] buffer = new byte[1600];
            while (running)
            {
                int length;
                try
                {
                    length = device.ReadBytes(buffer);
                }
                catch (Exception)
                {
                    if (!running) break;
                    continue;
                }
                if (length > 0) onFrame(buffer, length);
            }
        }) { IsBackground = true, Name = "Adapter reader" };
        reader.Start();
    }

    /// <summary>Writes one frame to the adapter.</summary>
    public void Write(byte[] data, int offset, int length)
    {
        if (offset != 0)
        {
            byte[] frame = new byte[length];
            Buffer.BlockCopy(data, offset, frame, 0, length);
            data = frame;
        }
        device.WriteBytes(data, length);
    }

    /// <summary>Stops the reader and cancels its pending read.</summary>
    public void Stop()
    {
        running = false;
        device.CancelPendingIo();
    }

    /// <summary>Waits briefly for the reader to end.</summary>
    public void Join()
    {
        reader?.Join(1000);
    }
}
