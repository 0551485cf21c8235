/*
 * Plays a list of video files on a background thread and passes each decoded frame to a
 * caller-supplied callback. Each frame goes out either as a Bitmap or as a JPEG byte array pushed
 * under a size limit. There are two decoding paths. PlaylistLoop reads frames with OpenCV's
 * VideoCapture and paces them itself from the stream's position timestamps.
 * PlaylistLoop_FFmpegPipe starts an external ffmpeg process for each file and reads raw BGR24
 * frames from its stdout. Both loops share the playlist, the current index and the volatile pause
 * and seek flags, so public calls such as SeekTo, PlayIndex, RemoveAt and ShufflePlaylist only
 * change state, and the running loop reacts at its next frame. Playback begins from Start,
 * StartWithFFmpegPipe or AddToPlaylist with playIfIdle, and both Start methods call Stop first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using GallaRo;

namespace GarraDor
{
    public class GAVideoFileFun
    {
        private List<string> _playlist = new List<string>();
        /// <summary>
        /// Index into _playlist of the file being played or about to be opened. The loops advance
        /// it when a file ends and wrap it to 0 when looping. RemoveAt can leave it at -1 when the
        /// list becomes empty.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Byte limit for JPEG frames. CompressToMaxSize returns null, and the frame is skipped,
        /// when even the lowest quality it tries is larger than this.
        /// </summary>
        private int _maxJpegSize = 512 * 1024;
        private bool _loopPlaylist = false;
        private VideoCapture _capture = null;
        private bool _isRunning = false;
        private Thread _playThread = null;
        /// <summary>
        /// Offset applied when the next file is opened. Only strictly positive values cause a seek,
        /// and zero means play from the start.
        /// </summary>
        private TimeSpan _pendingSeekTime = TimeSpan.Zero;
        private FrameCallbackFormat _format = FrameCallbackFormat.JpegBuffer;
        private JpegFrameHandler _jpegCallback;
        private BitmapFrameHandler _bitmapCallback;
        /// <summary>
        /// Written by caller threads and read by the playback thread without the lock, hence
        /// volatile.
        /// </summary>
        private volatile bool _pauseRequested = false;
        /// <summary>
        /// Asks the running loop to drop the current file without advancing the index, so it
        /// reopens whatever _currentIndex points at. It also suppresses OnVideoFinished for the
        /// dropped file.
        /// </summary>
        private volatile bool _seekRequested = false;

        /// <summary>
        /// In the OpenCV loop this holds the time taken to convert and deliver the last frame, not
        /// counting the pacing sleep.
        /// </summary>
        private double _lastFrameDuration = 0;  // 毫秒，預設為 0（代表無前一幀）
        /// <summary>
        /// Only the OpenCV loop divides timestamp gaps by this value. The automatic adjusters keep
        /// it within 0.1 to 4.0.
        /// </summary>
        private double _speedMultiplier = 1.0; // 播放倍率（0.5 = 半速，2.0 = 雙倍速）
        /// <summary>
        /// Guards _playlist and _currentIndex in the playlist-editing methods and while a loop
        /// picks the next path. The loops' _currentIndex++ and CurrentVideo run outside it.
        /// </summary>
        private readonly object _playlistLock = new object();

        /// <summary>
        /// Raised on the playback thread with the file path when a file ends by itself. It is not
        /// raised when the file is left because of a seek or switch.
        /// </summary>
        public event Action<string> OnVideoFinished;
        /// <summary>
        /// Raised once when a loop exits while not looping and the index has passed the end of the
        /// list.
        /// </summary>
        public event Action OnPlaylistFinished;

        private bool _autoAdjustSpeed = false;
        /// <summary>
        /// Rolling window of the last _avgSampleSize frame processing times. With the 33 ms target
        /// and the ±10 band, an average above 43 ms slows playback and one below 23 ms speeds it
        /// up.
        /// </summary>
        private Queue<double> _frameDurations = new Queue<double>();
        private const int _avgSampleSize = 10;
        private const double _targetFrameMs = 33; // 30fps ~ 1 frame = 33ms

        /// <summary>
        /// Its GetGpuLoad result is compared with the two limits below after every frame when
        /// automatic speed adjustment is on.
        /// </summary>
        private GpuMonitor _gpuMonitor = new GpuMonitor();
        private const float _gpuLoadUpperLimit = 85f; // 避免爆滿
        private const float _gpuLoadLowerLimit = 50f; // 有餘裕就加速

        /// <summary>
        /// Selects which loop Start and AddToPlaylist launch. Only StartWithFFmpegPipe sets it, and
        /// Stop clears it, so Start (which calls Stop first) always ends up on the OpenCV loop.
        /// </summary>
        private bool _useFfmpegPipe = false;
        /// <summary>
        /// Resolved once against the application base directory when no file of this bare name
        /// exists relative to the working directory.
        /// </summary>
        private string _ffmpegPath = "ffmpeg.exe";
        /// <summary>
        /// Replaced for each file. KillFFmpegProcess disposes it and sets it to null.
        /// </summary>
        private Process _ffmpegProc = null;                 // 目前播放中的 ffmpeg process

        /// <summary>
        /// Output size and frame rate requested from ffmpeg. Every frame read from the pipe is
        /// exactly width × height × 3 bytes.
        /// </summary>
        private int _pipeWidth = 896;
        private int _pipeHeight = 432;
        private int _pipeFps = 30;

        // 暫停/繼續
        private readonly ManualResetEventSlim _pauseEvent = new ManualResetEventSlim(true); // true=可播放

        /// <summary>
        /// Shows a folder picker and returns the top-level files with one of four extensions,
        /// compared case-insensitively and sorted by path. Returns an empty list when the dialog is
        /// cancelled.
        /// </summary>
        public static List<string> LoadMp4FromFolder()
        {
            var supportedExtensions = new[] { ".mp4", ".mov", ".avi", ".mkv" };

            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    return Directory.GetFiles(dlg.SelectedPath, "*.*", SearchOption.TopDirectoryOnly)
                        .Where(f => supportedExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                        .OrderBy(f => f)
                        .ToList();
                }
            }
            return new List<string>();
        }

        public static List<string> LoadMp4FromFile()
        {
            // The chosen names are filtered again against this list, so only these five extensions
            // come back, sorted by path. Returns an empty list on cancel.
            var supportedExtensions = new[] { ".mp4", ".mov", ".avi", ".mkv" , ".gif"};

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Video Files|*.mp4;*.mov;*.avi;*.mkv;*gif";
                dlg.Multiselect = true;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    return dlg.FileNames
                        .Where(f => supportedExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                        .OrderBy(f => f)
                        .ToList();
                }
            }
            return new List<string>();
        }

        // === 單影片 ===
        public void StartSingle(
            string videoPath,
            FrameCallbackFormat format,
            JpegFrameHandler jpegHandler = null,
            BitmapFrameHandler bitmapHandler = null,
            int maxJpegSizeBytes = 512 * 1024,
            bool loopPlaylist = true,
            double speedMultiplier = 1.0,
            bool autoAdjustSpeed = false)
        {
            // Wraps the path in a one-item list. Here loopPlaylist defaults to true, unlike Start,
            // so a single file repeats until stopped.
            Start(
                new List<string>() { videoPath },
                format,
                jpegHandler,
                bitmapHandler,
                maxJpegSizeBytes,
                loopPlaylist,
                speedMultiplier,
                autoAdjustSpeed);
        }

        // === 播放清單 ===
        public void Start(
            List<string> videoFiles,
            FrameCallbackFormat format,
            JpegFrameHandler jpegHandler = null,
            BitmapFrameHandler bitmapHandler = null,
            int maxJpegSizeBytes = 512 * 1024,
            bool loopPlaylist = false,
            double speedMultiplier = 1.0,
            bool autoAdjustSpeed = false)
        {
            // Stop runs first so any earlier thread, capture and ffmpeg process end before the
            // shared fields are overwritten. It also clears _useFfmpegPipe, which sends this
            // method to PlaylistLoop below.
            Stop();

            // Missing paths are dropped without notice. If none remain, the exception is thrown
            // after Stop has already ended the earlier playback. _pendingSeekTime is left as it
            // is, so a SeekTo made before Start applies to the first file.
            _playlist = videoFiles.Where(f => File.Exists(f)).ToList();
            if (_playlist.Count == 0)
                throw new ArgumentException(OEMManager.Current.APP_NAME + ": 影片清單為空或檔案不存在");

            _format = format;
            _jpegCallback = jpegHandler;
            _bitmapCallback = bitmapHandler;
            _maxJpegSize = maxJpegSizeBytes;
            _loopPlaylist = loopPlaylist;
            // The lower bound keeps the division in PlaylistLoop finite. For example, 0 becomes
            // 0.1, which turns a 33 ms timestamp gap into a 330 ms wait.
            _speedMultiplier = Math.Max(0.1, speedMultiplier);
            _autoAdjustSpeed = autoAdjustSpeed;
            _pauseRequested = false;
            _currentIndex = 0;
            // Set before the thread starts so the loop condition is already true when the thread
            // enters it.
            _isRunning = true;

            if (_useFfmpegPipe)
                _playThread = new Thread(PlaylistLoop_FFmpegPipe) { IsBackground = true };
            else
                _playThread = new Thread(PlaylistLoop) { IsBackground = true };

            _playThread.Start();
        }

        /// <summary>
        /// Runs on the play thread. For each entry it opens a VideoCapture, applies any pending
        /// seek, then reads frames, sleeps to match the stream timestamps scaled by
        /// _speedMultiplier, converts each frame and hands it to the callback. It ends when
        /// _isRunning is cleared or the index passes the end without looping.
        /// </summary>
        private void PlaylistLoop()
        {
            while (_isRunning)
            {
                string videoPath;

                lock (_playlistLock)
                {
                    // The index can be out of range after the last file, after RemoveAt or after
                    // ClearPlaylist. It wraps to 0 only when looping with entries left; otherwise
                    // the outer loop ends.
                    if (_currentIndex >= _playlist.Count || _currentIndex < 0)
                    {
                        if (_loopPlaylist && _playlist.Count > 0)
                            _currentIndex = 0;
                        else
                            break;
                    }
                    videoPath = _playlist[_currentIndex];
                }

                // Stored in the field rather than a local so Stop can release it from another
                // thread.
                _capture = new VideoCapture(videoPath);

                if (!_capture.IsOpened())
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": 無法打開：" + videoPath);
                    // A file that cannot be opened is skipped without raising OnVideoFinished, and
                    // any pending seek stays for the next file that opens.
                    _currentIndex++;
                    continue;
                }

                // 檢查是否有 SeekTo 設定時間
                if (_pendingSeekTime > TimeSpan.Zero)
                {
                    // Seeks by milliseconds on the newly opened capture, then clears the offset so
                    // later files start from 0.
                    _capture.Set(VideoCaptureProperties.PosMsec, _pendingSeekTime.TotalMilliseconds);
                    _pendingSeekTime = TimeSpan.Zero;
                }

                using (Mat frame = new Mat())
                {
                    Stopwatch stopwatch = new Stopwatch();
                    double lastVideoPosMs = 0;

                    while (_isRunning)
                    {

                        // Leaving the decode loop here skips OnVideoFinished below and moves to
                        // the next open. Note that _pendingSeekTime is kept after this loop, so
                        // the next open applies it.
                        if (_seekRequested)
                        {
                            // 跳轉需求在解碼迴圈內被看到 → 立刻跳出，讓外層用 _pendingSeekTime 重新 Seek
                            break;
                        }

                        // Polls every 100 ms while paused. The pacing stopwatch keeps running, so
                        // the first frame after Resume sees a large real elapsed time and is not
                        // delayed.
                        if (_pauseRequested)
                        {
                            Thread.Sleep(100);
                            continue; // 暫停中，不讀幀
                        }

                        // A failed read or an empty frame is treated as the end of the file.
                        if (!_capture.Read(frame))
                            break;

                        if (frame.Empty())
                            break;

                        // Read after the frame is decoded, so it is that frame's stream position.
                        double currentPosMs = _capture.Get(VideoCaptureProperties.PosMsec);

                        if (!stopwatch.IsRunning)
                        {
                            // The first frame only records the baseline and is delivered without
                            // waiting.
                            stopwatch.Start();
                            lastVideoPosMs = currentPosMs;
                        }
                        else
                        {
                            // Example: positions 1000 and 1033.3 ms at speed 2.0 give a 16.65 ms
                            // gap. If converting and delivering the previous frame took 5 ms, the
                            // code sleeps (int)11.65 = 11 ms.
                            double videoDeltaMs = (currentPosMs - lastVideoPosMs) / _speedMultiplier;
                            lastVideoPosMs = currentPosMs;

                            double realElapsedMs = stopwatch.Elapsed.TotalMilliseconds;

                            if (videoDeltaMs > realElapsedMs)
                            {
                                Thread.Sleep((int)(videoDeltaMs - realElapsedMs));
                            }

                            // Restarted after the sleep, so the next interval counts from this
                            // frame's delivery.
                            stopwatch.Restart();
                        }

                        // Times only the conversion and callback, which is the value fed to the
                        // speed adjuster.
                        var readStopwatch = Stopwatch.StartNew();

                        using (Bitmap bitmap = BitmapConverter.ToBitmap(frame))
                        {
                            if (_format == FrameCallbackFormat.JpegBuffer)
                            {
                                byte[] jpeg = CompressToMaxSize(bitmap, _maxJpegSize);
                                if (jpeg != null)
                                    _jpegCallback?.Invoke(this, jpeg);
                            }
                            else if (_format == FrameCallbackFormat.Bitmap)
                            {
                                // The callback gets a clone so its image survives when the using
                                // block disposes the original. The callback owns the clone.
                                _bitmapCallback?.Invoke(this, (Bitmap)bitmap.Clone());
                            }


                        }
                        readStopwatch.Stop();

                        _lastFrameDuration = readStopwatch.Elapsed.TotalMilliseconds;

                        if (_autoAdjustSpeed)
                        {
                            // Both adjusters can change the multiplier on the same frame and their
                            // factors compound. For example, if both slow down, 1.0 becomes 0.81.
                            AdjustSpeedAutomatically(_lastFrameDuration);
                            AdjustSpeedBasedOnGpu();
                        }
                    }
                }

                _capture?.Release();

                // On a seek or switch the index is not advanced and _pendingSeekTime is kept. The
                // outer loop then reopens _currentIndex, which PlayIndex or the list edits may
                // have changed, at that time.
                bool switched = _seekRequested;
                if (!switched)
                    OnVideoFinished?.Invoke(videoPath);

                _seekRequested = false;
                if (!switched)
                {
                    _pendingSeekTime = TimeSpan.Zero;
                    _currentIndex++;
                }
            }

            // Cleared here so IsRunning reports idle and AddToPlaylist can start a new thread.
            // After Stop, OnPlaylistFinished fires only if the index happens to be past the end.
            _isRunning = false;
            if (!_loopPlaylist && _currentIndex >= _playlist.Count)
                OnPlaylistFinished?.Invoke();
        }

        /// <summary>
        /// Keeps at most ten recent frame times and compares their average with the target band.
        /// Example: an average of 50 ms exceeds 43, so 1.0 becomes 0.9. An average of 20 ms is
        /// below 23, so 1.0 becomes 1.05. The result stays within 0.1 to 4.0.
        /// </summary>
        private void AdjustSpeedAutomatically(double currentFrameMs)
        {
            _frameDurations.Enqueue(currentFrameMs);
            if (_frameDurations.Count > _avgSampleSize)
                _frameDurations.Dequeue();

            double avg = _frameDurations.Average();

            if (avg > _targetFrameMs + 10)
            {
                // 太慢，降低播放速度
                _speedMultiplier = Math.Max(0.1, _speedMultiplier * 0.9);
            }
            else if (avg < _targetFrameMs - 10)
            {
                // 比較快或有餘裕，可以提高速度
                _speedMultiplier = Math.Min(4.0, _speedMultiplier * 1.05);
            }
        }

        /// <summary>
        /// Uses the same ×0.9 and ×1.05 steps and the same bounds as the frame-time adjuster. Loads
        /// between the two limits leave the speed unchanged.
        /// </summary>
        private void AdjustSpeedBasedOnGpu()
        {
            float gpuLoad = _gpuMonitor.GetGpuLoad();

            if (gpuLoad > _gpuLoadUpperLimit)
            {
                // 壓力太高 → 減慢播放
                _speedMultiplier = Math.Max(0.1, _speedMultiplier * 0.9);
            }
            else if (gpuLoad < _gpuLoadLowerLimit)
            {
                // 空閒 → 提升播放速度
                _speedMultiplier = Math.Min(4.0, _speedMultiplier * 1.05);
            }
        }

        /// <summary>
        /// Sets both the flag the OpenCV loop polls and the event the ffmpeg loop waits on, so
        /// either loop pauses before its next frame.
        /// </summary>
        public void Pause() { _pauseRequested = true; _pauseEvent.Reset(); }
        public void Resume() { _pauseRequested = false; _pauseEvent.Set(); }
        /// <summary>
        /// Clears _isRunning, wakes a paused reader and kills ffmpeg so a blocked pipe read
        /// returns. It then waits briefly for the thread before releasing the capture.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            _pauseEvent.Set();
            _seekRequested = false;

            KillFFmpegProcess();

            // 讓解碼迴圈盡快看到 _isRunning=false 離開
            if (_playThread != null && _playThread.IsAlive)
                _playThread.Join(500); // 最多等 500ms，避免卡死 UI

            _capture?.Release();
            _capture = null;

            // Reset so a later Start or AddToPlaylist uses the OpenCV loop unless
            // StartWithFFmpegPipe is called again.
            _useFfmpegPipe = false;
        }

        /// <summary>
        /// Records the time and asks the loop to reopen the current file. The OpenCV loop applies
        /// it through PosMsec and the ffmpeg loop through -ss. With nothing playing, the time waits
        /// for the next start.
        /// </summary>
        public void SeekTo(TimeSpan time)
        {
            _pendingSeekTime = time;
            _seekRequested = true;
        }

        /// <summary>
        /// Out-of-range indexes are ignored. A valid one reuses the seek flag, so the loop leaves
        /// the current file without advancing and opens the chosen entry.
        /// </summary>
        public void PlayIndex(int index)
        {
            lock (_playlistLock)
            {
                if (index >= 0 && index < _playlist.Count)
                {
                    _currentIndex = index;
                    _seekRequested = true;
                }
            }
        }

        // 播放清單：加入一支影片；playIfIdle=true 且播放器閒置時就馬上起播
        public void AddToPlaylist(string path, bool playIfIdle = false)
        {
            // Paths that do not exist are ignored without notice.
            if (!File.Exists(path)) return;

            lock (_playlistLock)
            {
                _playlist.Add(path);
            }

            // When idle, starts a thread on the new entry. It reuses the format and callbacks from
            // the last Start, and the loop choice follows _useFfmpegPipe, which is false after any
            // Stop.
            if (playIfIdle && !_isRunning)
            {
                _currentIndex = _playlist.Count - 1;
                _isRunning = true;
                if (_useFfmpegPipe)
                    _playThread = new Thread(PlaylistLoop_FFmpegPipe) { IsBackground = true };
                else
                    _playThread = new Thread(PlaylistLoop) { IsBackground = true };
                _playThread.Start();
            }
        }

        // 取得目前播放清單
        public List<string> GetPlaylist()
        {
            lock (_playlistLock)
            {
                // Returns a copy so callers cannot change the internal list.
                return new List<string>(_playlist);
            }
        }

        // 依索引移除；若移除的是「正在播」的那支，會把 index 調回來並請求切換
        public void RemoveAt(int index)
        {
            lock (_playlistLock)
            {
                if (index >= 0 && index < _playlist.Count)
                {
                    // Removing the playing entry requests a switch. Later entries shift down, so
                    // the loop reopens the same index, which is now the next file. For example,
                    // when playing index 2 of 5, removing 2 makes the file that was at 3 play.
                    // Removing an earlier entry leaves _currentIndex unchanged, so it then points
                    // at the following file.
                    if (index == _currentIndex && _isRunning)
                    {
                        _seekRequested = true;
                    }
                    _playlist.RemoveAt(index);
                    // Clamps to the last entry. An emptied list gives -1, which the loop treats as
                    // out of range.
                    if (_currentIndex >= _playlist.Count)
                        _currentIndex = _playlist.Count - 1;
                }
            }
        }

        // 清空播放清單
        public void ClearPlaylist()
        {
            lock (_playlistLock)
            {
                _playlist.Clear();
                _currentIndex = 0;
                // The seek flag makes the loop leave the current file. It then finds the list
                // empty and exits, raising OnPlaylistFinished when not looping.
                _seekRequested = true;
            }
        }

        // 隨機排列播放清單
        public void ShufflePlaylist()
        {
            lock (_playlistLock)
            {
                Random rng = new Random();
                // Sorting by random keys gives a shuffled order. Playback restarts from the first
                // entry.
                _playlist = _playlist.OrderBy(x => rng.Next()).ToList();
                _currentIndex = 0;
                _seekRequested = true;
            }
        }

        // 取得目前的播放索引
        public int GetCurrentIndex()
        {
            lock (_playlistLock)
            {
                return _currentIndex;
            }
        }

        // （可選）取得目前播放中的路徑，不會丟例外
        public string CurrentVideo
        {
            get
            {
                // Reads without the lock and returns null instead of throwing when the index is
                // out of range.
                if (_currentIndex < 0 || _currentIndex >= _playlist.Count) return null;
                return _playlist[_currentIndex];
            }
        }


        public bool IsRunning() => _isRunning;

        public void SetSpeedMultiplier(double value)
        {
            // Only the 0.1 lower bound applies here. The 4.0 upper bound exists only in the
            // automatic adjusters.
            _speedMultiplier = Math.Max(0.1, value); // 不允許太小，防止停止
        }

        public double GetSpeedMultiplier()
        {
            return _speedMultiplier;
        }

        public double GetLastFrameDuration()
        {
            return _lastFrameDuration;
        }

        /// <summary>
        /// Tries quality 90, 80, 70, 60, 50, 40 and 30, which is up to seven encodes per frame, and
        /// returns the first result within maxBytes. Returns null when even quality 30 is too
        /// large, and callers then skip the frame.
        /// </summary>
        private byte[] CompressToMaxSize(Bitmap bitmap, int maxBytes)
        {
            const int MinJpegQuality = 30;
            const int MaxJpegQuality = 90;
            const int JpegQualityStep = 10;

            for (int quality = MaxJpegQuality; quality >= MinJpegQuality; quality -= JpegQualityStep)
            {
                byte[] jpegBytes = ConvertBitmapToJpeg(bitmap, quality);

                if (jpegBytes.Length <= maxBytes)
                    return jpegBytes;
            }

            return null;
        }

        /// <summary>
        /// Looks up the GDI+ JPEG encoder on every call and encodes with the given quality value
        /// into a fresh buffer.
        /// </summary>
        internal static byte[] ConvertBitmapToJpeg(Bitmap bitmap, int quality)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ImageCodecInfo jpegCodec = ImageCodecInfo.GetImageEncoders()
                    .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);

                EncoderParameters encoderParams = new EncoderParameters(1);
                encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);

                bitmap.Save(ms, jpegCodec, encoderParams);

                return ms.ToArray();
            }
        }

        public void StartSingleWithFFmpegPipe(
    string videoPath,
    int outputWidth,
    int outputHeight,
    int targetFps,
    FrameCallbackFormat format,
    JpegFrameHandler jpegHandler = null,
    BitmapFrameHandler bitmapHandler = null,
    int maxJpegSizeBytes = 512 * 1024,
    bool loopPlaylist = true,
    double speedMultiplier = 1.0,
    bool autoAdjustSpeed = false)
        {
            StartWithFFmpegPipe(
                new List<string>() { videoPath },
                outputWidth,
                outputHeight,
                targetFps,
                format,
                jpegHandler,
                bitmapHandler,
                maxJpegSizeBytes,
                loopPlaylist);
        }

        /// <summary>
        /// Like Start, but sets the pipe output size and frame rate and runs the ffmpeg loop.
        /// Unlike Start, it also clears any pending seek and releases the pause event.
        /// </summary>
        public void StartWithFFmpegPipe(
    List<string> videoFiles,
    int outputWidth,
    int outputHeight,
    int targetFps,
    FrameCallbackFormat format,
    JpegFrameHandler jpegHandler = null,
    BitmapFrameHandler bitmapHandler = null,
    int maxJpegSizeBytes = 512 * 1024,
    bool loopPlaylist = false)
        {
            Stop();

            _playlist = videoFiles.Where(f => File.Exists(f)).ToList();
            if (_playlist.Count == 0)
                throw new ArgumentException(OEMManager.Current.APP_NAME + ": 影片清單為空或檔案不存在");

            _useFfmpegPipe = true;
            _pipeWidth = outputWidth;
            _pipeHeight = outputHeight;
            // The minimum of 1 keeps the -r argument above zero.
            _pipeFps = Math.Max(1, targetFps);

            _format = format;
            _jpegCallback = jpegHandler;
            _bitmapCallback = bitmapHandler;
            _maxJpegSize = maxJpegSizeBytes;
            _loopPlaylist = loopPlaylist;

            _currentIndex = 0;
            _isRunning = true;
            _pauseRequested = false;
            _seekRequested = false;
            _pendingSeekTime = TimeSpan.Zero;

            _pauseEvent.Set();

            _playThread = new Thread(PlaylistLoop_FFmpegPipe) { IsBackground = true };
            _playThread.Start();
        }

        /// <summary>
        /// Picks entries with the same wrap rules as PlaylistLoop. PlayOne_FFmpegPipe returns false
        /// when a seek or switch interrupts a file, and the index then stays put for the reopen.
        /// </summary>
        private void PlaylistLoop_FFmpegPipe()
        {
            while (_isRunning)
            {
                string videoPath;

                lock (_playlistLock)
                {
                    if (_currentIndex >= _playlist.Count || _currentIndex < 0)
                    {
                        if (_loopPlaylist && _playlist.Count > 0)
                            _currentIndex = 0;
                        else
                            break;
                    }
                    videoPath = _playlist[_currentIndex];
                }

                bool playedOk = PlayOne_FFmpegPipe(videoPath);

                // After Stop or a pipe exception, the loop leaves without raising OnVideoFinished
                // for this file.
                if (!_isRunning)
                    break;

                if (!_seekRequested)
                    OnVideoFinished?.Invoke(videoPath);

                _seekRequested = false;
                if (playedOk)
                    _pendingSeekTime = TimeSpan.Zero;

                if (playedOk)
                    _currentIndex++;
            }

            _isRunning = false;
            if (!_loopPlaylist && _currentIndex >= _playlist.Count)
                OnPlaylistFinished?.Invoke();
        }

        /// <summary>
        /// Detects the codec, chooses hardware decoding, starts ffmpeg and reads fixed-size frames
        /// until end of stream, Stop or a seek request. Returns true in every case except the seek
        /// interruption.
        /// </summary>
        private bool PlayOne_FFmpegPipe(string videoPath)
        {
            KillFFmpegProcess();

            // Example: at 896×432 this is 1,161,216 bytes per frame.
            int bytesPerFrame = _pipeWidth * _pipeHeight * 3;
            byte[] frameBuffer = new byte[bytesPerFrame];

            // 1) 記住原始 fps（用來需要 reset 時還原）
            int originalFps = _pipeFps;

            // 2) 先偵測 codec 決定要不要硬解
            VideoCodec codec = DetectVideoCodec(videoPath);
            // Compares the output size, not the source size, against 3840×2160 = 8,294,400 pixels.
            bool is4k = (_pipeWidth * _pipeHeight) >= (3840 * 2160);
            bool badAv1 = (codec == VideoCodec.AV1) && is4k;

            // 4K AV1：先把輸出被迫降到 15fps，避免第 2 支 AV1 解不動卡住
            if (badAv1 && _pipeFps > 15)
            {
                _pipeFps = 15; // 用 15 比較接近 30 的節奏
            }

            // 3) 硬解：AV1 不用硬解；H264/HEVC 仍用
            bool tryHwAccel = (codec == VideoCodec.H264 || codec == VideoCodec.HEVC);

            // 4) 啟動 FFmpeg；硬解啟動失敗時改用軟解再啟動一次
            if (!StartFFmpegProcess(videoPath, _pendingSeekTime, tryHwAccel) & tryHwAccel)
            {
                // Reached only when hardware decoding was tried and the process could not be
                // started. The software retry then starts a second process.
                Console.WriteLine(OEMManager.Current.APP_NAME + ": 硬解失敗，fallback 軟解");
                StartFFmpegProcess(videoPath, _pendingSeekTime, false);
            }
            // The seek is consumed here, so a later reopen starts from 0 unless SeekTo sets it
            // again.
            _pendingSeekTime = TimeSpan.Zero;

            try
            {
                using (Stream stdout = _ffmpegProc.StandardOutput.BaseStream)
                {
                    while (_isRunning)
                    {
                        // Checked before every frame. Returning false tells the caller not to
                        // advance the index.
                        if (_seekRequested)
                        {
                            KillFFmpegProcess();
                            return false; // 被外部 Seek/Switch 打斷
                        }

                        // Blocks while paused. Stop sets the event, so the check right after it
                        // ends the loop.
                        _pauseEvent.Wait();
                        if (!_isRunning) break;

                        // Returns false when ffmpeg closes stdout at the end of the file or after
                        // being killed, which ends this file normally.
                        bool ok = ReadExact(stdout, frameBuffer, 0, bytesPerFrame);
                        if (!ok) break; // EOF

                        using (Bitmap bmp = CreateBitmapFromBgr24(frameBuffer, _pipeWidth, _pipeHeight))
                        {
                            // 照你現有格式輸出
                            if (_format == FrameCallbackFormat.Bitmap)
                            {
                                _bitmapCallback?.Invoke(this, bmp); // 注意：bmp 會被 dispose，若外面要存，請 Clone
                            }
                            else if (_format == FrameCallbackFormat.JpegBuffer)
                            {
                                byte[] jpeg = CompressToMaxSize(bmp, _maxJpegSize);
                                if (jpeg != null)
                                    _jpegCallback?.Invoke(this, jpeg);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception here ends the whole playback, not just this file.
                Console.WriteLine(OEMManager.Current.APP_NAME + ": FFmpeg Pipe 播放例外: " + ex.Message);
                _isRunning = false;
            }
            finally
            {
                KillFFmpegProcess();
            }

            // Restores the rate lowered for 4K AV1 so the next file starts from the configured
            // value.
            _pipeFps = originalFps;
            return true;
        }

        /// <summary>
        /// Builds a variant of the command line that adds -hwaccel_output_format d3d11 and leaves
        /// out -re and -r. Process setup and stderr logging match StartFFmpegProcess.
        /// </summary>
        private bool StartFFmpegProcess_bad(string inputPath, TimeSpan seek, bool tryHwAccel)
        {
            try
            {
                // seek 放在 -i 前面：快但可能不那麼精準（keyframe）
                // 想更精準可以改用 "-accurate_seek + -ss"
                string seekArg = (seek > TimeSpan.Zero)
                    ? $"-ss {seek.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} "
                    : "";

                // 縮放/補黑邊到目標尺寸（保比例 + 置中）
                // 輸出 bgr24 格式
                string vf =
                    $"scale={_pipeWidth}:{_pipeHeight}:force_original_aspect_ratio=decrease," +
                    $"pad={_pipeWidth}:{_pipeHeight}:(ow-iw)/2:(oh-ih)/2," +
                    "format=bgr24";

                // 硬解（由 tryHwAccel 控制）
                string hw = tryHwAccel ? "-hwaccel d3d11va -hwaccel_output_format d3d11 " : "";

                // 輸出到 stdout：pipe:1，每幀寫 rawvideo
                // -an -sn：只拿影像（可依需求開音軌）
                string args =
                    "-hide_banner -loglevel error " +
                    hw +
                    seekArg +
                    $"-i \"{inputPath}\" " +
                    "-an -sn " +
                    $"-vf \"{vf}\" " +
                    "-pix_fmt bgr24 -f rawvideo " +
                    "pipe:1";

                var psi = new ProcessStartInfo
                {
                    FileName = _ffmpegPath,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                _ffmpegProc = new Process { StartInfo = psi, EnableRaisingEvents = true };

                // 不想刷爆 log 可略掉這段
                _ffmpegProc.ErrorDataReceived += (s, e2) =>
                {
                    if (!string.IsNullOrWhiteSpace(e2.Data))
                        Console.WriteLine("FFmpeg: " + e2.Data);
                };

                bool started = _ffmpegProc.Start();
                if (started)
                {
                    _ffmpegProc.BeginErrorReadLine();
                    return true;
                }
                return false; ;
            }
            catch (Exception ex)
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": StartFFmpegProcess 失敗: " + ex.Message);
                return false;
            }
        }

        private bool StartFFmpegProcess(string inputPath, TimeSpan seek, bool tryHwAccel)
        {
            try
            {
                // 確保ffmpeg.exe存在，若無則依預設路徑設定
                if (!File.Exists(_ffmpegPath) && _ffmpegPath.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                {
                    // Applies only while the path is still the bare default name, so once resolved
                    // it is not checked again.
                    _ffmpegPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "ffmpeg.exe";
                }

                // Invariant culture keeps '.' as the decimal point. For example, 83.5 seconds
                // becomes "-ss 83.5 ", placed before -i so ffmpeg seeks in the input.
                string seekArg = (seek > TimeSpan.Zero)
                    ? $"-ss {seek.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} "
                    : "";

                // Example: a 1920×1080 source into 896×432 scales by min(0.467, 0.4) = 0.4 to
                // 768×432. The pad filter then adds (896−768)/2 = 64 black columns on each side.
                string vf =
                    $"scale={_pipeWidth}:{_pipeHeight}:force_original_aspect_ratio=decrease," +
                    $"pad={_pipeWidth}:{_pipeHeight}:(ow-iw)/2:(oh-ih)/2," +
                    "format=bgr24";

                // Adds the D3D11 decoder option only when the caller asked for hardware decoding,
                // which PlayOne_FFmpegPipe does for H.264 and HEVC.
                string hw = tryHwAccel ? "-hwaccel d3d11va " : "";
                
                // -re reads the input at its native rate so frames arrive in real time. -r makes
                // the output rate _pipeFps by dropping or duplicating frames, which is why the
                // reader does no pacing of its own.
                string args =
                    "-hide_banner -loglevel error " +
                    hw +
                    seekArg +
                    "-re " +
                    $"-i \"{inputPath}\" " +
                    "-an -sn " +
                    $"-vf \"{vf}\" " +
                    $"-r {_pipeFps} " +
                    "-pix_fmt bgr24 -f rawvideo pipe:1";

                // Stderr is redirected and drained asynchronously by BeginErrorReadLine, so ffmpeg
                // cannot stall on a full error pipe while stdout is being read.
                var psi = new ProcessStartInfo
                {
                    FileName = _ffmpegPath,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                _ffmpegProc = new Process { StartInfo = psi, EnableRaisingEvents = true };

                _ffmpegProc.ErrorDataReceived += (s, e2) =>
                {
                    if (!string.IsNullOrWhiteSpace(e2.Data))
                        Console.WriteLine("FFmpeg: " + e2.Data);
                };

                bool started = _ffmpegProc.Start();
                if (started)
                {
                    _ffmpegProc.BeginErrorReadLine();
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": StartFFmpegProcess 失敗: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so it loops until count bytes are in. A
        /// return of 0 means end of stream, and a partial frame is then discarded by returning
        /// false.
        /// </summary>
        private static bool ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            int readTotal = 0;
            while (readTotal < count)
            {
                int n = s.Read(buf, offset + readTotal, count - readTotal);
                if (n <= 0) return false;
                readTotal += n;
            }
            return true;
        }

        /// <summary>
        /// Copies row by row because Bitmap rows are padded to a multiple of 4 bytes. For example,
        /// width 897 gives a source stride of 2691 and a destination Stride of 2692. Requires
        /// compiling with unsafe code enabled.
        /// </summary>
        private static unsafe Bitmap CreateBitmapFromBgr24(byte[] bgr, int width, int height)
        {
            // 直接用 Format24bppRgb，記憶體順序就是 B,G,R
            var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            var rect = new Rectangle(0, 0, width, height);
            BitmapData data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

            try
            {
                int srcStride = width * 3;          // bgr pipe 固定 width*3
                int dstStride = data.Stride;        // Bitmap 可能有 padding，用 Stride
                IntPtr dst = data.Scan0;

                fixed (byte* pSrc0 = bgr)
                {
                    byte* pSrc = pSrc0;
                    byte* pDst = (byte*)dst.ToPointer();

                    for (int y = 0; y < height; y++)
                    {
                        // Copies srcStride bytes into a row with room for dstStride bytes. Any
                        // padding bytes are left as they are.
                        Buffer.MemoryCopy(pSrc, pDst, dstStride, srcStride);
                        pSrc += srcStride;
                        pDst += dstStride;
                    }
                }
            }
            finally
            {
                // Runs even if the copy throws, so the bitmap is not left locked.
                bmp.UnlockBits(data);
            }

            return bmp;
        }

        /// <summary>
        /// Swallows any exception from Kill. It always disposes the process and clears the field,
        /// and does nothing beyond clearing when no process exists.
        /// </summary>
        private void KillFFmpegProcess()
        {
            try
            {
                if (_ffmpegProc != null && !_ffmpegProc.HasExited)
                {
                    _ffmpegProc.Kill();
                    // Waits at most 300 ms for the process to exit after the kill.
                    _ffmpegProc.WaitForExit(300);
                }
            }
            catch { }
            finally
            {
                _ffmpegProc?.Dispose();
                _ffmpegProc = null;
            }
        }


        /// <summary>
        /// Runs ffprobe.exe by bare name, unlike ffmpeg, whose path is resolved against the
        /// application base. It prints only the codec name of the first video stream, and any
        /// failure yields Unknown.
        /// </summary>
        private VideoCodec DetectVideoCodec(string path)
        {
            // 你要求盡量不用 OpenCV 來區分（最小化依賴、最可控）
            // 所以這裡用 ffprobe（建議和 ffmpeg 放同一個資料夾）
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "ffprobe.exe",
                    Arguments = $"-v error -select_streams v:0 -show_entries stream=codec_name " +
                                $"-of default=nokey=1:noprint_wrappers=1 \"{path}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (var p = Process.Start(psi))
                {
                    // Reads all of stdout before waiting, so a full output pipe cannot keep
                    // ffprobe from exiting.
                    string codec = p.StandardOutput.ReadToEnd().Trim().ToLowerInvariant();
                    p.WaitForExit(1000);

                    // Both "hevc" and "h265" map to HEVC. Empty output or any other name gives
                    // Unknown, which turns hardware decoding off in PlayOne_FFmpegPipe.
                    switch (codec)
                    {
                        case "h264":
                            return VideoCodec.H264;
                        case "hevc":
                        case "h265":
                            return VideoCodec.HEVC;
                        case "av1":
                            return VideoCodec.AV1;
                        case "vp9":
                            return VideoCodec.VP9;
                        default:
                            return VideoCodec.Unknown;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": ffprobe codec detect failed: " + ex.Message);
                return VideoCodec.Unknown;
            }
        }

    }
}
