/*
 * Plays an online video URL as a stream of Bitmap frames. yt-dlp writes the chosen format to its
 * stdout, a background task copies those bytes into ffmpeg's stdin, and ffmpeg rotates and scales
 * them into raw bgr24 frames. A dedicated reader thread turns those frames into bitmaps, paces
 * them, draws an OSD line and hands them to subscribers. Each process's stderr is read on its own
 * task to fill the shared StreamQualityInfo. Once per second the reader measures frame cost and
 * adjusts the pacing rate; for live streams it can also step through a resolution table by killing
 * both processes and starting a new pipeline. The three V2 engines below wrap RTSP, USB camera and
 * video file sources behind IStreamCaptureEngine, cloning each frame for the subscriber and
 * reporting rough once-per-second frame rates.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;


namespace GarraDor
{
    /// <summary>
    /// Owns one yt-dlp → ffmpeg → reader-thread pipeline at a time; Start, Stop and a live profile
    /// change replace the whole chain, and readers detect replacement by comparing their captured
    /// process with _ffmpegProc.
    /// </summary>
    public class GAYouTubeStreamFun
    {
        private Process _ytdlpProc;
        /// <summary>
        /// Current ffmpeg process; a ReadLoop whose captured process no longer equals this field
        /// treats itself as stale and exits without raising end events.
        /// </summary>
        private Process _ffmpegProc;
        private Thread _readThread;
        /// <summary>
        /// Loop condition for ReadLoop; volatile because Stop and ApplyLiveProfile write it from
        /// other threads or mid-loop.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// Output frame size in pixels; ReadLoop derives the byte count of each raw frame from
        /// these, so they must match the size ffmpeg was started with.
        /// </summary>
        private int _width, _height;
        private ScaleMode _scaleMode;
        private Rotation _rotation;

        // === 新增：统一时间基准（毫秒）===
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private int _targetFps;        // 用户预期 FPS（1080p30）
        private int _dynamicFps;       // 动态 FPS（10~30）
        /// <summary>
        /// Integer milliseconds per frame at the target rate, e.g. 1000 / 30 = 33; the load
        /// thresholds in UpdateAdaptiveFps and EvaluateLiveQuality are fractions of this value.
        /// </summary>
        private long _targetFrameIntervalMs;
        /// <summary>
        /// Pacing interval actually used by ReadLoop, derived from _dynamicFps.
        /// </summary>
        private long _currentFrameIntervalMs;

        /// <summary>
        /// Clock time of the last delivered frame; zero means no frame yet, so the first frame is
        /// not delayed.
        /// </summary>
        private long _lastFrameTick;
        /// <summary>
        /// Accumulated build-and-deliver time and frame count for the current one-second window;
        /// both are cleared after each adjustment.
        /// </summary>
        private long _frameCostAccum;
        private int _frameCount;
        private int _droppedFrames;

        /// <summary>
        /// 0 while a session may still report its end, 1 once an end event has fired; swapped with
        /// Interlocked so only one thread wins.
        /// </summary>
        private int _endedFlag;
        /// <summary>
        /// Set by Stop so a pipe error or EOF caused by killing the processes is treated as a user
        /// stop rather than a failure.
        /// </summary>
        private volatile bool _stopping;

        private int _effectiveFps;
        private int _liveOverloadCount;
        private int _liveUnderloadCount;
        private const int LIVE_DOWN_THRESHOLD = 2;   // 连续 >=2 秒过载
        private const int LIVE_UP_THRESHOLD = 5;     // 连续 >=5 秒空闲

        /// <summary>
        /// Live resolution ladder ordered from largest to smallest; a higher _currentProfileIndex
        /// means a lower resolution.
        /// </summary>
        private readonly List<LiveQualityProfile> _profiles = new()
        {
            new LiveQualityProfile { Width = 1920, Height = 1080, Name = "1080p" },
            new LiveQualityProfile { Width = 1280, Height = 720,  Name = "720p"  },
            new LiveQualityProfile { Width = 960,  Height = 540,  Name = "540p"  },
            new LiveQualityProfile { Width = 640, Height = 360, Name = "360p" },
        };

        private List<string> _currentUrls;
        private int _currentIndex;

        /// <summary>
        /// Index into _profiles; Start resets it to 0 whatever size was requested, so the first
        /// downgrade always goes to the second entry.
        /// </summary>
        private int _currentProfileIndex;
        /// <summary>
        /// Kept so a live profile change can relaunch yt-dlp on the same URL.
        /// </summary>
        private string _currentUrl;
        private bool _isLive;

        /// <summary>
        /// MinValue keeps the first live evaluation out of the profile-change cooldown.
        /// </summary>
        private DateTime _lastProfileChange = DateTime.MinValue;
        /// <summary>
        /// Clock time of the last adaptive-FPS evaluation; zero lets the first evaluation happen as
        /// soon as the clock passes one second.
        /// </summary>
        private long _lastFpsAdjustTick;


        // 新增：内部重建标记（只用于 Start → new Start）
        private bool _internalRestart;

        // ✅ 统一对外：Bitmap 事件
        public event EventHandler<Bitmap> OnBitmapFrame;
        /// <summary>
        /// Raised at most once per pipeline through the _endedFlag guard; the parameterless and
        /// reason-carrying paths both fire it.
        /// </summary>
        public event Action OnStreamEnded;
        public event Action<string> OnLog;
        /// <summary>
        /// When false, DrawOSD returns at once and frames are delivered without the overlay.
        /// </summary>
        public bool EnableOSD { get; set; } = true;
        /// <summary>
        /// Raised from the reader thread once per adjustment window.
        /// </summary>
        public event Action<StreamStats> OnStatsUpdated;
        /// <summary>
        /// Carries why the stream ended; always raised together with OnStreamEnded and only through
        /// the reason-carrying path.
        /// </summary>
        public event Action<StreamEndReason> OnStreamEndedEx;
        public bool DiagnosticMode { get; set; }//默认 false ~ 不影响
        /// <summary>
        /// Shared state written by the yt-dlp and ffmpeg stderr tasks and by the reader thread, and
        /// read by DrawOSD on every frame.
        /// </summary>
        public StreamQualityInfo QualityInfo { get; } = new StreamQualityInfo();

        public bool IsRunning
        {
            get { return _running; }
        }
        /// <summary>
        /// Tears down any previous pipeline, resets all pacing state, probes whether the URL is
        /// live, then starts ffmpeg, yt-dlp and the reader thread in that order; blocks the caller
        /// for up to 800 ms during the live probe.
        /// </summary>
        public void Start(string url, int width, int height, int fps = 30,ScaleMode scaleMode = ScaleMode.Fit, Rotation rotation = Rotation.None)
        {
            // On a first call this returns immediately; otherwise it kills the old processes and
            // raises UserStop for the old session before _endedFlag is cleared below.
            Stop();
            _stopping = false;
            _width = width;
            _height = height;
            _scaleMode = scaleMode;
            _rotation = rotation;

            // ===== FPS 初始化 =====
            _targetFps = Math.Max(1, fps);
            _dynamicFps = _targetFps;
            // Integer division: 30 fps gives 33 ms, 60 fps gives 16 ms, so the real rate runs
            // slightly above target.
            _targetFrameIntervalMs = 1000 / _targetFps;
            _currentFrameIntervalMs = _targetFrameIntervalMs;

            _lastFrameTick = 0;
            _lastFpsAdjustTick = 0;
            _frameCostAccum = 0;
            _frameCount = 0;
            _droppedFrames = 0;

            _running = true;
            _endedFlag = 0;
            _currentUrl = url;
            // Runs a separate yt-dlp probe synchronously; a timeout or error yields false, so the
            // stream is handled as VOD.
            _isLive = DetectIsLive(url);

            // For live streams the yt-dlp selector is capped at the requested output height.
            var formatSelector = _isLive? BuildLiveFormatSelector(height): BuildFormatSelector();
            _currentProfileIndex = 0;

            QualityInfo.IsLive = _isLive;
            QualityInfo.OutputWidth = width;
            QualityInfo.OutputHeight = height;
            QualityInfo.TargetFps = _targetFps;

            // ffmpeg must be started first because StartYtDlp captures _ffmpegProc to feed its
            // stdin.
            StartFFmpeg(width, height, _isLive, _scaleMode, _rotation);
            StartYtDlp(url, formatSelector);

            // Background thread so an unfinished read does not keep the process alive.
            _readThread = new Thread(ReadLoop) { IsBackground = true ,Name = "GAYouTubeStreamFun_ReadLoop"};
            _readThread.Start();
        }
        /// <summary>
        /// Kills both processes and reports UserStop; it does not wait for the reader thread.
        /// </summary>
        public void Stop()
        {
            if (!_running)
                return;
            // Set before the kills so pipe errors and EOF seen by the other threads are classified
            // as a user stop.
            _stopping = true;
            _running = false;

            try { if (_ytdlpProc != null && !_ytdlpProc.HasExited) _ytdlpProc.Kill(); } catch { }
            try { if (_ffmpegProc != null && !_ffmpegProc.HasExited) _ffmpegProc.Kill(); } catch { }
            // Nulling the field makes the running ReadLoop see its process as stale, so it exits
            // without raising a second end event.
            _ytdlpProc = null;
            _ffmpegProc = null;
            RaiseStreamEnded(StreamEndReason.UserStop);
        }
        /// <summary>
        /// Kills only the ffmpeg process and starts a new one with the stored live flag, scale mode
        /// and rotation; a reader thread is created only when none is alive.
        /// </summary>
        private void RestartFFmpegOnly(int width, int height)
        {
            Diag($"Restart FFmpeg only: {width}x{height}");

            try
            {
                if (_ffmpegProc != null && !_ffmpegProc.HasExited)
                    _ffmpegProc.Kill();
            }
            catch { }

            StartFFmpeg(width, height, _isLive, _scaleMode, _rotation);

            if (_readThread == null || !_readThread.IsAlive)
            {
                _readThread = new Thread(ReadLoop)
                {
                    IsBackground = true,
                    Name = "GAYouTubeStreamFun_ReadLoop"
                };
                _readThread.Start();
            }
        }

        // URL 作为单个参数传递，防止引号 / 选项注入
        private static string QuoteUrlArg(string url)
        {
            // Double quotes become %22, so the URL cannot close the surrounding quote.
            string safe = (url ?? string.Empty).Replace("\"", "%22");
            int end = safe.Length;
            // Counts trailing backslashes; under Windows argument parsing, backslashes before a
            // closing quote escape it, so each one is doubled. For example, a URL ending in one
            // backslash is emitted with two before the quote and is read back as a single
            // backslash.
            while (end > 0 && safe[end - 1] == '\\')
                end--;
            // The leading -- ends yt-dlp option parsing, so a URL beginning with a dash is read as
            // a positional argument.
            return "-- \"" + safe + new string('\\', safe.Length - end) + "\"";
        }

        /// <summary>
        /// Asks yt-dlp for the JSON metadata without downloading and looks for either of two live
        /// markers in the raw text; any timeout or exception returns false.
        /// </summary>
        private bool DetectIsLive(string url)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "yt-dlp.exe",
                    Arguments = "--dump-json --skip-download " + QuoteUrlArg(url),
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var p = Process.Start(psi))
                {
                    var stdoutTask = p.StandardOutput.ReadToEndAsync();
                    // Only 800 ms is allowed, after which the probe process is killed and the
                    // stream treated as VOD.
                    if (!p.WaitForExit(800))
                    {
                        try { p.Kill(); } catch { }
                        Diag("DetectIsLive timeout → assume VOD");
                        return false;
                    }

                    // Standard output is drained while the process runs, so a large JSON dump
                    // cannot fill the pipe and block the child.
                    string json = stdoutTask.Result;
                    // Plain substring tests, so the match depends on yt-dlp's exact key spacing in
                    // its JSON output.
                    return json.Contains("\"is_live\": true")
                        || json.Contains("\"live_status\": \"is_live\"");
                }
            }
            catch (Exception ex)
            {
                Diag("DetectIsLive error: " + ex.Message);
                return false;
            }
        }



        /// <summary>
        /// Same live check without --skip-download, with up to a three-second wait after output is
        /// read, and logging of the result.
        /// </summary>
        private bool DetectIsLive_20251219(string url)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "yt-dlp.exe",
                    Arguments = "--dump-json " + QuoteUrlArg(url),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var p = Process.Start(psi))
                {
                    // stdout is read to the end before the wait, so the pipe is drained while the
                    // process runs.
                    string json = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(3000);

                    if (string.IsNullOrWhiteSpace(json))
                        return false;

                    // yt-dlp 的 dump 结构非常稳定，直接字符串判断已经够用
                    if (json.Contains("\"is_live\": true") ||
                        json.Contains("\"live_status\": \"is_live\""))
                    {
                        Diag("Detected LIVE stream");
                        return true;
                    }

                    Diag("Detected VOD");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Diag("DetectIsLive error: " + ex.Message);
                return false; // 出错时默认 VOD，最安全
            }
        }
        /// <summary>
        /// Parses one yt-dlp stderr line into QualityInfo; a "Downloading … format(s):" line sets
        /// FormatId, and a "Selected format:" line sets resolution, codec text, and, when present,
        /// fps and approximate bitrate.
        /// </summary>
        void ParseYtDlpInfoLine(string line)
        {
            // 新版 0 - out 格式
            // Candidate: 299+140-out.mp4 [00:finished]

            if (line.Contains("Downloading") && line.Contains("format"))
            {
                // Downloading 1 format(s): 299+140
                var mFmt = Regex.Match(line, @"format\(s\):\s*([0-9+]+)");
                // The group keeps only digits and plus signs, so "format(s): 12+34" stores
                // "12+34".
                if (mFmt.Success)
                    QualityInfo.FormatId = mFmt.Groups[1].Value; // "299+140"
                return;
            }
            if (!line.Contains("Selected format"))
                return;

            // Selected format: 0 - 3840x2160 (AV1 HD - Source ~20000k 60fps HDR)
            var m = Regex.Match(
                line,
                @"Selected format:\s*\d+\s*-\s*(\d+)x(\d+)\s*\(([^)]+)\)"
            );
            if (!m.Success)
                return;

            // For "Selected format: 0 - 1280x720 (X ~900k 25fps)" this stores 1280, 720, codec "X
            // ~900k 25fps", SourceFps 25 and SourceBitrateKbps 900.
            QualityInfo.SourceWidth = int.Parse(m.Groups[1].Value);
            QualityInfo.SourceHeight = int.Parse(m.Groups[2].Value);
            QualityInfo.Codec = m.Groups[3].Value; // AV1 / AVC / VP9 / Source / etc

            var mFps = Regex.Match(line, @"(\d+)fps");
            if (mFps.Success)
                QualityInfo.SourceFps = int.Parse(mFps.Groups[1].Value);

            var mBr = Regex.Match(line, @"~(\d+)k");
            if (mBr.Success)
                QualityInfo.SourceBitrateKbps = int.Parse(mBr.Groups[1].Value);
        }


        /// <summary>
        /// Older variant of the same "Selected format" parsing, which sets fps and bitrate before
        /// resolution and codec and does not look for a format id.
        /// </summary>
        void ParseYtDlpInfoLine_old(string line)
        {
            if (!line.Contains("Selected format"))
                return;

            // 0 - 3840x2160 (AV1 HD - Source ...)
            var mRes = Regex.Match(
                line,
                @"Selected format:\s*\d+\s*-\s*(\d+)x(\d+)\s*\(([^)]+)\)"
            );
            if (!mRes.Success)
                return;

            // fps
            var mFps = Regex.Match(line, @"(\d+)fps");
            if (mFps.Success)
                QualityInfo.SourceFps = int.Parse(mFps.Groups[1].Value);

            // bitrate (kbps)
            var mBr = Regex.Match(line, @"~(\d+)k");
            if (mBr.Success)
                QualityInfo.SourceBitrateKbps = int.Parse(mBr.Groups[1].Value);

            QualityInfo.SourceWidth = int.Parse(mRes.Groups[1].Value);
            QualityInfo.SourceHeight = int.Parse(mRes.Groups[2].Value);
            QualityInfo.Codec = mRes.Groups[3].Value; // AV1 / AVC / VP9 / Source / etc
        }



        /// <summary>
        /// Launches yt-dlp writing the selected format to stdout and starts two tasks: one parses
        /// stderr into QualityInfo, the other pumps stdout into the ffmpeg captured at call time.
        /// </summary>
        private void StartYtDlp(string url, string format)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "yt-dlp.exe",
                // v20251220-1026
                Arguments = $"--js-runtimes node -f {format} -o - " + QuoteUrlArg(url),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            _ytdlpProc = Process.Start(psi);
            // Local copies tie each task to the processes of this pipeline, so a later restart
            // that replaces the fields does not redirect these tasks.
            var ytdlpProc = _ytdlpProc;
            // === 读取 yt-dlp stderr：解析视频源质量 ===
            Task.Run(() =>
            {
                string line;
                // ReadLine returns null when yt-dlp closes stderr, which ends the task.
                while ((line = ytdlpProc.StandardError.ReadLine()) != null)
                {
                    ParseYtDlpInfoLine(line);   
                    if (DiagnosticMode)
                        OnLog?.Invoke("[yt-dlp] " + line);
                }
            });

            // Captures the ffmpeg started just before; if StartFFmpeg had not run yet, this would
            // be null and the copy task would fail.
            var ffmpegProc = _ffmpegProc;
            // === 把 yt-dlp 的标准输出直接喂给 ffmpeg ===
            Task.Run(() =>
            {
                try
                {
                    // Blocks until yt-dlp closes stdout or a write fails, for example when ffmpeg
                    // was killed.
                    ytdlpProc.StandardOutput.BaseStream
                              .CopyTo(ffmpegProc.StandardInput.BaseStream);
                }
                catch (IOException ex)
                {
                    // 正常情况：ffmpeg 关闭 / URL 过期
                    if (!_stopping)
                        Diag("yt-dlp → ffmpeg pipe IO error: " + ex.Message);
                }
                catch (ObjectDisposedException)
                {
                    // 正常：stop / restart
                }
                catch (Exception ex)
                {
                    Diag("yt-dlp → ffmpeg copy error: " + ex.Message);
                }
                finally
                {
                    // Closing ffmpeg's stdin signals end of input, so ffmpeg flushes and closes
                    // its stdout and the reader sees EOF.
                    try { ffmpegProc.StandardInput.Close(); } catch { }
                }
            });
        }
        /// <summary>
        /// Builds the ffmpeg -vf chain: optional rotation first, then a scale step chosen by
        /// ScaleMode, joined with commas.
        /// </summary>
        public static string BuildFfmpegFilter(
    int width,
    int height,
    ScaleMode scaleMode,
    Rotation rotation)
        {
            var sb = new List<string>();

            // 1?? 可选：旋转（input-side semantics）
            switch (rotation)
            {
                // transpose=1 turns the picture 90° clockwise and transpose=2 turns it 90°
                // counterclockwise; two counterclockwise turns make 180°. None adds no step.
                case Rotation.Rotate90:
                    sb.Add("transpose=1");
                    break;
                case Rotation.Rotate270:
                    sb.Add("transpose=2");
                    break;
                case Rotation.Rotate180:
                    sb.Add("transpose=2,transpose=2");
                    break;
            }

            // 2?? 核心：按 ScaleMode 决定如何矫正到目标画布
            switch (scaleMode)
            {
                // For a 1920x1080 source into 640x640, the scale gives 640x360, and pad centers it
                // with (640-360)/2 = 140 rows of black above and below.
                case ScaleMode.Fit:
                    // 等比 + 黑边
                    sb.Add($"scale={width}:{height}:force_original_aspect_ratio=decrease");
                    sb.Add($"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2");
                    break;

                // For a 1920x1080 source into 640x640, the scale gives about 1138x640, and crop,
                // which is centered by default, keeps the middle 640x640.
                case ScaleMode.Fill:
                    // 等比 + 无黑边（中心裁剪）
                    sb.Add($"scale={width}:{height}:force_original_aspect_ratio=increase");
                    sb.Add($"crop={width}:{height}");
                    break;

                // Ignores aspect ratio; the output is always exactly width x height.
                case ScaleMode.Stretch:
                    // 强制拉伸
                    sb.Add($"scale={width}:{height}");
                    break;
            }

            return string.Join(",", sb);
        }

        /// <summary>
        /// Starts ffmpeg reading media from stdin and writing constant-rate raw bgr24 frames of
        /// width x height to stdout, plus a task that parses its stderr.
        /// </summary>
        private void StartFFmpeg(int width, int height, bool isLive, ScaleMode scaleMode = ScaleMode.Fit, Rotation rotation = Rotation.None)
        {
            //旋转前 → 缩放 → 校准 → 输出(匹配_alignedH)
            string ffmpegFilter = BuildFfmpegFilter(width, height, scaleMode, rotation);

            // +genpts creates missing timestamps in the piped input; -r with -vsync 1 forces a
            // constant output rate by duplicating or dropping frames; rawvideo bgr24 makes every
            // frame exactly width*height*3 bytes.
            string args =
                "-loglevel error " +
                "-fflags +genpts " +
                "-i pipe:0 " +
                // v2026-01-18
                $"-vf \"{ffmpegFilter}\" " +
                $"-r {_targetFps} " +           // CaptureStatsController不能显示fps, 快了10ms(640,360)
                "-vsync 1 " +
                "-pix_fmt bgr24 " +
                "-f rawvideo " +
                "pipe:1";
            //determines PTS mode: passthrough (cfr) or input
            //vsync，仅此是可用的////?cfr,0表示cfr会重复帧，1其他vsync不可用，params mistake


            var psi = new ProcessStartInfo
            {
                FileName = "ffmpeg.exe",
                Arguments = args,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Assigned to the field before StartYtDlp reads it and before a new ReadLoop captures
            // it.
            _ffmpegProc = Process.Start(psi);
            var ffmpegProc = _ffmpegProc;
            // === 读取 ffmpeg stderr：解析真实 fps / 状态 ===
            Task.Run(() =>
            {
                string line;
                // Reads the process this task started with, not the one a restart puts in the field.
                while ((line = ffmpegProc.StandardError.ReadLine()) != null)
                {
                    ParseFfmpegStreamLine(line);
                    if (DiagnosticMode)
                        OnLog?.Invoke("[ffmpeg] " + line);
                }
                // Logged when ffmpeg exits or closes stderr, only in diagnostic mode.
                Diag("ffmpeg stderr closed");
            });
        }
        /// <summary>
        /// Fills QualityInfo from an ffmpeg "Video:" stream line, overwriting values the yt-dlp
        /// parser may have set; the input-error line is only logged.
        /// </summary>
        private void ParseFfmpegStreamLine(string line)
        {
            // 最有价值的一条：Input 刚开始
            //Input #0, concat, from 'pipe:0':
            //Duration: N/A, bitrate: N/A
            // Stream #0:0: Video: av1 (libdav1d), yuv420p(tv, bt709/bt709/iec61966-2-1), 3840x2160
            //, 20000 kb/s, 60 fps, 60 tbr, 15360 tbn

            if ( line.Contains("Error opening input") &&
                  line.Contains("Invalid data"))
            {
              
                Diag("ffmpeg: input stream not ready / interrupted");
                return;
            }

            if (!line.Contains("Video:"))
                return;

            // Video: av1 (libdav1d), yuv420p(tv, bt709/bt709/iec61966-2-1), 3840x2160, 20000 kb/s, 60 fps, 60 tbr, 15360 tbn
            var m = Regex.Match(
                  line,
                  @"Video:\s*([^,]+),.*?(\d+)x(\d+).*?(\d+(?:\.\d+)?)\s*fps",
                  RegexOptions.IgnoreCase
            );
            if (!m.Success)
                return;

            QualityInfo.Codec = m.Groups[1].Value.Trim();                 // av1 (libdav1d)
            QualityInfo.SourceWidth = int.Parse(m.Groups[2].Value);         // 3840
            QualityInfo.SourceHeight = int.Parse(m.Groups[3].Value);        // 2160
            // Invariant culture keeps the decimal point valid on locales that use a comma; 29.97
            // rounds to 30.
            var fps = double.Parse(
                m.Groups[4].Value,
                System.Globalization.CultureInfo.InvariantCulture
            );
            QualityInfo.SourceFps = (int)Math.Round(fps);                  // 60

        }
        /// <summary>
        /// Reader thread: reads fixed-size raw frames from the ffmpeg captured at start, paces
        /// them, wraps each in a Bitmap with the OSD, delivers a clone and updates adaptive FPS. It
        /// exits on EOF, on Stop, or when its process has been replaced.
        /// </summary>
        private void ReadLoop()
        {
            // Captured once; each comparison with _ffmpegProc below tells this loop whether it
            // still owns the pipeline.
            var proc = _ffmpegProc;
            if (proc == null) return;

            Stream stdout = proc.StandardOutput.BaseStream;
            // ffmpeg writes bgr24, 3 bytes per pixel with no row padding. For example, 1920x1080
            // gives 6,220,800 bytes per frame. Rows are copied one by one below, so any bitmap
            // stride padding is respected.
            int frameSize = _width * _height * 3;
            byte[] buffer = new byte[frameSize];

            try
            {
                while (_running)
                {
                    int readTotal = 0;
                    // Stream.Read may return fewer bytes than asked, so reads repeat until one
                    // whole frame is buffered.
                    while (readTotal < frameSize)
                    {
                        int r = stdout.Read(buffer, readTotal, frameSize - readTotal);
                        // Zero means ffmpeg closed stdout; the end reason is chosen only if this
                        // reader still owns the current process.
                        if (r <= 0)
                        {
                            Diag("ffmpeg stdout EOF");
                            if (proc != _ffmpegProc)
                                return;
                            if (_internalRestart)
                            {
                                // 内部 dst FPS / 分辨率调整
                                RaiseStreamEnded(StreamEndReason.InternalRestart);
                            }
                            else if (_stopping)
                            {
                                // 用户主动 Stop()
                                RaiseStreamEnded(StreamEndReason.UserStop);
                            }
                            else
                            {
                                // 非内部调整、非用户主动 Stop
                                // → 平台结束 / playlist 结束 / URL 失效
                                RaiseStreamEnded(StreamEndReason.EndOfStream);
                            }
                            return;
                        }
                        readTotal += r;
                    }
                    // === 黄金控制点①：节拍 ===
                    var now = _clock.ElapsedMilliseconds;
                    if (_lastFrameTick != 0)
                    {
                        // For example, with a 33 ms interval, a last frame at 1000 ms and now at
                        // 1010 ms, the thread sleeps 23 ms.
                        long interval = _lastFrameTick + _currentFrameIntervalMs - now;
                        // Negative values mean the frame is already late and is delivered at once;
                        // the one-second cap bounds the sleep if the clock values are
                        // inconsistent.
                        if (interval > 0 && interval < 1000)
                            Thread.Sleep((int)interval);
                    }
                    // Taken after the sleep, so the next interval is measured from the actual
                    // delivery time.
                    _lastFrameTick = _clock.ElapsedMilliseconds;
                    // 构建 Bitmap            
                    var costStart = _clock.ElapsedMilliseconds;
                    // Format24bppRgb stores pixels in B, G, R byte order, which matches ffmpeg's
                    // bgr24 output without conversion.
                    using (var bmp = new Bitmap(
                        _width,
                        _height,
                        PixelFormat.Format24bppRgb  // v2026-0118
                    ))
                    {
                        var data = bmp.LockBits(
                            new Rectangle(0, 0, _width, _height),
                            ImageLockMode.WriteOnly, 
                            bmp.PixelFormat
                        );

                        // v2026-0118
                        int rowBytes = _width * 3;
                        // Rows are copied one at a time because the bitmap stride is rounded up to
                        // a multiple of 4 bytes, while the buffer rows are packed.
                        for (int y = 0; y < _height; y++)
                            System.Runtime.InteropServices.Marshal.Copy(
                                buffer, y * rowBytes,
                                IntPtr.Add(data.Scan0, y * data.Stride),//不要副作用
                                rowBytes
                            );
                        bmp.UnlockBits(data);

                        // The OSD is drawn into the pixels before cloning, so subscribers receive
                        // the overlay.
                        using (var g = Graphics.FromImage(bmp))
                        {
                            DrawOSD(g);
                        }
                        //闭包outbitmap = bmp里clone,状态会变
                        OnBitmapFrame?.Invoke(this, (Bitmap)bmp.Clone());
                    }

                    var cost = _clock.ElapsedMilliseconds - costStart;
                    _frameCostAccum += cost;
                    _frameCount++;

                    // May run a live profile change on this same thread, which replaces
                    // _ffmpegProc and starts a new reader.
                    UpdateAdaptiveFps();
                    // After such a replacement this loop returns, so only the new reader keeps
                    // reading.
                    if (proc != _ffmpegProc)
                        return;
                }

            }
            // v2026-01-18 
            catch (Exception ex)
            {
                // Any failure, including a GDI+ error or a throwing subscriber, ends the loop.
                OnLog?.Invoke("ReadLoop error: " + ex.Message);
                // 只有“异常”才算异常终止
                if (!_internalRestart && !_stopping && proc == _ffmpegProc)
                {
                    RaiseStreamEnded(StreamEndReason.ProcessError);
                }
            }
            finally
            {
                // Catches exits that raised nothing, such as the loop ending on _running; the flag
                // makes this a no-op if an end was already reported.
                if (proc == _ffmpegProc)
                    RaiseStreamEnded();
            }
        }

        /// <summary>
        /// Runs after every frame but acts at most once per second: it computes average frame cost,
        /// moves _dynamicFps down by 5 or up by 1, publishes stats and, for live streams, evaluates
        /// a profile change.
        /// </summary>
        private void UpdateAdaptiveFps()
        {
            var now = _clock.ElapsedMilliseconds;

            // 每 1 秒 才允许调整一次目标 FPS
            if (now - _lastFpsAdjustTick < 1000)
                return;

            _lastFpsAdjustTick = now;

            // Guards the average below against division by zero.
            if (_frameCount == 0)
            {
                _frameCostAccum = 0;
                _droppedFrames = 0;
                return;
            }

            double avgCost = (double)_frameCostAccum / _frameCount;
            // Frames delivered since the last evaluation; because windows are at least one second,
            // this approximates frames per second.
            _effectiveFps = _frameCount;
            QualityInfo.EffectiveFps = _effectiveFps;

            // 退避
            if (avgCost > _targetFrameIntervalMs * 0.8 && _dynamicFps > 5)
            {
                _dynamicFps = Math.Max(5, _dynamicFps - 5);
            }
            // 提升
            else if (avgCost < _targetFrameIntervalMs * 0.4 && _dynamicFps < _targetFps)
            {
                // Recovery is one step per second, so climbing from 5 back to 30 takes at least 25
                // evaluations.
                _dynamicFps++;
            }

            // For example, 25 fps gives 40 ms between frames.
            _currentFrameIntervalMs = 1000 / _dynamicFps;

            // EffectiveFps here carries the pacing rate, while QualityInfo.EffectiveFps above
            // holds the counted frames.
            OnStatsUpdated?.Invoke(new StreamStats
            {
                TargetFps = _targetFps,
                EffectiveFps = _dynamicFps,
                DroppedFrames = _droppedFrames,
                AvgFrameCostMs = avgCost
            });

            _frameCostAccum = 0;
            _frameCount = 0;
            _droppedFrames = 0;

            // 新增：Live 自适应质量（不影响 VOD）
            if (_isLive)
            {
                EvaluateLiveQuality(avgCost);
            }

        }

        /// <summary>
        /// Counts consecutive overloaded or idle evaluations and moves one step down or up the
        /// profile ladder when a threshold is reached, at most once per three-second cooldown.
        /// </summary>
        private void EvaluateLiveQuality(double avgCost)
        {
            // 冷却时间：PC 差的机器， 5~10 秒
            if ((DateTime.Now - _lastProfileChange).TotalSeconds < 3)
                return;

            // 判定“过载”
            bool overloaded =
                _droppedFrames > _targetFps * 2 ||   // 1 秒内掉超过 2 帧
                avgCost > _targetFrameIntervalMs * 0.9;  // 单帧成本接近临界

            // 判定“空闲”
            bool underloaded =
                _droppedFrames == 0 &&
                avgCost < _targetFrameIntervalMs * 0.4;
            // An evaluation that is neither overloaded nor idle resets both counters, so only
            // unbroken runs trigger a change.
            if (overloaded)
            {
                _liveOverloadCount++;
                _liveUnderloadCount = 0;
            }
            else if (underloaded)
            {
                _liveUnderloadCount++;
                _liveOverloadCount = 0;
            }
            else
            {
                _liveOverloadCount = 0;
                _liveUnderloadCount = 0;
            }

            // 连续 2 秒过载 → 降档
            if (_liveOverloadCount >= LIVE_DOWN_THRESHOLD &&
                _currentProfileIndex < _profiles.Count - 1)
            {
                _liveOverloadCount = 0;
                _liveUnderloadCount = 0;
                // A higher index is a smaller resolution; the bound check stops at the last entry.
                _currentProfileIndex++;
                ApplyLiveProfile("DOWN");
                return;
            }

            // 连续 5 秒空闲 → 升档
            if (_liveUnderloadCount >= LIVE_UP_THRESHOLD &&
                _currentProfileIndex > 0)
            {
                _liveOverloadCount = 0;
                _liveUnderloadCount = 0;
                _currentProfileIndex--;
                ApplyLiveProfile("UP");
                return;
            }
        }

        /// <summary>
        /// Rebuilds the whole pipeline at the current profile size while suppressing end events; it
        /// runs on the reader thread, so the old reader exits after this call returns.
        /// </summary>
        private void ApplyLiveProfile(string reason)
        {
            // Makes RaiseStreamEnded() a no-op while the old processes are killed, so subscribers
            // do not see the stream end.
            _internalRestart = true;
            _stopping = false;

            // Live 切档导致源质量失效
            QualityInfo.SourceWidth = 0;
            QualityInfo.SourceHeight = 0;
            QualityInfo.Codec = null;
            QualityInfo.SourceFps = 0;
            QualityInfo.SourceBitrateKbps = 0;
            QualityInfo.FormatId = null;

            var profile = _profiles[_currentProfileIndex];
            _lastProfileChange = DateTime.Now;
            Diag($"Live quality {reason}: {profile.Name} ({profile.Width}x{profile.Height})");

            // Stops the old loop condition before the kills.
            _running = false;

            try
            {
                // Skipped when called from the reader itself, since a thread cannot join itself.
                if (_readThread != Thread.CurrentThread)
                    _readThread?.Join(300);
            }
            catch { }
            try { _ytdlpProc?.Kill(); } catch { }
            try { _ffmpegProc?.Kill(); } catch { }

            _ytdlpProc = null;
            _ffmpegProc = null;

            // 应用新分辨率
            _width = profile.Width;
            _height = profile.Height;

            QualityInfo.OutputWidth = _width;
            QualityInfo.OutputHeight = _height;

            // 状态清零（但不改全局变量）
            _dynamicFps = _targetFps;
            _currentFrameIntervalMs = 1000 / _dynamicFps;
            _lastFrameTick = 0;
            _frameCostAccum = 0;
            _frameCount = 0;
            _droppedFrames = 0;
            _lastFpsAdjustTick = 0;

            // Set before the new reader starts; otherwise its loop would exit immediately.
            _running = true;
            // Re-arms end reporting for the new pipeline.
            _endedFlag = 0;

            // Same order as Start: ffmpeg first, so StartYtDlp pipes into the new process; yt-dlp
            // is capped at the new height.
            StartFFmpeg(_width, _height, _isLive, _scaleMode, _rotation);
            StartYtDlp(_currentUrl, BuildLiveFormatSelector(_height));

            _readThread = new Thread(ReadLoop)
            {
                IsBackground = true,
                Name = "GAYouTubeStreamFun_ReadLoop"
            };
            _readThread.Start();
            // Cleared right after the new reader starts. A late EOF from the old reader is ignored,
            // because its process is no longer the current one.
            _internalRestart = false;
        }

        // v2026-01-18 
        private void RaiseStreamEnded()
        {
            // Parameterless end path: silent during an internal restart, and only OnStreamEnded
            // fires; the shared flag keeps it from firing after a reasoned end.
            if (_internalRestart)
                return;
            if (Interlocked.Exchange(ref _endedFlag, 1) == 0)
                OnStreamEnded?.Invoke();
        }
        // v2026-01-18
        private void RaiseStreamEnded(StreamEndReason reason)
        {
            // 只允许结束一次
            if (Interlocked.Exchange(ref _endedFlag, 1) != 0)
                return;

            // ① 旧语义：保持兼容
            OnStreamEnded?.Invoke();

            // ② 新语义：真正能区分原因
            OnStreamEndedEx?.Invoke(reason);

            // Both handlers have already run synchronously on the calling thread, which may be the
            // caller of Stop or the reader thread.
            Diag($"Stream ended: {reason}");
        }
        /// <summary>
        /// Diagnostic messages reach OnLog only when DiagnosticMode is on.
        /// </summary>
        private void Diag(string msg)
        {
            if (DiagnosticMode)
                OnLog?.Invoke("[YT-DIAG] " + msg);
        }
        /// <summary>
        /// yt-dlp selector syntax: slashes list fallbacks in order, brackets filter by codec
        /// prefix, and "best" applies if no filtered stream exists.
        /// </summary>
        private string BuildFormatSelector()
        {
            if (VideoCodecCapability.SupportAV1HardwareDecode())
            {
                return "bestvideo[codec^=av1]/best";
            }
            return "bestvideo[codec^=vp9]/bestvideo[codec^=avc]/best";
        }

        /// <summary>
        /// Same preference order as the VOD selector, with each video filter limited to streams no
        /// taller than maxHeight.
        /// </summary>
        private string BuildLiveFormatSelector(int maxHeight)
        {
            if (VideoCodecCapability.SupportAV1HardwareDecode())
            {
                return $"bestvideo[codec^=av1][height<={maxHeight}]/best";
            }
            return
                $"bestvideo[codec^=vp9][height<={maxHeight}]/" +
                $"bestvideo[codec^=avc][height<={maxHeight}]/best";
        }
        /// <summary>
        /// OSD 水印
        /// </summary>
        /// <param name="g"></param>
        private void DrawOSD(Graphics g)
        {
            // Disabling the OSD skips all text measuring and drawing for each frame.
            if (!EnableOSD)
                return;

            string live =
            QualityInfo.IsLive ? "LIVE" : "VOD";

            // Shows "SRC ?" until a stderr parser has stored a positive width.
            string src = QualityInfo.SourceWidth > 0
            ? $"SRC {QualityInfo.SourceWidth}x{QualityInfo.SourceHeight}"
            : "SRC ?";
            string output =
    $"OUT {QualityInfo.OutputWidth}x{QualityInfo.OutputHeight}";

            string codec =
                !string.IsNullOrEmpty(QualityInfo.Codec)
                ? QualityInfo.Codec
                : "UNK";

            string fps =
                $"FPS {QualityInfo.EffectiveFps}/{QualityInfo.TargetFps}";

            // The format id appears only in diagnostic mode and only once yt-dlp has reported one.
            string osd =
                DiagnosticMode &&
                !string.IsNullOrEmpty(QualityInfo.FormatId)
                ? " | FMT " + QualityInfo.FormatId
                : "";

            // 最终一行，信息优先
            string text =
                live + " | " +
                codec + " | " +
                src + " → " + output + " | " +
                fps + osd;


            // The font and brushes are created and disposed for every frame; the background is
            // black at alpha 140 of 255.
            using (var font = new Font("Poppins", 14, FontStyle.Bold))
            using (var bg = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
            using (var fg = new SolidBrush(Color.Lime))
            {
                var size = g.MeasureString(text, font);
                // The box starts at 10,10 and is padded 16 px wide and 10 px tall around the
                // measured text.
                var rect = new RectangleF(
                    10,
                    10,
                    size.Width + 16,
                    size.Height + 10
                );

                g.FillRectangle(bg, rect);
                // Text starts at 18,15, leaving an 8 px left and 5 px top margin inside the box.
                g.DrawString(  //Lime字体
                    text,
                    font,
                    fg,
                    18,
                    15
                );
            }
        }

    }

    /// <summary>
    /// RTSP capture engine: forwards each frame from GARTSPCamFun as an owned clone and reports
    /// frame rate roughly once per second.
    /// </summary>
    public sealed class RTSPCaptureEngineV2 : IStreamCaptureEngine, IDisposable
    {
        private readonly string _url;
        private readonly GARTSPCamFun _rtsp = new GARTSPCamFun();
        private readonly Stopwatch _fpsWatch = Stopwatch.StartNew();

        private bool _running;
        private int _frameCount;

        /// <summary>
        /// Read only when Start calls StartRTSP, so later changes do not affect a running stream.
        /// </summary>
        public int TargetFps { get; set; } = 5;

        public event Action<Bitmap> OnFrame;
        public event Action<CaptureStats> OnStats;
        public event Action<string> OnStatus;

        public RTSPCaptureEngineV2(string rtspUrl)
        {
            _url = rtspUrl;
        }

        public bool Start()
        {
            // A second Start while running does nothing and still reports success.
            if (_running) return true;
            _running = true;

            _rtsp.StartRTSP(
                _url,
                FrameCallbackFormat.Bitmap,
                null,
                (s, bmp) =>
                {
                    // The received bitmap is disposed after cloning; each subscriber invocation
                    // gets one clone to own.
                    using (bmp)
                    {
                        OnFrame?.Invoke((Bitmap)bmp.Clone());
                    }
                    _frameCount++;
                    UpdateStats();
                },
                TargetFps,
                512 * 1024
            );

            OnStatus?.Invoke("RTSP started");
            return true;
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            _rtsp.StopRTSP();
            OnStatus?.Invoke("RTSP stopped");
        }

        private void UpdateStats()
        {
            // Stats are computed only when a frame arrives, so the window can be longer than one
            // second.
            if (_fpsWatch.ElapsedMilliseconds < 1000) return;

            var stats = new CaptureStats
            {
                Fps = _frameCount * 1000.0 / _fpsWatch.ElapsedMilliseconds,
                DroppedFrames = 0,
                AvgLatencyMs = double.NaN
            };

            _frameCount = 0;
            _fpsWatch.Restart();

            OnStats?.Invoke(stats);
        }

        /// <summary>
        /// Dispose only stops capture and can be called more than once.
        /// </summary>
        public void Dispose() => Stop();
    }
    /// <summary>
    /// USB camera engine with the same clone-and-count pattern as the RTSP engine.
    /// </summary>
    public sealed class USBCaptureEngineV2 : IStreamCaptureEngine, IDisposable
    {
        private readonly int _cameraIndex;
        private readonly int _resolutionIndex;

        private readonly GAUSBCamFun _usb = new GAUSBCamFun();
        private readonly Stopwatch _fpsWatch = Stopwatch.StartNew();

        private bool _running;
        private int _frameCount;

        public event Action<Bitmap> OnFrame;
        public event Action<CaptureStats> OnStats;
        public event Action<string> OnStatus;

        public int TargetFps { get; set; } = 30;

        public USBCaptureEngineV2(int cameraIndex, int resolutionIndex)
        {
            _cameraIndex = cameraIndex;
            _resolutionIndex = resolutionIndex;
        }

        /// <summary>
        /// Returns true immediately when already running; the camera and resolution are chosen by
        /// the indexes given to the constructor.
        /// </summary>
        public bool Start()
        {
            if (_running) return true;
            _running = true;

            _usb.StartUSBCam(
                _cameraIndex,
                _resolutionIndex,
                (s, e) =>
                {
                    // The event frame is cloned once, then that copy is cloned again for
                    // subscribers and disposed, leaving e.Frame itself untouched here.
                    using (var frame = (Bitmap)e.Frame.Clone())
                    {
                        OnFrame?.Invoke((Bitmap)frame.Clone());
                    }
                    _frameCount++;
                    UpdateStats();
                }
            );

            OnStatus?.Invoke("USB Camera started");
            return true;
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            _usb.Stop();
            OnStatus?.Invoke("USB Camera stopped");
        }

        /// <summary>
        /// Same windowed rate as the RTSP engine: frames divided by the real elapsed time, checked
        /// only when a frame arrives.
        /// </summary>
        private void UpdateStats()
        {
            if (_fpsWatch.ElapsedMilliseconds < 1000) return;

            var stats = new CaptureStats
            {
                Fps = _frameCount * 1000.0 / _fpsWatch.ElapsedMilliseconds,
                DroppedFrames = 0,
                AvgLatencyMs = double.NaN
            };

            _frameCount = 0;
            _fpsWatch.Restart();

            OnStats?.Invoke(stats);
        }

        public void Dispose() => Stop();
    }
    /// <summary>
    /// Video file engine: forwards decoded frames as owned clones, discards frames arriving after
    /// Stop, and counts frames whose delivery throws as dropped.
    /// </summary>
    public sealed class VideoCaptureEngineV2 : IStreamCaptureEngine, IDisposable
    {
        private readonly GAVideoFileFun _video;
        private readonly string _videoPath;
        private readonly Stopwatch _fpsWatch = Stopwatch.StartNew();
        private int _frameCount;
        private int _dropped;
        /// <summary>
        /// Volatile because the frame callback reads it on the decoder's thread while Stop writes
        /// it on another.
        /// </summary>
        private volatile bool _running;

        public event Action<Bitmap> OnFrame;
        public event Action<CaptureStats> OnStats;
        public event Action<string> OnStatus;

        public int TargetFps { get; set; } = 30;

        public VideoCaptureEngineV2(string videoPath)
        {
            _videoPath = videoPath;
            _video = new GAVideoFileFun();
        }
        public bool Start()
        {
            if (_running)
                return true;

            _running = true;

            // The lambda routes every decoded bitmap to OnBitmapFrame, which takes ownership of
            // it.
            _video.StartSingle(
                _videoPath,  // videoFilePath
                FrameCallbackFormat.Bitmap,  //bitmap
                null,
                (s, bmp) => OnBitmapFrame(s, bmp),
                maxJpegSizeBytes: 512 * 1024
            );

            OnStatus?.Invoke("Video capture started: " + _videoPath);

            return true;
        }

        /// <summary>
        /// Not guarded by _running, so it always calls the decoder's Stop and raises the status
        /// event.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _video.Stop();
            OnStatus?.Invoke("Video capture stopped");
        }
        public void Dispose()
        {
            Stop();
        }
        private void OnBitmapFrame(object sender, Bitmap bmp)
        {
            // Late frames after Stop are disposed here, because this method owns every bitmap it
            // receives.
            if (!_running)
            {
                bmp.Dispose();
                return;
            }

            // A subscriber exception falls into the catch below, and the frame is counted as
            // dropped instead of delivered.
            try
            {
                using (bmp)
                {
                    // ✅ 裁判 1：引擎没有 subscriber → 明确背压
                    //为什么UI是引擎的subscriber，因为UI卡顿
                    OnFrame?.Invoke((Bitmap)bmp.Clone());
                }

                _frameCount++;
            }
            catch
            {
                // ✅ 裁判 2：UI 计算不过来 → 丢帧
                bmp.Dispose();
                // Dropped and delivered counts are both cleared each stats window.
                _dropped++;
            }
            UpdateStats();
        }
        private void UpdateStats()
        {
            if (_fpsWatch.ElapsedMilliseconds < 1000)
                return;

            // Unlike the other engines, Fps is the raw frame count for a window of at least 1000
            // ms, not divided by elapsed time.
            var stats = new CaptureStats
            {
                Fps = _frameCount,
                DroppedFrames = _dropped,   // 你如果没做统计，就 0
                AvgLatencyMs = double.NaN   // NaN = UI 不显示
            };

            _frameCount = 0;
            _dropped = 0;
            _fpsWatch.Restart();
   
            OnStats?.Invoke(stats);
        }
    }


}
