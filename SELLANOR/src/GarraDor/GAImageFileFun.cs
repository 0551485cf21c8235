/*
 * Plays a single image, a list of image files, or an animated GIF on a background thread. Each
 * frame goes to a caller-supplied handler, either as a cloned Bitmap or as a JPEG byte array.
 * Start and StartGif first call Stop, then decode every frame into _bitmapCache before the thread
 * begins, so playback reads only from memory. The play loops share _currentIndex, _isRunning and
 * _pauseRequested with the public control methods, and Pause and Resume coordinate through Monitor
 * on _lock. When a non-looping run reaches its end, OnPlaylistFinished is raised on the play
 * thread and the loop exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.IO;
using System.Threading;
using GallaRo;

namespace GarraDor
{
    /// <summary>
    /// 圖檔播放模組，支援 JPBuffer 與 Bitmap 輸出
    /// </summary>
    public class GAImageFileFun
    {
        /// <summary>
        /// Paths of the files that existed when Start ran, in the same order as _bitmapCache so
        /// that one index selects both.
        /// </summary>
        private List<string> _imageList = new List<string>();
        /// <summary>
        /// Decoded frames. In list mode an entry is null for a file that failed to load, and Stop
        /// disposes every entry.
        /// </summary>
        private List<Bitmap> _bitmapCache = new List<Bitmap>();
        private ImagePlayMode _playMode;
        private int _currentIndex;
        private int _intervalMs = 1000;
        private bool _loop;
        private double _speedMultiplier = 1.0;
        private Thread _playThread;
        /// <summary>
        /// Cleared by Stop, by Stop_alway, and by the play thread itself when its loop ends.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Read at the top of each loop pass, where the play thread waits on _lock until Resume or
        /// Stop pulses it.
        /// </summary>
        private bool _pauseRequested;
        private readonly object _lock = new object();
        private Stopwatch _frameTimer = new Stopwatch();
        private double _lastFrameDuration;

        private FrameCallbackFormat _format;
        private JpegFrameHandler _jpegCallback;
        private BitmapFrameHandler _bitmapCallback;
        public event Action OnPlaylistFinished;
        
        // === GIF 支援欄位 === 

        private List<int> _gifFrameDelays = new List<int>();
        private bool _isGifMode = false;


        //===== GIF =====
        public void StartGif(
          string gifPath,
          FrameCallbackFormat format,
          JpegFrameHandler jpegHandler = null,
          BitmapFrameHandler bitmapHandler = null,
          bool loop = true)
        {
            if (!File.Exists(gifPath)) throw new FileNotFoundException("GIF 不存在", gifPath);

            // Ends any earlier run and disposes its frames before the fields below are replaced.
            Stop();

            _format = format;
            _jpegCallback = jpegHandler;
            _bitmapCallback = bitmapHandler;
            _loop = loop;

            _isGifMode = true;
            _isRunning = true;
            _currentIndex = 0;

            // All frames are decoded here on the caller's thread, so a large GIF delays the return
            // of StartGif.
            LoadGifFrames(gifPath);

            _playThread = new Thread(PlayLoop_Gif) { IsBackground = true };
            _playThread.Start();
        }

        private void LoadGifFrames(string path)
        {
            _bitmapCache = new List<Bitmap>();
            _gifFrameDelays = new List<int>();
            using (Image gif = Image.FromFile(path))
            {
                // Uses the image's first frame dimension to count and select the GIF frames.
                FrameDimension dim = new FrameDimension(gif.FrameDimensionsList[0]);
                int frameCount = gif.GetFrameCount(dim);

                // 取得每一影格延遲時間（單位 1/100 秒）
                int[] delays = null;  // ← 先宣告允許修改

                try
                {
                    var prop = gif.GetPropertyItem(0x5100);
                    // Each 4-byte entry is a delay in hundredths of a second, multiplied by 10 to
                    // give milliseconds, so 7 becomes 70 ms. If the property is absent,
                    // GetPropertyItem throws and the catch gives 100 ms per frame.
                    delays = new int[prop.Len / 4];
                    for (int i = 0; i < delays.Length; i++)
                        delays[i] = BitConverter.ToInt32(prop.Value, i * 4) * 10; // ms
                }
                catch
                {
                    // 若沒有 GIF frame delay metadata，給預設
                    delays = Enumerable.Repeat(100, frameCount).ToArray(); // 每張影格 100ms
                }
                for (int i = 0; i < frameCount; i++)
                {
                    gif.SelectActiveFrame(dim, i);
                    // new Bitmap(gif) copies the active frame, so the copy stays valid after the
                    // using block disposes the source image.
                    _bitmapCache.Add(new Bitmap(gif));
                    // Frames beyond the delay array get 100 ms, and every other delay is at least
                    // 10 ms, so a stored 0 plays as 10 ms.
                    _gifFrameDelays.Add(i < delays.Length ? Math.Max(10, delays[i]) : 100);
                }
            }
        }

        private void PlayLoop_Gif()
        {
            while (_isRunning)
            {
                lock (_lock)
                {
                    if (_pauseRequested)
                    {
                        Monitor.Wait(_lock);
                        if (!_isRunning) break;
                    }
                }

                // Wraps to frame 0 when looping. Otherwise it raises the event on this thread and
                // exits.
                if (_currentIndex >= _bitmapCache.Count)
                {
                    if (_loop) _currentIndex = 0;
                    else { OnPlaylistFinished?.Invoke(); break; }
                }

                Bitmap frame = _bitmapCache[_currentIndex];


                try
                {
                    if (_format == FrameCallbackFormat.Bitmap)
                    {
                        // The handler receives its own clone, while the cached bitmap stays owned
                        // here until Stop disposes it.
                        _bitmapCallback?.Invoke(this, (Bitmap)frame.Clone());
                    }
                    else if (_format == FrameCallbackFormat.JpegBuffer)
                    {
                        // Encodes at JPEG quality 75 for every frame.
                        _jpegCallback?.Invoke(this, ConvertBitmapToJpeg(frame, 75));
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the handler or from encoding is logged, and playback moves
                    // on to the next frame.
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: GIF frame error: {ex.Message}");
                }

                // The delay is read before the increment, so each frame waits its own duration
                // after being sent.
                int delay = _gifFrameDelays[_currentIndex];
                _currentIndex++;
                Thread.Sleep(delay);
            }

            _isRunning = false;
        }

        // ===== 單張圖 =====
        public void StartSingle(
            string imagePath,
            FrameCallbackFormat format,
            JpegFrameHandler jpegHandler = null,
            BitmapFrameHandler bitmapHandler = null,
            int intervalMilliseconds = 1000,
            bool loop = false,
            int startIndex = 0,
            ImagePlayMode playMode = ImagePlayMode.ContinuousClock)
        {
            // Treats one path as a one-item list, so all the list rules apply, including the
            // ArgumentException when the file is missing.
            Start(new List<string> { imagePath }, format, jpegHandler, bitmapHandler, intervalMilliseconds, loop, startIndex, playMode);
        }

        // ===== 多張圖 =====
        public void Start(
            List<string> imageFiles,
            FrameCallbackFormat format,
            JpegFrameHandler jpegHandler = null,
            BitmapFrameHandler bitmapHandler = null,
            int intervalMilliseconds = 1000,
            bool loop = false,
            int startIndex = 0,
            ImagePlayMode playMode=ImagePlayMode.ContinuousClock)
        {
            Stop();

            // Missing paths are dropped silently, and the call throws only when none of them
            // remain.
            _imageList = imageFiles.Where(File.Exists).ToList();
            if (_imageList.Count == 0)  throw new ArgumentException("圖片清單為空或不存在");

            _format = format;
            _jpegCallback = jpegHandler;
            _bitmapCallback = bitmapHandler;
            _intervalMs = intervalMilliseconds;
            _loop = loop;
            _playMode = playMode;

            // Clamps into range. With 3 files, a startIndex of 7 becomes 2 and -1 becomes 0.
            _currentIndex = Math.Max(0, Math.Min(startIndex, _imageList.Count - 1));
            _isRunning = true;

            _bitmapCache = new List<Bitmap>(_imageList.Count);
            foreach (var imgPath in _imageList)
            {
                try
                {
                    _bitmapCache.Add(new Bitmap(imgPath));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: 無法載入圖片 {imgPath}: {ex.Message}");
                    _bitmapCache.Add(null); // 占位避免 index 錯亂
                }
            }


            _playThread = new Thread(PlayLoop) { IsBackground = true };
            _playThread.Start();
        }

        private void PlayLoop()
        {
            // Any mode other than OneShot uses the clock-driven loop.
            if (_playMode == ImagePlayMode.OneShot)
                PlayLoop_OneShot();
            else
                PlayLoop_ContinuousClock();

            _isRunning = false;
        }

        private void PlayLoop_OneShot()
        {
            while (_isRunning)
            {
                lock (_lock)
                {
                    if (_pauseRequested)
                    {
                        Monitor.Wait(_lock);
                        if (!_isRunning) break;
                    }
                }

                // Checked before the frame is read, which also covers a PlayIndex or Shuffle
                // change between passes.
                if (_currentIndex >= _imageList.Count)
                {
                    if (_loop)
                    {
                        _currentIndex = 0;
                    }
                    else
                    {
                        OnPlaylistFinished?.Invoke();
                        return;
                    }
                }

                // The bounds check on the cache matters because the image list and the cache can
                // differ in length.
                Bitmap frame = (_currentIndex >= 0 && _currentIndex < _bitmapCache.Count)
                               ? _bitmapCache[_currentIndex]
                               : null;
                if (frame != null)
                {
                    try
                    {
                        if (_format == FrameCallbackFormat.Bitmap)
                        {
                            _bitmapCallback?.Invoke(this, (Bitmap)frame.Clone());
                        }
                        else if (_format == FrameCallbackFormat.JpegBuffer)
                        {
                            _jpegCallback?.Invoke(this, ConvertBitmapToJpeg(frame, 75));
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: 圖片處理錯誤：{ex.Message}");
                    }
                }

                _currentIndex++;
                // Each image is sent once and then held for _intervalMs, starting with the image
                // at the start index.
                Thread.Sleep(_intervalMs);
            }
        }

        private void PlayLoop_ContinuousClock()
        {
            // Marks when the current image became active, and the interval is measured from it.
            DateTime clock = DateTime.Now;

            while (_isRunning)
            {
                lock (_lock)
                {
                    if (_pauseRequested)
                    {
                        Monitor.Wait(_lock);
                        if (!_isRunning) break;
                    }
                }

                // 每秒推進一次
                if ((DateTime.Now - clock).TotalMilliseconds >= _intervalMs)
                {
                    // The elapsed time is checked only once per pass, so changes land on roughly
                    // one-second steps. With _intervalMs 2500, the checks at about 1, 2 and 3
                    // seconds advance only at the third.
                    _currentIndex++;
                    if (_currentIndex >= _imageList.Count)
                    {
                        if (_loop)
                        {
                            _currentIndex = 0;
                        }
                        else
                        {
                            OnPlaylistFinished?.Invoke();
                            return;
                        }
                    }
                    // Restarts the interval from the moment of the switch.
                    clock = DateTime.Now; // reset clock
                }

                // 播放目前幀
                Bitmap frame = (_currentIndex >= 0 && _currentIndex < _bitmapCache.Count)
                               ? _bitmapCache[_currentIndex]
                               : null;

                if (frame != null)
                {
                    try
                    {
                        if (_format == FrameCallbackFormat.Bitmap)
                        {
                            _bitmapCallback?.Invoke(this, (Bitmap)frame.Clone());
                        }
                        else if (_format == FrameCallbackFormat.JpegBuffer)
                        {
                            _jpegCallback?.Invoke(this, ConvertBitmapToJpeg(frame, 75));
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: 圖片處理錯誤：{ex.Message}");
                    }
                }

                // On each pass the current image is sent again, so handlers get the same frame
                // about once a second until it changes.
                Thread.Sleep(1000);
            }
        }


        public void Pause()
        {
            // Takes effect at the next loop pass, after the current sleep ends.
            lock (_lock) { _pauseRequested = true; }
        }

        public void Resume()
        {
            lock (_lock)
            {
                _pauseRequested = false;
                // Wakes the play thread that is blocked in Monitor.Wait.
                Monitor.Pulse(_lock);
            }
        }

        public void Stop()
        {
            // Cleared before the pulse, so a woken thread sees false and breaks out.
            _isRunning = false;
            lock (_lock)
            {
                _pauseRequested = false;
                Monitor.Pulse(_lock);
            }

            // The play thread is joined so its exit cannot clear a later run's flag and it no longer
            // touches the cached frames when they are disposed.
            if (_playThread != null && _playThread != Thread.CurrentThread)
                _playThread.Join();

            if (_bitmapCache != null)
            {
                // Cached bitmaps are disposed here after the play thread has ended.
                foreach (var bmp in _bitmapCache) bmp?.Dispose();
                _bitmapCache.Clear();
            }
            _gifFrameDelays?.Clear();
            _isGifMode = false;
        }
        /// <summary>
        /// Signals the loop to end and wakes a paused thread, but returns without joining the
        /// thread or disposing the cached frames. The thread exits after its current sleep.
        /// </summary>
        public void Stop_alway()
        {
            _isRunning = false;
            lock (_lock)
            {
                _pauseRequested = false;
                Monitor.Pulse(_lock);
            }
        }

        public bool IsRunning() => _isRunning;

        public void Shuffle()
        {
            var rng = new Random();
            // The path list and the bitmap cache are reordered together, so the index selects the
            // matching image.
            var order = Enumerable.Range(0, _imageList.Count).OrderBy(x => rng.Next()).ToList();
            // The cache is reordered only when its length matches the path list, so index pairing
            // holds.
            if (_bitmapCache != null && _bitmapCache.Count == order.Count)
                _bitmapCache = order.Select(i => _bitmapCache[i]).ToList();
            _imageList = order.Select(i => _imageList[i]).ToList();
            // Playback continues from the first image of the new order.
            _currentIndex = 0;
        }

        public void SetSpeedMultiplier(double value) => _speedMultiplier = Math.Max(0.1, value);
        public double GetSpeedMultiplier() => _speedMultiplier;
        public double GetLastFrameDuration() => _lastFrameDuration;

        private byte[] ConvertBitmapToJpeg(Bitmap bitmap, int quality)
        {
            using (var ms = new MemoryStream())
            {
                // Looks up the installed JPEG encoder by its format GUID.
                var encoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
                EncoderParameters encoderParams = new EncoderParameters(1);
                encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                bitmap.Save(ms, encoder, encoderParams);
                return ms.ToArray();
            }
        }
        public int GetCurrentIndex() => _currentIndex;
        /// <summary>
        /// Out-of-range indexes are ignored, and a valid one is picked up on the play loop's next
        /// pass.
        /// </summary>
        public void PlayIndex(int index)
        {
            lock (_lock)
            {
                if (index < 0 || index >= _imageList.Count) return;
                _currentIndex = index;
            }
        }
    }
}
