/*
 * Captures one monitor's desktop through DXGI output duplication and delivers it as GDI+ bitmaps
 * on a background thread. The duplicator owns the Direct3D device, the duplication, a CPU-readable
 * staging texture and one reusable bitmap. Each successful TryGetFrame copies the acquired desktop
 * texture to staging, then row by row into the pooled bitmap, and returns a clone. On access loss
 * or a hung device it drops every resource and rebuilds on the next call. The capture engine wraps
 * the duplicator in a fixed-rate polling loop and raises the timestamp event and then the bitmap
 * event from its own thread.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.DXGI;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using System.Windows.Forms;
using System.Diagnostics;

namespace GarraDor
{
    /// <summary>
    /// 透過 DXGI Output Duplication，擷取顯示卡輸出的桌面畫面
    /// </summary>
    public class DesktopDuplicatorEngine_old : IDisposable
    {
        private ID3D11Device _device;
        private ID3D11DeviceContext _context;
        private IDXGIOutputDuplication _duplication;
        /// <summary>
        /// Reused while the desktop texture's width and height stay the same. The GPU copies into
        /// it so the CPU can map and read it.
        /// </summary>
        private ID3D11Texture2D _staging;
        /// <summary>
        /// Target of the pixel copy, reused across frames; callers only ever get clones of it.
        /// </summary>
        private Bitmap _pooledBitmap;
        /// <summary>
        /// False until a duplication is built, and false again after DisposeAll, which makes
        /// TryGetFrame rebuild.
        /// </summary>
        private bool _initialized;

        // ⛔ 鎖住 AcquireNextFrame –ReleaseFrame（避免多執行緒重入造成 crash）
        private readonly object _sync = new object();
        private readonly int _adapterIndex;
        private readonly int _outputIndex;
        /// <summary>
        /// Builds the duplication immediately, so invalid adapter or output indices throw from the
        /// constructor.
        /// </summary>
        public DesktopDuplicatorEngine_old(int adapterIndex, int outputIndex)
        {
            _adapterIndex = adapterIndex;
            _outputIndex = outputIndex;
            InitializeDuplication();
        }

        // ========================================================================
        // Initialize DXGI Monitor Duplication
        // ========================================================================
        private void InitializeDuplication()
        {
            // Returns early when duplication exists; after access loss TryGetFrame disposes the
            // old duplication first, and DisposeAll below clears any leftovers on a fresh build.
            if (_duplication != null)
                return;

            DisposeAll(); // 確保不重複建立

            // 1. 建立 DXGI Factory
            var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

            // 2. 取得指定 adapter
            if (!factory.EnumAdapters1(_adapterIndex, out var adapter).Success)
                throw new InvalidOperationException($"Invalid adapterIndex: {_adapterIndex}");

            // 3. 建立 D3D11 Device
            D3D11.D3D11CreateDevice(
                adapter,
                Vortice.Direct3D.DriverType.Unknown,
                DeviceCreationFlags.BgraSupport,
                null,
                out _device,
                out _context
            ).CheckError();

            // 4. 取得指定 output
            if (!adapter.EnumOutputs(_outputIndex, out var output).Success)
                throw new InvalidOperationException($"Invalid outputIndex: {_outputIndex}");

            // 5. 建立 Output Duplication
            using (var output1 = output.QueryInterface<IDXGIOutput1>())
            {
                // The duplication is made for the device created above on the same enumerated
                // adapter. An explicit adapter is why that device uses the unknown driver type.
                _duplication = output1.DuplicateOutput(_device);
            }

            // The output, adapter and factory are released once the duplication exists. Only the
            // device, context and duplication are kept in fields.
            _initialized = true;
            output.Dispose();
            adapter.Dispose();
            factory.Dispose();
        }

        // ========================================================================
        // DXGI Tpology Check for Debug
        // ========================================================================
        public static void DumpDxgiTopology()
        {
            // Walks every adapter and each of its outputs, stopping each loop at the first index
            // enumeration rejects. Each description is read before its object is released.
            var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (int a = 0; ; a++)
            {
                if (!factory.EnumAdapters1(a, out var adapter).Success)
                    break;

                _ = adapter.Description1;

                for (int o = 0; ; o++)
                {
                    if (!adapter.EnumOutputs(o, out var output).Success)
                        break;

                    _ = output.Description;
                    output.Dispose();
                }

                adapter.Dispose();
            }
            factory.Dispose();
        }

        // ========================================================================
        // Staging Texture (GPU → CPU可讀取)
        // ========================================================================
        private void EnsureStaging(int w, int h,Format format)
        {
            // Only width and height are compared, so a new texture is created after a resolution
            // change. Staging usage with CPU read access and no bind flags is what lets Map read
            // it.
            if (_staging != null && _staging.Description.Width == w && _staging.Description.Height == h)
                return;

            _staging?.Dispose();

            var desc = new Texture2DDescription
            {
                Width = w,
                Height = h,
                Format = format,
                ArraySize = 1,
                MipLevels = 1,
                BindFlags = 0,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read
            };

            _staging = _device.CreateTexture2D(desc);
        }

        private void EnsureBitmapPool(int w, int h)
        {
            // Recreated only on a size change, so one bitmap stays alive across frames.
            if (_pooledBitmap != null && _pooledBitmap.Width == w && _pooledBitmap.Height == h)
                return;

            _pooledBitmap?.Dispose();
            _pooledBitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        }

        // ========================================================================
        // 取得下一幀 (Non-blocking)
        // ========================================================================
        public unsafe bool TryGetFrame(out Bitmap bitmap, out long dxgiTimestamp)
        {
            bitmap = null;
            dxgiTimestamp = 0;

            if (!_initialized)
            {
                // Rebuilt here after access loss; it fails while the secure desktop is shown, so
                // it is tried again on the next call.
                try { InitializeDuplication(); } catch { return false; }
            }

            lock (_sync) // <-- ⛔ 避免多執行緒重用 AcquireNextFrame
            {
                // A timeout of 0 makes the call return at once. An acquired frame must be released
                // by ReleaseFrame before the next acquire; the lock and the release at the end of
                // this block keep that order.
                var result = _duplication.AcquireNextFrame(0, out var frameInfo, out IDXGIResource resource);

                // ⛔ Timeout 心跳
                if (result.Failure)
                {
                    uint code = (uint)result.Code;

                    const uint DXGI_ERROR_WAIT_TIMEOUT = 0x887A0027;
                    const uint DXGI_ERROR_ACCESS_LOST = 0x887A0026;
                    const uint DXGI_ERROR_DEVICE_HUNG = 0x887A0006;

                    if (code == DXGI_ERROR_WAIT_TIMEOUT)
                        return false;                // 心跳正常 — 畫面沒更新

                    // These two codes leave the duplication unusable. DisposeAll clears
                    // _initialized, so the next call rebuilds from the factory up.
                    if (code == DXGI_ERROR_DEVICE_HUNG ||
                        code == DXGI_ERROR_ACCESS_LOST)
                    {
                        DisposeAll();                // 重建 duplication on the next call
                        return false;
                    }

                    // Any other failure code throws to the caller; no frame is held in that case.
                    result.CheckError();
                }
                // LastPresentTime is zero when the frame carries no new present; the engine below
                // maps zero to the current time.
                dxgiTimestamp = frameInfo.LastPresentTime;

                using (resource)
                using (var tex = resource.QueryInterface<ID3D11Texture2D>())
                {
                    var desc = tex.Description;
                    // Staging and bitmap follow the acquired texture's size, so a resolution
                    // change is picked up on the next frame.
                    EnsureStaging(desc.Width, desc.Height, desc.Format);
                    EnsureBitmapPool(desc.Width, desc.Height);

                    _context.CopyResource(_staging, tex);

                    var mapped = _context.Map(_staging, 0, MapMode.Read, 0);

                    Rectangle rect = new Rectangle(0, 0, _pooledBitmap.Width, _pooledBitmap.Height);
                    // The copy goes row by row because the mapped RowPitch and the bitmap Stride
                    // can both be wider than Width × 4; a width of 1920 copies 7680 bytes per row.
                    // Bytes are copied unchanged, so the texture's pixel byte order becomes the
                    // bitmap's 32bpp ARGB layout.
                    var data = _pooledBitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

                    byte* src = (byte*)mapped.DataPointer;
                    byte* dst = (byte*)data.Scan0;
                    int bytesPerPixel = 4;
                    int rowBytes = desc.Width * bytesPerPixel;

                    for (int y = 0; y < desc.Height; y++)
                    {
                        System.Buffer.MemoryCopy(src + y * mapped.RowPitch,
                                                 dst + y * data.Stride,
                                                 rowBytes, rowBytes);
                    }

                    // The bitmap is unlocked and the staging texture unmapped before cloning. The
                    // clone is what the caller receives and must dispose, while the pooled bitmap
                    // is overwritten by the next frame.
                    _pooledBitmap.UnlockBits(data);
                    _context.Unmap(_staging, 0);

                    bitmap = (Bitmap)_pooledBitmap.Clone();
                }

                _duplication.ReleaseFrame();
                return true;
            }
        }

        // ========================================================================
        // Dispose
        // ========================================================================
        public void Dispose()
        {
            DisposeAll();
        }
        private void DisposeAll()
        {
            // ReleaseFrame is tried in case a frame is still held, and its failure is ignored.
            try { _duplication?.ReleaseFrame(); } catch { }

            _duplication?.Dispose();
            _duplication = null;

            _staging?.Dispose();
            _staging = null;

            // The context's state is cleared and queued commands are flushed before the context
            // and device are released.
            _context?.ClearState();
            _context?.Flush();
            _context?.Dispose();
            _context = null;

            _device?.Dispose();
            _device = null;

            _pooledBitmap?.Dispose();
            _pooledBitmap = null;

            // Resetting the flag makes a later TryGetFrame rebuild everything, even after Dispose.
            _initialized = false;
        }
    }


    /// <summary>
    /// Polls the duplicator at a fixed rate on one background thread and forwards each captured
    /// frame through events.
    /// </summary>
    public class DesktopCaptureEngine : IDisposable
    {
        private DesktopDuplicatorEngine_old _dup;
        private Thread _loop;
        private volatile bool _running;
        private readonly int _fps;

        private int _captureFrameCount; // 每秒被動輸出的快照數量
        private long _frameLogCount;

        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        /// <summary>
        /// Both events are raised on the capture thread, the timestamp first. OnFrameReady receives
        /// a new clone for every frame.
        /// </summary>
        public event Action<Bitmap> OnFrameReady;
        public event Action<DateTime> OnTimestamp;
        public bool IsRunning => _running;
        private readonly Stopwatch _captureFpsWatch = new Stopwatch();
        private readonly Stopwatch _loopWatch = new Stopwatch();

        public DesktopCaptureEngine(int adapterIndex, int outputIndex, int fps = 60)
        {
            _dup = new DesktopDuplicatorEngine_old(adapterIndex, outputIndex);
            _fps = fps;
        }

        public void Start()
        {
            // Calling Start while running does nothing. The loop runs on a background thread, so
            // it does not keep the process alive.
            if (_running) return;
            _running = true;
            _loop = new Thread(CaptureLoop) { IsBackground = true };
            _loop.Start();
        }

        private void CaptureLoop()
        {
            // fps must be positive. 60 gives a 16 ms interval through integer division, and 0
            // throws on the loop thread.
            int interval = 1000 / _fps;

            while (_running)
            {
                _loopWatch.Restart();

                if (_dup.TryGetFrame(out var bmp, out var dxgiTs))
                {
                    DateTime ts = ConvertDxgiTimestamp(dxgiTs);
                    OnTimestamp?.Invoke(ts);
                    OnFrameReady?.Invoke(bmp);
                }

                // Sleeps only for what remains of the interval: a 10 ms capture at 60 fps sleeps 6
                // ms. A capture longer than the interval loops again at once.
                int sleep = interval - (int)_loopWatch.ElapsedMilliseconds;
                if (sleep > 0) Thread.Sleep(sleep);
            }
        }

        public void Stop()
        {
            _running = false;
            // Join waits for the current iteration and its sleep to end, so no event fires after
            // Stop returns.
            _loop?.Join();
        }

        public void Dispose()
        {
            Stop();
            _dup?.Dispose();
        }
        private static DateTime ConvertDxgiTimestamp(long ft)
        {
            // Zero means no present time was reported, so the current time is used.
            if (ft == 0) return DateTime.Now;

            DateTime ts;
            try
            {
                // DXGI present time is a performance counter value; it is offset from local now.
                QueryPerformanceFrequency(out long freq);
                QueryPerformanceCounter(out long now);
                // The counter difference divided by the frequency is the age of the present in
                // seconds. Example: a frequency of 10,000,000 and a difference of 50,000 gives 5
                // ms before now.
                ts = DateTime.Now - TimeSpan.FromSeconds((double)(now - ft) / freq);
            }
            catch
            {
                // A zero frequency makes the division non-finite, so FromSeconds throws and
                // control lands here.
                ts = DateTime.Now;
            }

            return ts;
        }
        public static void GetAllScreenInfo()
        {
            // Prints each screen's device name, primary flag, size and position to the console.
            Screen[] screens = Screen.AllScreens;

            for (int i = 0; i < screens.Length; i++)
            {
                Screen s = screens[i];
                Console.WriteLine($"螢幕 {i}: {s.DeviceName}");
                Console.WriteLine($"  Primary: {s.Primary}");
                Console.WriteLine($"  Size: {s.Bounds.Width} x {s.Bounds.Height}");
                Console.WriteLine($"  Pos: X={s.Bounds.X}, Y={s.Bounds.Y}");
                Console.WriteLine("----------------------------------");
            }
        }
    }

}
