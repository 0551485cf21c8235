/*
 * Adapts a YouTubeStreamController over a GAYouTubeStreamFun to the capture engine interface. The
 * constructor subscribes to the controller's frame and state events once, and Start and Stop pass
 * straight through. Each arriving frame is cloned out to OnFrame subscribers before UpdateStats
 * reports a frame rate about once per second.
 */
using GarraDor;
using System;
using System.Diagnostics;
using System.Drawing;

namespace GarraDor
{
    public sealed class YouTubeCaptureEngineV2 : IStreamCaptureEngine, IDisposable
    {
        private readonly GAYouTubeStreamFun _stream;
        private readonly YouTubeStreamController _controller;
        private readonly string _url;
        private readonly int _width;
        private readonly int _height;
        private readonly int _fps;

        private readonly Stopwatch _fpsWatch = Stopwatch.StartNew();
        private int _frameCount;

        public int TargetFps { get; set; } = 30;

        public event Action<Bitmap>? OnFrame;
        public event Action<CaptureStats>? OnStats;
        public event Action<string>? OnStatus;

        public YouTubeCaptureEngineV2(string url, int width, int height, int fps)
        {
            _url = url;
            _width = width;
            _height = height;
            _fps = fps;

            _stream = new GAYouTubeStreamFun();
            _controller = new YouTubeStreamController(_stream);

            _controller.VideoFrameArrived += OnFrameInternal;

            _controller.StateChanged += s =>
                OnStatus?.Invoke($"YouTube state: {s}");
        }

        public bool Start()
        {
            // The controller receives the width, height and fps fixed at construction, with fit
            // scaling and no rotation, and Start returns true without checking the controller.
            _controller.Start(
                _url,
                _width,
                _height,
                _fps,
                ScaleMode.Fit,
                Rotation.None
            );

            return true;
        }

        public void Stop()
        {
            _controller.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private void OnFrameInternal(Bitmap bmp)
        {
            try
            {
                using (bmp)
                {
                    // Subscribers get a clone and the incoming bitmap is disposed here; a failure
                    // only disposes it and is not counted as a drop.
                    OnFrame?.Invoke((Bitmap)bmp.Clone());
                }

                _frameCount++;
            }
            catch
            {
                bmp.Dispose();
            }

            UpdateStats();
        }

        private void UpdateStats()
        {
            if (_fpsWatch.ElapsedMilliseconds < 1000)
                return;

            OnStats?.Invoke(new CaptureStats
            {
                Fps = _frameCount * 1000.0 / _fpsWatch.ElapsedMilliseconds,
                DroppedFrames = 0,
                AvgLatencyMs = double.NaN
            });

            _frameCount = 0;
            _fpsWatch.Restart();
        }
    }
}
