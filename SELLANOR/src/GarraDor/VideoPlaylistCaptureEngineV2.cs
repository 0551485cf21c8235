/*
 * Wraps a GAVideoFileFun player as a capture engine with playback controls. Start hands it the
 * playlist with OnBitmapFrame as the bitmap callback, and each frame is cloned out to OnFrame
 * subscribers and counted. UpdateStats runs after every frame and publishes a CaptureStats once a
 * second or more has passed. The _running flag links Start, Stop and the frame handler, so frames
 * arriving outside a run are disposed unforwarded.
 */
using GarraDor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;

namespace GarraDor
{
    public sealed class VideoPlaylistCaptureEngineV2 : IStreamCaptureEngine, IDisposable, IStreamPlaybackControl
    {
        private readonly GAVideoFileFun _video = new GAVideoFileFun();
        private readonly List<string> _playlist;
        private readonly Stopwatch _fpsWatch = Stopwatch.StartNew();

        /// <summary>
        /// Frames forwarded and frames that failed in the current stats window; UpdateStats resets
        /// both after each report.
        /// </summary>
        private int _frameCount;
        private int _dropped;
        private bool _running;
        private readonly bool _loop;
        private readonly bool _autoAdjustSpeed;

        public int TargetFps { get; set; } = 30;

        public event Action<Bitmap>? OnFrame;
        public event Action<CaptureStats>? OnStats;
        public event Action<string>? OnStatus;

        public VideoPlaylistCaptureEngineV2(List<string> playlist, bool loop,bool autoAdjustSpeed)
        {
            _playlist = playlist ?? throw new ArgumentNullException(nameof(playlist));
            _loop = loop;
            _autoAdjustSpeed = autoAdjustSpeed;
        }

        public PlaybackCapability Capabilities =>
                PlaybackCapability.Pause |
                PlaybackCapability.Resume |
                PlaybackCapability.Seek |
                PlaybackCapability.Next |
                PlaybackCapability.Previous |
                PlaybackCapability.Shuffle;

        // -------- 제어 메서드들 --------
        public void Pause() => _video.Pause();
        public void Resume() => _video.Resume();
        public void Seek(TimeSpan pos) => _video.SeekTo(pos);
        public void Next()
        {
            // Next only moves forward inside the list and never wraps: with 3 items and current
            // index 2, next is 3, which is not below Count, so nothing happens.
            int next = _video.GetCurrentIndex() + 1;
            if (next < _playlist.Count)
                _video.PlayIndex(next);
        }
        public void Previous()
        {
            // At the first item prev becomes -1 and the call is a no-op.
            int prev = _video.GetCurrentIndex() - 1;
            if (prev >= 0)
                _video.PlayIndex(prev);
        }
        public void Shuffle() => _video.ShufflePlaylist();
        public bool Start()
        {
            // Calling Start again while running counts as success without restarting the player.
            if (_running)
                return true;

            // An empty playlist fails before _running is set, so a later Stop does nothing.
            if (_playlist.Count == 0)
            {
                OnStatus?.Invoke("Video playlist is empty");
                return false;
            }

            _running = true;

            _video.OnVideoFinished += path =>
            {
                OnStatus?.Invoke($"Video finished: {path}");
            };

            _video.OnPlaylistFinished += () =>
            {
                OnStatus?.Invoke("Video playlist finished");
            };

            _video.Start(
                    _playlist,
                    FrameCallbackFormat.Bitmap,
                    bitmapHandler: OnBitmapFrame,
                    maxJpegSizeBytes: 1024 * 512,
                    loopPlaylist: _loop,                
                    speedMultiplier:1.0,
                    autoAdjustSpeed: _autoAdjustSpeed
                );

            OnStatus?.Invoke("Video playlist started");
            return true;
        }

        public void Stop()
        {
            if (!_running)
                return;

            _running = false;
            _video.Stop();
            OnStatus?.Invoke("Video playlist stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        // ------------------ Frame Handling ------------------

        private void OnBitmapFrame(object? sender, Bitmap bmp)
        {
            // Frames delivered after Stop are released here instead of forwarded, because this
            // handler disposes every incoming bitmap.
            if (!_running)
            {
                bmp.Dispose();
                return;
            }

            try
            {
                using (bmp)
                {
                    // Subscribers receive a clone that is theirs to dispose; the original is
                    // disposed when the using block ends.
                    OnFrame?.Invoke((Bitmap)bmp.Clone());
                }

                _frameCount++;
            }
            catch
            {
                bmp.Dispose();
                // A failure while cloning or inside a subscriber counts the frame as dropped
                // instead of reaching the player.
                _dropped++;
            }

            UpdateStats();
        }

        private void UpdateStats()
        {
            if (_fpsWatch.ElapsedMilliseconds < 1000)
                return;

            // Fps is the raw frame count of the window, not divided by elapsed time, so 45 frames
            // over 1500 ms reports 45.
            OnStats?.Invoke(new CaptureStats
            {
                Fps = _frameCount,
                DroppedFrames = _dropped,
                AvgLatencyMs = double.NaN
            });

            _frameCount = 0;
            _dropped = 0;
            _fpsWatch.Restart();
        }
    }
}
