using System;
using System.IO;
using System.Text;
using GallaRo;

namespace DalsaVio_HeliosP2
{
    /// <summary>
    /// Helios P2 power supply (PID B540) on its USB serial port: registers read one request at a
    /// time. A request is {0xAA, command, register, checksum}; the reply starts 0x55 with the same
    /// command and register, then a word (low byte first) or a block (length, bytes), then the
    /// checksum, the low byte of the sum of every byte before it. The status word (register 0x0F)
    /// tells whether the replies' checksums are to be checked (bit 0x01).
    /// </summary>
    public class HeliosSerial : IDisposable
    {
        private const byte REQUEST = 0xAA, REPLY = 0x55, RDWORD = 0x01, RDBLOCK = 0x02;
        private const int TimeoutMs = 100;

        private readonly ITransport transport;

        public HeliosSerial(string portName, int baudRate) : this(new SerialTransport(portName, baudRate)) { }

        public HeliosSerial(ITransport transport)
        {
            this.transport = transport;
        }

        public bool status_com;
        public bool flag;
        public int system_status;
        public bool checksum_state;
        public bool UNLOCK_state;
        public bool raw_state;
        public int dac_data;
        public string build_date = "";

        public int read_12v, read_5v, read_3v;
        public int read_5c, read_3c, read_12c1, read_12c2, read_12c3;
        public int read_fan, read_temp, read_watt, read_efficiency;

        public bool Start()
        {
            try
            {
                return transport.Open();
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public bool Status()
        {
            return transport.IsOpen;
        }

        /// <summary>
        /// Closes the port; code says why (0x71 when the page leaves or reconnects).
        /// </summary>
        public void SafeStop(int code)
        {
            Console.WriteLine($"{OEMManager.AppName}: HeliosSerial stop {code}");
            status_com = false;
            transport.Close();
        }

        public void Dispose()
        {
            transport.Dispose();
        }

        private static byte Sum(byte[] data, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++) sum += data[i];
            return (byte)sum;
        }

        /// <summary>
        /// Sends one request and reads its reply; null when the port is closed, nothing or the
        /// wrong reply comes back, the port refuses, or a checked checksum is wrong.
        /// </summary>
        private byte[] Request(byte command, int reg)
        {
            if (!transport.IsOpen)
            {
                return null;
            }
            byte[] request = { REQUEST, command, (byte)reg, 0 };
            request[3] = Sum(request, 3);

            byte[] reply = new byte[4 + 255 + 1];
            int got = 0;
            // A word reply is 6 bytes; a block reply is 5 bytes more than its length byte.
            int need = command == RDWORD ? 6 : 5;
            try
            {
                transport.Write(request, 0, request.Length, TimeoutMs);
                while (got < need)
                {
                    int n = transport.Read(reply, got, need - got, TimeoutMs);
                    if (n <= 0) return null;
                    got += n;
                    if (command == RDBLOCK && got >= 4) need = 5 + reply[3];
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException)
            {
                return null;
            }
            if (reply[0] != REPLY || reply[1] != command || reply[2] != (byte)reg)
            {
                return null;
            }
            if (checksum_state && reply[need - 1] != Sum(reply, need - 1))
            {
                return null;
            }
            return reply;
        }

        /// <summary>
        /// Reads one 16-bit register; ok is false (and value 0) when no good reply came.
        /// </summary>
        public void COMPORT_RDWORD(int reg, out int value, out bool ok)
        {
            byte[] reply = Request(RDWORD, reg);
            ok = reply != null;
            value = ok ? reply[3] | (reply[4] << 8) : 0;
        }

        /// <summary>
        /// Reads a text block (the build date at 0x21); ok is false (and text empty) when no good
        /// reply came.
        /// </summary>
        public void COMPORT_RDBLOCK(int reg, out string text, out bool ok)
        {
            byte[] reply = Request(RDBLOCK, reg);
            ok = reply != null;
            text = ok ? Encoding.ASCII.GetString(reply, 4, reply[3]) : "";
        }
    }
}
