/*
 * Plays a list of image files as a frame stream with playback controls. The player calls
 * OnBitmapFrame, which clones each bitmap to OnFrame and counts delivered and failed frames. About
 * once a second UpdateStats publishes frames per second and drops, then resets the counters. Next
 * and Previous work out the neighbouring index themselves and wrap or clamp according to _loop;
 * Pause, Resume and Shuffle go directly to the player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using GarraDor;

namespace SELLANOR.Common
{
    public sealed class ImagePlaylistCaptureEngineV2 : IStreamCaptureEngine, IStreamPlaybackControl
    {
        private readonly GAImageFileFun _image = new GAImageFileFun();
        private readonly List<string> _images;
        private readonly int _intervalMs;
        private readonly bool _loop;
        private readonly ImagePlayMode _playMode;

        /// <summary>
        /// Started at construction, so the first stats window also counts time before Start.
        /// </summary>
        private readonly Stopwatch _fpsWatch = Stopwatch.StartNew();

        private int _frameCount;
        private int _dropped;
        private bool _running;

        public event Action<Bitmap> OnFrame;
        public event Action<CaptureStats> OnStats;
        public event Action<string> OnStatus;

        public PlaybackCapability Capabilities =>
            PlaybackCapability.Pause |
            PlaybackCapability.Resume |
            PlaybackCapability.Next |
            PlaybackCapability.Previous |
            PlaybackCapability.Shuffle;

        public void Pause() => _image.Pause();
        public void Resume() => _image.Resume();
        public void Shuffle() => _image.Shuffle();

        /// <summary>
        /// With 3 images at index 2, looping moves to 0 and no looping stays at 2.
        /// </summary>
        public void Next()
        {
            int next = _image.GetCurrentIndex() + 1;
            if (next >= _images.Count)
                next = _loop ? 0 : _images.Count - 1;
            _image.PlayIndex(next);
        }

        /// <summary>
        /// With 3 images at index 0, looping moves to 2 and no looping stays at 0.
        /// </summary>
        public void Previous()
        {
            int prev = _image.GetCurrentIndex() - 1;
            if (prev < 0)
                prev = _loop ? _images.Count - 1 : 0;
            _image.PlayIndex(prev);
        }

        public void Seek(TimeSpan position) { }

        public int TargetFps { get; set; } = 1;


        public ImagePlaylistCaptureEngineV2(
            List<string> images,
            int intervalMs,
            bool loop,
            ImagePlayMode playMode)
        {
            _images = images ?? throw new ArgumentNullException(nameof(images));
            // The interval has a floor of 100 ms, so 0 or 50 becomes 100.
            _intervalMs = Math.Max(100, intervalMs);
            _loop = loop;
            _playMode = playMode;
        }

        public bool Start()
        {
            if (_running)
                return true;

            // An empty list is refused before the player starts, and a status message says so.
            if (_images.Count == 0)
            {
                OnStatus?.Invoke("Image playlist is empty");
                return false;
            }

            _running = true;
            _image.OnPlaylistFinished += () => OnStatus?.Invoke("Image playlist finished");

            _image.Start(
                _images,
                FrameCallbackFormat.Bitmap,
                null,
                OnBitmapFrame,
                _intervalMs,
                _loop,
                0,
                _playMode);

            OnStatus?.Invoke("Image playlist started");
            return true;
        }

        public void Stop()
        {
            // Calling Stop before Start, or a second time, does nothing and raises no status.
            if (!_running)
                return;

            _running = false;
            _image.Stop();
            OnStatus?.Invoke("Image playlist stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        private void OnBitmapFrame(object sender, Bitmap bmp)
        {
            // Frames that arrive after Stop are ignored and not counted.
            if (!_running)
                return;

            // A failure in Clone or in any OnFrame handler counts as a dropped frame instead of
            // reaching the player.
            try
            {
                using (bmp)
                {
                    OnFrame?.Invoke((Bitmap)bmp.Clone());
                }
                _frameCount++;
            }
            catch
            {
                _dropped++;
            }

            UpdateStats();
        }

        private void UpdateStats()
        {
            // Stats are emitted only when a frame arrives and at least 1000 ms have passed since
            // the last emission; e.g. 5 frames over 1250 ms gives 4.0 fps.
            if (_fpsWatch.ElapsedMilliseconds < 1000)
                return;

            // Latency is not tracked for image files, so AvgLatencyMs is always NaN.
            var stats = new CaptureStats
            {
                Fps = _frameCount * 1000.0 / _fpsWatch.ElapsedMilliseconds,
                DroppedFrames = _dropped,
                AvgLatencyMs = double.NaN
            };

            OnStats?.Invoke(stats);

            _frameCount = 0;
            _dropped = 0;
            _fpsWatch.Restart();
        }
    }
}
