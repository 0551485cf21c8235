/*
 * Builds small pictures, bitmaps and test videos in a temporary folder of its own, passes them
 * through GACommonMedia, the calendar and clock renderers, the two picture capture engines and the
 * GAVideoFileFun pipe player, and then checks the results by pixel colour, image format, size or
 * duration. Each test gets a fresh folder from the constructor, and Dispose removes it. The video
 * tests run "ffmpeg" from PATH to make their inputs, so they depend on it being installed.
 * Threaded engines report back through events, so those tests wait on ManualResetEventSlim with
 * timeouts and lock the lists they fill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using GallaRo;
using GarraDor;
using SELLANOR.Common;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The media layer under the LCD themes: pictures sized for a panel, the calendar and clock
    /// drawn for it, the picture capture engines, and the video work done through ffprobe and
    /// ffmpeg.
    /// </summary>
    public class MediaTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name makes the folder unique to each instance, and xUnit builds a new
        /// instance for every test, so tests never share files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "MediaTests_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Selects the GA entry of OEMRegistry as current before any test in the class runs.
        /// </summary>
        static MediaTests()
        {
            OEMManager.SetCurrent(OEMRegistry.GA);
        }

        public MediaTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Any failure to delete is swallowed, so cleanup can never turn a passing test into a
            // failure.
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>A picture file: its left half red, its right half blue.</summary>
        private string WriteHalves(string name, int width, int height, ImageFormat format)
        {
            // With an odd width the blue rectangle still reaches the right edge: for width 15 the
            // red part is x 0..6 and blue starts at 7 with width 8.
            string path = Path.Combine(_dir, name);
            using (var bmp = new Bitmap(width, height))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Red);
                g.FillRectangle(Brushes.Blue, width / 2, 0, width - width / 2, height);
                bmp.Save(path, format);
            }
            return path;
        }

        /// <summary>
        /// The MemoryStream is left open on purpose, because a GDI+ Bitmap needs its source stream
        /// for as long as the bitmap lives.
        /// </summary>
        private static Bitmap Decode(byte[] buffer) => new Bitmap(new MemoryStream(buffer));

        /// <summary>
        /// Alpha is ignored and each colour channel may be off by 60, which absorbs JPEG loss and
        /// resampling blur near edges.
        /// </summary>
        private static bool IsNear(Color c, Color expected, int tolerance = 60) =>
            Math.Abs(c.R - expected.R) <= tolerance && Math.Abs(c.G - expected.G) <= tolerance && Math.Abs(c.B - expected.B) <= tolerance;

        [Fact]
        public void PictureFiles_AreCroppedToFillOrScaledToFit_ForThePanel()
        {
            // A 300x100 picture is three times as wide as it is tall, so fill and fit give clearly
            // different results on a square panel.
            string wide = WriteHalves("wide.png", 300, 100, ImageFormat.Png);

            // Crop to fill: the centre square of 300x100 is x 100..200, half red, half blue.
            using (var crop = Decode(GACommonMedia.ResizeAndCropImage(wide, 60, 60)))
            {
                Assert.Equal(ImageFormat.Jpeg, crop.RawFormat);
                Assert.Equal(new Size(60, 60), crop.Size);
                // Samples are taken 5 px from each side, clear of the blurred red/blue seam at x
                // 30.
                Assert.True(IsNear(crop.GetPixel(5, 30), Color.Red));
                Assert.True(IsNear(crop.GetPixel(55, 30), Color.Blue));
            }

            // Scale to fit: 300x100 becomes 60x20 between bars of the fill colour.
            using (var fit = Decode(GACommonMedia.ResizeImage(wide, 60, 60, false, Color.Lime)))
            {
                // Fit scales by 60/300 = 0.2 to 60x20, centred vertically, so rows 0..19 and
                // 40..59 are Lime bars and the picture sits between them.
                Assert.Equal(new Size(60, 60), fit.Size);
                Assert.True(IsNear(fit.GetPixel(30, 5), Color.Lime));
                Assert.True(IsNear(fit.GetPixel(5, 30), Color.Red));
                Assert.True(IsNear(fit.GetPixel(30, 55), Color.Lime));
            }

            // An overlay stays PNG and keeps its transparency.
            string overlay = Path.Combine(_dir, "overlay.png");
            using (var bmp = new Bitmap(40, 40, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    g.FillRectangle(Brushes.White, 10, 10, 20, 20);
                }
                bmp.Save(overlay, ImageFormat.Png);
            }
            // With true and Black, the 40x40 overlay (white at 10..30) comes back as an 80x80 PNG
            // with white at 20..60; corner alpha 0 shows no fill colour was painted.
            using (var osd = Decode(GACommonMedia.ResizeAndCropImage(overlay, 80, 80, true, Color.Black)))
            {
                Assert.Equal(ImageFormat.Png, osd.RawFormat);
                Assert.Equal(0, osd.GetPixel(2, 2).A);
                Assert.True(IsNear(osd.GetPixel(40, 40), Color.White));
            }

            // A missing file yields null from both methods instead of an exception.
            Assert.Null(GACommonMedia.ResizeAndCropImage(Path.Combine(_dir, "missing.png"), 60, 60));
            Assert.Null(GACommonMedia.ResizeImage(Path.Combine(_dir, "missing.png"), 60, 60, false, null));
        }

        [Fact]
        public void PictureBuffers_RoundTripThroughJpegAndPng()
        {
            byte[] jpeg;
            using (var bmp = new Bitmap(32, 16))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(Color.Blue);
                jpeg = GACommonMedia.ConvertBitmapToJpgBuffer(bmp, 90);
            }
            using (var noise = new Bitmap(64, 64))
            {
                var random = new Random(1);
                // A fixed seed keeps the noise the same on every run; noise compresses badly, so
                // quality 10 must give a clearly smaller JPEG than quality 90.
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                        noise.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                Assert.True(GACommonMedia.ConvertBitmapToJpgBuffer(noise, 10).Length < GACommonMedia.ConvertBitmapToJpgBuffer(noise, 90).Length);
            }
            using (var back = Decode(jpeg))
            {
                Assert.Equal(ImageFormat.Jpeg, back.RawFormat);
                Assert.Equal(new Size(32, 16), back.Size);
                Assert.True(IsNear(back.GetPixel(16, 8), Color.Blue));
            }

            // A resized buffer keeps its format: JPEG stays JPEG, PNG stays PNG.
            using (var resized = Decode(GACommonMedia.ResizeImageToBuffer(jpeg, 64, 8)))
            {
                Assert.Equal(ImageFormat.Jpeg, resized.RawFormat);
                Assert.Equal(new Size(64, 8), resized.Size);
            }
            byte[] png = File.ReadAllBytes(WriteHalves("halves.png", 20, 10, ImageFormat.Png));
            using (var resized = Decode(GACommonMedia.ResizeImageToBuffer(png, 40, 40)))
            {
                Assert.Equal(ImageFormat.Png, resized.RawFormat);
                Assert.Equal(new Size(40, 40), resized.Size);
            }

            // Saved in the format the extension names, into a folder made on the way.
            string saved = Path.Combine(_dir, "sub", "osd.jpg");
            // PNG bytes saved under the jpg format land as JPEG, and the missing "sub" folder is
            // created on the way.
            Assert.True(GACommonMedia.SaveBufferAsImage(png, saved, "jpg"));
            using (var file = new Bitmap(saved))
                Assert.Equal(ImageFormat.Jpeg, file.RawFormat);
            // Three bytes that no decoder accepts make the save return false.
            Assert.False(GACommonMedia.SaveBufferAsImage(new byte[] { 1, 2, 3 }, Path.Combine(_dir, "bad.png"), "png"));
        }

        [Fact]
        public void CalendarRenderer_DrawsTheMonthWithTodayHighlighted()
        {
            CalendarRenderOptions options = CalendarLayoutEngine.CreateDefaultOptions(
                480, 480, 96, Brushes.White, Brushes.White, Brushes.White, Brushes.Gray, Brushes.White, Brushes.Gray, Brushes.Red);

            // Today is 15 February 2024, so the highlighted cell is the 15th.
            using (Bitmap month = CalendarRenderer.Render(options, 2024, 2, 15))
            {
                Assert.Equal(new Size(480, 480), month.Size);
                // The top-left corner stays fully transparent, so the renderer paints no
                // background of its own.
                Assert.Equal(0, month.GetPixel(2, 2).A);

                // February 2024 starts on a Thursday, so the 15th is in column 4, row 2: 60x47
                // cells from (30, 138), the pill inset 4 px. Its left edge is red, clear of the text.
                Color pill = month.GetPixel(30 + 4 * 60 + 6, 138 + 2 * 47 + 23);
                Assert.True(IsNear(pill, Color.Red), pill.ToString());
                // The neighbouring Friday cell at x 336 has alpha 0, so only today gets a pill.
                Color otherDay = month.GetPixel(30 + 5 * 60 + 6, 138 + 2 * 47 + 23);
                Assert.Equal(0, otherDay.A);
            }

            // A reserved bottom band moves the grid up by a third of it.
            options.ReservedBottomPixels = 90;
            using (Bitmap month = CalendarRenderer.Render(options, 2024, 2, 15))
            {
                // 90 reserved pixels lift the grid by 30, so the same pill point moves from y 255
                // to y 225.
                Assert.True(IsNear(month.GetPixel(30 + 4 * 60 + 6, 138 - 30 + 2 * 47 + 23), Color.Red));
            }
        }

        [Fact]
        public void CalendarOverlay_BlendsTheLayerOverTheBackground()
        {
            using (var background = new Bitmap(100, 50))
            using (var layer = new Bitmap(50, 25, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(background))
                    g.Clear(Color.Black);
                using (var g = Graphics.FromImage(layer))
                {
                    g.Clear(Color.Transparent);
                    g.FillRectangle(Brushes.White, 0, 0, 25, 25);
                }

                // Half opacity with Fullscreen placement; the output keeps the background's 100x50
                // size.
                using (Bitmap combined = CalendarOverlayEngine.CombineCalendarOnBackground(
                    background, layer, 0.5f, CalendarOverlayEngine.CalendarOverlayPlacement.Fullscreen))
                {
                    Assert.Equal(new Size(100, 50), combined.Size);
                    // At (20, 25) the layer's white half blends about 50% over black; the 100..155
                    // range checks for a red near 128. This point lies inside the white area only
                    // if the 50x25 layer is stretched to fill 100x50.
                    Color blended = combined.GetPixel(20, 25);
                    Assert.InRange(blended.R, 100, 155);
                    // Where the layer is transparent, the background comes through exactly, with
                    // no blending at all.
                    Assert.Equal(Color.Black.ToArgb(), combined.GetPixel(80, 25).ToArgb());
                }
            }
        }

        [Fact]
        public void ClockRenderer_DrawsHandsAndTicksAtTheirAngles()
        {
            using (var bmp = new Bitmap(480, 480, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                // Ticks are drawn first, then the hands, then the centre circle, so each later
                // layer covers the earlier ones where they meet.
                GACommonClockRenderer.DrawClockTicks(g, 200, Brushes.Yellow, Brushes.Yellow);
                // 3:00:30 - hour to the right, minute up, second down.
                GACommonClockRenderer.DrawClockHands(g, new DateTime(2024, 1, 1, 3, 0, 30),
                    100, Brushes.Red, 150, Brushes.Lime, 150, Brushes.Blue);
                GACommonClockRenderer.DrawCenterCircle(g, 8, Brushes.White);

                // Each hand is sampled well inside its length (80 of 100, 120 of 150), where only
                // that hand can have painted the pixel.
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(240 + 80, 240).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(240, 240 - 120).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(240, 240 + 120).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(240, 240).ToArgb());
                Assert.Equal(Color.Yellow.ToArgb(), bmp.GetPixel(240 - 195, 240).ToArgb());
                // A point on the empty diagonal between the hands stays transparent, which shows
                // the hands are not drawn as wide areas.
                Assert.Equal(0, bmp.GetPixel(240 - 120, 240 + 120).A);
            }

            // A base extension draws a tail behind the centre, opposite the tip.
            using (var bmp = new Bitmap(480, 480, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                // 0.25 puts the hand at three o'clock, as the red pixel 80 px right of centre
                // shows; the red pixel 20 px left of centre lies within the 30 px tail.
                GACommonClockRenderer.DrawTaperedHand(g, 0.25, 100, Brushes.Red, 6, 1, 480, 480, 30);
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(240 - 20, 240).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(240 + 80, 240).ToArgb());
            }
            // 1994 breaks down as M + CM + XC + IV, so the subtractive forms are checked.
            Assert.Equal("MCMXCIV", GACommonClockRenderer.ToRoman(1994));
        }

        [Fact]
        public void ImageCaptureEngines_PlayThePictureFilesAsFrames()
        {
            // "red" holds the red/blue halves picture; pixel (1,1) lies in its red half.
            string red = WriteHalves("a.png", 16, 8, ImageFormat.Png);
            string blue = Path.Combine(_dir, "b.png");
            using (var bmp = new Bitmap(16, 8))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(Color.Blue);
                bmp.Save(blue, ImageFormat.Png);
            }

            // The single-list engine hands each picture on as a frame the subscriber owns.
            var frames = new List<Color>();
            var gotTwo = new ManualResetEventSlim();
            // The handler disposes each bitmap it receives, and frames arrive on the engine's
            // thread, so the list is locked.
            using (var engine = new ImageCaptureEngineV2(new List<string> { red, blue }, ImagePlayMode.OneShot, 50, false))
            {
                engine.OnFrame += bmp =>
                {
                    using (bmp)
                    {
                        lock (frames)
                        {
                            frames.Add(bmp.GetPixel(1, 1));
                            if (frames.Count == 2) gotTwo.Set();
                        }
                    }
                };
                Assert.True(engine.Start());
                Assert.True(gotTwo.Wait(5000));
            }
            // Red before blue shows the frames keep the list order.
            Assert.Equal(Color.Red.ToArgb(), frames[0].ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), frames[1].ToArgb());

            // The playlist engine plays the list once in order and says when it is done; an empty
            // list does not start.
            var statuses = new List<string>();
            var finished = new ManualResetEventSlim();
            var order = new List<Color>();
            // Listed blue then red, so the expected order is the reverse of the engine test above.
            using (var playlist = new ImagePlaylistCaptureEngineV2(new List<string> { blue, red }, 100, false, ImagePlayMode.OneShot))
            {
                // Statuses come from the engine's thread; "Image playlist finished" is the signal
                // that the one-shot run has ended.
                playlist.OnStatus += s => { lock (statuses) statuses.Add(s); if (s == "Image playlist finished") finished.Set(); };
                playlist.OnFrame += bmp => { using (bmp) lock (order) order.Add(bmp.GetPixel(1, 1)); };
                Assert.True(playlist.Start());
                Assert.True(finished.Wait(5000));
            }
            Assert.Equal(new[] { Color.Blue.ToArgb(), Color.Red.ToArgb() }, order.Select(c => c.ToArgb()));

            // Stop then Start again leaves a single play thread handing on frames.
            var threads = new HashSet<int>();
            // Thread ids are recorded only after the restart flag is set under the same lock; if a
            // frame from the stopped thread arrived afterwards, a second id would appear and
            // Assert.Single would fail.
            bool restarted = false;
            var firstFrame = new ManualResetEventSlim();
            using (var playlist = new ImagePlaylistCaptureEngineV2(new List<string> { blue, red }, 300, true, ImagePlayMode.OneShot))
            {
                playlist.OnFrame += bmp =>
                {
                    using (bmp)
                        lock (threads)
                            if (restarted) threads.Add(Thread.CurrentThread.ManagedThreadId);
                    firstFrame.Set();
                };
                Assert.True(playlist.Start());
                Assert.True(firstFrame.Wait(5000));
                playlist.Stop();
                lock (threads) restarted = true;
                Assert.True(playlist.Start());
                // At 300 ms per picture, 700 ms lets the restarted engine hand on about two
                // frames.
                Thread.Sleep(700);
            }
            Assert.Single(threads);

            // An empty list is refused at Start, which returns false and reports "Image playlist
            // is empty" through OnStatus.
            var empty = new ImagePlaylistCaptureEngineV2(new List<string>(), 100, true, ImagePlayMode.ContinuousClock);
            string emptyStatus = null;
            empty.OnStatus += s => emptyStatus = s;
            Assert.False(empty.Start());
            Assert.Equal("Image playlist is empty", emptyStatus);
        }

        /// <summary>Makes a small test video (or GIF) with ffmpeg.</summary>
        private string MakeVideo(string name, int width, int height, int seconds = 1, int rate = 10)
        {
            string path = Path.Combine(_dir, name);
            // Uses ffmpeg's lavfi testsrc source; GIF output needs the rgb8 pixel format, the rest
            // use yuv420p, and -y overwrites an earlier file of the same name.
            var psi = new ProcessStartInfo("ffmpeg",
                $"-hide_banner -loglevel error -y -f lavfi -i testsrc=size={width}x{height}:rate={rate}:duration={seconds} -pix_fmt {(name.EndsWith(".gif") ? "rgb8" : "yuv420p")} \"{path}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // WaitForExit has no timeout and the exit code is not read, so the file-exists check
            // is what catches a failed run.
            using (var p = Process.Start(psi))
                p.WaitForExit();
            Assert.True(File.Exists(path), "ffmpeg made no " + name);
            return path;
        }

        private static (int w, int h, TimeSpan d) Probe(string path)
        {
            // The success assert lets callers read fields straight from the tuple.
            Assert.True(GACommonMedia.TryGetVideoInfoWithProbe(path, out int w, out int h, out TimeSpan d));
            return (w, h, d);
        }

        [Fact]
        public void VideoPipePlayer_PacesFramesSeeksAndEndsOnAnEmptyList()
        {
            var player = new GAVideoFileFun();
            // The player runs ffmpeg.exe beside the program; here ffmpeg is on PATH.
            typeof(GAVideoFileFun).GetField("_ffmpegPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(player, "ffmpeg");
            int frames = 0;
            var done = new ManualResetEventSlim();
            player.OnPlaylistFinished += () => done.Set();
            try
            {
                // 1 s at 50 fps, asked for at 25 fps: fewer than its 50 frames, over about a second.
                string video = MakeVideo("pipe.mp4", 32, 24, 1, 50);
                var watch = Stopwatch.StartNew();
                // The 1 s, 50 fps source asked for at 25 fps should give about 25 frames; the
                // 20..35 range and the 700 ms floor show the frames are paced in real time rather
                // than decoded as fast as possible.
                player.StartSingleWithFFmpegPipe(video, 32, 24, 25, FrameCallbackFormat.Bitmap, null, (s, bmp) => Interlocked.Increment(ref frames), loopPlaylist: false);
                Assert.True(done.Wait(5000));
                Assert.InRange(frames, 20, 35);
                Assert.True(watch.ElapsedMilliseconds >= 700, watch.ElapsedMilliseconds + " ms");

                // A seek to 1.5 s of a 2 s video plays on from there, not from the start.
                string longer = MakeVideo("seek.mp4", 32, 24, 2, 50);
                done.Reset();
                // Starting at -1 makes the first increment return 0, so the seek is issued only
                // once, from the first frame's callback.
                int afterSeek = -1;
                player.StartSingleWithFFmpegPipe(longer, 32, 24, 50, FrameCallbackFormat.Bitmap, null, (s, bmp) =>
                {
                    if (Interlocked.Increment(ref afterSeek) == 0)
                        player.SeekTo(TimeSpan.FromSeconds(1.5));
                }, loopPlaylist: false);
                Assert.True(done.Wait(5000));
                // afterSeek ends up counting frames after the first one. Playing the last 0.5 s at
                // 50 fps gives about 25, while playing from the start would give about 100, which
                // is beyond 40.
                Assert.InRange(afterSeek, 1, 40);

                // Clearing the list while it loops ends playback.
                var cleared = new ManualResetEventSlim();
                // loopPlaylist is not passed here, and the list is cleared from inside the first
                // frame callback.
                player.StartSingleWithFFmpegPipe(longer, 32, 24, 50, FrameCallbackFormat.Bitmap, null, (s, bmp) =>
                {
                    if (!cleared.IsSet) { cleared.Set(); player.ClearPlaylist(); }
                });
                Assert.True(cleared.Wait(5000));
                // Polls IsRunning for up to 50 × 50 ms = 2.5 s before asserting that playback has
                // stopped.
                for (int i = 0; i < 50 && player.IsRunning(); i++)
                    Thread.Sleep(50);
                Assert.False(player.IsRunning());
            }
            finally
            {
                player.Stop();
            }
        }

        [Fact]
        public void VideoInfo_IsReadByFfprobeAndByFfmpeg()
        {
            // A 320x240 source running 1 s, which both readers below must report.
            string video = MakeVideo("probe.mp4", 320, 240);

            var (w, h, d) = Probe(video);
            Assert.Equal((320, 240), (w, h));
            Assert.InRange(d.TotalSeconds, 0.9, 1.1);

            Assert.True(GACommonMedia.TryGetVideoInfo(video, out int w2, out int h2, out TimeSpan d2));
            Assert.Equal((320, 240), (w2, h2));
            Assert.InRange(d2.TotalSeconds, 0.9, 1.1);

            string notVideo = Path.Combine(_dir, "note.txt");
            File.WriteAllText(notVideo, "not a video");
            // Text passed to the probe-based reader and a missing path passed to the other one
            // both return false.
            Assert.False(GACommonMedia.TryGetVideoInfoWithProbe(notVideo, out _, out _, out _));
            Assert.False(GACommonMedia.TryGetVideoInfo(Path.Combine(_dir, "missing.mp4"), out _, out _, out _));
        }

        [Fact]
        public void VideoConversions_CropScaleFitAndTurnGifsIntoMp4()
        {
            string video = MakeVideo("source.mp4", 320, 240, 2);

            // A generated name is an .mp4 path inside the folder it was given.
            string first = GACommonMedia.GenerateOutputFileName_Video(_dir);
            Assert.Equal(".mp4", Path.GetExtension(first));
            Assert.Equal(_dir, Path.GetDirectoryName(first));

            // Crop corners in source pixels, scaled to the panel; a limit cuts the 2 s video to 1 s.
            string cropped = GACommonMedia.GenerateOutputFileName_Video(_dir);
            // Corners (40,0)-(280,240) cut out a 240x240 square from the 320x240 source and scale
            // it to 64x64.
            Assert.True(GACommonMedia.CropAndScaleVideoX(video, cropped, 40, 0, 280, 240, 64, 64, 0, false, 10));
            Assert.Equal((64, 64), (Probe(cropped).w, Probe(cropped).h));
            string shortClip = Path.Combine(_dir, "short.mp4");
            // 1 with true cuts the 2 s source to about 1 s; the upper bound of 1.05 leaves room
            // for frame rounding.
            Assert.True(GACommonMedia.CropAndScaleVideoX(video, shortClip, 0, 0, 320, 240, 32, 24, 1, true, 10));
            Assert.InRange(Probe(shortClip).d.TotalSeconds, 0.9, 1.05);

            // The smart crop fits an empty or overlarge area to the frame.
            string smart = Path.Combine(_dir, "smart.mp4");
            // An all-zero area is taken as the whole frame, giving a plain 80x60 scale.
            Assert.True(GACommonMedia.CropAndScaleMP4VideoSmart(video, smart, 0, 0, 0, 0, 80, 60));
            Assert.Equal((80, 60), (Probe(smart).w, Probe(smart).h));
            // An area from x 161 whose far corner (999, 999) lies beyond the 320x240 frame still
            // succeeds.
            Assert.True(GACommonMedia.CropAndScaleMP4VideoSmart(video, smart, 161, 0, 999, 999, 40, 60));

            // Fit keeps the whole picture on bars at the panel size.
            string fitted = Path.Combine(_dir, "fit.mp4");
            // The 4:3 source fitted into 100x50 keeps the requested output size, with the picture
            // on bars.
            Assert.True(GACommonMedia.AutoFixVideoX(video, fitted, 100, 50, 10, false));
            Assert.Equal((100, 50), (Probe(fitted).w, Probe(fitted).h));

            string gif = MakeVideo("anim.gif", 120, 90);
            string fromGif = Path.Combine(_dir, "gif.mp4");
            // The 120x90 GIF scaled to width 80 keeps its 4:3 shape and comes out 80x60.
            Assert.True(GACommonMedia.ConvertGIFtoMP4(gif, fromGif, 80));
            Assert.Equal((80, 60), (Probe(fromGif).w, Probe(fromGif).h));
            string gifOriginal = Path.Combine(_dir, "gif_org.mp4");
            // The _ORG variant keeps the GIF's own 120x90 size.
            Assert.True(GACommonMedia.ConvertGIFtoMP4_ORG(gif, gifOriginal));
            Assert.Equal((120, 90), (Probe(gifOriginal).w, Probe(gifOriginal).h));

            // A missing source makes the conversion return false.
            Assert.False(GACommonMedia.CropAndScaleVideoX(Path.Combine(_dir, "missing.mp4"), Path.Combine(_dir, "x.mp4"), 0, 0, 10, 10, 10, 10));
        }
    }
}
