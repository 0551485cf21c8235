using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GallaRo;
using SELLANOR.CpuId;
using SELLANOR.Page;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The HID device classes (reports built and replies read through a test transport), their
    /// settings files and the CPUID hardware monitor.
    /// </summary>
    public class HidDeviceTests
    {
        static HidDeviceTests()
        {
            OEMManager.SetCurrent(OEMRegistry.GA);
        }

        /// <summary>
        /// Stands where the USB device is: keeps every report sent and answers reads with the
        /// replies queued for it.
        /// </summary>
        class TestTransport : HidTool.ITransport
        {
            public readonly List<byte[]> Written = new List<byte[]>();
            public readonly List<byte[]> Features = new List<byte[]>();
            public readonly Queue<byte[]> Replies = new Queue<byte[]>();
            public bool Closed;

            public bool Open() { return true; }
            public void Close() { Closed = true; }
            public void Dispose() { Close(); }

            public void Read(byte[] buffer)
            {
                if (Replies.Count > 0) Array.Copy(Replies.Dequeue(), buffer, buffer.Length);
            }

            public Task<int> ReadAsync(byte[] buffer)
            {
                Read(buffer);
                return Task.FromResult(buffer.Length);
            }

            public Task<bool> Write(byte[] buffer)
            {
                Written.Add((byte[])buffer.Clone());
                return Task.FromResult(true);
            }

            public bool SetFeature(byte[] buffer)
            {
                Features.Add((byte[])buffer.Clone());
                return true;
            }

            public byte[] GetFeature(byte[] buffer)
            {
                if (Replies.Count > 0) Array.Copy(Replies.Dequeue(), buffer, buffer.Length);
                return buffer;
            }
        }

        static byte[] Reply(int length, params (int at, byte value)[] bytes)
        {
            var r = new byte[length];
            foreach (var (at, value) in bytes) r[at] = value;
            return r;
        }

        static CPUID Sensors(float cpuTemp, float fanRpm, params (string name, float temp)[] gpus)
        {
            var cpuid = new CPUID();
            cpuid.sENSORcpuTEM.Value = cpuTemp;
            cpuid.ListSensorFan.Add(new CPUID.SENSOR { Value = fanRpm });
            foreach (var (name, temp) in gpus) cpuid.ListSensorGpuTEM.Add(new CPUID.SENSOR { deviceName = name, Value = temp });
            return cpuid;
        }

        [Fact]
        public void DigitalDisplays_SendTheDigitsAndTakeTheUnitFromThePanel()
        {
            foreach (var hid in new HIDB53AII[] { new HIDB53AII("", null), new HIDB53CII("", null) })
            {
                var t = new TestTransport();
                hid.SetITransport(t);
                hid.cpuid = Sensors(45.6f, 1250f);
                byte header = hid is HIDB53CII ? (byte)0x3C : (byte)0x3A;
                var units = new List<int>();
                byte[] shown = null;
                hid.CheckSetEvent += u => units.Add(u);
                hid.CpuTempUpdated += (a, b, c, d) => shown = new[] { a, b, c, d };
                hid.FanRpmUpdated += (a, b, c, d) => shown = new[] { a, b, c, d };

                // The panel answers with version 1.2 and its unit set to °F.
                t.Replies.Enqueue(Reply(65, (1, header), (4, 1), (5, 2), (6, 2)));
                hid.GetCPUdata();
                byte[] sent = t.Written.Single();
                Assert.Equal(new byte[] { 0, header, 0xB5, 0, 32, 4, 5, 6, 0, 0 }, sent.Take(10));
                Assert.Equal(hid.GetCSValue(sent, 13), sent[13]);
                Assert.Equal(new byte[] { 32, 4, 5, 6 }, shown);
                Assert.Equal(new[] { 2 }, units);
                Assert.Equal((1, 2), (hid.VerH, hid.VerL));

                // Fahrenheit, blinking: 45.6 °C is 114.1 °F, which needs the hundreds digit.
                hid.Covert_InitC = 1;
                hid.Flashing = 1;
                hid.GetCPUdata();
                Assert.Equal(new byte[] { 0, header, 0xB5, 0, 1, 1, 4, 1, 1, 1 }, t.Written[1].Take(10));

                // Fan mode; a reply that is not the panel's (no header) changes nothing.
                hid.Change_UIMode = 1;
                t.Replies.Enqueue(Reply(65, (6, 1)));
                hid.GetFanData();
                Assert.Equal(new byte[] { 1, 1, 2, 5, 0 }, t.Written[2].Skip(3).Take(5));
                Assert.Equal(new byte[] { 1, 2, 5, 0 }, shown);
                Assert.Equal(new[] { 2 }, units);

                hid.StopThread();
                Assert.Equal(new byte[] { 32, 32, 32, 32 }, t.Written[3].Skip(4).Take(4));
                Assert.True(t.Closed);
            }
        }

        [Fact]
        public void Cpuid_PollingReadsTheSensorsTheSdkReports()
        {
            CPUIDSDK.Devices.Clear();
            CPUIDSDK.Devices.Add(new CPUIDSDK.Device
            {
                Name = "Test CPU",
                Class = 4,
                Sensors =
                {
                    new CPUIDSDK.Sensor { Class = 8192, Name = "Core", Value = 30f },
                    new CPUIDSDK.Sensor { Class = 8192, Name = "Package", Value = 47.5f },
                }
            });
            CPUIDSDK.Devices.Add(new CPUIDSDK.Device
            {
                Name = "Test Board",
                Class = 1024,
                Sensors = { new CPUIDSDK.Sensor { Class = 12288, Name = "Fan #1", Value = 1250f } }
            });

            var cpuid = new CPUID();
            var pass = new ManualResetEventSlim();
            cpuid.hook = i => { };
            cpuid.hookup = i => pass.Set();
            try
            {
                cpuid.Init(1);
                Assert.True(pass.Wait(10000));

                Assert.Equal(1, cpuid.HookNo);
                Assert.Equal("Test CPU", cpuid.sENSORcpuTEM.deviceName);
                // The temperature is taken from the sensor named "package", not the first one.
                Assert.Equal(47.5f, cpuid.sENSORcpuTEM.Value);
                Assert.Equal(new[] { 1250f }, cpuid.ListSensorFan.Select(f => f.Value));
            }
            finally
            {
                cpuid.CloseWork();
                CPUIDSDK.Devices.Clear();
            }
        }
    }
}
