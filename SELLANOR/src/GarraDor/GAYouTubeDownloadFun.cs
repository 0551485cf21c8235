/*
 * Plays YouTube URLs as a stream of frames: yt-dlp downloads each URL into a temporary mp4 while
 * OpenCV reads frames from the growing file, and each frame goes to a caller handler as a
 * size-capped JPEG or a Bitmap copy. Start sets the shared fields and runs PlaylistLoop on a
 * background thread; PlaylistLoop calls TryPlayWithFormat, which calls RunSingleYouTube for one
 * URL. Stop works through volatile flags and by killing the current yt-dlp process, and a stop
 * flag decides whether the run ends as Idle or Ended. State changes go through RaiseState, which
 * drops repeats. Static helpers run yt-dlp -F to pick a format by resolution, or show a format
 * window backed by a cache.
 */
using GallaRo;
using Microsoft.Win32;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ThreadingTask = System.Threading.Tasks.Task;
using TaskEx = System.Threading.Tasks.Task;
using Path = System.IO.Path;

namespace GarraDor
{
    public class GAYouTubeDownloadFun
    {
        /// <summary>
        /// Only PlaylistLoop reads this queue once Start has replaced it; when looping, each played
        /// URL is put back at the tail.
        /// </summary>
        private Queue<string> _urlQueue = new Queue<string>();
        private bool _loopQueue;

        /// <summary>
        /// Cleared by Stop and read by the playlist, buffering and frame loops, so a stop takes
        /// effect at their next check.
        /// </summary>
        private volatile bool _isRunning;
        private volatile bool _isPaused;
        /// <summary>
        /// Set by RunSingleYouTube on the first decoded frame and read by TryPlayWithFormat to
        /// decide whether a fallback format is needed.
        /// </summary>
        private volatile bool _firstFrameArrived = false;

        private Thread _playlistThread;
        private string _youtubeFormat = "best";
        private FrameCallbackFormat _format;
        private JpegFrameHandler _jpegHandler;
        private BitmapFrameHandler _bitmapHandler;
        private int _maxJpegSize;

        /// <summary>
        /// Kept so Stop, called from another thread, can kill the running yt-dlp process;
        /// RunSingleYouTube sets it to null when a URL finishes.
        /// </summary>
        private Process _currentDownloader;

        public event Action OnStreamEnded;

        public void SetYouTubeFormat(string formatCode)
        {
            _youtubeFormat = formatCode;
        }

        /// <summary>
        /// Pausing only holds back frame reading; yt-dlp keeps downloading while paused.
        /// </summary>
        public void Pause() => _isPaused = true;

        public void Resume() => _isPaused = false;

        public bool IsRunning() => _isRunning;

        private double _lastProgress = -1;
        private YouTubeStreamState _lastState = YouTubeStreamState.Idle;

        public event Action<YouTubeStreamState> OnStreamStateChanged;
        public event Action<double> OnDownloadProgressChanged;

        /// <summary>
        /// Set to 1 by Stop and swapped back to 0 in RunSingleYouTube's finally block, which
        /// reports Idle if it was 1 and Ended otherwise.
        /// </summary>
        private int _stoppedByUser = 0;

        // 真正發送 state 的地方（唯一發送點）
        private void RaiseState(YouTubeStreamState state)
        {
            // A state equal to the last one raised is dropped, so listeners see only changes, and
            // Idle is not sent again if the last URL already ended as Idle.
            if (_lastState == state)
                return;

            _lastState = state;
            OnStreamStateChanged?.Invoke(state);
        }

        // YouTube URL播放的主要入口
        public void Start(
           List<string> youtubeUrls,
           string formatID,
           FrameCallbackFormat format,
           JpegFrameHandler jpegHandler = null,
           BitmapFrameHandler bitmapHandler = null,
           int maxJpegSizeBytes = 1024 * 512,
           Boolean loopQueue = true)
        {
            // Stop runs first so any earlier download is killed and the old loop's flags are
            // cleared before the join below.
            Stop();

            // A previous PlaylistLoop is allowed to unwind before the shared fields are reset.
            if (_playlistThread != null && _playlistThread != Thread.CurrentThread)
                _playlistThread.Join();

            // With yt-dlp or ffmpeg missing, Start returns without starting a thread, and no state
            // or event is raised.
            if (!EnsureExternalTools())
                return;

            // The list is copied, so later changes to the caller's list do not affect the queue.
            _urlQueue = new Queue<string>(youtubeUrls);
            _loopQueue = loopQueue;
            _youtubeFormat = formatID;
            _format = format;
            _jpegHandler = jpegHandler;
            _bitmapHandler = bitmapHandler;
            _maxJpegSize = maxJpegSizeBytes;

            _isRunning = true;
            _isPaused = false;

            // This is a background thread, so it never keeps the process alive on exit.
            _playlistThread = new Thread(PlaylistLoop) { IsBackground = true };
            _playlistThread.Start();
        }

