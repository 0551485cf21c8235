using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgramTests
{
    /// <summary>
    /// A device on the other end of an ITransport: it records every write and, on a write, makes the
    /// next queued reply readable; a read with nothing to read times out as the port does. With
    /// Refusal set, opening and writing throw it, as a removed or busy port does.
    /// </summary>
    class TestTransport : ITransport
    {
        public readonly List<byte[]> Writes = new List<byte[]>();
        public readonly Queue<byte[]> Replies = new Queue<byte[]>();
        public Exception Refusal;
        private readonly Queue<byte> _incoming = new Queue<byte>();

        public TestTransport(TransportKind kind = TransportKind.Serial) { Kind = kind; }

        public bool IsOpen { get; private set; }
        public bool Open() { if (Refusal != null) throw Refusal; IsOpen = true; return true; }
        public void Close() { IsOpen = false; }
        public void Dispose() { Close(); }
        public int BytesAvailable { get { lock (Writes) return _incoming.Count; } }
        public string DisplayName => "test";
        public int MaxChunkSize => 1024;
        public TransportKind Kind { get; }

        public bool Write(byte[] buffer, int offset, int count, int writeTimeoutMs)
        {
            if (Refusal != null) throw Refusal;
            lock (Writes)
            {
                Writes.Add(buffer.Skip(offset).Take(count).ToArray());
                if (_incoming.Count == 0 && Replies.Count > 0)
                    foreach (byte b in Replies.Dequeue()) _incoming.Enqueue(b);
            }
            return true;
        }

        public int Read(byte[] buffer, int offset, int count, int readTimeoutMs)
        {
            lock (Writes)
            {
                if (_incoming.Count == 0) throw new TimeoutException();
                int n = 0;
                while (n < count && _incoming.Count > 0) buffer[offset + n++] = _incoming.Dequeue();
                return n;
            }
        }
    }
}
