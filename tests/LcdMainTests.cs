using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalsaVio;
using GallaRo;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The plain code the LCD main pages rest on: each main first has ResourceManager bring its
    /// resolution's image and video library into the local Resource folder, then lists that folder;
    /// the stream themes send their frames through SerialMessenger's real-time path.
    /// </summary>
    public class LcdMainTests
    {
        static LcdMainTests()
        {
            OEMManager.SetCurrent(OEMRegistry.GA);
        }

        [Fact]
        public void ResourceManager_CopiesAResolutionsLibraryOncePerProcess()
        {
            string resolution = "ResourceTest" + Guid.NewGuid().ToString("N");
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", resolution);
            string target = Path.Combine(AppLocalPaths.ResourceFolder, resolution);
            string missing = "ResourceTest" + Guid.NewGuid().ToString("N");
            string other = "ResourceTest" + Guid.NewGuid().ToString("N");
            string otherSource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", other);
            string otherTarget = Path.Combine(AppLocalPaths.ResourceFolder, other);
            string version = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ResourceVersion.txt");
            try
            {
                File.WriteAllText(version, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(source, "image"));
                Directory.CreateDirectory(Path.Combine(source, "video"));
                File.WriteAllText(Path.Combine(source, "image", "Default_wallpaper01.jpg"), "picture");
                File.WriteAllText(Path.Combine(source, "video", "v1.mp4"), "video");
                Directory.CreateDirectory(Path.Combine(target, "image"));
                File.WriteAllText(Path.Combine(target, "image", "p20260101000000.jpg"), "added by the user");

                var progress = new List<int>();
                ResourceManager.EnsureResolutionReadySync(resolution, progress.Add);

                Assert.Equal(new[] { 50, 100 }, progress);
                Assert.Equal("picture", File.ReadAllText(Path.Combine(target, "image", "Default_wallpaper01.jpg")));
                Assert.Equal("video", File.ReadAllText(Path.Combine(target, "video", "v1.mp4")));
                // The user's own files in the library are left in place.
                Assert.Equal("added by the user", File.ReadAllText(Path.Combine(target, "image", "p20260101000000.jpg")));

                // A resolution is synced once per process: a later source file is not copied.
                File.WriteAllText(Path.Combine(source, "video", "v2.mp4"), "later");
                ResourceManager.EnsureResolutionReadySync(resolution, progress.Add);
                Assert.False(File.Exists(Path.Combine(target, "video", "v2.mp4")));
                Assert.Equal(2, progress.Count);

                // Without a source folder nothing is created and no progress is reported.
                ResourceManager.EnsureResolutionReadyAsync(missing, progress.Add).GetAwaiter().GetResult();
                Assert.False(Directory.Exists(Path.Combine(AppLocalPaths.ResourceFolder, missing)));
                Assert.Equal(2, progress.Count);

                // Another resolution left from an earlier version is brought up to date as well.
                Directory.CreateDirectory(Path.Combine(otherSource, "image"));
                File.WriteAllText(Path.Combine(otherSource, "image", "Default_wallpaper01.jpg"), "new");
                Directory.CreateDirectory(Path.Combine(otherTarget, "image"));
                File.WriteAllText(Path.Combine(otherTarget, "image", "Default_wallpaper01.jpg"), "old");
                ResourceManager.EnsureResolutionReadySync(other);
                Assert.Equal("new", File.ReadAllText(Path.Combine(otherTarget, "image", "Default_wallpaper01.jpg")));
            }
            finally
            {
                File.Delete(version);
                foreach (string f in Directory.GetFiles(AppLocalPaths.ResourceFolder, "ResourceTest*")) File.Delete(f);
                if (Directory.Exists(source)) Directory.Delete(source, true);
                if (Directory.Exists(target)) Directory.Delete(target, true);
                if (Directory.Exists(otherSource)) Directory.Delete(otherSource, true);
                if (Directory.Exists(otherTarget)) Directory.Delete(otherTarget, true);
            }
        }

        [Fact]
        public void StreamFrame_GoesOutRawInChunks_AndStreamOnlyDevicesRefuseBackgrounds()
        {
            var transport = new TestTransport();
            var messenger = new SerialMessenger(transport, 1000);
            var finished = new ManualResetEventSlim();
            long finishedSN = 0;
            messenger.DataReceived += (code, sn, msg) =>
            {
                if (code == 60) { finishedSN = sn; finished.Set(); }
            };
            Assert.True(messenger.Start());
            try
            {
                byte[] jpeg = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
                long sn = messenger.SendRealTimeDataBuf(jpeg);

                Assert.True(finished.Wait(10000), "the frame was not sent");
                Assert.Equal(sn, finishedSN);
                // No frame markers, header or reply: the bytes themselves, in pieces of the chunk size.
                Assert.Equal(new[] { 1000, 1000, 500 }, transport.Writes.Select(w => w.Length));
                Assert.Equal(jpeg, transport.Writes.SelectMany(w => w));

                // A device that only takes the stream refuses a background upload before anything is sent.
                messenger.bOnlySupportStream = true;
                Assert.Equal(-1, messenger.SendBGDataBuf(jpeg, true));
                Thread.Sleep(300);
                Assert.Equal(3, transport.Writes.Count);
            }
            finally
            {
                messenger.Stop();
            }
        }
    }
}
