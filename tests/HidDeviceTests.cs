/*
 * These tests drive the GallaRo device classes through an in-memory transport and check the exact
 * bytes each class sends and how it reads the replies queued for it. They also cover the Helios
 * serial protocol and CPUID sensor polling. Each HID test sets the transport with SetITransport
 * before any call and fakes sensor readings with Sensors. It queues a reply ahead of each call
 * that reads one, because reads take replies in queue order. The AEOLUS P2 test works on the real
 * settings files and restores the user's copies in finally.
 */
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
        class TestHidTransport : HidTool.ITransport
        {
            /// <summary>
            /// Every written report and feature buffer is cloned on arrival, so a device class that
            /// reuses its buffer cannot change what was recorded.
            /// </summary>
            public readonly List<byte[]> Written = new List<byte[]>();
            public readonly List<byte[]> Features = new List<byte[]>();
            public readonly Queue<byte[]> Replies = new Queue<byte[]>();
            public bool Closed;
            /// <summary>Milliseconds before a write completes, as a real HID stream's does later.</summary>
            public int WriteDelay;

            public bool Open() { return true; }
            public void Close() { Closed = true; }
            public void Dispose() { Close(); }

            public void Read(byte[] buffer)
            {
                // This copies buffer.Length bytes, so a queued reply must be at least as long as
                // the device's read buffer; the replies below are sized to match. With nothing
                // queued, the buffer keeps what it held.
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
                return WriteDelay > 0 ? Task.Delay(WriteDelay).ContinueWith(_ => true) : Task.FromResult(true);
            }

            public bool SetFeature(byte[] buffer)
            {
                Features.Add((byte[])buffer.Clone());
                return true;
            }

            public byte[] GetFeature(byte[] buffer)
            {
                // Feature reads share the queue with plain reads, so replies must be queued in the
                // order the device makes either kind of request.
                if (Replies.Count > 0) Array.Copy(Replies.Dequeue(), buffer, buffer.Length);
                return buffer;
            }
        }

        /// <summary>
        /// Builds a zero-filled reply of the given length with only the listed positions set. For
        /// example, Reply(4, (1, 7)) gives 0, 7, 0, 0.
        /// </summary>
        static byte[] Reply(int length, params (int at, byte value)[] bytes)
        {
            var r = new byte[length];
            foreach (var (at, value) in bytes) r[at] = value;
            return r;
        }

        /// <summary>
        /// Fakes the readings the device classes use: one CPU temperature, one fan sensor, and one
        /// GPU temperature sensor per name given, in order.
        /// </summary>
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
            var hid = new HIDB53AII("", null);
            var t = new TestHidTransport();
            hid.SetITransport(t);
            hid.cpuid = Sensors(45.6f, 1250f);
            byte header = 0x3A;
            var units = new List<int>();
            byte[] shown = null;
            hid.CheckSetEvent += u => units.Add(u);
            hid.CpuTempUpdated += (a, b, c, d) => shown = new[] { a, b, c, d };
            hid.FanRpmUpdated += (a, b, c, d) => shown = new[] { a, b, c, d };

            // The panel answers with version 1.2 and its unit set to °F.
            t.Replies.Enqueue(Reply(65, (1, header), (4, 1), (5, 2), (6, 2)));
            // 45.6 goes out as the digits 4, 5, 6, with 32 in the first digit position, the same
            // filler StopThread puts in all four. Reply byte 6 raises unit 2 through
            // CheckSetEvent, and bytes 4 and 5 give the version.
            hid.GetCPUdata();
            byte[] sent = t.Written.Single();
            Assert.Equal(new byte[] { 0, header, 0xB5, 0, 32, 4, 5, 6, 0, 0 }, sent.Take(10));
            // The checksum sits at position 13 and must equal GetCSValue for that position.
            Assert.Equal(hid.GetCSValue(sent, 13), sent[13]);
            Assert.Equal(new byte[] { 32, 4, 5, 6 }, shown);
            Assert.Equal(new[] { 2 }, units);
            Assert.Equal((1, 2), (hid.VerH, hid.VerL));

            // Fahrenheit, blinking: 45.6 °C is 114.1 °F, which needs the hundreds digit.
            hid.Covert_InitC = 1;
            hid.Flashing = 1;
            hid.GetCPUdata();
            // 45.6 × 9 / 5 + 32 = 114.08, sent as 1, 1, 4, 1. Bytes 8 and 9, which were 0 in the
            // first report, are now 1. No reply is queued, so no unit event follows.
            Assert.Equal(new byte[] { 0, header, 0xB5, 0, 1, 1, 4, 1, 1, 1 }, t.Written[1].Take(10));

            // Fan mode; a reply that is not the panel's (no header) changes nothing.
            hid.Change_UIMode = 1;
            t.Replies.Enqueue(Reply(65, (6, 1)));
            hid.GetFanData();
            // From position 3 on, the report holds 1 for the fan mode, then 1250 rpm as 1, 2, 5,
            // 0. Reply byte 1 is 0 rather than the header, so no unit event is raised.
            Assert.Equal(new byte[] { 1, 1, 2, 5, 0 }, t.Written[2].Skip(3).Take(5));
            Assert.Equal(new byte[] { 1, 2, 5, 0 }, shown);
            Assert.Equal(new[] { 2 }, units);

            hid.StopThread();
            // StopThread sends a last report with 32 in all four digit positions, then closes the
            // transport.
            Assert.Equal(new byte[] { 32, 32, 32, 32 }, t.Written[3].Skip(4).Take(4));
            Assert.True(t.Closed);
        }

        [Fact]
        public void AeolusP2_LightEffectsFanSpeedsAndTheirSettingsFiles()
        {
            Directory.CreateDirectory(AppLocalPaths.ConfigFolder);
            string lights = Path.Combine(AppLocalPaths.ConfigFolder, "HIDB534II.zus");
            string speeds = Path.Combine(AppLocalPaths.ConfigFolder, "HIDB534II_Speed.zus");
            // The user's own settings are put back afterwards.
            byte[] savedLights = File.Exists(lights) ? File.ReadAllBytes(lights) : null;
            byte[] savedSpeeds = File.Exists(speeds) ? File.ReadAllBytes(speeds) : null;
            File.Delete(lights);
            File.Delete(speeds);
            try
            {
                var hid = new HIDB534II("", null);
                var t = new TestHidTransport();
                hid.SetITransport(t);
                var hooked = new List<(int, byte[])>();
                hid.hookHidBkData += (fw, setF, setB, bkF, bkB) => hooked.Add((fw, bkF));

                // One port: static effect 3, brightness 4, quantity 3 merged, frame zone on port 3.
                byte[] co = Reply(65, (1, 0xFF), (2, 0x80), (19, 0xFF));
                // This 9-byte reply is what the feature read returns, and hookHidBkData receives
                // it as its fourth argument.
                t.Replies.Enqueue(Reply(9, (1, 0x42), (2, 1)));
                hid.USB_42H(new byte[] { 0x0, 0x42, 0x1, 3, 4, 0x12, 0x33, 0x13, 0x00 }, co);
                byte[] sent = t.Features.Single();
                Assert.Equal(new byte[] { 0x0, 0x42, 0x1, 3, 4, 0x12, 0x33, 0x13 }, sent.Take(8));
                // The feature report keeps fw's first eight bytes and carries a checksum: all its
                // bytes summed modulo 256 give 0xFF.
                Assert.Equal(0, (byte)sent.Sum(b => b) - 0xFF);
                // The 65-byte buffer co goes out unchanged as a plain write.
                Assert.Equal(co, t.Written.Single());
                Assert.Equal(42, hooked.Single().Item1);
                Assert.Equal(new byte[] { 0, 0x42, 1 }, hooked.Single().Item2.Take(3));

                // All ports: each gets its quantity beside the merge and its number beside the zone.
                hid.USB_42HALL(new byte[] { 0x0, 0x42, 0x1, 3, 4, 0x12, 3, 2, 0x00 }, co, 1, 2, 3, 4);
                // One feature report goes out per port, 1 to 4. Byte 6 puts that port's quantity
                // argument in the high nibble over fw's 3, and byte 7 puts fw's 2 over the port
                // number; port 3, for example, gives 0x33 and 0x23.
                Assert.Equal(new byte[] { 0x13, 0x23, 0x33, 0x43 }, t.Features.Skip(1).Select(f => f[6]));
                Assert.Equal(new byte[] { 0x21, 0x22, 0x23, 0x24 }, t.Features.Skip(1).Select(f => f[7]));
                // One write of co comes from USB_42H, plus one for each of the four ports.
                Assert.Equal(5, t.Written.Count);

                // Fans: the motherboard's PWM, then a curve on port 0 fed by the CPU at 50 degrees,
                // halfway between the points (40, 1400) and (60, 2100).
                HIDB534II.Note speed = hid.FileReadUser_Speed();
                hid.cpuid = Sensors(50f, 0f);
                t.Features.Clear();
                // Mode 0 sends the PWM value 240 at byte 6. Mode 2 sends an RPM at bytes 4 and 5,
                // high byte first, with byte 3 set to 1.
                hid.USB_41HAllInOne(0, 240);
                speed.P0.mode = 2;
                hid.USB_41HAllInOne(2, 0);
                Assert.Equal(new byte[] { 0, 0x41, 0, 0, 0, 0, 240, 0 }, t.Features[0].Take(8));
                // By linear interpolation, 1400 + (50 − 40) × (2100 − 1400) / (60 − 40) = 1750,
                // sent as 0x06, 0xD6.
                Assert.Equal(new byte[] { 0, 0x41, 0, 1, 1750 >> 8, 1750 & 0xFF, 0, 0 }, t.Features[1].Take(8));
                // Each port its own record; below the curve's first point the fan keeps RPM1.
                speed.Now_SpeedPort = 2;
                speed.P2.mode = 2;
                speed.P2.Gno = 2;
                hid.cpuid = Sensors(50f, 0f, ("GPU", 10f));
                hid.USB_41HAllInOne(1, 0);
                // Mode 1 sends four reports, with byte 2 holding the port number 1 to 4. Only port
                // 2, on its curve with Gno 2 and a GPU reading of 10, gets 875; the others get
                // 3000.
                Assert.Equal(new[] { 3000, 875, 3000, 3000 }, t.Features.Skip(2).Select(f => f[4] * 256 + f[5]));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, t.Features.Skip(2).Select(f => f[2]));

                // Settings files: the light page's stored arrays are copies, so reusing them for
                // the next port changes nothing stored; the fan page's records come back too.
                HIDB534II.Note n = hid.FileReadUser();
                byte[] fw = { 0x0, 0x42, 0x1, 5, 4, 0x12, 0x33, 0x21, 0x00 };
                n.lightAl1 = new HIDB534II.Light { Ef = fw, EfBuf = co };
                // fw is changed after it went into the Light, yet n2 later reads 0x21. So the
                // stored copy is taken when the Light is set up, before FileWriteUser runs.
                fw[7] = 0x22;
                n.LightPort1 = 0x21;
                hid.FileWriteUser();
                speed.P2.RPM3 = 2500;
                hid.FileWriteUser_Speed();

                // A second instance reads back what the first one wrote.
                var again = new HIDB534II("", null);
                HIDB534II.Note n2 = again.FileReadUser();
                Assert.Equal(0x21, n2.LightPort1);
                Assert.Equal(0x21, n2.lightAl1.Ef[7]);
                Assert.Equal(co, n2.lightAl1.EfBuf);
                Assert.Equal(3, n2.QuantityPort4);
                HIDB534II.Note speed2 = again.FileReadUser_Speed();
                Assert.Equal((2, 2, 2500), (speed2.Now_SpeedPort, speed2.P2.mode, speed2.P2.RPM3));
            }
            finally
            {
                File.Delete(lights);
                File.Delete(speeds);
                if (savedLights != null) File.WriteAllBytes(lights, savedLights);
                if (savedSpeeds != null) File.WriteAllBytes(speeds, savedSpeeds);
            }
        }

        [Fact]
        public void HermesM7_TemperatureLightingAndRepliesOnBothReceivers()
        {
            var b541 = new HIDB541("", null, 1, 10);
            var t = new TestHidTransport();
            b541.SetITransport(t);
            var hooked = new List<(int, byte[])>();
            b541.hookHidBkData += (f, setF, setB, bkF, bkB) => hooked.Add((f, setF));

            // 45.6 from the CPU in °C.
            b541.USB_090B(45.6f, 1, 2, 1);
            // 45.6 goes out as 456 tenths, high byte first (0x01, 0xC8), in a report padded to 64
            // bytes.
            Assert.Equal(new byte[] { 0x09, 0x0B, 1, 2, 1, 0x01, 0xC8 }, t.Written[0].Take(7));
            Assert.Equal(64, t.Written[0].Length);

            b541.LightingEffect(11, 3, 0x10, 7, 0, 0, 10);
            // The third and fourth arguments are merged into one byte: 0x10 | 7 = 0x17.
            Assert.Equal(new byte[] { 0x09, 0x04, 11, 3, 0x17, 0, 0, 10 }, t.Written[1].Take(8));
            // The battery reply is read and handed on.
            t.Replies.Enqueue(Reply(128, (0, 0x09), (1, 0x87)));
            b541.USB_0987();
            Assert.Equal(new byte[] { 0x09, 0x87 }, t.Written[2].Take(2));
            Assert.Equal(new byte[] { 0x09, 0x87 }, hooked.Single().Item2.Take(2));
            hooked.Clear();

            // Bubble hands on the device's own reports only.
            t.Replies.Enqueue(Reply(128, (0, 0x09), (1, 0x0A)));
            b541.Bubble();
            t.Replies.Enqueue(Reply(128, (0, 0x05), (1, 0x0A)));
            b541.Bubble();
            // Only the reply beginning 0x09 reaches the hook, with 1 as its first argument; the
            // one beginning 0x05 is dropped.
            Assert.Equal(1, hooked.Single().Item1);
            Assert.Equal(new byte[] { 0x09, 0x0A }, hooked.Single().Item2.Take(2));

            // B541 asks for the lighting in one report and reads the reply when told to.
            var t1 = new TestHidTransport();
            b541.SetITransport(t1);
            t1.Replies.Enqueue(Reply(128, (0, 0x09), (1, 0x84), (18, 5)));
            var effects = new List<byte>();
            // Plain assignment replaces the earlier handler, so only this one records from here
            // on.
            b541.hookHidBkData = (f, setF, setB, bkF, bkB) => effects.Add(setF[18]);
            b541.LightingEffect_Get();
            b541.Get0984(true);
            Assert.Equal(new byte[] { 0x09, 0x84 }, t1.Written[0].Take(2));
            // Two reports go out in all, the first beginning 0x09 0x84. The queued reply's byte
            // 18, which is 5, reaches the hook once.
            Assert.Equal(2, t1.Written.Count);
            Assert.Equal(new byte[] { 5 }, effects);

            // B542 asks for page 0, then for each next page up to 9.
            var b542 = new HIDB542("", null, 2, 3);
            var t2 = new TestHidTransport();
            b542.SetITransport(t2);
            b542.Get1344();
            b542.LightingEffect(Reply(64, (0, 0x13), (1, 0x44), (2, 10), (3, 4)), 0);
            b542.LightingEffect(Reply(64, (0, 0x13), (1, 0x44), (2, 10), (3, 9)), 0);
            // Reply byte 3 is the page just received: page 4 brings a request for page 5, and page
            // 9 brings none. The request repeats the 10 from reply byte 2.
            Assert.Equal(new[] { 0, 5 }, t2.Written.Select(w => (int)w[3]));
            Assert.Equal(new byte[] { 0x13, 0x44, 0x0A }, t2.Written[1].Take(3));
        }

        [Fact]
        public void AtlasDigital_StepSendsTheReadingsAndReportsTheShownMode()
        {
            var hid = new HIDB538II("", null);
            var t = new TestHidTransport();
            hid.SetITransport(t);
            hid.cpuid = Sensors(45.7f, 0f, ("GPU A", 104.2f), ("GPU B", 60f));
            var names = new List<string>();
            var units = new List<int>();
            byte[] shown = null;
            hid.GpuNameUpdated += (a, b) => names.Add(a + "|" + b);
            hid.CheckSetEvent += u => units.Add(u);
            hid.CpuTempUpdated += (a, b, c, d) => shown = new[] { a, b, c, d };
            hid.GpuTempUpdated += (a, b, c, d) => shown = new[] { a, b, c, d };
            hid.AMBUpdated += (a, b, c) => shown = new[] { a, b, c };
            try
            {
                // The panel answers: mode 1, °C, ambient 25.3 with the dot.
                t.Replies.Enqueue(Reply(65, (6, 1), (7, 1), (8, 2), (9, 5), (10, 3), (11, 1)));
                // The report carries the CPU's 45.7 as 4, 5, 7 and the first GPU's 104.2 as 1, 0,
                // 4. Reply byte 7 of 1 raises unit 1, and bytes 8 to 10 (2, 5, 3) give AMBValue.
                hid.Step(1, 1, 0);
                byte[] sent = t.Written.Single();
                Assert.Equal(new byte[] { 0, 0x38, 0xB5, 1, 1, 4, 5, 7, 1, 2, 1, 0, 4, 0, 1, 1, 1 }, sent.Take(17));
                // Here the checksum sits at position 17.
                Assert.Equal(hid.GetCSValue(sent, 17), sent[17]);
                Assert.Equal(new[] { "GPU A|GPU B" }, names);
                Assert.Equal(new[] { 1 }, units);
                Assert.Equal(new byte[] { 4, 5, 7, 0 }, shown);
                Assert.Equal(25.3f, hid.AMBValue, 3);

                // Later passes keep the panel's mode (0xFF); GPU card 2 and ambient shown.
                hid.SetGpuName(2);
                hid.Change_UIMode = 1;
                t.Replies.Enqueue(Reply(65, (7, 1)));
                hid.GetGpuData();
                // The second GPU's 60 degrees goes out as 6, 0, 0 from position 10, and byte 16
                // becomes 0xFF on this later pass.
                Assert.Equal(new byte[] { 6, 0, 0, 1 }, t.Written[1].Skip(10).Take(4));
                Assert.Equal(0xFF, t.Written[1][16]);
                Assert.Equal(new byte[] { 6, 0, 0, 0 }, shown);
                hid.Change_UIMode = 2;
                t.Replies.Enqueue(Reply(65, (7, 0), (8, 7), (9, 7), (11, 0)));
                // Reply bytes 8 to 10 (7, 7, 0) reach AMBUpdated. Reply byte 7 of 0 raises unit 2,
                // where 1 raised 1.
                hid.GetGpuData();
                Assert.Equal(new byte[] { 7, 7, 0 }, shown);
                Assert.Equal(new[] { 1, 1, 2 }, units);
            }
            finally
            {
                hid.Stop();
            }
        }

        [Fact]
        public async Task AuraLiteII_GetLiteHoldsThePanelsReplyOnceItEnds()
        {
            var hid = new HIDB54D();
            // With the delayed write, awaiting GetLite checks that the reply is read and parsed
            // before its task ends.
            var t = new TestHidTransport { WriteDelay = 50 };
            hid.SetITransport(t);
            // The panel answers: light on, version 1.05, GPU as the source.
            t.Replies.Enqueue(Reply(65, (3, 1), (4, 1), (5, 5), (8, 1)));
            await hid.GetLite();
            Assert.Equal(new byte[] { 0, 0x3A, 0xB5, 0xFF }, t.Written.Single().Take(4));
            // Reply bytes 4 and 5 (1 and 5) give "1.05". Byte 3 of 1 leaves isLiteOff false, and
            // byte 8 of 1 sets Gpu.
            Assert.Equal("1.05", hid.Ver);
            Assert.False(hid.isLiteOff);
            Assert.Equal(new byte[] { 0, 1, 0 }, new[] { hid.Cpu, hid.Gpu, hid.Fan });
        }

        /// <summary>A Helios P2 reply with its checksum byte.</summary>
        static byte[] Answer(params byte[] reply)
        {
            // The cast keeps the low byte of the sum. Answer(0x55, 0x01, 0x00, 0x02, 0x2F), for
            // example, appends 0x87.
            return reply.Concat(new[] { (byte)reply.Sum(b => b) }).ToArray();
        }

        [Fact]
        public void HeliosSerial_ReadsRegistersAndRejectsBadReplies()
        {
            var port = new TestTransport();
            var helios = new DalsaVio_HeliosP2.HeliosSerial(port);
            Assert.True(helios.Start());
            Assert.True(helios.Status());

            // The status word 0x4005: checksums on, unlocked, raw values.
            port.Replies.Enqueue(Answer(0x55, 0x01, 0x0F, 0x05, 0x40));
            // The request is 0xAA, 0x01, the register, and their sum 0xBA. The reply's value comes
            // low byte first, so 0x05, 0x40 gives 0x4005.
            helios.COMPORT_RDWORD(0x0F, out helios.system_status, out helios.flag);
            Assert.Equal(new byte[] { 0xAA, 0x01, 0x0F, 0xBA }, port.Writes.Single());
            Assert.True(helios.flag);
            Assert.Equal(0x4005, helios.system_status);
            helios.checksum_state = true;

            // 12 V as 12034 mV; then the build date block.
            port.Replies.Enqueue(Answer(0x55, 0x01, 0x00, 0x02, 0x2F));
            helios.COMPORT_RDWORD(0x00, out helios.read_12v, out bool ok);
            Assert.True(ok);
            // Low byte first, 0x02 and 0x2F give 0x2F02, which is 12034.
            Assert.Equal(12034, helios.read_12v);
            port.Replies.Enqueue(Answer(new byte[] { 0x55, 0x02, 0x21, 8 }.Concat(System.Text.Encoding.ASCII.GetBytes("20250917")).ToArray()));
            // The block reply carries the length 8, then eight ASCII characters.
            helios.COMPORT_RDBLOCK(0x21, out helios.build_date, out ok);
            Assert.True(ok);
            Assert.Equal("20250917", helios.build_date);

            // A wrong checksum, a reply for another register and no reply at all.
            port.Replies.Enqueue(new byte[] { 0x55, 0x01, 0x09, 0x33, 0x7A, 0x00 });
            helios.COMPORT_RDWORD(0x09, out int temp, out ok);
            Assert.False(ok);
            Assert.Equal(0, temp);
            port.Replies.Enqueue(Answer(0x55, 0x01, 0x08, 0x10, 0x00));
            // A correct reply for register 0x08 does not answer a request for 0x09 and is refused.
            // The next read, with nothing queued, fails too.
            helios.COMPORT_RDWORD(0x09, out temp, out ok);
            Assert.False(ok);
            helios.COMPORT_RDWORD(0x09, out temp, out ok);
            Assert.False(ok);

            // The port removed: the request ends as a timed-out one; a busy port doesn't start.
            port.Refusal = new IOException();
            // An IOException from the port ends the request as failed instead of escaping the
            // call.
            helios.COMPORT_RDWORD(0x09, out temp, out ok);
            Assert.False(ok);
            port.Refusal = null;
            // An UnauthorizedAccessException makes Start return false.
            Assert.False(new DalsaVio_HeliosP2.HeliosSerial(new TestTransport { Refusal = new UnauthorizedAccessException() }).Start());

            helios.SafeStop(0x71);
            Assert.False(helios.Status());
            helios.COMPORT_RDWORD(0x09, out temp, out ok);
            Assert.False(ok);
            Assert.Equal(6, port.Writes.Count);
        }

        [Fact]
        public void Cpuid_PollingReadsTheSensorsTheSdkReports()
        {
            // The SDK's device list is cleared first, so only these three devices are polled.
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
            CPUIDSDK.Devices.Add(new CPUIDSDK.Device
            {
                Name = "Test GPU",
                Class = 32,
                Sensors =
                {
                    new CPUIDSDK.Sensor { Class = 8192, Name = "Hot Spot", Value = 70f },
                    new CPUIDSDK.Sensor { Class = 57344, Name = "Global", Value = 35f },
                }
            });

            var cpuid = new CPUID();
            var pass = new ManualResetEventSlim();
            cpuid.hook = i => { };
            // hookup releases the wait after a polling pass; hook gets an empty handler.
            cpuid.hookup = i => pass.Set();
            try
            {
                cpuid.Init(1);
                // Init(1) polls off this thread, so the test waits up to ten seconds for a pass.
                // The 1 comes back as HookNo.
                Assert.True(pass.Wait(10000));

                Assert.Equal(1, cpuid.HookNo);
                Assert.Equal("Test CPU", cpuid.sENSORcpuTEM.deviceName);
                // The temperature is taken from the sensor named "package", not the first one.
                Assert.Equal(47.5f, cpuid.sENSORcpuTEM.Value);
                Assert.Equal(new[] { 1250f }, cpuid.ListSensorFan.Select(f => f.Value));
                // Each GPU reading is its own sensor's, not the "Global" one of another class.
                Assert.Equal(70f, cpuid.ListSensorGpuTEM.Single().Value);
                Assert.Equal(35f, cpuid.ListSensorGpuUTI.Single().Value);
            }
            finally
            {
                // CloseWork runs even when an assertion fails.
                cpuid.CloseWork();
            }
        }
    }
}
