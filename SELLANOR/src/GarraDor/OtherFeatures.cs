/*
 * Gathers helpers for video sources: a lock-guarded cache of parsed stream-format lists, a
 * graphics adapter check, and format rows parsed from whitespace-separated text and ranked by
 * codec. An RTSP reader runs on its own background thread. It reconnects, throttles to a frame
 * rate and passes JPEG bytes or bitmap copies to callbacks. A USB camera wrapper keeps its device
 * list and running source in static fields, so LoadUSBCamList must run before resolutions are read
 * or a camera is started. A resolution picker favours matching aspect ratio, and a downloader runs
 * an external process that writes to a temp file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using AForge.Video;
using AForge.Video.DirectShow;
using GallaRo;
using LibVLCSharp.Shared;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace GarraDor
{
    static class YouTubeFormatCache
    {
        /// <summary>
        /// Keys are normalized URLs, so variants of the same address that differ only in case,
        /// surrounding spaces or trailing query parameters share one entry. The stored list is the
        /// caller's own reference.
        /// </summary>
        static readonly Dictionary<string, List<YouTubeFormatItem>> _cache = new();
        /// <summary>
        /// Every read, write and clear takes this lock, so the cache can be used from several
        /// threads.
        /// </summary>
        static readonly object _lock = new object();

        public static bool TryGet(string url, out List<YouTubeFormatItem> formats)
        {
            lock (_lock)
            {
                return _cache.TryGetValue(Normalize(url), out formats);
            }
        }

        public static void Set(string url, List<YouTubeFormatItem> formats)
        {
            lock (_lock)
            {
                _cache[Normalize(url)] = formats;
            }
        }

        /// <summary>
        /// Trims and lowercases the URL, then cuts it at the first "&amp;". For example,
        /// "?v=abc&amp;si=xyz" becomes "?v=abc". A "&amp;" at index 0 is kept, because only a
        /// positive index triggers the cut.
        /// </summary>
        static string Normalize(string url)
        {
            url = url.Trim().ToLowerInvariant();

            // 移除追蹤參數如 time_continue, si
            int idx = url.IndexOf("&");
            if (idx > 0) url = url.Substring(0, idx);

            return url;
        }

        public static void Clear()
        {
            lock (_lock)
            {
                _cache.Clear();
            }
        }
    }

    public static class VideoCodecCapability
    {
        // 粗略檢查是否為支援 AV1 硬解的 GPU（可微調）
        public static bool SupportAV1HardwareDecode()
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("select Name from Win32_VideoController");
                // Only the first adapter that the query returns is examined. If no adapter is
                // found or it has no name, the result is an empty string, which matches none of
                // the substrings.
                var name = searcher.Get().Cast<ManagementObject>().FirstOrDefault()?["Name"]?.ToString() ?? "";
                // The match ignores case and looks for any of the fixed substrings anywhere in the
                // adapter name.
                return name.IndexOf("RTX 30", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       name.IndexOf("RTX 40", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       name.IndexOf("RX 7", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       name.IndexOf("ARC", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                // Any failure in the management query is treated as no hardware decode support.
                return false;
            }
        }
    }

    // JSON 結構
    public class YouTubeFormatItem
    {
        public string ID { get; set; }
        public string Resolution { get; set; }
        public string FPS { get; set; }
        public string Protocol { get; set; }
        public string Codec { get; set; }

        /// <summary>
        /// The substring test ignores case, so a codec string that merely contains "av1" counts.
        /// </summary>
        public bool IsAV1 => Codec != null && Codec.IndexOf("av1", StringComparison.OrdinalIgnoreCase) >= 0;
        public bool IsVP9 => Codec != null && Codec.IndexOf("vp9", StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Unrecommended formats keep their codec text and get a warning suffix. IsRecommended
        /// defaults to true, so the suffix appears only after a caller clears it.
        /// </summary>
        public string CodecDisplay => IsRecommended ? Codec : $"{Codec}  ⚠ Not recommended";

        public static YouTubeFormatItem TryParse(string line)
        {
            // Splits on runs of whitespace. Tokens 1 and 4 are skipped, and every token from index
            // 6 onward is joined into Codec. For example, "a b c d e f g h" gives ID a, Resolution
            // c, FPS d, Protocol f and Codec "g h".
            var parts = Regex.Split(line.Trim(), @"\s+");
            // Returns null for lines with fewer than seven tokens, such as headers or separators,
            // so callers must filter out nulls.
            if (parts.Length < 7) return null;

            return new YouTubeFormatItem
            {
                ID = parts[0],
                Resolution = parts[2],
                FPS = parts[3],
                Protocol = parts[5],
                Codec = string.Join(" ", parts.Skip(6))
            };
        }
        public int CodecRank
        {
            get
            {
                // AV1 is checked first, so a codec string that mentions both AV1 and VP9 ranks 3.
                if (IsAV1) return 3;
                if (IsVP9) return 2;
                return 1;
            }
        }
        public bool IsRecommended { get; set; } = true; // 預設推薦
    }

    public class GARTSPCamFun
    {
        private OpenCvSharp.VideoCapture? _capture;
        private bool _isRunning = false;
        private Thread? _captureThread;
        private string? _rtspUrl;
        private int _maxFps = 5;
        /// <summary>
        /// Default upper limit of 512 KiB for each JPEG frame.
        /// </summary>
        private int _maxJpegSize = 512 * 1024;
        private int _reconnectDelay = 3000; // 重連等待時間(毫秒)

        private FrameCallbackFormat _format;
        private JpegFrameHandler? _jpegCallback;
        private BitmapFrameHandler? _bitmapCallback;

        public void StartRTSP(string rtspUrl, FrameCallbackFormat format,
                      JpegFrameHandler? jpegHandler = null,
                      BitmapFrameHandler? bitmapHandler = null,
                      int maxFps = 5, int maxJpegSizeBytes = 512 * 1024)
        {
            // Stops and joins any earlier capture thread before the settings are replaced, so two
            // loops never share the fields.
            StopRTSP();

            _rtspUrl = rtspUrl;
            _format = format;
            _jpegCallback = jpegHandler;
            _bitmapCallback = bitmapHandler;
            _maxFps = maxFps;
            _maxJpegSize = maxJpegSizeBytes;

            _isRunning = true;
            // A background thread does not keep the process alive if StopRTSP is never called.
            _captureThread = new Thread(CaptureLoop) { IsBackground = true };
            _captureThread.Start();
        }

        private void CaptureLoop()
        {
            DateTime lastFrameTime = DateTime.MinValue;

            while (_isRunning)
            {
                try
                {
                    // 確保 VideoCapture 已初始化或重連
                    if (_capture == null || !_capture.IsOpened())
                    {
                        _capture?.Release();
                        _capture = new VideoCapture(_rtspUrl, VideoCaptureAPIs.ANY);
                        if (!_capture.IsOpened())
                        {
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: 無法連線 RTSP，等待重試...");
                            // Waits the reconnect delay (3000 ms by default) before trying again,
                            // so an unreachable stream is not polled in a tight loop.
                            Thread.Sleep(_reconnectDelay);
                            continue;
                        }
                    }
                    using var frame = new Mat();
                    // A failed or empty read skips this pass without dropping the connection, and
                    // the loop goes straight to the next read.
                    if (!_capture.Read(frame) || frame.Empty())
                    {
                        // 讀失敗就跳過 continue，保持連線，不中斷
                        continue;
                    }

                    var now = DateTime.Now;
                    // Drops frames that arrive sooner than 1000 / _maxFps ms after the last
                    // delivered one. With the default of 5, frames closer together than 200 ms are
                    // discarded.
                    if ((now - lastFrameTime).TotalMilliseconds < (1000.0 / _maxFps))
                        continue;

                    lastFrameTime = now;

                    using var bmp = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(frame);

                    if (_format == FrameCallbackFormat.JpegBuffer)
                    {
                        // A null result means that even the lowest quality was over the size
                        // limit, so the frame is skipped and the callback is not called.
                        byte[]? jpegBytes = CompressToMaxSize(bmp, _maxJpegSize);
                        if (jpegBytes != null)
                            _jpegCallback?.Invoke(this, jpegBytes);
                    }
                    else if (_format == FrameCallbackFormat.Bitmap)
                    {
                        // The original bitmap is disposed at the end of this pass, so the handler
                        // receives its own copy that stays valid afterwards.
                        _bitmapCallback?.Invoke(this, (Bitmap)bmp.Clone());
                    }
                }
                catch (Exception ex)
                {
                    // Any error in opening, reading, converting or a callback is logged. The loop
                    // then waits and carries on, and the open-check at the top reopens the stream
                    // if it closed.
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: RTSP錯誤：" + ex.Message + "，將重連...");
                    Thread.Sleep(_reconnectDelay);
                }
            }
        }

        private byte[]? CompressToMaxSize(Bitmap bitmap, int maxBytes)
        {
            // Tries quality 90, 80, 70, 60, 50, 40 and 30 in turn and returns the first encoding
            // that fits maxBytes. Higher quality is therefore kept whenever it fits.
            for (int quality = 90; quality >= 30; quality -= 10)
            {
                byte[] jpeg = ConvertBitmapToJpeg(bitmap, quality);
                if (jpeg.Length <= maxBytes) return jpeg;
            }
            return null; // 太大，跳過
        }

        private byte[] ConvertBitmapToJpeg(Bitmap bitmap, int quality)
        {
            using var ms = new MemoryStream();
            // Looks up the installed JPEG encoder by its format GUID so the quality parameter can
            // be passed to Save.
            var encoder = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
            var encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bitmap.Save(ms, encoder!, encoderParams);
            return ms.ToArray();
        }

        public void StopRTSP()
        {
            _isRunning = false;
            // Skips the join when called from the capture thread itself, such as from inside a
            // frame callback. A thread joining itself would never return.
            if (_captureThread != null && _captureThread != Thread.CurrentThread)
                _captureThread.Join();
            // The capture is released only after the loop has exited (or after _isRunning was
            // cleared on the capture thread), so the loop does not release a handle that is still
            // being read.
            _capture?.Release();
            _capture = null;
        }

        public bool IsRunning() => _isRunning;
    }


    public class ResolutionSelector
    {
        public int TargetWidth { get; set; }
        public int TargetHeight { get; set; }

        public ResolutionSelector(int targetWidth, int targetHeight)
        {
            TargetWidth = targetWidth;
            TargetHeight = targetHeight;
        }

        /// <summary>
        /// Ranks resolutions by how far their width/height ratio is from the target ratio, then by
        /// pixel count, largest first. For a 1920x1080 target with 640x480, 1280x720 and 1920x1080
        /// available, both 16:9 sizes have a difference of 0, and 1920x1080 wins on pixels. An
        /// empty list makes First throw.
        /// </summary>
        public (int Width, int Height) SelectBestResolution(List<(int Width, int Height)> availableResolutions)
        {
            // 選擇最接近的解析度
            var selected = availableResolutions
                .Select(res => new
                {
                    Resolution = res,
                    AspectDifference = Math.Abs((double)res.Width / res.Height - (double)TargetWidth / TargetHeight),
                    TotalPixels = res.Width * res.Height
                })
                .OrderBy(res => res.AspectDifference)
                .ThenByDescending(res => res.TotalPixels)
                .First();

            return selected.Resolution;
        }
    }

    // 輔助類來儲存相機解析度
    public class CameraResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public CameraResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }
        public override string ToString() => $"{Width} x {Height}";
    }


    public class GAUSBCamFun
    {
        /// <summary>
        /// Static, so every instance shares one device list and one running source. LoadUSBCamList
        /// fills this list, and the other methods index into it by cameraIndex.
        /// </summary>
        private static FilterInfoCollection videoDevices;
        private static VideoCaptureDevice videoSource;

        public List<string> LoadUSBCamList()
        {
            List<string> infos = new List<string>();

            videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            foreach (FilterInfo device in videoDevices)
            {
                infos.Add(device.Name);
            }

            return infos;
        }

        public List<CameraResolution> LoadSupportedResolutions(int cameraIndex)
        {
            List<CameraResolution> supportedResolutions = new List<CameraResolution>();

            // 創建相機捕獲設備
            var videoSource = new VideoCaptureDevice(videoDevices[cameraIndex].MonikerString);

            // 讀取相機支援的所有 VideoCapabilities
            foreach (var capability in videoSource.VideoCapabilities)
            {
                // 讀入相機支援的解析度
                CameraResolution cameraResolution = new CameraResolution(capability.FrameSize.Width, capability.FrameSize.Height);
                supportedResolutions.Add(cameraResolution);
            }

            return supportedResolutions;
        }

        public void StartUSBCam(int cameraIndex, int resolutionIndex, NewFrameEventHandler NewFrame)
        {
            // 如果相機正在執行，強制停止
            if (videoSource != null && videoSource.IsRunning) { Stop(); }

            // 如果未選擇解析度，讓使用者選擇
            List<VideoCapabilities> vcList = new VideoCaptureDevice(videoDevices[cameraIndex].MonikerString).VideoCapabilities.ToList();
            // An index of -1 asks the user to choose from a dialog. If the dialog is cancelled or
            // returns no selection, the method returns without starting a camera.
            if (resolutionIndex == -1)
            {
                ResolutionSelectionWindow resolutionSelectionWindow = new ResolutionSelectionWindow(vcList.Select(c => new CameraResolution(c.FrameSize.Width, c.FrameSize.Height)).ToList());

                // 打開相機支援解析度列表供選擇
                if (resolutionSelectionWindow.ShowDialog() != true || resolutionSelectionWindow.SelectedIndex < 0)
                {
                    return;
                }
                resolutionIndex = resolutionSelectionWindow.SelectedIndex;
            }

            // 選定了相機以及解析度，開始啟動USB攝影機
            videoSource = new VideoCaptureDevice(videoDevices[cameraIndex].MonikerString);
            // resolutionIndex refers to this device's VideoCapabilities order, which is the same
            // order the dialog list was built from.
            videoSource.VideoResolution = videoSource.VideoCapabilities[resolutionIndex];
            // The caller's handler receives frames on the device's own thread once Start is
            // called.
            videoSource.NewFrame += NewFrame;
            videoSource.Start();
        }

        public async Task StopAsync()
        {
            var source = videoSource;
            if (source != null && source.IsRunning)
            {
                // Signalling and waiting run on the thread pool, so the caller's thread (for
                // example, the UI thread) is not blocked while the device shuts down.
                await Task.Run(() => source.SignalToStop());
                // 等待相機停止
                await Task.Run(() => source.WaitForStop());

                // 如果視訊來源不再需要，將其設為null
                if (videoSource == source) videoSource = null;
            }
        }

        /// <summary>
        /// Does the same as StopAsync, but callers cannot await it, so the camera may still be
        /// running when this returns.
        /// </summary>
        public async void Stop()
        {
            var source = videoSource;
            if (source != null && source.IsRunning)
            {
                await Task.Run(() => source.SignalToStop());
                // 等待相機停止
                await Task.Run(() => source.WaitForStop());

                // 如果視訊來源不再需要，將其設為null
                if (videoSource == source) videoSource = null;
            }
        }
        public bool IsRunning() { return (videoSource != null && videoSource.IsRunning); }
    }

    class YouTubeBackgroundDownloader
    {
        private Process _proc;
        public string OutputFile { get; private set; }
        public bool IsCompleted { get; private set; }

        public void Start(string url, string format)
        {
            // Each call writes to a new uniquely named .mp4 in the temp folder, so parallel
            // downloads do not overwrite each other.
            OutputFile = Path.Combine(Path.GetTempPath(),
                $"yt_stream_{Guid.NewGuid():N}.mp4");

            // Double quotes are removed from the format and turned into %22 in the URL so neither
            // value can close its quoted argument early. Trailing backslashes are trimmed from the
            // URL because a backslash directly before the closing quote would escape it.
            string arguments =
                $"-f \"{format?.Replace("\"", "")}\" " +
                $"--downloader ffmpeg " +
                $"--hls-use-mpegts " +
                $"--merge-output-format mp4 " +
                $"--no-part " +
                $"-o \"{OutputFile}\" \"{url?.Replace("\"", "%22").TrimEnd('\\')}\"";

            var psi = new ProcessStartInfo("yt-dlp", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };

            _proc = Process.Start(psi);

            // Waits for the process to exit on a pool thread. IsCompleted turns true on any exit,
            // whether the download succeeded, failed or was killed.
            Task.Run(() =>
            {
                _proc.WaitForExit();
                IsCompleted = true;
            });
        }

        public void Stop()
        {
            // Kills the process only if it is still running. Any error is swallowed, including the
            // one thrown when Start was never called and _proc is null.
            try { if (!_proc.HasExited) _proc.Kill(); } catch { }
        }
    }
}
