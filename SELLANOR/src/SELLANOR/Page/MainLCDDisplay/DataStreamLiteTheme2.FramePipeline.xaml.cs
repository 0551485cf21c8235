/*
 * Lays out and feeds a sensor data display and moves LCD frames to a device through a messenger.
 * Thread_FanIDxAll reads sensor names and values into four slots (A–D), shows them in TextBlocks
 * and caches them so SetCAN_Horizontal can draw the same text with GDI+. Frames reach the device
 * on two paths. Camera or desktop frames are rendered at stream size with the latest OSD snapshot
 * laid on top. OSD frames are either kept as that snapshot or blended onto the user's background
 * image. Either path stores the result in latestStreamBitmap under frameLock and sends it only
 * when the messenger queue is empty. Play requests are logged in MyLCDPlayDataList so that a 989
 * reply can apply the real background and drop stale entries.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Windows.Input;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Drawing.Imaging;
using System.Windows.Threading;
using System.Windows.Media.TextFormatting;
using HidSharp;
using static SELLANOR.Page.MainLCDDisplay.BoreasLCDMain;
using Window = System.Windows.Window;
using Application = System.Windows.Application;
using Pen = System.Drawing.Pen;
using Brush = System.Drawing.Brush;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using FontFamily = System.Windows.Media.FontFamily;
using Brushes = System.Windows.Media.Brushes;
using Graphics = System.Drawing.Graphics;
using SmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using TextRenderingHint = System.Drawing.Text.TextRenderingHint;
using Brushess = System.Drawing.Brushes;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using AForge.Video.DirectShow;
using Vortice.DXGI;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using System.Numerics;
using System.Windows.Media.Animation;
using System.Diagnostics;
using static System.Collections.Specialized.BitVector32;
using Rectangle = System.Drawing.Rectangle;
using System.Drawing.Drawing2D;
using static GarraDor.GACommonMedia;
using OpenCvSharp;
using GallaRo;
using GarraDor;
using System.Media;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataStreamLiteTheme2.xaml 的互動邏輯
    /// </summary>
    public partial class DataStreamLiteTheme2 : UserControl
    {
        /// <summary>
        /// Clamps blockCount to 1..4, so 0 becomes 1 and 7 becomes 4. It shows the first blockCount
        /// blocks and gets their rectangles from CalcRects_Horizontal, which must return at least
        /// that many entries. Each visible WPF block is placed on the preview canvas and drawn into
        /// g with the same rectangle. The text and colour come from the DTit/DDat/DUit and R/G/B
        /// fields as Thread_FanIDxAll last left them, not from the TextBlocks themselves.
        /// </summary>
        private void SetCAN_Horizontal(Graphics g, int blockCount)
        {
            // blockCount: 1~4
            blockCount = Math.Max(1, Math.Min(4, blockCount));

            // 先把 4 個 CAN_1_4 區塊的外層都顯示出來（不改 XAML）
            Data1_4.Visibility = Visibility.Visible;

            // 全部先隱藏
            B1_Data1_4A.Visibility = Visibility.Collapsed;
            B1_Data1_4B.Visibility = Visibility.Collapsed;
            B1_Data1_4C.Visibility = Visibility.Collapsed;
            B1_Data1_4D.Visibility = Visibility.Collapsed;

            // 依需求開啟
            if (blockCount >= 1) B1_Data1_4A.Visibility = Visibility.Visible;
            if (blockCount >= 2) B1_Data1_4B.Visibility = Visibility.Visible;
            if (blockCount >= 3) B1_Data1_4C.Visibility = Visibility.Visible;
            if (blockCount >= 4) B1_Data1_4D.Visibility = Visibility.Visible;

            // 左到右等分（不改畫底、不改 XAML 的 Margin/尺寸）
            var rects = CalcRects_Horizontal(blockCount);

            // The four branches are the same apart from their suffix. Each one's rectangle index
            // equals its position: A=0, B=1, C=2, D=3.
            if (blockCount >= 1)
            {
                var r = rects[0];
                PlaceOnPreviewCanvas(B1_Data1_4A, r);

                // Font sizes are read from the live XAML TextBlocks so the GDI+ drawing matches
                // what the preview shows.
                var blkA = new DataBlock(
                    DTitA, DDatA, DUitA,
                    Data1_4ATexTitle.FontSize,
                    Data1_4ATexData.FontSize,
                    Data1_4ATexDataUnit.FontSize,
                    System.Drawing.Color.FromArgb(Ra, Ga, Ba));

                DrawBlock(g, blkA, r.X, r.Y, r.Width, r.Height);
            }

            if (blockCount >= 2)
            {
                var r = rects[1];
                PlaceOnPreviewCanvas(B1_Data1_4B, r);

                var blkB = new DataBlock(
                    DTitB, DDatB, DUitB,
                    Data1_4BTexTitle.FontSize,
                    Data1_4BTexData.FontSize,
                    Data1_4BTexDataUnit.FontSize,
                    System.Drawing.Color.FromArgb(Rb, Gb, Bb));

                DrawBlock(g, blkB, r.X, r.Y, r.Width, r.Height);
            }

            if (blockCount >= 3)
            {
                var r = rects[2];
                PlaceOnPreviewCanvas(B1_Data1_4C, r);

                var blkC = new DataBlock(
                    DTitC, DDatC, DUitC,
                    Data1_4CTexTitle.FontSize,
                    Data1_4CTexData.FontSize,
                    Data1_4CTexDataUnit.FontSize,
                    System.Drawing.Color.FromArgb(Rc, Gc, Bc));

                DrawBlock(g, blkC, r.X, r.Y, r.Width, r.Height);
            }

            if (blockCount >= 4)
            {
                var r = rects[3];
                PlaceOnPreviewCanvas(B1_Data1_4D, r);

                var blkD = new DataBlock(
                    DTitD, DDatD, DUitD,
                    Data1_4DTexTitle.FontSize,
                    Data1_4DTexData.FontSize,
                    Data1_4DTexDataUnit.FontSize,
                    System.Drawing.Color.FromArgb(Rd, Gd, Bd));

                DrawBlock(g, blkD, r.X, r.Y, r.Width, r.Height);
            }
        }

        /// <summary>
        /// Names are refreshed on every call, even when CpuRun is false. Values, display text and
        /// the caches are updated only when CpuRun is true. For each slot A–D, the label comes from
        /// FindName and a [value, unit] pair from FindData, both read from usrDataSs. The slot's
        /// R/G/B is copied alongside, and all of it goes to the TextBlocks and to the fields used
        /// by SetCAN_Horizontal.
        /// </summary>
        public void Thread_FanIDxAll()
        {
            // 確保 cpuid 正確初始化
            if (cpuid == null)
            {
                Init_CpuId();
                if (cpuid == null)
                {
                    Console.WriteLine("Error: cpuid is not initialized.");
                    return;
                }
            }

            CpuName = cpuid.sENSORcpuTEM.deviceName;
            GpuName();   // GPU 名稱
            MbName = cpuid.sENSORmbTEM.deviceName;
            DriName();
            MemName();
            _FanName();
            _FanNamePWM();

            // Runs once per setting of the flag. Clearing it afterwards keeps localisation from
            // repeating on every poll.
            if (bool_UpdateUiWithLocalizedStrings)
            {
                UpdateUiWithLocalizedStrings();
                bool_UpdateUiWithLocalizedStrings = false;
            }
            if (!CpuRun)
            {
                return;
            }
            CpuValue();
            GpuValue();
            MbValue();
            DriValue();
            MemValue();
            _FanValue();
            _FanValuePWM();

            // 確保 InformationUi_List 有內容後再進行後續操作
            if (InformationUi_List.Count == 0)
            {
                if (NoteInitBool)
                {
                    NoteInitBool = false;
                    // 確保 usrDataS1 和其子對象正確初始化
                    classDisplay.usrDataS1.usrDataA.InforName = CpuName;
                    classDisplay.usrDataS1.usrDataB.InforName = GpuName1;
                    classDisplay.usrDataS1.usrDataC.InforName = GpuName1;
                    classDisplay.usrDataS1.usrDataD.InforName = MbName;
                    classDisplay.usrDataS2.usrDataA.InforName = CpuName;
                    classDisplay.usrDataS2.usrDataB.InforName = GpuName1;
                    classDisplay.usrDataS2.usrDataC.InforName = GpuName1;
                    classDisplay.usrDataS2.usrDataD.InforName = MbName;
                    classDisplay.usrDataS3.usrDataA.InforName = CpuName;
                    classDisplay.usrDataS3.usrDataB.InforName = GpuName1;
                    classDisplay.usrDataS3.usrDataC.InforName = GpuName1;
                    classDisplay.usrDataS3.usrDataD.InforName = MbName;
                    classDisplay.usrDataS4.usrDataA.InforName = CpuName;
                    classDisplay.usrDataS4.usrDataB.InforName = GpuName1;
                    classDisplay.usrDataS4.usrDataC.InforName = GpuName1;
                    classDisplay.usrDataS4.usrDataD.InforName = MbName;
                    SetUserNote(0);
                }
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    UpdateUiWithLocalizedStrings();
                }));
            }

            // 尋找匹配項目並更新值(A)
            string data1a = FindName(usrDataSs.usrDataA);
            // The result is indexed [0] for the value and [1] for the unit below, so FindData must
            // return at least two elements.
            string[] datas1a = FindData(usrDataSs.usrDataA);
            Ra = usrDataSs.usrDataA.R;
            Ga = usrDataSs.usrDataA.G;
            Ba = usrDataSs.usrDataA.B;

            // 尋找匹配項目並更新值(B)
            string data1b = FindName(usrDataSs.usrDataB);
            string[] datas1b = FindData(usrDataSs.usrDataB);
            Rb = usrDataSs.usrDataB.R;
            Gb = usrDataSs.usrDataB.G;
            Bb = usrDataSs.usrDataB.B;

            // 尋找匹配項目並更新值(C)
            string data1c = FindName(usrDataSs.usrDataC);
            string[] datas1c = FindData(usrDataSs.usrDataC);
            Rc = usrDataSs.usrDataC.R;
            Gc = usrDataSs.usrDataC.G;
            Bc = usrDataSs.usrDataC.B;

            // 尋找匹配項目並更新值(D)
            string data1d = FindName(usrDataSs.usrDataD);
            string[] datas1d = FindData(usrDataSs.usrDataD);
            Rd = usrDataSs.usrDataD.R;
            Gd = usrDataSs.usrDataD.G;
            Bd = usrDataSs.usrDataD.B;

            // 控制文本顯示(A)
            SetTextBlock(Data1_4ATexTitle, data1a, (byte)Ra, (byte)Ga, (byte)Ba);
            SetTextBlock(Data1_4ATexData, datas1a[0], (byte)Ra, (byte)Ga, (byte)Ba);
            SetTextBlock(Data1_4ATexDataUnit, datas1a[1], (byte)Ra, (byte)Ga, (byte)Ba);

            // 控制文本顯示(B)
            SetTextBlock(Data1_4BTexTitle, data1b, (byte)Rb, (byte)Gb, (byte)Bb);
            SetTextBlock(Data1_4BTexData, datas1b[0], (byte)Rb, (byte)Gb, (byte)Bb);
            SetTextBlock(Data1_4BTexDataUnit, datas1b[1], (byte)Rb, (byte)Gb, (byte)Bb);

            // 控制文本顯示(C)
            SetTextBlock(Data1_4CTexTitle, data1c, (byte)Rc, (byte)Gc, (byte)Bc);
            SetTextBlock(Data1_4CTexData, datas1c[0], (byte)Rc, (byte)Gc, (byte)Bc);
            SetTextBlock(Data1_4CTexDataUnit, datas1c[1], (byte)Rc, (byte)Gc, (byte)Bc);

            // 控制文本顯示(D)
            SetTextBlock(Data1_4DTexTitle, data1d, (byte)Rd, (byte)Gd, (byte)Bd);
            SetTextBlock(Data1_4DTexData, datas1d[0], (byte)Rd, (byte)Gd, (byte)Bd);
            SetTextBlock(Data1_4DTexDataUnit, datas1d[1], (byte)Rd, (byte)Gd, (byte)Bd);

            // These cached strings are what SetCAN_Horizontal draws. It never reads the TextBlocks
            // back.
            DTitA = data1a;
            DDatA = datas1a[0];
            DUitA = datas1a[1];

            DTitB = data1b;
            DDatB = datas1b[0];
            DUitB = datas1b[1];

            DTitC = data1c;
            DDatC = datas1c[0];
            DUitC = datas1c[1];
            DTitD = data1d;
            DDatD = datas1d[0];
            DUitD = datas1d[1];

            // Called last, after every slot's text and cache have been updated for this pass.
            SetApi();

        }

        /// <summary>
        /// Loops playback by rewinding and reassigning Source from Mp4Path, then playing. The
        /// reload uses Mp4Path, not whatever Source PerformActions last set.
        /// </summary>
        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            backgroundMediaViewer.Position = TimeSpan.Zero;
            backgroundMediaViewer.Source = new Uri(Mp4Path, UriKind.RelativeOrAbsolute);
            backgroundMediaViewer.Play();

        }

        /// <summary>
        /// Convert.ToInt32 turns a null Tag into 0 and throws FormatException for a non-numeric
        /// Tag.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            var border = (Border)sender;
            int i = Convert.ToInt32(border.Tag);
            SetOpen_Brightness_Rotation(i);
        }

        /// <summary>
        /// Forwards to the LCD main window for the current _Mode: 2 goes to AuraKKLCDMain and 1 to
        /// AuraLite2LCDMain. Any other mode does nothing. The window is looked up in
        /// Application.Current.Properties the first time it is needed and cached in a field. A
        /// missing entry leaves it null and the call is skipped. An entry of another type throws
        /// InvalidCastException.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            if (_Mode == 2)
            {
                if (auraKKLCDMain == null)
                {
                    auraKKLCDMain = (AuraKKLCDMain)Application.Current.Properties["AuraKKLCDMain"];
                }

                if (auraKKLCDMain != null)
                {
                    auraKKLCDMain.Open_Brightness_Rotation_Waiting(i);
                }

            }
            else if (_Mode == 1)
            {
                if (auraLite2LCDMain == null)
                {
                    auraLite2LCDMain = (AuraLite2LCDMain)Application.Current.Properties["AuraLite2LCDMain"];
                }

                if (auraLite2LCDMain != null)
                {
                    auraLite2LCDMain.Open_Brightness_Rotation_Waiting(i);
                }

            }
        }

        /// <summary>
        /// Maintains bNeedUpdateUI, which UpdateOsdSnapshot reads to decide whether to push OSD
        /// frames to overlayImage. It becomes true when the control goes from hidden to shown and
        /// false for the reverse.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + ": AlbumStreamTheme: VisibleChanged {0} -> {1}", e.OldValue, e.NewValue);

            bool ov, nv;
            ov = (bool)e.OldValue;
            nv = (bool)e.NewValue;
            if (ov == false && nv == true)
            {
                //如果是從隱藏到顯示
                bNeedUpdateUI = true;
            }
            else if (ov == true && nv == false)
            {
                //如果是從顯示到隱藏
                bNeedUpdateUI = false;
            }


        }
        /// <summary>
        /// 送訊息的事件處理
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            // Marshals onto the UI thread with BeginInvoke, so the caller does not wait. Code 989
            // confirms a play request and then calls SetOpen_Brightness_Rotation(4). Code 991 only
            // calls SetOpen_Brightness_Rotation(4). Code 1000 shows ReceivedMessage as a
            // brightness percentage, and 2000 shows it as a rotation in degrees.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((returncode != 1000) || (returncode != 2000))
                {
                    lProcessQueueSN = lQueueSN; // 實作進度的回傳 QueueSN
                }

                switch (returncode)
                {
                    case 989:
                        // Uses lProcessQueueSN, which was assigned from lQueueSN just above within
                        // the same callback.
                        ProcessLCDPlayCallback(lProcessQueueSN);
                        SetOpen_Brightness_Rotation(4);
                        // 印出 UniformGrid_Img 跟 UniformGrid_Mp4 這兩個子元素數量
                        Console.WriteLine("SELLANOR: Messenger_DataReceived Img " + UniformGrid_Img.Children.Count);
                        Console.WriteLine("SELLANOR: Messenger_DataReceived Mp4 " + UniformGrid_Mp4.Children.Count);

                        break;
                    case 991:
                        SetOpen_Brightness_Rotation(4);
                        break;
                    case 1000:
                        TextBright.Text = ReceivedMessage + " %";
                        break;
                    case 2000:
                        TextRotation.Text = ReceivedMessage + " °";
                        break;
                }
            }));
        }



        /// <summary>
        /// Records the send time in Unix milliseconds so ProcessLCDPlayCallback can match the
        /// device's reply by processSN and report the latency.
        /// </summary>
        public void AddMyLCDPlayData(long processSN, string fileName)
        {
            MyLCDPlayData myLCDPlayData = new MyLCDPlayData
            {
                processSN = processSN,
                fileName = fileName,
                sendTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
            MyLCDPlayDataList.Add(myLCDPlayData);
            Console.WriteLine(OEMManager.Current.APP_NAME + $": Added: ProcessSN={myLCDPlayData.processSN}, FileName={myLCDPlayData.fileName}, SendTime={myLCDPlayData.sendTime}");
        }

        /// <summary>
        /// Looks for a pending entry with processSN equal to cmdSN and treats a processSN of 0 as
        /// not found. On a match it logs the latency, applies the background through
        /// PerformActions, removes the entry, then drops entries older than 10000 ms. Example: sent
        /// at 1000 and confirmed at 1350 gives 350 ms. Another entry sent at 1000 is dropped at
        /// 12000, since 11000 &gt; 10000. Pruning happens only when a match is found.
        /// </summary>
        public void ProcessLCDPlayCallback(long cmdSN)
        {
            // 取得目前時間 (毫秒)
            long nowMilliSeconds = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // 檢查 MyLCDPlayDataList 中是否存在 processSN == LCDPlayCallback.ProcessSN 的項目
            MyLCDPlayData item = MyLCDPlayDataList.FirstOrDefault(x => x.processSN == cmdSN);
            if (item.processSN != 0)
            {
                // 計算花費的時間
                long elapsedTime = nowMilliSeconds - item.sendTime;
                Console.WriteLine(OEMManager.Current.APP_NAME + $": Elapsed Time for ProcessSN={item.processSN}: {elapsedTime} milliseconds");

                PerformActions(item);

                // 移除找到的項目
                MyLCDPlayDataList.Remove(item);

                // 移除超過10秒的項目
                var outdatedItems = MyLCDPlayDataList.Where(x => nowMilliSeconds - x.sendTime > 10000).ToList();
                foreach (var outdatedItem in outdatedItems)
                {
                    Console.WriteLine(OEMManager.Current.APP_NAME + $": Removing outdated data: ProcessSN={outdatedItem.processSN}, FileName={outdatedItem.fileName}, SendTime={outdatedItem.sendTime}");
                }
                MyLCDPlayDataList.RemoveAll(x => nowMilliSeconds - x.sendTime > 10000);
            }
        }

        private void BackgroundMediaViewer_MediaOpened(object sender, RoutedEventArgs e)
        {
            Console.WriteLine(OEMManager.Current.APP_NAME + $": PerformActions Width: {backgroundMediaViewer.NaturalVideoWidth}, Height: {backgroundMediaViewer.NaturalVideoHeight} : {backgroundMediaViewer.Source.LocalPath}");

        }

        /// <summary>
        /// Chooses by file extension, compared in lower case. A .jpg, .jpeg, .png or .bmp is
        /// resized to the LCD display size: letterboxed on black when nCropMethod is 0, cropped to
        /// fill otherwise. The video is stopped and its Source cleared so the still image shows.
        /// Any other extension is played as video behind clearImagePath. Finally, the first
        /// non-null LCD main window in the listed order gets ResetClockPosition(255).
        /// </summary>
        private void PerformActions(MyLCDPlayData data)
        {
            // Perform the desired actions based on the found item
            // 不用每張都生成 Bitmap
            // 在 BkList 按下的時候先顯示畫面
            // 這邊再顯示真正的結果
            string filePath = data.fileName;
            int newWidth = nLCDDisplayWidth;
            int newHeight = nLCDDisplayHeight;

            string ext = System.IO.Path.GetExtension(data.fileName).ToLower();
            if ((ext == ".jpg") || (ext == ".jpeg") || (ext == ".png") || (ext == ".bmp"))
            {
                byte[] resizedImage = null;
                if (nCropMethod == 0)
                {
                    resizedImage = GarraDor.GACommonMedia.ResizeImage(filePath, newWidth, newHeight, false, System.Drawing.Color.Black);
                }
                else
                {
                    resizedImage = GarraDor.GACommonMedia.ResizeAndCropImage(filePath, newWidth, newHeight, false);
                }

                backgroundMediaViewer.Stop();
                backgroundMediaViewer.Source = null;

                backgroundImage.Source = GarraDor.GACommonMedia.GetImageFromByteArray(resizedImage); // 產生正確的比例
            }
            else
            {
                // new Uri(string) without a UriKind needs an absolute path, so a relative fileName
                // throws UriFormatException here.
                Uri source = new Uri(filePath);
                backgroundImage.Source = new BitmapImage(new Uri(clearImagePath, UriKind.RelativeOrAbsolute));
                backgroundMediaViewer.Source = source;

                // Removing before adding keeps repeated calls from subscribing the loop handler
                // more than once.
                backgroundMediaViewer.MediaEnded -= backgroundMediaElement_MediaEnded;
                backgroundMediaViewer.MediaEnded += backgroundMediaElement_MediaEnded; ;
                backgroundMediaViewer.Play();

            }

            // Only the first non-null window in this chain is called, even if several are set.
            if (boreasLCDMain != null)
                boreasLCDMain.ResetClockPosition(255);
            else if(chioneLCDMain != null)
                chioneLCDMain.ResetClockPosition(255);
            else if (auraKKLCDMain != null)
                auraKKLCDMain.ResetClockPosition(255);
            else if (auraLite2LCDMain != null)
                auraLite2LCDMain.ResetClockPosition(255);
            else if (atlasLCDMain != null)
                atlasLCDMain.ResetClockPosition(255);
            else if (chioneLCD4Main != null)
                chioneLCD4Main.ResetClockPosition(255);
            else if (chioneLCD5Main != null)
                chioneLCD5Main.ResetClockPosition(255);
            else if (chioneLCD6Main != null)
                chioneLCD6Main.ResetClockPosition(255);
            else if (chioneLCD2Main != null)
                chioneLCD2Main.ResetClockPosition(255);

        }

        /// <summary>
        /// Gives the tile whose Tag matches s state 2 and every other tagged tile state 1, in both
        /// grids, after first resetting radioButtonOd to state 1. The match is case-insensitive and
        /// ignores surrounding whitespace. Tiles without a Tag are left alone. s must not be null
        /// when any tile has a Tag, or Trim throws.
        /// </summary>
        public void BkListIsChecked(String s)
        {
            if (radioButtonOd != null)
                SetTileLockState(radioButtonOd, 1);

            // 迴圈 UniformGrid_Img 的子元素
            foreach (var childElement in UniformGrid_Img.Children)
            {
                // 確認子元素是否為 RadioButton
                if (childElement is RadioButton radioButton)
                {
                    if (radioButton.Tag != null)
                    {
                        if (radioButton.Tag.ToString().Trim().Equals(s.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            Console.WriteLine($"UniformGrid_Img {radioButton.Tag} same as(1)");
                            SetTileLockState(radioButton, 2);
                        }
                        else if (radioButton.Tag.ToString().Equals(s, StringComparison.OrdinalIgnoreCase))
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
            }

            foreach (var childElement in UniformGrid_Mp4.Children)
            {
                // 確認子元素是否為 RadioButton
                if (childElement is RadioButton radioButton)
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
        /// Stretches osd over the whole video frame, changing video in place. SourceOver lets
        /// transparent OSD pixels keep the video visible. Nothing happens if either bitmap is null.
        /// </summary>
        private void MergeVideoAndOsdInPlace(System.Drawing.Bitmap video, System.Drawing.Bitmap osd)
        {
            if (video == null || osd == null) return;

            using (var g = System.Drawing.Graphics.FromImage(video))
            {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;

                // 假設 OSD 已是與影片等比例，直接以等比例方式繪製
                g.DrawImage(osd, 0, 0, video.Width, video.Height);
            }
        }

        /// <summary>
        /// Works on a clone of the incoming frame, so the caller keeps ownership of bitmap. Under
        /// frameLock it disposes the previous latestStreamBitmap and renders at stream size
        /// (nLCDStreamWidth × nLCDStreamHeight). It lays the OSD snapshot on top and stores the
        /// result. When the messenger is connected, streaming is on and the queue is empty, it
        /// sends the frame. Frames that arrive while one is still queued are not sent.
        /// </summary>
        private void VideoCallbackVideo_NewFrame(object sender, System.Drawing.Bitmap bitmap)
        {
            Stopwatch totalSw = Stopwatch.StartNew();  // 來自 using System.Diagnostics;
            try
            {
                lock (frameLock)
                {
                    // 釋放先前的影像
                    latestStreamBitmap?.Dispose();

                    // The clone is disposed when the using block ends. renderedFrame is a separate
                    // bitmap returned by RenderFrameForLcdDesktop, so it outlives the clone.
                    using (var original = (System.Drawing.Bitmap)bitmap.Clone())
                    {
                        // ------------------------------------------------------------
                        // (1) 計算「原始影像 → RenderFrameForLcd」的耗時
                        Stopwatch swRender = Stopwatch.StartNew();
                        var renderedFrame = RenderFrameForLcdDesktop(
                            original,
                            nLCDStreamWidth,
                            nLCDStreamHeight,
                            _videoScaleMode);

                        swRender.Stop();
                        var renderTime = swRender.ElapsedMilliseconds;
                        // ------------------------------------------------------------

                        // (b) 從 nowOSDBitmap 讀取最新 OSD
                        System.Drawing.Bitmap currentOsd = null;
                        Stopwatch swCloneOsd = Stopwatch.StartNew();
                        // Cloning under osdLock gives this frame its own copy, so
                        // UpdateOsdSnapshot can replace and dispose nowOSDBitmap at the same time.
                        // Locks are taken in the order frameLock then osdLock. Any path that takes
                        // both must use the same order.
                        lock (osdLock)
                        {
                            if (nowOSDBitmap != null)
                                currentOsd = (System.Drawing.Bitmap)nowOSDBitmap.Clone();
                        }
                        swCloneOsd.Stop();
                        var cloneOsdTime = swCloneOsd.ElapsedMilliseconds;
                        // ------------------------------------------------------------

                        // 檢查是否真的有 OSD => 進行疊加
                        if (currentOsd != null)
                        {
                            Stopwatch swMerge = Stopwatch.StartNew();
                            // 如果有額外縮放，可在此方法內部處理，或在外面先行調整
                            MergeVideoAndOsdInPlace(renderedFrame, currentOsd);
                            swMerge.Stop();
                            var mergeTime = swMerge.ElapsedMilliseconds;

                            currentOsd.Dispose();
                        }
                        // ------------------------------------------------------------

                        // 更新 latestStreamBitmap
                        latestStreamBitmap = renderedFrame;

                        // 如果要即時串流到硬體裝置，可再發送 bitmap 給設備
                        if (_messenger != null && _messenger.Status())
                        {
                            if (bStreamVideo || bStreamImage)
                            {


                                // 計算 「SendRealTimeDataBitmapBuf」 的耗時
                                Stopwatch swSend = Stopwatch.StartNew();
                                // At most one frame waits in the messenger queue. Frames beyond
                                // that are not sent, which keeps latency from building up.
                                if (_messenger.GetQueueCount() < 1)
                                {
                                    // 轉成某格式 (JPEG/PNG) 後，再把資料塞到 _messenger.SendRealTimeDataBitmapBuf()
                                    // 此步驟若很耗時，自行決定要不要一起測
                                    GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(renderedFrame, nLCDJpegQuality);

                                    var convertTime = swRender.ElapsedMilliseconds;

                                    swRender.Restart();
                                    try
                                    {
                                        // Send exceptions are swallowed. When one occurs,
                                        // lCurrentQueueSN keeps its previous value.
                                        lCurrentQueueSN = _messenger.SendRealTimeDataBitmapBuf(renderedFrame);
                                    }
                                    catch
                                    {

                                    }

                                    swSend.Stop();
                                    var sendTime = swSend.ElapsedMilliseconds;
                                }
                                else
                                {
                                    swSend.Stop();
                                }
                            }

                        }

                    }
                }
            }
            finally
            {
                totalSw.Stop();
            }
        }
        // 這個方法只處理 OSD 疊加+Snapshot，不做後續縮放
        private void UpdateOsdSnapshot(System.Drawing.Bitmap newOsdFrame)
        {
            if (newOsdFrame == null) return;

            // 1. 存到 nowOSDBitmap, 讓下一個影片幀可疊加
            lock (osdLock)
            {
                nowOSDBitmap?.Dispose();
                nowOSDBitmap = (System.Drawing.Bitmap)newOsdFrame.Clone();
            }

            if (bNeedUpdateUI)
            {
                // 2. 如果要更新 UI，就先 Clone 好 bitmap
                System.Drawing.Bitmap uiBitmap = (System.Drawing.Bitmap)newOsdFrame.Clone();

                // 3. 在 UI 執行緒顯示
                this.Dispatcher.Invoke(() =>
                {
                    overlayImage.Source = GarraDor.GACommonMedia.ToBitmapImage(uiBitmap);
                    // Source 會用到該位圖流，用完再 Dispose
                    uiBitmap.Dispose();
                });
            }
        }

        /// <summary>
        /// Takes ownership of bitmap. While streaming video or an image, UpdateOsdSnapshot keeps
        /// only clones, so finally disposes the original. Otherwise ownership passes to
        /// UpdateOSD_And_BackgroundImageFile_WithOwnership and the local is nulled. The OSD frame
        /// counter and stopwatch run only when neither streaming flag is set. The stopwatch
        /// restarts once at least 1000 ms have passed.
        /// </summary>
        private void ProcessOSD_NewFrame_WithOwnership(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null) return;

            try
            {
                if (bStreamVideo || bStreamImage)
                {
                    //// 只做 OSD 疊加+存 Snapshot，跳過後續
                    //// 會影響攝影機在更新背景時的效能
                    UpdateOsdSnapshot(bitmap);
                }
                else
                {
                    UpdateOSD_And_BackgroundImageFile_WithOwnership(bitmap, UsrBackPath, nLCDDisplayWidth, nLCDDisplayHeight);
                    bitmap = null;//記得調為 null，以免被 finally dispose
                }


                if (!bStreamVideo && !bStreamImage)
                {
                    // 每次進來即為一幀
                    if (!_osdFpsWatch.IsRunning)
                    {
                        _osdFpsWatch.Start();
                    }
                    _osdFrameCount++;

                    long elapsedMs = _osdFpsWatch.ElapsedMilliseconds;
                    if (elapsedMs >= 1000)
                    {
                        double fps = (_osdFrameCount * 1000.0) / elapsedMs;

                        _osdFpsWatch.Restart();
                    }
                }
            }
            finally
            {
                // process中 new 的 Bitmap 需要在最後釋放
                bitmap?.Dispose();
            }
        }

        /// <summary>
        /// Takes ownership of osdBitmap. If filePath has an image extension, the background is
        /// resized and cropped to the display size and the OSD is blended onto it at 0.85 opacity.
        /// Otherwise, including video backgrounds, the OSD is cloned as it is. The result passes to
        /// VideoCallbackOSD_NewFrame_WithOwnership. osdBitmap and bgImage are always disposed here.
        /// finalImage is disposed only if that handoff was not reached.
        /// </summary>
        private void UpdateOSD_And_BackgroundImageFile_WithOwnership(
            System.Drawing.Bitmap osdBitmap,
            string filePath,
            int newWidth,
            int newHeight)
        {
            if (osdBitmap == null) return;
            System.Drawing.Bitmap finalImage = null;
            System.Drawing.Bitmap bgImage = null;
            try
            {
                // (1) 取得背景圖片Bytes（或直接從檔案 load 也行）
                byte[] resizedImage = null;
                // The ?? "" is needed because Path.GetExtension(null) returns null, and ToLower
                // would then throw.
                string ext = System.IO.Path.GetExtension(filePath ?? "").ToLower();

                // 如果檔案存在再做 ResizeAndCropImage
                if (!string.IsNullOrEmpty(filePath))
                {
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                    {
                        resizedImage = GarraDor.GACommonMedia.ResizeAndCropImage(
                            filePath, newWidth, newHeight, false);
                    }
                }

                // (2) 若有背景資料，就把 OSD 疊在背景上，否則直接用 OSD
                
                if (resizedImage != null)
                {
                    // bgImage is drawn only inside this using block, while its source stream is
                    // still open, which GDI+ requires for stream-backed bitmaps. It is disposed
                    // later in finally.
                    using (MemoryStream ms = new MemoryStream(resizedImage))
                    {
                        // 1. 載入背景圖
                        bgImage = new System.Drawing.Bitmap(ms);

                        // 2. 疊加 OSD
                        finalImage = CombineOSDOnBackground(bgImage, osdBitmap, 0.85f);
                    }
                }
                else
                {
                    finalImage = (System.Drawing.Bitmap)osdBitmap.Clone();
                }



                // 4. 後續可把 finalImage 再丟進顯示或串流
                VideoCallbackOSD_NewFrame_WithOwnership(finalImage);
                finalImage = null;//記得調為 null，以免被 finally dispose
            }
            finally
            {
                // 3. 釋放本方法中 new 出來的所有 Bitmap
                osdBitmap.Dispose();      // <-- 這邊要看你是否是 nowOSDBitmap 的拷貝，請視叫用需求決定
                bgImage?.Dispose();        // 背景
                finalImage?.Dispose();     // 最終
            }
        }

        /// <summary>
        /// Returns a new 32bpp premultiplied bitmap the size of the background, which the caller
        /// owns. The background is drawn first. The OSD is then stretched to the same size with a
        /// ColorMatrix whose Matrix33 scales each pixel's alpha by opacity. Example at 0.85: alpha
        /// 255 becomes about 217 and alpha 128 about 109, so the background shows through even
        /// opaque OSD areas.
        /// </summary>
        private System.Drawing.Bitmap CombineOSDOnBackground(System.Drawing.Bitmap bgBitmap, System.Drawing.Bitmap osdBitmap, float opacity)
        {
            // 着色器
            System.Drawing.Bitmap combinedBitmap = new System.Drawing.Bitmap(bgBitmap.Width, bgBitmap.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(combinedBitmap))
            {
                // 绘制背景
                g.DrawImage(bgBitmap, 0, 0, bgBitmap.Width, bgBitmap.Height);

                // 设置矩阵用于调节透明度
                System.Drawing.Imaging.ColorMatrix colorMatrix = new System.Drawing.Imaging.ColorMatrix
                {
                    Matrix33 = opacity
                };

                // 创建ImageAttributes并设置ColorMatrix
                System.Drawing.Imaging.ImageAttributes imageAttributes = new System.Drawing.Imaging.ImageAttributes();
                imageAttributes.SetColorMatrix(colorMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);

                // 应用透明度
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bgBitmap.Width, bgBitmap.Height);
                g.DrawImage(osdBitmap, rect, 0, 0, osdBitmap.Width, osdBitmap.Height, System.Drawing.GraphicsUnit.Pixel, imageAttributes);
            }

            return combinedBitmap;
        }

        /// <summary>
        /// Takes ownership of bitmap and nulls the parameter so it is released only through
        /// outputBitmap in finally. Under frameLock the frame is rendered at display size
        /// (nLCDDisplayWidth × nLCDDisplayHeight) with RenderFrameForLcd and stored as
        /// latestStreamBitmap. A clone is made for sending, so the send runs outside the lock,
        /// unlike the video path. Both outputBitmap and the clone are disposed in finally, whether
        /// or not the send happens.
        /// </summary>
        private void VideoCallbackOSD_NewFrame_WithOwnership(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null) return;
            System.Drawing.Bitmap outputBitmap = bitmap;
            // null! only silences nullable warnings. The real value is assigned inside the lock.
            System.Drawing.Bitmap clonedBitmap = null!;    // for HID 用的影像
            bitmap = null!; //記得調為 null，以免被 finally dispose
            try
            {   
                lock (frameLock)
                {
                    // a) OSD 影象：等比例縮放 + 黑邊
                    Stopwatch swRender = Stopwatch.StartNew();

                    // Disposing the previous frame under frameLock keeps the video path from using
                    // it while it is released.
                    latestStreamBitmap?.Dispose();
                    latestStreamBitmap = RenderFrameForLcd(outputBitmap, nLCDDisplayWidth, nLCDDisplayHeight, _videoScaleMode); //新的影像

                    swRender.Stop();
                    var renderTime = swRender.ElapsedMilliseconds;

                    // 複製影像
                    clonedBitmap = (System.Drawing.Bitmap)latestStreamBitmap.Clone();
                }

                // (3) 發送到硬體裝置
                if (_messenger != null && _messenger.Status())
                {
                    if (_messenger.GetQueueCount() < 1)
                    {

                        // The JPEG buffer made here is not used; the send below takes the bitmap.
                        GarraDor.GACommonMedia.ConvertBitmapToJpgBuffer(clonedBitmap, nLCDJpegQuality);
                        try
                        {
                            lCurrentQueueSN = _messenger.SendRealTimeDataBitmapBuf(clonedBitmap);
                        }
                        catch (Exception ex)
                        {
                            // 記錄錯誤或做後續處理
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in VideoCallbackOSD_NewFrame: " + e.Message);
            }
            finally
            {
                // 1. outputBitmap 一定要 Dispose
                outputBitmap?.Dispose();

                // 2. clonedBitmap 離開函式後一定要自行 Dispose
                clonedBitmap?.Dispose();
            }

        }

        /// <summary>
        /// Reuses one canvas and its Graphics across frames and recreates them only when the target
        /// size changes. The Graphics is disposed before its bitmap. SourceCopy makes each draw
        /// overwrite pixels, alpha included, instead of blending.
        /// </summary>
        private void EnsureDesktopCanvas(int targetW, int targetH)
        {
            if (_desktopCanvas == null || _desktopCanvas.Width != targetW || _desktopCanvas.Height != targetH)
            {
                _desktopG?.Dispose();
                _desktopCanvas?.Dispose();

                _desktopCanvas = new System.Drawing.Bitmap(targetW, targetH);
                _desktopG = System.Drawing.Graphics.FromImage(_desktopCanvas);

                _desktopG.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;  // 桌面
                _desktopG.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                _desktopG.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;          // 桌面
                _desktopG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;  // 桌面
                _desktopG.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;   // 桌面
            }
        }

        /// <summary>
        /// Renders into the shared desktop canvas and returns a clone, so the caller owns an
        /// independent bitmap while the canvas is reused on the next frame. The shown caller holds
        /// frameLock, which serialises use of the canvas. The canvas is cleared to black first, so
        /// any area the image does not cover stays black.
        /// </summary>
        private System.Drawing.Bitmap RenderFrameForLcdDesktop(
            System.Drawing.Bitmap originalBitmap,
            int targetW,
            int targetH,
            VideoScaleMode mode)
        {
            int origW = originalBitmap.Width;
            int origH = originalBitmap.Height;

            EnsureDesktopCanvas(targetW, targetH);

            // 表情：黑底
            _desktopG.Clear(System.Drawing.Color.Black);

            switch (mode)
            {
                case VideoScaleMode.FillCrop:
                    // The (left, top, right, bottom) source rectangle from GetCenteredMaxRatioArea
                    // is stretched over the whole target. Anything outside that rectangle is cut
                    // off.
                    var (left, top, right, bottom) = GarraDor.GACommonMedia.GetCenteredMaxRatioArea(
                        origW, origH, targetW, targetH);

                    int srcW = right - left;
                    int srcH = bottom - top;

                    var srcRect = new Rectangle(left, top, srcW, srcH);
                    var dstRect = new Rectangle(0, 0, targetW, targetH);

                    _desktopG.DrawImage(
                        originalBitmap,
                        dstRect,
                        srcRect,
                        GraphicsUnit.Pixel
                    );
                    break;

                // Small sources keep their native size and are centred. Example: 320×240 into
                // 480×480 draws at (80,120). Larger ones shrink to fit. Example: 1920×1080 has
                // ratio about 1.78, which exceeds 1, so it becomes 480×(int)(480/1.78)=270, placed
                // at y=(480−270)/2=105.
                case VideoScaleMode.FitNoUpscale:
                    int scaledW;
                    int scaledH;
                    if (origW <= targetW && origH <= targetH)
                    {
                        scaledW = origW;
                        scaledH = origH;
                    }
                    else
                    {
                        float ratioOrig = (float)origW / origH;
                        float ratioTarget = (float)targetW / targetH;
                        if (ratioOrig > ratioTarget)
                        {
                            scaledW = targetW;
                            scaledH = (int)(scaledW / ratioOrig);
                        }
                        else
                        {
                            scaledH = targetH;
                            scaledW = (int)(scaledH * ratioOrig);
                        }
                    }
                    int pasteX = (targetW - scaledW) / 2;
                    int pasteY = (targetH - scaledH) / 2;
                    _desktopG.DrawImage(
                        originalBitmap,
                        pasteX,
                        pasteY,
                        scaledW,
                        scaledH
                    );
                    break;

                // Always scales to fit the target, enlarging small sources too. Unknown modes use
                // this case. Example: 320×240 into 480×480 has ratio 1.33, which exceeds 1, so it
                // becomes 480×360 at (0,60), with black bars above and below.
                case VideoScaleMode.Fit:
                default:
                    float ratioOrig2 = (float)origW / origH;
                    float ratioTarget2 = (float)targetW / targetH;
                    int scW;
                    int scH;
                    if (ratioOrig2 > ratioTarget2)
                    {
                        scW = targetW;
                        scH = (int)(scW / ratioOrig2);
                    }
                    else
                    {
                        scH = targetH;
                        scW = (int)(scH * ratioOrig2);
                    }
                    int px = (targetW - scW) / 2;
                    int py = (targetH - scH) / 2;
                    _desktopG.DrawImage(
                        originalBitmap,
                        px,
                        py,
                        scW,
                        scH
                    );
                    break;
            }

            // The clone is what callers receive. The canvas itself is never handed out.
            return (System.Drawing.Bitmap)_desktopCanvas.Clone();
        }


    }
}