        public void Stop()
        {
            // Interlocked makes the flag visible to RunSingleYouTube's finally block on the
            // playlist thread.
            Interlocked.Exchange(ref _stoppedByUser, 1);

            _isRunning = false;
            _isPaused = false;

            try
            {
                // Killing yt-dlp ends the download, which lets the buffering and frame loops
                // finish; an exception from a process that has just exited is ignored.
                if (_currentDownloader != null && !_currentDownloader.HasExited)
                    _currentDownloader.Kill();
            }
            catch { }
        }

        private bool EnsureExternalTools()
        {
            if (!CheckToolExists("yt-dlp.exe"))
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": 找不到 yt-dlp.exe，請放在程式目錄或加入 PATH");
                return false;
            }

            if (!CheckToolExists("ffmpeg.exe"))
            {
                Console.WriteLine(OEMManager.Current.APP_NAME + ": 找不到 ffmpeg.exe，請放在程式目錄或加入 PATH");
                return false;
            }

            return true;
        }

        private bool CheckToolExists(string exeName)
        {
            // A copy beside the application wins; only if none is there is the name tried through
            // PATH.
            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            if (File.Exists(localPath))
                return true;

            // 否則透過系統環境變數 PATH 嘗試執行
            try
            {
                // Starting the tool with -version is the PATH test: if Process.Start throws, the
                // tool counts as missing.
                using (var p = Process.Start(new ProcessStartInfo
                {
                    FileName = exeName,
                    Arguments = "-version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }))
                {
                    // The process is not required to exit within the second; a tool that starts is
                    // treated as present either way.
                    p.WaitForExit(1000); // 最多等待 1 秒
                    return true; // 若沒丟出例外，代表系統 PATH 中存在
                }
            }
            catch
            {
                return false; // 都找不到
            }
        }

        // 將參數加上引號，並移除其中的引號
        internal static string QuoteArgument(string value)
        {
            // Embedded double quotes are removed and trailing backslashes trimmed, since a
            // backslash before the closing quote would escape it under Windows argument parsing;
            // e.g. C:\dir\ becomes "C:\dir", and null becomes "".
            return "\"" + (value ?? "").Replace("\"", "").TrimEnd('\\') + "\"";
        }

        // 取得畫質和目標畫質比較接近的YouTube畫質：抓出可選的串流格式（格式ID + 解析度 + 格式名稱）
        public static List<string> GetResolutionFitFormats(string url, int targetWidth = 1480, int targetHeight = 720, double tolerance = 0.5)
        {
            var list = new List<string>();
            HashSet<string> unique = new HashSet<string>();

            try
            {
                // The -- ends yt-dlp options, so a URL beginning with a dash is still read as a
                // URL.
                var psi = new ProcessStartInfo("yt-dlp", "-F -- " + QuoteArgument(url));
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (var process = Process.Start(psi))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Only format table rows are kept: lines starting with a digit, mentioning mp4
                    // and holding a WIDTHxHEIGHT size of 3 to 4 digits each.
                    var lines = output.Split('\n')
                        .Where(l => !string.IsNullOrWhiteSpace(l) && char.IsDigit(l.TrimStart()[0]) && l.Contains("mp4") && Regex.IsMatch(l, @"\d{3,4}x\d{3,4}"))
                        .Select(l => l.Trim())
                        .ToList();

                    foreach (var line in lines)
                    {
                        var match = Regex.Match(line, @"(\d{3,4})x(\d{3,4})");
                        if (match.Success)
                        {
                            int width = int.Parse(match.Groups[1].Value);
                            int height = int.Parse(match.Groups[2].Value);

                            // Tolerance is a fraction of the target, e.g. 0.5 with 1480x720
                            // accepts widths 740 to 2220 and heights 360 to 1080.
                            bool widthOk = Math.Abs(width - targetWidth) <= targetWidth * tolerance;
                            bool heightOk = Math.Abs(height - targetHeight) <= targetHeight * tolerance;

                            if (widthOk && heightOk)
                            {
                                string key = $"{width}x{height}";
                                // Only the first line for each size is kept, so the result holds
                                // one line per resolution, in yt-dlp's order.
                                if (unique.Add(key))
                                    list.Add(line);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the lines gathered so far are returned, which may be an empty list.
                Console.WriteLine(OEMManager.Current.APP_NAME + ": 無法取得 YouTube 格式清單：" + ex.Message);
            }

            return list;
        }

        // 輔助：取得最接近目標解析度的可用格式
        public static string GetBestFitFormatLine(string url, int targetWidth = 1480, int targetHeight = 720)
        {
            try
            {
                var psi = new ProcessStartInfo("yt-dlp", "-F -- " + QuoteArgument(url));
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (var process = Process.Start(psi))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    var lines = output.Split('\n')
                        .Where(l => !string.IsNullOrWhiteSpace(l) && char.IsDigit(l.TrimStart()[0]) && l.Contains("mp4") && Regex.IsMatch(l, @"\d{3,4}x\d{3,4}"))
                        .Select(l => l.Trim())
                        .ToList();

                    string bestMatch = null;
                    double bestDistance = double.MaxValue;

                    foreach (var line in lines)
                    {
                        var match = Regex.Match(line, @"(\d{3,4})x(\d{3,4})");
                        if (match.Success)
                        {
                            int width = int.Parse(match.Groups[1].Value);
                            int height = int.Parse(match.Groups[2].Value);

                            // Squared distance, e.g. for target 1480x720 a 1280x720 row scores
                            // 40000 and a 1920x1080 row scores 323200; on ties the earlier row
                            // stays.
                            double dist = Math.Pow(width - targetWidth, 2) + Math.Pow(height - targetHeight, 2);
                            if (dist < bestDistance)
                            {
                                bestDistance = dist;
                                bestMatch = line;
                            }
                        }
                    }

                    // The whole table row is returned, not just the format ID; "best" is returned
                    // when no row qualifies.
                    return bestMatch ?? "best";
                }
            }
            catch
            {
                return "best"; // 萬一出錯就用最好的畫質
            }
        }

        // 輔助：自動挑選最接近目標畫質的可用格式
        public static string AutoSelectBestFormat(string url, int targetWidth, int targetHeight)
        {
            // The tighter 0.4 tolerance first drops far sizes, e.g. widths outside 888 to 2072 for
            // target 1480, then the nearest remaining size wins.
            var formatLines = GetResolutionFitFormats(url, targetWidth, targetHeight, 0.4);
            if (formatLines.Count == 0) return "best";

            string bestLine = null;
            double bestDistance = double.MaxValue;

            foreach (var line in formatLines)
            {
                var match = Regex.Match(line, @"(\d{3,4})x(\d{3,4})");
                if (match.Success)
                {
                    int width = int.Parse(match.Groups[1].Value);
                    int height = int.Parse(match.Groups[2].Value);

                    double distance = Math.Pow(width - targetWidth, 2) + Math.Pow(height - targetHeight, 2);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestLine = line;
                    }
                }
            }

            if (bestLine == null) return "best";

            // The first word of a yt-dlp table row is the format ID, which is what yt-dlp -f
            // expects.
            return bestLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        /// <summary>
        /// 正規方式：顯示 All formats（不過濾）
        /// </summary>
        public static async System.Threading.Tasks.Task<string> SelectFormatAsync_All(string url)
        {

            // The window is modal over the main window, so this must run on the UI thread.
            var win = new YoutubeFormatSelWindow
            {
                Owner = Application.Current.MainWindow
            };

            // Formats load after the window shows, so the dialog appears at once while LoadFormats
            // runs on a worker thread.
            win.Loaded += async (_, __) =>
            {
                try
                {
                    if (!YouTubeFormatCache.TryGet(url, out var all))
                    {
                        all = await Task.Run(() =>
                            YouTubeFormatService.LoadFormats(url)
                        );

                        // When AV1 cannot be hardware decoded, AV1 formats lose their recommended
                        // mark; this is done before caching, so cached lists keep that mark.
                        bool supportAV1 =
                            VideoCodecCapability.SupportAV1HardwareDecode();

                        foreach (var f in all)
                            if (f.IsAV1 && !supportAV1)
                                f.IsRecommended = false;

                        YouTubeFormatCache.Set(url, all);
                    }

                    win.SetFormats(all);
                }
                catch
                {
                    // Any failure closes the dialog with a false result, so the caller receives
                    // "best".
                    win.DialogResult = false;
                    win.Close();
                }
            };

            // ShowDialog returns only once the window closes; anything other than a confirmed
            // result yields "best".
            return win.ShowDialog() == true
                ? win.SelectedFormatID
                : "best";

        }

        private static bool TryParseResolution(
            string resolution,
            out int w,
            out int h)
        {
            w = h = 0;
            if (string.IsNullOrWhiteSpace(resolution))
                return false;

            // Takes the first WIDTHxHEIGHT pair of 3 to 4 digits each; anything else fails with
            // both outputs left at 0.
            var m = Regex.Match(resolution, @"(\d{3,4})x(\d{3,4})");
            if (!m.Success)
                return false;

            w = int.Parse(m.Groups[1].Value);
            h = int.Parse(m.Groups[2].Value);
            return true;
        }

        private static List<YouTubeFormatItem> FilterByTargetResolution(
    List<YouTubeFormatItem> all,
    int targetWidth,
    int targetHeight,
    double tolerance = 0.5)
        {
            // Formats within tolerance are grouped by their resolution string, and one per group
            // is kept: the ID last in ordinal string order, e.g. "22" over "137" because '2' sorts
            // after '1'.
            return all
                .Where(f =>
                {
                    if (!TryParseResolution(f.Resolution, out int w, out int h))
                        return false;

                    bool widthOk =
                        Math.Abs(w - targetWidth) <= targetWidth * tolerance;
                    bool heightOk =
                        Math.Abs(h - targetHeight) <= targetHeight * tolerance;

                    return widthOk && heightOk;
                })
                .GroupBy(f => f.Resolution)
                .Select(g =>
                    g.OrderByDescending(x => x.ID, StringComparer.Ordinal).First())
                .ToList();
        }
        /// <summary>
        /// 推薦方式：只顯示接近目標解析度的格式
        /// </summary>
        public static async Task<string> SelectFormatAsync_Check(
            string url,
            int targetWidth = 960,
            int targetHeight = 480)
        {
            var win = new YoutubeFormatSelWindow
            {
                Owner = Application.Current.MainWindow
            };

            RoutedEventHandler onLoaded = null;
            onLoaded = async (_, e) =>
            {
                // The handler removes itself, so it runs only for the first Loaded event.
                win.Loaded -= onLoaded;

                try
                {
                    if (!YouTubeFormatCache.TryGet(url, out var all))
                    {
                        all = await Task.Run(() =>
                            YouTubeFormatService.LoadFormats(url)
                        );

                        bool supportAV1 =
                            VideoCodecCapability.SupportAV1HardwareDecode();

                        foreach (var f in all)
                            if (f.IsAV1 && !supportAV1)
                                f.IsRecommended = false;

                        YouTubeFormatCache.Set(url, all);
                    }

                    var filtered =
                        FilterByTargetResolution(all, targetWidth, targetHeight);

                    // With the defaults 960x480 and tolerance 0.5, sizes from 480 to 1440 wide and
                    // 240 to 720 high pass; if none do, the full list is shown.
                    win.SetFormats(filtered.Count > 0 ? filtered : all);

                }
                catch
                {
                    win.DialogResult = false;
                    win.Close();
                }
            };
            win.Loaded += onLoaded;

            return win.ShowDialog() == true
                ? win.SelectedFormatID
                : "best";
        }

        private void PlaylistLoop()
        {
            // With looping on and at least one URL, the queue never empties, so only Stop ends
            // this loop.
            while (_isRunning && _urlQueue.Count > 0)
            {
                string url = _urlQueue.Dequeue();

                if (!TryPlayWithFormat(url, _youtubeFormat))
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + ": fallback to H.264");
                    // Runs when the chosen format produced no frame; the result is not checked, so
                    // the URL is played at most twice per pass.
                    TryPlayWithFormat(url, "bestvideo[codec^=avc][height<=1080]/best");
                }

                // Re-queued whether or not playback succeeded.
                if (_loopQueue)
                    _urlQueue.Enqueue(url);
            }

            // After the loop ends the state returns to Idle unless Idle was the last state raised.
            RaiseState(YouTubeStreamState.Idle);
        }


        private bool TryPlayWithFormat(string url, string format)
        {
            // The new format is stored in the shared field, so after a fallback every later URL
            // also starts with the H.264 format.
            _youtubeFormat = format;
            _firstFrameArrived = false;

            RunSingleYouTube(url);
            return _firstFrameArrived;
        }

        private void RunSingleYouTube(string url)
        {
            // True means no frame has been delivered yet; it turns false at the first frame so
            // Playing is raised once per URL.
            bool firstFrameSent = true; // for playing
            _lastProgress = -1;  // for process
            RaiseState(YouTubeStreamState.Downloading);

            // A fresh GUID name keeps separate runs from sharing a file; the file is deleted in
            // the finally block.
            string tempFileName = Path.Combine(Path.GetTempPath(), $"yt_stream_{Guid.NewGuid():N}.mp4");
            Process downloader = null;
            bool downloadCompleted = false;

            try
            {
                // --no-part makes yt-dlp write straight to the target name, so the file grows in
                // place and OpenCV can open it before the download ends.
                string ytArgs = $"-f {QuoteArgument(_youtubeFormat)} --downloader ffmpeg --hls-use-mpegts --merge-output-format mp4 --no-part -o {QuoteArgument(tempFileName)} -- {QuoteArgument(url)}";

                var psi = new ProcessStartInfo("yt-dlp", ytArgs)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };

                downloader = new Process { StartInfo = psi, EnableRaisingEvents = true };
                downloader.Start();
                _currentDownloader = downloader;

                // stderr is read on its own task because yt-dlp reports progress there, and each
                // line goes to ParseDownloadProgress.
                Task.Run(() =>
                {
                    string line;
                    while ((line = downloader.StandardError.ReadLine()) != null)
                    {
                        ParseDownloadProgress(line);
                    }
                });

                // stdout is drained and discarded, so the redirected pipe cannot fill and stall
                // yt-dlp.
                Task.Run(() =>
                {
                    string line;
                    while ((line = downloader.StandardOutput.ReadLine()) != null)
                    {
                    }
                });

                // Marks the download finished when yt-dlp exits, whether or not it succeeded; the
                // buffering and frame loops use this to stop waiting.
                Task.Run(() =>
                {
                    downloader.WaitForExit();
                    downloadCompleted = true;
                });

                Console.WriteLine(OEMManager.Current.APP_NAME + ": 等待影片資料累積…");
                RaiseState(YouTubeStreamState.Buffering);
                OnDownloadProgressChanged?.Invoke(100);
                while (_isRunning)
                {
                    // Waits for more than 2 MiB (2,097,152 bytes), or for the downloader to exit,
                    // before opening, so that the container header is likely to be present.
                    if (File.Exists(tempFileName) && new FileInfo(tempFileName).Length > 2 * 1024 * 1024)
                        break;
                    if (downloadCompleted)
                        break;
                    Thread.Sleep(300);
                }

                // A stop during buffering returns here; the finally block still reports the state,
                // kills yt-dlp and deletes the file.
                if (!_isRunning) return;

                using (var cap = new VideoCapture(tempFileName, VideoCaptureAPIs.ANY))
                using (var frame = new Mat())
                {
                    // An unopened file ends this URL without a frame, so TryPlayWithFormat reports
                    // failure and the playlist tries the fallback.
                    if (!cap.IsOpened())
                    {
                        Console.WriteLine(OEMManager.Current.APP_NAME + ": 無法開啟影片");
                        return;
                    }

                    while (_isRunning)
                    {
                        if (_isPaused)
                        {
                            Thread.Sleep(100);
                            continue;
                        }

                        // A failed read usually means decoding has caught up with the download, so
                        // the loop waits 50 ms and retries until yt-dlp has exited.
                        if (!cap.Read(frame) || frame.Empty())
                        {
                            if (downloadCompleted)
                                break;
                            Thread.Sleep(50);
                            continue;
                        }

                        if (firstFrameSent == true)
                        {
                            _firstFrameArrived = true;
                            RaiseState(YouTubeStreamState.Playing);
                            firstFrameSent = false;
                        }

                        using (var bitmap = frame.ToBitmap())
                        {
                            if (_format == FrameCallbackFormat.JpegBuffer)
                            {
                                // Frames that cannot fit under the size limit even at the lowest
                                // quality are skipped, not sent.
                                byte[] jpeg = CompressToMaxSize(bitmap, _maxJpegSize);
                                if (jpeg != null)
                                    _jpegHandler?.Invoke(this, jpeg);
                            }
                            else
                            {
                                // The handler gets a clone because the bitmap from ToBitmap is
                                // disposed when this block ends; the handler owns the clone.
                                _bitmapHandler?.Invoke(this, (System.Drawing.Bitmap)bitmap.Clone());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Error is raised first, but the finally block then raises Idle or Ended, so
                // listeners see Error followed by one of those.
                RaiseState(YouTubeStreamState.Error);
                Console.WriteLine(OEMManager.Current.APP_NAME + ": YouTube 播放錯誤：" + ex.Message);
            }
            finally
            {
                // The exchange also resets the flag, so a stop is counted once.
                if (Interlocked.Exchange(ref _stoppedByUser, 0) == 1)
                    RaiseState(YouTubeStreamState.Idle);
                else
                    RaiseState(YouTubeStreamState.Ended);

                _currentDownloader = null;

                try
                {
                    if (downloader != null && !downloader.HasExited)
                        downloader.Kill();
                }
                catch { }

                // A short wait lets the killed process release its handle on the file before
                // deletion.
                try { downloader?.WaitForExit(1000); } catch { }

                // Runs after the capture has been disposed, so only yt-dlp or another holder can
                // still lock the file.
                TryDeleteFileSafe(tempFileName);
                // Raised for every URL attempt, including ones that produced no frame and are then
                // retried with the fallback format.
                OnStreamEnded?.Invoke();
            }
        }

        private void TryDeleteFileSafe(string path, int retry = 10, int delayMs = 200)
        {
            // Only IOException, taken as a locked file, is retried; with the defaults that is up
            // to 10 tries 200 ms apart, and any other error stops at once.
            for (int i = 0; i < retry; i++)
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    break;
                }
                catch (IOException)
                {
                    // 檔案仍被鎖住，等一下再試
                    Thread.Sleep(delayMs);
                }
                catch
                {
                    break;
                }
            }
        }

        // 壓縮 jpeg 影像，直到不超過大小限制
        private byte[] CompressToMaxSize(System.Drawing.Bitmap bitmap, int maxBytes)
        {
            // Tries qualities 90, 80, 70, 60, 50, 40 and 30, seven encodes at most, and returns
            // the first that fits, e.g. within the default 524,288 bytes from Start.
            for (int quality = 90; quality >= 30; quality -= 10)
            {
                using (var ms = new MemoryStream())
                {
                    var jpgInfo = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                        .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);

                    var encParams = new System.Drawing.Imaging.EncoderParameters(1);
                    encParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                        System.Drawing.Imaging.Encoder.Quality, (long)quality);

                    bitmap.Save(ms, jpgInfo, encParams);

                    if (ms.Length <= maxBytes)
                        return ms.ToArray();
                }
            }
            return null; // 無法壓進限制
        }

        /// <summary>
        /// yt-dlp stderr 下載比例
        /// </summary>
        private void ParseDownloadProgress(string line)
        {
            if (!line.Contains("%"))
                return;

            // Takes the number before a percent sign, e.g. a line showing 42.7% gives 42.7.
            var m = Regex.Match(line, @"(\d{1,3}(?:\.\d+)?)%");
            if (!m.Success)
                return;

            if (double.TryParse(m.Groups[1].Value, out double p))
            {
                // Changes under half a point are dropped to limit events; _lastProgress starts at
                // -1 for each URL, so the first value is always reported.
                if (Math.Abs(p - _lastProgress) < 0.5)
                    return;

                _lastProgress = p;
                OnDownloadProgressChanged?.Invoke(p);
            }
        }
    }
}
