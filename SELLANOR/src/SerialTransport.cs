/*
 * Wraps one System.IO.Ports.SerialPort: Open closes any port already held and builds a new one
 * from the stored name and baud rate, with RTS following the DTR flag; Read and Write set the port
 * timeout on each call; Close disposes the port and drops it, so IsOpen turns false.
 */
using System;
using System.IO.Ports;

/// <summary>
/// ITransport on a COM port (8N1). A read with nothing to read throws TimeoutException after
/// readTimeoutMs, which SerialMessenger takes as "keep polling".
/// </summary>
public class SerialTransport : ITransport
{
    private readonly string _portName;
    private readonly int _baudRate;
    private readonly bool _dtrEnable;
    private SerialPort _port;

    public SerialTransport(string portName, int baudRate = 115200, bool dtrEnable = true)
    {
        _portName = portName;
        _baudRate = baudRate;
        _dtrEnable = dtrEnable;
    }

    public bool IsOpen => _port != null && _port.IsOpen;

    public bool Open()
    {
        // A null or empty name gives false and leaves any port already open as it is.
        if (string.IsNullOrEmpty(_portName))
        {
            return false;
        }
        Close();
        _port = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
        {
            DtrEnable = _dtrEnable,
            RtsEnable = _dtrEnable
        };
        _port.Open();
        return _port.IsOpen;
    }

    public void Close()
    {
        if (_port != null)
        {
            if (_port.IsOpen)
            {
                _port.Close();
            }
            _port.Dispose();
            _port = null;
        }
    }

    /// <summary>
    /// Gives 0 while no port is open, so a caller can poll before Open.
    /// </summary>
    public int BytesAvailable => IsOpen ? _port.BytesToRead : 0;

    public int Read(byte[] buffer, int offset, int count, int readTimeoutMs)
    {
        _port.ReadTimeout = readTimeoutMs;
        return _port.Read(buffer, offset, count);
    }

    public bool Write(byte[] buffer, int offset, int count, int writeTimeoutMs)
    {
        _port.WriteTimeout = writeTimeoutMs;
        _port.Write(buffer, offset, count);
        // Gives true whenever SerialPort.Write returns; a write that times out throws
        // TimeoutException instead.
        return true;
    }

    public string DisplayName => _portName;

    public int MaxChunkSize => 1024;

    public TransportKind Kind => TransportKind.Serial;

    public void Dispose()
    {
        Close();
    }
}
