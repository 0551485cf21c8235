/*
 * Runs desktop capture for one output and hands frames to a callback on its own consumer thread,
 * decoupled from the capture rate. The engine's thread only stores a clone of the newest frame and
 * signals an event. The consumer wakes, clones that frame under the lock and calls the bitmap and
 * timestamp handlers outside it, so a slow handler skips frames instead of delaying capture. Start
 * requires adapter and output indices, and Stop halts capture before the consumer.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace GarraDor
{
    public class GDesktopMonitorFun : IDisposable
    {
        /// <summary>
        /// Guards _latestFrame, which both threads replace, clone or dispose.
        /// </summary>
        private readonly object _frameLock = new object();
        private readonly AutoResetEvent _frameEvent = new AutoResetEvent(false);
        private DesktopCaptureEngine _engine;
        private bool _running;

        private int _screenIndex;
        private int _fps;

        private BitmapFrameHandler _bitmapHandler;
        private TimestampHandler _timestampHandler;

        private Bitmap _latestFrame;
        private Thread _processThread;
        private volatile bool _processRunning;
        private DateTime _latestTimestamp;

        public bool IsRunning()
        {
            return _running;
        }

        public delegate void BitmapFrameHandler(object sender, Bitmap bmp);
        public delegate void TimestampHandler(object sender, DateTime timestamp);

        public void Start(int screenIndex, BitmapFrameHandler bitmapFrameHandler,
                          TimestampHandler timestampHandler = null, int fps = 30,
                          int? adapterIndex = null, int? outputIndex = null)
        {
            if (_running)
                throw new InvalidOperationException("GDesktopMonitorFun: Already running");
            if (!adapterIndex.HasValue || !outputIndex.HasValue)
                throw new ArgumentNullException("AdapterIndex / OutputIndex 未提供");

            _screenIndex = screenIndex;
            _fps = fps;
            _bitmapHandler = bitmapFrameHandler ?? throw new ArgumentNullException(nameof(bitmapFrameHandler));
            _timestampHandler = timestampHandler;

            _engine = new DesktopCaptureEngine(adapterIndex.Value, outputIndex.Value, fps);

            _engine.OnFrameReady += Engine_OnFrameReady;
            _engine.OnTimestamp += Engine_OnTimestamp;

            // Consumer thread 啟動
            _processRunning = true;
            _processThread = new Thread(ProcessLoop) { IsBackground = true };
            _processThread.Start();

            _running = true;
            _engine.Start();
        }

        // 收到畫面後只存最新 frame，不做耗時操作
        private void Engine_OnFrameReady(Bitmap bmp)
        {
            try
            {
                lock (_frameLock)
                {
                    // A frame the consumer has not taken yet is dropped unprocessed. Exceptions
                    // are swallowed so the capture thread keeps running.
                    _latestFrame?.Dispose();
                    _latestFrame = (Bitmap)bmp.Clone();
                }
                _frameEvent.Set();  // 通知 ProcessLoop
            }
            catch (Exception)
            {
            }
        }

        private void Engine_OnTimestamp(DateTime ts)
        {
            _latestTimestamp = ts;
        }

        private void ProcessLoop()
        {
            while (_processRunning)
            {
                // Wakes on a new frame or after 10 ms. Because _latestFrame is kept after use, a
                // timeout without a new frame hands the same image to the handlers again.
                _frameEvent.WaitOne(10);

                Bitmap frameToConvert = null;
                DateTime ts;

                lock (_frameLock)
                {
                    if (_latestFrame != null)
                    {
                        frameToConvert = (Bitmap)_latestFrame.Clone();
                        ts = _latestTimestamp;
                    }
                    else
                    {
                        // Leaving the lock through continue returns to waiting while no frame has
                        // arrived yet.
                        continue;
                    }
                }

                // Handlers run outside the lock, so the capture thread can store frames meanwhile.
                // The bitmap is disposed right after, so a handler that keeps it must copy it.
                // Handler exceptions are swallowed.
                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    _bitmapHandler?.Invoke(this, frameToConvert);
                    _timestampHandler?.Invoke(this, ts);
                    sw.Stop();
                }
                catch (Exception)
                {
                }
                finally
                {
                    frameToConvert?.Dispose();
                }
            }
        }

        public void Stop()
        {
            if (!_running) return;

            // 停止 engine 之後，通知 ProcessLoop 退出
            _running = false;
            _engine?.Stop();

            _processRunning = false;
            // Setting the event wakes the consumer so it sees the cleared flag and Join can
            // return.
            _frameEvent.Set();
            _processThread?.Join();
            _processThread = null;

            // The stored frame is freed last, after both threads have stopped.
            lock (_frameLock)
            {
                _latestFrame?.Dispose();
                _latestFrame = null;
            }
        }
        public void Dispose()
        {
            Stop();
            _engine?.Dispose();
            _engine = null;
            // The event is disposed only after Stop has joined the consumer that waits on it.
            _frameEvent.Dispose();
        }
    }
}
