using System;
using HidSharp;

/// <summary>
/// ITransport on a HID device found by VID/PID (HidSharp), like HidTool.HidTransport64X. Every
/// write is one output report: report ID 0 and up to reportSize - 1 bytes, zero padded. Every read
/// takes one input report; its zero padding after the frame's last byte is dropped, and what does
/// not fit the caller's buffer is kept for the next read.
/// </summary>
public class HidTransport : ITransport
{
    private readonly int _vid;
    private readonly int _pid;
    private readonly int _reportSize;
    private HidStream _stream;
    private byte[] _pending = new byte[0];

    public HidTransport(int vid, int pid, int reportSize = 1025)
    {
        _vid = vid;
        _pid = pid;
        _reportSize = reportSize;
    }

    public bool IsOpen => _stream != null;

    public bool Open()
    {
        Close();
        HidDevice device = DeviceList.Local.GetHidDeviceOrNull(vendorID: _vid, productID: _pid);
        if (device == null || !device.TryOpen(out HidStream stream))
        {
            return false;
        }
        _stream = stream;
        return true;
    }

    public void Close()
    {
        _stream?.Dispose();
        _stream = null;
        _pending = new byte[0];
    }

    public int BytesAvailable => _pending.Length;

    public int Read(byte[] buffer, int offset, int count, int readTimeoutMs)
    {
        if (_pending.Length == 0)
        {
            byte[] report = new byte[_reportSize];
            _stream.ReadTimeout = readTimeoutMs;
            int read = _stream.Read(report, 0, report.Length);
            int end = read;
            while (end > 1 && report[end - 1] == 0)
            {
                end--;
            }
            _pending = new byte[Math.Max(0, end - 1)];
            Array.Copy(report, 1, _pending, 0, _pending.Length);
        }

        int n = Math.Min(count, _pending.Length);
        Array.Copy(_pending, 0, buffer, offset, n);
        byte[] rest = new byte[_pending.Length - n];
        Array.Copy(_pending, n, rest, 0, rest.Length);
        _pending = rest;
        return n;
    }

    public bool Write(byte[] buffer, int offset, int count, int writeTimeoutMs)
    {
        byte[] report = new byte[_reportSize];
        Array.Copy(buffer, offset, report, 1, count);
        _stream.WriteTimeout = writeTimeoutMs;
        _stream.Write(report, 0, report.Length);
        return true;
    }

    public string DisplayName => $"HID VID_{_vid:X4}&PID_{_pid:X4}";

    public int MaxChunkSize => _reportSize - 1;

    public TransportKind Kind => TransportKind.Hid;

    public void Dispose()
    {
        Close();
    }
}
