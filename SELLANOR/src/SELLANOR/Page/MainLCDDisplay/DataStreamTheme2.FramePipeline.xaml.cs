/*
 * Drives one LCD display control's frame pipeline: it relays brightness and rotation requests to a
 * main window chosen by style number, handles messenger replies, tracks play commands by queue
 * serial, and renders frames that are sent as JPEG buffers. There are two paths. While
 * bStreamVideo or bStreamImage is set, VideoCallbackVideo_NewFrame scales each frame on a reused
 * canvas and merges the latest OSD snapshot into it. Otherwise each OSD frame is laid over the
 * user background and passed to VideoCallbackOSD_NewFrame_WithOwnership. frameLock guards
 * latestStreamBitmap and osdLock guards nowOSDBitmap. Methods named WithOwnership dispose the
 * bitmap they receive.
 */
using GarraDor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataStreamging.xaml 的互動邏輯
    /// </summary>
    public partial class DataStreamTheme2 : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Chooses a main window from _Style and forwards i to its
        /// Open_Brightness_Rotation_Waiting. Styles 2 to 8 have their own cases, and any other
        /// value, zero included, falls to ChioneLCDMain. Each window is read once from
        /// Application.Current.Properties by its key, with the key's casing as written, and then
        /// kept in a field. If the window is still null after the lookup, the call does nothing.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            switch (_Style)
            {
                case 4:
                    // The cached field skips the dictionary lookup on later calls. The same cached
                    // fields decide which window PerformActions resets the clock on.
                    if (atlasLCDMain == null)
                    {
                        // A missing key leaves the field null, so the null check below skips the
                        // call. A stored object of another type makes the cast throw.
                        atlasLCDMain = (AtlasLCDMain)Application.Current.Properties["AtlasLCDMain"];
                    }

                    if (atlasLCDMain != null)
                    {
                        atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;

                case 3:
                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)Application.Current.Properties["AuraLCDMain"];
                    }

                    if (auraLCDMain != null)
                    {
                        auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;

                case 2:
                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)Application.Current.Properties["BoreasLCDMain"];
                    }

                    if (boreasLCDMain != null)
                    {
                        boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;

                case 5:
                    if (chioneLCD5Main == null)
                    {
                        chioneLCD5Main = (ChioneLCD5Main)Application.Current.Properties["chioneLCD5Main"];
                    }

                    if (chioneLCD5Main != null)
                    {
                        chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;

                case 6:
                    if (chioneLCD6Main == null)
                    {
                        chioneLCD6Main = (ChioneLCD6Main)Application.Current.Properties["chioneLCD6Main"];
                    }

                    if (chioneLCD6Main != null)
                    {
                        chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;

                case 7:
                    if (chioneLCD4Main == null)
                    {
                        chioneLCD4Main = (ChioneLCD4Main)Application.Current.Properties["ChioneLCD4Main"];
                    }

                    if (chioneLCD4Main != null)
                    {
                        chioneLCD4Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;

                case 8:
                    if (chioneLCD2Main == null)
                    {
                        chioneLCD2Main = (ChioneLCD2Main)Application.Current.Properties["ChioneLCD2Main"];
                    }

                    if (chioneLCD2Main != null)
                    {
                        chioneLCD2Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;

                // Every style not listed above, including an unset _Style, ends up here.
                default:
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)Application.Current.Properties["ChioneLCDMain"];
                    }

                    if (chioneLCDMain != null)
                    {
                        chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;

            }

        }




        /// <summary>
        /// Tracks whether the control is on screen. bNeedUpdateUI turns on when it becomes visible
        /// and off when it is hidden, and UpdateOsdSnapshot reads it to decide whether to refresh
        /// overlayImage.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: AlbumStreamTheme: VisibleChanged {false} -> {true}", e.OldValue, e.NewValue);
            bool oldV = (bool)e.OldValue;
            bool newV = (bool)e.NewValue;

            if (!oldV && newV)
            {
                bNeedUpdateUI = true;
            }
            else if (oldV && !newV)
            {
                bNeedUpdateUI = false;
            }
        }

        /// <summary>
        /// Can be called from any thread. The body is queued with BeginInvoke, so this method
        /// returns before the reply is handled and every UI change runs on the dispatcher thread.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Any code differs from at least one of 1000 and 2000, so the serial is stored on
                // every callback, including brightness and rotation replies.
                if (returncode != 1000 |
                    returncode != 2000)
                {
                    lProcessQueueSN = lQueueSN;
                }

                switch (returncode)
                {
                    // Code 989 completes a play command. The matching entry is shown through
                    // ProcessLCDPlayCallback, then waiting mode 4 is opened. Code 991 only opens
                    // the waiting mode.
                    case 989:
                        ProcessLCDPlayCallback(lProcessQueueSN);
                        SetOpen_Brightness_Rotation(4);
                        Console.WriteLine($"SELLANOR: Messenger_DataReceived Img {UniformGrid_Img.Children.Count}");
                        Console.WriteLine($"SELLANOR: Messenger_DataReceived Mp4 {UniformGrid_Mp4.Children.Count}");
                        break;
                    case 991:
                        SetOpen_Brightness_Rotation(4);
                        break;
                    // The message text is shown as it arrives with a unit added. For example, "80"
                    // becomes "80 %" for brightness and "90 °" for rotation.
                    case 1000:
                        TextBright.Text = $"{ReceivedMessage} %";
                        break;
                    case 2000:
                        TextRotation.Text = $"{ReceivedMessage} °";
                        break;
                }
            }));
        }

        /// <summary>
        /// Highlights the tile whose Tag equals s, ignoring case and surrounding spaces, by giving
        /// it lock state 2. Every other tagged tile in both grids gets state 1. radioButtonOd is
        /// reset to state 1 first. Children without a Tag, or that are not RadioButtons, keep their
        /// state. s must be non-null once any tagged tile exists, because it is trimmed for each
        /// comparison.
        /// </summary>
        public void BkListIsChecked(string s)
        {
            if (radioButtonOd != null)
            {
                SetTileLockState(radioButtonOd, 1);
            }

            // The image grid is checked with a trimmed comparison first and an untrimmed one
            // second. Both set state 2.
            foreach (var child in UniformGrid_Img.Children)
            {
                // 確認子元素是否是 RadioButton
                if (child is RadioButton radioButton && radioButton.Tag != null)
                {
                    if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"UniformGrid_Img {radioButton.Tag} same as(1)");
                        SetTileLockState(radioButton, 2);
                    }
                    else if (radioButton.Tag.ToString().Equals(s, StringComparison.OrdinalIgnoreCase)) // 忽略大小寫
                    {
                        Console.WriteLine($"UniformGrid_Img {radioButton.Tag} same as(2)");
                        SetTileLockState(radioButton, 2);
                    }
                    else
                    {
                        SetTileLockState(radioButton, 1);
                    }
                }
            }

            // The video grid uses only the trimmed comparison and logs every tag it sees.
            foreach (var child in UniformGrid_Mp4.Children)
            {
                // 確認子元素是否是 RadioButton
                if (child is RadioButton radioButton)
                {
                    Console.WriteLine(radioButton.Tag);
                    if (radioButton.Tag != null)
                    {
                        Console.WriteLine($"UniformGrid_Mp4 {radioButton.Tag}");
                        if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            SetTileLockState(radioButton, 2);
                        }
                        else
                        {
                            SetTileLockState(radioButton, 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records a sent play command with its send time in Unix milliseconds. Serials are not
        /// checked for duplicates; ProcessLCDPlayCallback later uses the first entry that matches.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            MyLCDPlayData data = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds() // 送出指令的時間
            };
            MyLCDPlayDataList.Add(data);
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Added: ProcessSN={data.processSN}, FileName={data.fileName}, SendTime={data.sendTime}");
        }

        /// <summary>
        /// Completes the command whose serial matches cmdSN. Only an entry with a nonzero processSN
        /// is handled. It logs the round trip time; for example, sent at 1,000,000 ms and answered
        /// at 1,000,250 ms logs 250 ms. It then displays the file and drops that entry along with
        /// every entry with a smaller serial. Entries with larger serials stay for their own
        /// replies.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            long cmdRecvTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(); // 收到回應的時間

            var item = MyLCDPlayDataList.FirstOrDefault(d => d.processSN == cmdSN);
            if (item.processSN != 0)
            {
                long elapsedMilliseconds = cmdRecvTime - item.sendTime; // 計算間讓經過的時間
                Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Elapsed Time for ProcessSN={item.processSN}: {elapsedMilliseconds} milliseconds");

                // The file is displayed before the entry is removed, so the list still holds it if
                // PerformActions throws.
                PerformActions(item);

                // Remove the processed item from the list
                MyLCDPlayDataList.Remove(item);

                // 只刪除 ProcessSN 小於指定的 cmdSN 的資料
                var itemsToRemove = MyLCDPlayDataList.Where(d => d.processSN < cmdSN).ToList();
                // This loop only logs. RemoveAll below does the removal, using the same condition.
                foreach (var outdatedItem in itemsToRemove)
                {
                    Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Removing outdated data: ProcessSN={outdatedItem.processSN}, FileName={outdatedItem.fileName}, SendTime={outdatedItem.sendTime}");
                }
                MyLCDPlayDataList.RemoveAll(d => d.processSN < cmdSN);
            }
        }

        /// <summary>
        /// Logs the video's natural size and path once the media element has opened it.
        /// </summary>
        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: PerformActions Width: {this.backgroundMediaViewer.NaturalVideoWidth}, Height: {this.backgroundMediaViewer.NaturalVideoHeight} : {this.backgroundMediaViewer.Source.LocalPath}");
        }

        /// <summary>
        /// Shows the file from a play command on the preview. For .jpg, .jpeg, .png and .bmp (in
        /// any case), the image is resized to the display size and put in backgroundImage, after
        /// the media element is stopped. Any other extension is treated as video: the background
        /// gets clearImagePath and the media element plays the file. Afterwards the clock position
        /// of one cached main window is reset.
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            string fileName = data.fileName;

            // 使用新變數以避免直接修改原始參數
            int newWidth = nLCDDisplayWidth;
            int newHeight = nLCDDisplayHeight;

            string format = Path.GetExtension(data.fileName).ToLower();
            if (format == ".jpg" | format == ".jpeg" | format == ".png" | format == ".bmp")
            {
                byte[] buff = null;
                // When nCropMethod is 0, the whole image is fitted and the padding is black. Any
                // other value fills the display by cropping.
                if (nCropMethod == 0)
                {
                    buff = GACommonMedia.ResizeImage(fileName, newWidth, newHeight, false, Color.Black);
                }
                else
                {
                    buff = GACommonMedia.ResizeAndCropImage(fileName, newWidth, newHeight, false);
                }

                backgroundMediaViewer.Stop();
                backgroundMediaViewer.Source = null;
                backgroundImage.Source = GACommonMedia.GetImageFromByteArray(buff);
            }
            else
            {
                // The file name must be an absolute path or URI. A relative one makes the Uri
                // constructor throw.
                Uri filePath = new Uri(fileName);
                backgroundImage.Source = new BitmapImage(new Uri(clearImagePath, UriKind.RelativeOrAbsolute));
                backgroundMediaViewer.Source = filePath;
                // Removing the handler before adding it keeps exactly one subscription, however
                // many times videos are played.
                backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.Play();
            }

            // Only the first non-null window in this fixed order is reset. The order is not the
            // same as the switch in SetOpen_Brightness_Rotation.
            if (boreasLCDMain != null)
            {
                boreasLCDMain.ResetClockPosition(255);
            }
            else if (chioneLCDMain != null)
            {
                chioneLCDMain.ResetClockPosition(255);
            }
            else if (auraLCDMain != null)
            {
                auraLCDMain.ResetClockPosition(255);
            }
            else if (atlasLCDMain != null)
            {
                atlasLCDMain.ResetClockPosition(255);
            }
            else if (chioneLCD4Main != null)
            {
                chioneLCD4Main.ResetClockPosition(255);
            }
            else if (chioneLCD5Main != null)
            {
                chioneLCD5Main.ResetClockPosition(255);
            }
            else if (chioneLCD6Main != null)
            {
                chioneLCD6Main.ResetClockPosition(255);
            }
            else if (chioneLCD2Main != null)
            {
                chioneLCD2Main.ResetClockPosition(255);
            }
        }

        /// <summary>
        /// Draws the OSD over the whole video bitmap and changes the video bitmap itself.
        /// SourceOver lets the video show through wherever the OSD is transparent. If either bitmap
        /// is null, nothing is drawn.
        /// </summary>
        private void MergeVideoAndOsdInPlace(System.Drawing.Bitmap video, System.Drawing.Bitmap osd)
        {
            if (video == null || osd == null)
                return;

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(video))
            {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;

                // The OSD is stretched to the video's size, so a snapshot of a different size is
                // scaled rather than clipped.
                g.DrawImage(osd, 0, 0, video.Width, video.Height);
            }
        }

        /// <summary>
        /// Frame callback for the stream path. It does not take ownership of bitmap and works on a
        /// clone. Under frameLock it renders the frame at stream size, merges a copy of the current
        /// OSD, replaces latestStreamBitmap, and sends the JPEG. Encoding happens while the lock is
        /// held, so another frame cannot dispose the stored bitmap mid-encode. osdLock is always
        /// taken inside frameLock here and alone elsewhere.
        /// </summary>
        private void VideoCallbackVideo_NewFrame(object sender, Bitmap bitmap)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                lock (frameLock)
                {
                    // The previous frame is released here because latestStreamBitmap owns it. The
                    // new frame replaces it once rendering and merging finish.
                    latestStreamBitmap?.Dispose();

                    // The clone is disposed when this block ends. The rendered stream bitmap is a
                    // separate bitmap returned from the shared canvas.
                    using (Bitmap bmp = (Bitmap)bitmap.Clone())
                    {
                        // 影片：UNIFORM
                        Stopwatch tStreamRender = Stopwatch.StartNew();
                        Bitmap stream = RenderFrameForLcdDesktop(bmp, nLCDStreamWidth, nLCDStreamHeight, _videoScaleMode);
                        tStreamRender.Stop();
                        long msStreamRender = tStreamRender.ElapsedMilliseconds;

                        // OSD clone
                        Bitmap osdCopy = null;

                        Stopwatch tOsdClone = Stopwatch.StartNew();
                        // The OSD is copied under osdLock so UpdateOsdSnapshot cannot dispose it
                        // mid-copy. The merge then uses the private copy without holding the lock.
                        lock (osdLock)
                        {
                            if (nowOSDBitmap != null)
                                osdCopy = (Bitmap)nowOSDBitmap.Clone();
                        }
                        tOsdClone.Stop();
                        long msOsdClone = tOsdClone.ElapsedMilliseconds;

                        if (osdCopy != null)
                        {
                            Stopwatch tMerge = Stopwatch.StartNew();
                            MergeVideoAndOsdInPlace(stream, osdCopy);
                            tMerge.Stop();
                            long msMerge = tMerge.ElapsedMilliseconds;

                            osdCopy.Dispose();
                        }

                        // latestStreamBitmap now owns the merged frame until the next frame or OSD
                        // render replaces and disposes it.
                        latestStreamBitmap = stream;

                        // 串流
                        if (_messenger != null && _messenger.Status())
                        {
                            if (bStreamVideo || bStreamImage)
                            {
                                Stopwatch tJpegConvert = Stopwatch.StartNew();
                                // A frame is encoded and sent only when the messenger queue is
                                // empty. Otherwise the frame is dropped, so sends never pile up
                                // behind a slow link.
                                if (_messenger.GetQueueCount() < 1)
                                {
                                    byte[] buffer = GACommonMedia.ConvertBitmapToJpgBuffer(stream, nLCDJpegQuality);
                                    long msJpegConvert = tJpegConvert.ElapsedMilliseconds;

                                    Stopwatch tSend = Stopwatch.StartNew();
                                    try
                                    {
                                        // A failed send is ignored. lCurrentQueueSN then keeps the
                                        // serial of the last successful send.
                                        lCurrentQueueSN = _messenger.SendRealTimeDataBuf(buffer);
                                    }
                                    catch (Exception) { }

                                    long msSend = tSend.ElapsedMilliseconds;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                sw.Stop();
            }
        }

        // OSD 獨立取色：只在 OSD 來時更新
        private void UpdateOsdSnapshot(Bitmap newOsdFrame)
        {
            // Used on the stream path to refresh the shared OSD snapshot. The caller keeps
            // ownership of newOsdFrame, so this method keeps only clones. A null frame leaves the
            // snapshot unchanged.
            if (newOsdFrame == null) return;

            lock (osdLock)
            {
                nowOSDBitmap?.Dispose();
                // A clone is kept because ProcessOSD_NewFrame_WithOwnership disposes its bitmap as
                // soon as this method returns.
                nowOSDBitmap = (Bitmap)newOsdFrame.Clone(); // <-- 一定要 Clone
            }

            if (bNeedUpdateUI)
            {
                // UI 顯示另外 clone 一份
                Bitmap uiBitmap = (Bitmap)newOsdFrame.Clone(); // <-- 另外一份
                // Invoke blocks until the UI thread has converted the bitmap, so this thread waits
                // for the display update. The UI copy is disposed inside the delegate, after
                // conversion.
                Dispatcher.Invoke(() =>
                {
                    overlayImage.Source = GACommonMedia.ToBitmapImage(uiBitmap);
                    uiBitmap.Dispose(); // UI Clone 可以立即 Dispose
                });
            }
        }

        /// <summary>
        /// Takes ownership of an incoming OSD frame. On the stream path it only refreshes the
        /// snapshot and disposes the frame here. Otherwise it hands the frame to
        /// UpdateOSD_And_BackgroundImageFile_WithOwnership and clears the local, so the finally
        /// block does not dispose it twice.
        /// </summary>
        private void ProcessOSD_NewFrame_WithOwnership(Bitmap bitmap)
        {
            if (bitmap == null)
                return;

            try
            {
                // The non-short-circuit | on two bools gives the same result as ||.
                if (bStreamVideo | bStreamImage)
                {
                    UpdateOsdSnapshot(bitmap);
                }
                else
                {
                    UpdateOSD_And_BackgroundImageFile_WithOwnership(bitmap, UsrBackPath, nLCDDisplayWidth, nLCDDisplayHeight);
                    // From here the callee owns the bitmap.
                    bitmap = null;
                }

                // ====== FPS 計算（OSD 啟動後） ======
                if (!bStreamVideo && !bStreamImage)
                {
                    // Frame counting runs only on the non-stream path. The watch starts on the
                    // first such frame and restarts once at least 1000 ms have passed.
                    if (!_osdFpsWatch.IsRunning)
                        _osdFpsWatch.Start();

                    _osdFrameCount++;

                    // 每 1 秒計算一次 FPS
                    if (_osdFpsWatch.ElapsedMilliseconds >= 1000)
                    {
                        double fps = _osdFrameCount * 1000.0 / _osdFpsWatch.ElapsedMilliseconds;

                        _osdFpsWatch.Restart();
                    }
                }
            }
            finally
            {
                // This disposes the frame on the stream path, or after an exception thrown before
                // the handoff.
                bitmap?.Dispose();
            }
        }

        /// <summary>
        /// Lays the OSD over the user's background image and passes the result on. It always
        /// disposes osdBitmap. It disposes the output only if the handoff did not happen. If
        /// filePath is missing, not an image extension, or the resize returns null, a plain clone
        /// of the OSD is sent instead.
        /// </summary>
        private void UpdateOSD_And_BackgroundImageFile_WithOwnership(
    Bitmap osdBitmap,
    string filePath,
    int newWidth,
    int newHeight)
        {
            if (osdBitmap == null)
                return;

            Bitmap outputBitmap = null;
            Bitmap bg = null;

            try
            {
                byte[] buff = null;
                // The ?? guard matters because Path.GetExtension returns null for a null path, and
                // ToLower would then throw.
                string ext = Path.GetExtension(filePath ?? "").ToLower();

                // 讀背景圖
                if (!string.IsNullOrEmpty(filePath) &&
                    (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp"))
                {
                    // The background is resized and cropped to fill newWidth by newHeight, so the
                    // OSD drawn over it lines up edge to edge.
                    buff = GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight);
                }

                if (buff != null)
                {
                    using (MemoryStream ms = new MemoryStream(buff))
                    {
                        // The OSD is combined inside the using block because a GDI+ Bitmap built
                        // from a stream needs that stream open while its pixels are read.
                        bg = new Bitmap(ms);

                        // 合併 OSD
                        outputBitmap = CombineOSDOnBackground(bg, osdBitmap, opacity: 0.85f);
                    }
                }
                else
                {
                    // 沒有背景圖 → 直接用 OSD
                    outputBitmap = (Bitmap)osdBitmap.Clone();
                }

                // ===== Ownership 傳下去 =====
                VideoCallbackOSD_NewFrame_WithOwnership(outputBitmap);
                // The callee now disposes outputBitmap. Clearing the local keeps the finally block
                // from disposing it a second time.
                outputBitmap = null; // ⚠ 已轉交
            }
            finally
            {
                osdBitmap.Dispose();
                bg?.Dispose();
                outputBitmap?.Dispose();
            }
        }


        // 新增：把 OSD 覆蓋到背景圖上
        private Bitmap CombineOSDOnBackground(Bitmap bgBitmap, Bitmap osdBitmap, float opacity)
        {
            // Returns a new premultiplied ARGB bitmap at the background's size, owned by the
            // caller. The background is drawn first. The OSD is then stretched over the same
            // rectangle, with its alpha scaled by opacity through Matrix33. With 0.85, a fully
            // opaque OSD pixel (alpha 255) ends up near 217, so about 15 percent of the background
            // still shows through.
            Bitmap result = new Bitmap(bgBitmap.Width, bgBitmap.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.DrawImage(bgBitmap, 0, 0, bgBitmap.Width, bgBitmap.Height);

                ColorMatrix matrix = new ColorMatrix();
                matrix.Matrix33 = opacity;

                ImageAttributes attributes = new ImageAttributes();
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                Rectangle dest = new Rectangle(0, 0, bgBitmap.Width, bgBitmap.Height);

                g.DrawImage(osdBitmap,
                    dest,
                    0, 0, osdBitmap.Width, osdBitmap.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }
            return result;
        }

/// <summary>
/// Sends an OSD frame on the non-stream path and owns the bitmap it receives. Under frameLock it
/// renders the frame at display size into a new latestStreamBitmap and clones that for encoding, so
/// the JPEG is built outside the lock. The input and the clone are disposed on exit, while
/// latestStreamBitmap stays until the next frame replaces it.
/// </summary>
private void VideoCallbackOSD_NewFrame_WithOwnership(Bitmap bitmap)
        {
            if (bitmap == null)
                return;

            // 複製一份給 LCD 用（串流端）
            Bitmap forLcd = bitmap;  // 這份會在處理完或 latestStreamBitmap 儲存後 Dispose
            Bitmap streamCopy = null;

            // Clearing the parameter has no effect on the caller's variable. The caller clears its
            // own reference.
            bitmap = null; // ⚠ 已轉交，外面不能再 Dispose

            try
            {
                lock (frameLock)
                {
                    // 舊的釋放
                    latestStreamBitmap?.Dispose();

                    // LCD 縮放/鋪背景
                    latestStreamBitmap = RenderFrameForLcd(forLcd, nLCDDisplayWidth, nLCDDisplayHeight, _videoScaleMode);

                    // 再建立一份 clone 給 SDK 使用
                    streamCopy = (Bitmap)latestStreamBitmap.Clone();
                }

                // As on the stream path, a frame is sent only when the messenger is up and its
                // queue is empty. Otherwise it is dropped.
                if (_messenger != null &&
                    _messenger.Status() &&
                    _messenger.GetQueueCount() < 1)
                {
                    byte[] buffer = GACommonMedia.ConvertBitmapToJpgBuffer(streamCopy, nLCDJpegQuality);

                    try
                    {
                        lCurrentQueueSN = _messenger.SendRealTimeDataBuf(buffer);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Rendering or encoding errors are only logged. The finally block still releases
                // both bitmaps.
                Console.WriteLine("Exception in VideoCallbackOSD_NewFrame: " + ex.Message);
            }
            finally
            {
                // forLcd is the received bitmap. latestStreamBitmap holds a separately rendered
                // copy, so disposing forLcd here is required and does not affect the stored frame.
                forLcd?.Dispose();   // 這是關鍵：離開前一定釋放 forLcd
                streamCopy?.Dispose(); // 釋放給 SDK 發送的複本
            }
        }


        /// <summary>
        /// Keeps one canvas and its Graphics between frames and rebuilds both only when the target
        /// size changes. The Graphics is disposed before the bitmap it draws on. Sizes must be
        /// positive, or the Bitmap constructor throws.
        /// </summary>
        private void EnsureDesktopCanvas(int targetW, int targetH)
        {
            // Recreate only when size changes
            if (_desktopCanvas == null || _desktopCanvas.Width != targetW || _desktopCanvas.Height != targetH)
            {
                _desktopG?.Dispose();
                _desktopCanvas?.Dispose();

                _desktopCanvas = new Bitmap(targetW, targetH);
                _desktopG = Graphics.FromImage(_desktopCanvas);

                // SourceCopy overwrites pixels instead of blending. Each frame clears the canvas
                // to black and then draws the frame once, so blending would add nothing.
                _desktopG.CompositingMode = CompositingMode.SourceCopy; // ★最快
                _desktopG.CompositingQuality = CompositingQuality.HighSpeed;
                _desktopG.SmoothingMode = SmoothingMode.None;             // ★最快
                _desktopG.InterpolationMode = InterpolationMode.Bilinear;    // ★比 NearestNeighbor 平滑，但仍很快
                _desktopG.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            }
        }

        /// <summary>
        /// Scales a frame onto the shared canvas and returns a clone owned by the caller, so
        /// redrawing the canvas for the next frame cannot change a frame already handed out. The
        /// canvas is shared, so calls must not overlap; here it is called only under frameLock.
        /// </summary>
        private Bitmap RenderFrameForLcdDesktop(
    Bitmap originalBitmap,
    int targetW,
    int targetH,
    VideoScaleMode mode)
        {
            int imgW = originalBitmap.Width;
            int imgH = originalBitmap.Height;

            EnsureDesktopCanvas(targetW, targetH);

            // ★每次都 Clear（等於你原本每 frame 都 new Bitmap 的黑底）
            _desktopG.Clear(Color.Black);

            switch (mode)
            {
                // FillCrop takes a centred source area with the target's aspect ratio and scales
                // it to fill the whole canvas, so there are no black bars. The crop tuple gives
                // corners, and width and height are worked out from them.
                case VideoScaleMode.FillCrop:
                    {
                        var (cropX, cropY, cropRight, cropBottom) =
                            GACommonMedia.GetCenteredMaxRatioArea(imgW, imgH, targetW, targetH);

                        int cropW = cropRight - cropX;
                        int cropH = cropBottom - cropY;

                        // ★DrawImage 來源裁切，不 Clone
                        Rectangle src = new Rectangle(cropX, cropY, cropW, cropH);
                        Rectangle dst = new Rectangle(0, 0, targetW, targetH);

                        _desktopG.DrawImage(originalBitmap, dst, src, GraphicsUnit.Pixel);
                        break;
                    }

                // FitNoUpscale draws a frame that already fits at its own size, centred. For
                // example, 320x240 on a 480x480 canvas sits at (80,120). A larger frame is fitted
                // the same way as in Fit.
                case VideoScaleMode.FitNoUpscale:
                    {
                        int w, h;

                        if (imgW <= targetW && imgH <= targetH)
                        {
                            w = imgW;
                            h = imgH;
                        }
                        else
                        {
                            float aspect = (float)imgW / imgH;
                            float targetAspect = (float)targetW / targetH;

                            if (aspect > targetAspect)
                            {
                                w = targetW;
                                h = (int)(targetW / aspect);
                            }
                            else
                            {
                                h = targetH;
                                w = (int)(targetH * aspect);
                            }
                        }

                        int x = (targetW - w) / 2;
                        int y = (targetH - h) / 2;

                        _desktopG.DrawImage(originalBitmap, x, y, w, h);
                        break;
                    }

                // Fit scales to the limiting side and centres the frame. For example, 1920x1080 on
                // a 480x480 canvas has aspect 1.78, which is greater than 1, so w=480, h=270, x=0,
                // y=105, leaving black bands above and below.
                case VideoScaleMode.Fit:
                default:
                    {
                        float aspect = (float)imgW / imgH;
                        float targetAspect = (float)targetW / targetH;

                        int w, h;
                        if (aspect > targetAspect)
                        {
                            w = targetW;
                            h = (int)(targetW / aspect);
                        }
                        else
                        {
                            h = targetH;
                            w = (int)(targetH * aspect);
                        }

                        int x = (targetW - w) / 2;
                        int y = (targetH - h) / 2;

                        _desktopG.DrawImage(originalBitmap, x, y, w, h);
                        break;
                    }
            }

            // ★最後才 Clone 一次（確保送出後重用不會壞）
            return (Bitmap)_desktopCanvas.Clone();
        }

        /// <summary>
        /// Same geometry as RenderFrameForLcdDesktop, but each call allocates a new black bitmap
        /// with high quality bicubic scaling, and the caller owns the result. Used for OSD frames
        /// at display size rather than stream size.
        /// </summary>
        private Bitmap RenderFrameForLcd(Bitmap originalBitmap, int targetW, int targetH, VideoScaleMode mode)
        {
            int imgW = originalBitmap.Width;
            int imgH = originalBitmap.Height;

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    var (cropX, cropY, cropRight, cropBottom) = GACommonMedia.GetCenteredMaxRatioArea(imgW, imgH, targetW, targetH);
                    Rectangle cropArea = new Rectangle(cropX, cropY, cropRight - cropX, cropBottom - cropY);
                    // The crop rectangle must lie inside the source bitmap, or Clone throws. The
                    // cropped copy is released once it has been scaled.
                    using (var cropped = originalBitmap.Clone(cropArea, originalBitmap.PixelFormat))
                    {
                        var output = new Bitmap(targetW, targetH);
                        using (var g = Graphics.FromImage(output))
                        {
                            g.Clear(Color.Black);
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(cropped, 0, 0, targetW, targetH);
                        }
                        return output;
                    }

                case VideoScaleMode.FitNoUpscale:
                    // 也可以不建立 background1，直接畫到 background 上，但這邊保留原本寫法
                    var background1 = new Bitmap(targetW, targetH);
                    using (var g = Graphics.FromImage(background1))
                    {
                        g.Clear(Color.Black);
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        int width1, height1;

                        // A frame no larger than the target keeps its size. Only an oversized one
                        // is scaled down to fit.
                        if (imgW <= targetW && imgH <= targetH)
                        {
                            width1 = imgW;
                            height1 = imgH;
                        }
                        else
                        {
                            float aspect = (float)imgW / imgH;
                            float targetAspect = (float)targetW / targetH;

                            if (aspect > targetAspect)
                            {
                                width1 = targetW;
                                height1 = (int)(targetW / aspect);
                            }
                            else
                            {
                                height1 = targetH;
                                width1 = (int)(targetH * aspect);
                            }
                        }

                        int x = (targetW - width1) / 2;
                        int y = (targetH - height1) / 2;
                        g.DrawImage(originalBitmap, x, y, width1, height1);
                    }
                    return background1;

                case VideoScaleMode.Fit:
                default:
                    var background = new Bitmap(targetW, targetH);
                    using (var g = Graphics.FromImage(background))
                    {
                        g.Clear(Color.Black);
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        float aspect = (float)imgW / imgH;
                        float targetAspect = (float)targetW / targetH;

                        int width, height;
                        if (aspect > targetAspect)
                        {
                            width = targetW;
                            height = (int)(targetW / aspect);
                        }
                        else
                        {
                            height = targetH;
                            width = (int)(targetH * aspect);
                        }

                        int x = (targetW - width) / 2;
                        int y = (targetH - height) / 2;
                        g.DrawImage(originalBitmap, x, y, width, height);
                    }
                    return background;
            }
        }

        /// <summary>
        /// Stops all streaming and shows black placeholders. The flags are cleared first, so OSD
        /// frames take the non-stream path and VideoCallbackVideo_NewFrame stops sending. The media
        /// element is pointed at the clear asset and stopped, and each camera is stopped only if it
        /// reports running. The asset names depend on nProcessWidth.
        /// </summary>
        private void StopAllStream()
        {
            bStreamVideo = false;
            bStreamImage = false;

            backgroundMediaViewer.Source = new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png");
            backgroundMediaViewer.Stop();

            // Stop both cams before starting a new one
            if (videoFileCam != null && videoFileCam.IsRunning())
                videoFileCam.Stop();
            if (imageFileCam != null && imageFileCam.IsRunning())
                imageFileCam.Stop();

            Task.Delay(500);

            backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
            overlayImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
        }

        /// <summary>
        /// Same sequence as StopAllStream, but it waits 500 ms between stopping the sources and
        /// loading the black placeholders. Callers that await it resume only after that wait.
        /// </summary>
        private async Task StopAllStreamAsync()
        {
            // 停止所有可能的媒體來源
            bStreamVideo = false;
            bStreamImage = false;

            backgroundMediaViewer.Source = new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png");
            backgroundMediaViewer.Stop();

            // Stop both cams before starting a new one
            if (videoFileCam != null && videoFileCam.IsRunning())
                videoFileCam.Stop();
            if (imageFileCam != null && imageFileCam.IsRunning())
                imageFileCam.Stop();

            await Task.Delay(500);

            backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
            overlayImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
        }
        /// <summary>
        /// Switches the preview to streaming one image file through imageFileCam, with
        /// VideoCallbackVideo_NewFrame as the frame callback. It first awaits StopAllStreamAsync.
        /// If the camera still reports running after that, it is stopped again, and the call ends
        /// with black placeholders and nothing streaming.
        /// </summary>
        private async Task PlayStreamImageFile(string filePath, int newWidth, int newHeight)
        {
            // 先停止現有的串流
            await StopAllStreamAsync();

            // 開始新的串流
            if (imageFileCam != null)
            {
                if (!imageFileCam.IsRunning())
                {
                    // bStreamImage is set before StartSingle, so OSD frames go to the snapshot
                    // path from the first streamed frame.
                    bStreamImage = true;
                    imageFileCam.StartSingle(filePath, FrameCallbackFormat.Bitmap, null,
                        VideoCallbackVideo_NewFrame, 1000); // 可調整父執行緒延遲毫秒數

                    // UsrBackPath stays set after streaming stops.
                    // ProcessOSD_NewFrame_WithOwnership then uses this file as the background on
                    // the non-stream path.
                    UsrBackPath = filePath;
                    overlayImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/OSD_Clear{nProcessWidth}.png"));
                    // The file path must be absolute because the Uri is built with
                    // UriKind.Absolute.
                    backgroundImage.Source = new BitmapImage(new Uri(UsrBackPath, UriKind.Absolute));
                }
                else
                {
                    bStreamImage = false;
                    imageFileCam.Stop();
                    await Task.Delay(100);

                    backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                    overlayImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{nProcessWidth}.png"));
                }
            }
        }

        // Event handler for completion
        private void VideoFileCam_OnVideoFinished(string path)
        {
            // Only logs the finished path. Streaming flags and display state are left as they are.
            Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: 播放完畢：{path}");
        }
    }
}
