/*
 * Adapts an image-file player to the IStreamCaptureEngine events. Start hands the image list,
 * interval and play mode to the player. Each bitmap the player delivers is cloned and raised
 * through OnFrame, and the original is then disposed. Looping is on for every play mode except
 * OneShot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GarraDor;

namespace SELLANOR.Common
{
    public sealed class ImageCaptureEngineV2 : IStreamCaptureEngine
    {
        private readonly GAImageFileFun _image;
        private readonly List<string> _images;
        private readonly ImagePlayMode _playMode;
        private readonly int _intervalMs;

        private bool _running;

        public event Action<Bitmap> OnFrame;
        public event Action<CaptureStats> OnStats;
        public event Action<string> OnStatus;

        public int TargetFps { get; set; } = 1;


        public ImageCaptureEngineV2(List<string> images, ImagePlayMode playMode, int intervalMs, bool loop)
        {
            _images = images;
            _playMode = playMode;
            _intervalMs = intervalMs;

            _image = new GAImageFileFun();
        }

        public bool Start()
        {
            // A second Start while running returns true without starting the player again.
            if (_running)
                return true;

            _running = true;

            _image.Start(
                _images,
                FrameCallbackFormat.Bitmap,
                null,
                delegate (object s, Bitmap bmp)
                {
                    // Subscribers get a clone, which is not disposed here, while the player's
                    // bitmap is disposed as soon as the handlers return.
                    using (bmp)
                    {
                        OnFrame?.Invoke((Bitmap)bmp.Clone());
                    }
                },
                _intervalMs,
                _playMode != ImagePlayMode.OneShot,
                0,
                _playMode);

            OnStatus?.Invoke("Image capture started");
            return true;
        }

        /// <summary>
        /// Stops the player and raises the status message even if Start was never called.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _image.Stop();
            OnStatus?.Invoke("Image capture stopped");
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
