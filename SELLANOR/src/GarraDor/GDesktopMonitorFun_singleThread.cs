/*
 * Offers the same start and stop contract as the threaded monitor, but without a consumer thread:
 * the handlers are called directly from the capture engine's events on its loop thread. A slow
 * handler therefore delays the next capture. Each bitmap is the engine's clone, and this class
 * passes it on without disposing it.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace GarraDor
{
    public class GDesktopMonitorFun_singleThread : IDisposable
    {
        private DesktopCaptureEngine _engine;
        private bool _running;

        private int _screenIndex;
        private int _fps;

        private BitmapFrameHandler _bitmapHandler;
        private TimestampHandler _timestampHandler;

        public bool IsRunning()
        {
            return _running;
        }

        public delegate void BitmapFrameHandler(object sender, Bitmap bmp);
        public delegate void TimestampHandler(object sender, DateTime timestamp);


        /// <param name="screenIndex">螢幕索引</param>
        /// <param name="bitmapFrameHandler">Bitmap 收到時的事件</param>
        /// <param name="timestampHandler">DXGI 時間戳事件</param>
        /// <param name="fps">抓圖速度</param>
        public void Start(int screenIndex, BitmapFrameHandler bitmapFrameHandler, 
            TimestampHandler timestampHandler = null, int fps = 30, 
            int? adapterIndex = null,int? outputIndex = null)
        {
            if (_running)
                throw new InvalidOperationException("Already running");
            // Both indices must be given even though the parameters are optional; screenIndex and
            // fps are only stored, apart from fps going to the engine.
            if (!adapterIndex.HasValue || !outputIndex.HasValue)
                throw new ArgumentNullException("AdapterIndex / OutputIndex 未提供");

            _screenIndex = screenIndex;
            _fps = fps;
            _bitmapHandler = bitmapFrameHandler ?? throw new ArgumentNullException(nameof(bitmapFrameHandler));
            _timestampHandler = timestampHandler;

            _engine = new DesktopCaptureEngine(adapterIndex.Value, outputIndex.Value, fps);

            // Both events fire on the engine's thread, the timestamp before the bitmap, so the
            // timestamp handler sees each frame's time just before its image.
            _engine.OnFrameReady += (bmp) =>
            {
                _bitmapHandler?.Invoke(this, bmp);
            };

            _engine.OnTimestamp += (ts) =>
            {
                _timestampHandler?.Invoke(this, ts);
            };

            _running = true;
            _engine.Start();
        }
        public void Stop()
        {
            if (!_running) return;

            _running = false;
            // Stop already disposes the engine and clears the field, so a later Start builds a new
            // one and the Dispose below finds it null.
            _engine?.Stop();
            _engine?.Dispose();
            _engine = null;
        }
        public void Dispose()
        {
            Stop();
            _engine?.Dispose();
            _engine = null;
        }
    }
}
