/*
 * Drives SerialMessenger through TestTransport, whose Replies queue is loaded in advance with
 * framed answers and whose Writes list records every outgoing buffer. Expected bytes come from a
 * second messenger on the same transport that is used only to build frames through
 * GetOutputDataBuff. RunCommand starts a messenger, issues one command, and gathers DataReceived
 * events until a code from 989 to 993 arrives. A last test feeds fake HidSharp devices to
 * USB_Online and checks which of them Find lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DalsaVio;
using GallaRo;
using MyClassLibrary.LCD;
using HidSharp;
using Newtonsoft.Json;
using SELLANOR.Usb;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The LCD serial protocol (SerialMessenger) over a test ITransport, and the USB device probe.
    /// </summary>
    public class ProtocolTests
    {
        static ProtocolTests()
        {
            // Selects the GA entry of OEMRegistry as current before any protocol test runs.
            OEMManager.SetCurrent(OEMRegistry.GA);
        }

        private static byte[] Frame(SerialMessenger m, string text)
        {
            // Only builds the framed bytes for the text; the messenger does not need to be
            // started.
            m.GetOutputDataBuff(text, out byte[] frame);
            return frame;
        }

        /// <summary>Runs one command through a started messenger and collects its events until it ends.</summary>
        private static List<(int Code, string Message)> RunCommand(TestTransport transport, Func<SerialMessenger, long> send)
        {
            // The queue is concurrent because DataReceived fires on the messenger's thread while
            // this method reads the events afterwards.
            var events = new ConcurrentQueue<(int, string)>();
            var done = new ManualResetEventSlim();
            var m = new SerialMessenger(transport);
            m.DataReceived += (code, sn, msg) =>
            {
                events.Enqueue((code, msg));
                // Codes 989 to 993 are taken as the end of a command; 990 marks success and 993
                // failure in the tests below.
                if (code >= 989 && code <= 993) done.Set();
            };
            Assert.True(m.Start());
            try
            {
                send(m);
                Assert.True(done.Wait(10000), "command did not finish");
            }
            finally
            {
                // Stop runs in finally, so a command that times out still ends the messenger's
                // thread.
                m.Stop();
            }
            return events.ToList();
        }

        [Fact]
        public void Frame_HasMarkersLengthChecksumAndStuffing()
        {
            var m = new SerialMessenger(new TestTransport());

            byte[] plain = Frame(m, "POST conn\r\n\r\n");
            byte[] body = Encoding.ASCII.GetBytes("POST conn\r\n\r\n");
            // Five bytes are added to the body: two 0x5A markers, a two-byte big-endian length,
            // and one checksum byte.
            Assert.Equal(body.Length + 5, plain.Length);
            Assert.Equal(0x5A, plain[0]);
            Assert.Equal(0x5A, plain[plain.Length - 1]);
            Assert.Equal(body.Length + 5, (plain[1] << 8) | plain[2]);
            Assert.Equal(body, plain.Skip(3).Take(body.Length).ToArray());
            // The checksum is the low byte of the sum of both length bytes and every body byte.
            int sum = plain[1] + plain[2] + body.Sum(b => b);
            Assert.Equal((byte)sum, plain[3 + body.Length]);

            // 'Z' (0x5A) and '[' (0x5B) inside the frame are stuffed; the length field keeps the
            // unstuffed size.
            byte[] stuffed = Frame(m, "Z[");
            // For "Z[" the length is 2 + 5 = 7 (0x00 0x07); 'Z' goes out as 0x5B 0x01 and '[' as
            // 0x5B 0x02, so a 0x5A byte inside the frame can never be mistaken for a marker.
            Assert.Equal(new byte[] { 0x5A, 0x00, 0x07, 0x5B, 0x01, 0x5B, 0x02 }, stuffed.Take(7).ToArray());
            Assert.Equal(0x5A, stuffed[stuffed.Length - 1]);
        }

        [Fact]
        public void Conn_SendsFrameAndParsesTheFirmwareInfoReply()
        {
            const string info = "{\"brightness\":80,\"degree\":90,\"mode\":32775,\"osdState\":0,\"product\":{\"id\":\"907b\",\"os\":\"AP\"},\"space\":2048,\"version\":{\"app\":\"V1.0.12\",\"firmware\":\"F2\",\"hardware\":\"H3\"},\"logo\":2,\"timeout\":30,\"sn\":\"SN01\"}";
            var transport = new TestTransport();
            var helper = new SerialMessenger(transport);
            // The reply is queued before the command runs, so the transport can hand it back on
            // the first read.
            transport.Replies.Enqueue(Frame(helper, "200\r\n" + info));

            var events = RunCommand(transport, m => m.SendConn());

            // conn sends exactly one frame, and that frame is the text "POST conn" followed by a
            // blank line.
            Assert.Equal(Frame(helper, "POST conn\r\n\r\n"), transport.Writes.Single());
            string json = events.Single(e => e.Code == 201).Message;
            Assert.Contains(events, e => e.Code == 990);

            MyFWInfoData data = JsonConvert.DeserializeObject<MyFWInfoData>(json);
            Assert.Equal(80, data.Brightness);
            // The reply's product id "907b" is expected to be read as the hex value 0x907b.
            Assert.Equal(0x907b, data.ProductId);
            Assert.Equal("V1.0.12", data.Version.App);
        }

        [Fact]
        public void Upload_OverHid_SendsHeaderSlicesAndMd5()
        {
            var transport = new TestTransport(TransportKind.Hid);
            var helper = new SerialMessenger(transport);
            // Three OK replies: one for the header, one after the slices, and one carrying state
            // success for the md5 message.
            transport.Replies.Enqueue(Frame(helper, "200\r\n"));
            transport.Replies.Enqueue(Frame(helper, "200\r\n"));
            transport.Replies.Enqueue(Frame(helper, "200\r\n{\"state\":\"success\"}"));
            byte[] file = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();

            var events = RunCommand(transport, m => m.SendFileDataBuf(file, "theme.osd"));

            Assert.Contains(events, e => e.Code == 990);
            // Five writes in total: header, three slices and the md5 message.
            Assert.Equal(5, transport.Writes.Count);
            string header = Encoding.ASCII.GetString(transport.Writes[0]);
            Assert.Contains("POST transport 1\r\n", header);
            Assert.Contains("\"fileName\":\"theme.osd\",\"fileSize\":2500", header);

            // Each slice: 0x5C, length (data + 21), version 1, slice total and index, type 2, data at 24.
            var slices = transport.Writes.Skip(1).Take(3).ToList();
            Assert.Equal(new[] { 1000, 1000, 500 }, slices.Select(w => w.Length - 24));
            for (int i = 0; i < 3; i++)
            {
                byte[] w = slices[i];
                // For the last slice, 500 data bytes make a 524-byte write whose length field is
                // 521 (0x02, 0x09); the slice total 3 and the index i are each two bytes.
                Assert.Equal(new byte[] { 0x5C, (byte)((w.Length - 3) >> 8), (byte)(w.Length - 3), 1, 0, 3, 0, (byte)i, 2 }, w.Take(9).ToArray());
                Assert.Equal(file.Skip(i * 1000).Take(w.Length - 24), w.Skip(24));
            }
            Assert.Contains("\"md5\":\"" + SerialMessenger.GetMD5Str(file) + "\"", Encoding.ASCII.GetString(transport.Writes[4]));

            // A header the device refuses ends the upload before any file data is sent.
            transport = new TestTransport(TransportKind.Hid);
            // A 400 reply to the header stops the upload, so the header is the only write.
            transport.Replies.Enqueue(Frame(helper, "400\r\n"));
            events = RunCommand(transport, m => m.SendFileDataBuf(file, "theme.osd"));
            Assert.DoesNotContain(events, e => e.Code == 990);
            Assert.Single(transport.Writes);
        }

        [Fact]
        public void Command_BadReplyOrNoReply_EndsAsFailure()
        {
            // A 200 reply whose JSON does not parse is a read error (104) and the command fails (993).
            var transport = new TestTransport();
            transport.Replies.Enqueue(Frame(new SerialMessenger(transport), "200\r\n{\"state\":}"));
            var events = RunCommand(transport, m => m.SendBrightness(50));
            Assert.Contains(events, e => e.Code == 104);
            Assert.Contains(events, e => e.Code == 993);
            Assert.DoesNotContain(events, e => e.Code == 990);

            // A reply without the 200 status is reported as 99.
            transport = new TestTransport();
            transport.Replies.Enqueue(Frame(new SerialMessenger(transport), "400\r\n{}"));
            events = RunCommand(transport, m => m.SendBrightness(50));
            Assert.Contains(events, e => e.Code == 99);

            // No reply at all: the polling gives up after its attempts and the command fails.
            transport = new TestTransport();
            events = RunCommand(transport, m => m.SendBrightness(50));
            // With nothing queued, the reply polling runs out of attempts, reports code 10 with
            // "Receive Fail", and the command ends with 993.
            Assert.Contains(events, e => e.Code == 10 && e.Message.Contains("Receive Fail"));
            Assert.Contains(events, e => e.Code == 993);
        }

        /// <summary>
        /// Supplies only identity and report sizes; opening the device throws
        /// NotSupportedException.
        /// </summary>
        private class TestHidDevice : HidDevice
        {
            private readonly string _path;
            private readonly int _vid, _pid, _release;
            public TestHidDevice(string path, int vid, int pid, int release) { _path = path; _vid = vid; _pid = pid; _release = release; }
            public override string DevicePath => _path;
            public override int VendorID => _vid;
            public override int ProductID => _pid;
            public override int ReleaseNumberBcd => _release;
            public override string GetFileSystemName() => _path;
            public override int GetMaxInputReportLength() => 1025;
            public override int GetMaxOutputReportLength() => 1025;
            public override int GetMaxFeatureReportLength() => 0;
            protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => throw new NotSupportedException();
        }

        private class TestDeviceList : DeviceList
        {
            private readonly Device[] _devices;
            public TestDeviceList(params Device[] devices) { _devices = devices; }
            public override IEnumerable<Device> GetAllDevices() => _devices;
            public override bool AreDriversBeingInstalled => false;
        }

        [Fact]
        public void UsbOnline_ListsOnlyTheOemsHidDevices()
        {
            // Among the four devices, one has a different vendor id and one is the OEM's COM
            // device; both are expected to be left out.
            var online = new USB_Online(new TestDeviceList(
                new TestHidDevice("path-b534", 0x1B80, 0xB534, 0x0102),
                new TestHidDevice("path-b53d", 0x1B80, 0xB53D, 0x0100),   // a COM device of the OEM
                new TestHidDevice("path-other-vid", 0x1234, 0xB538, 0x0100),
                new TestHidDevice("path-b541", 0x1B80, 0xB541, 0x0A05)));

            online.Find();

            Assert.Equal(new[] { "B534", "B541" }, online.ListHIDPorts.Select(p => p.PID));
            var b541 = online.ListHIDPorts[1];
            Assert.Equal("path-b541", b541.DevicePath);
            // Release 0x0A05 splits into a high byte of 10 and a low byte of 5.
            Assert.Equal((10, 5), (b541.FirmwareVer_H, b541.FirmwareVer_L));
        }
    }
}
