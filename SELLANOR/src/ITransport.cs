/*
 * Abstracts a byte link (serial, HID, BLE or TCP) that opens, closes, reads and writes with a
 * timeout on each call, and reports its name and maximum chunk size.
 */
using System;

public enum TransportKind
{
    Serial = 0,
    Hid = 1,
    Ble = 2,
    Tcp = 3
}

public interface ITransport : IDisposable
{
    bool IsOpen { get; }

    bool Open();
    void Close();

    int BytesAvailable { get; }

    int Read(byte[] buffer, int offset, int count, int readTimeoutMs);
    bool Write(byte[] buffer, int offset, int count, int writeTimeoutMs);

    string DisplayName { get; }
    int MaxChunkSize { get; }
    TransportKind Kind { get; }
}
