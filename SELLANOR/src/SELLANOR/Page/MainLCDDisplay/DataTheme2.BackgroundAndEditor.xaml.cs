/*
 * Drives the background and layout editor of a data-theme LCD page: it seeds default slot
 * settings, switches which layout frame is visible, edits the colour and sensor of the selected
 * slot, and imports, converts and sends pictures or MP4 clips to the device. Media enters through
 * OpenFile_Back (file dialog, size check, ConvertDialog, copy into the local image or video
 * folder, new tile) and is later pushed by PlayBGFile, which resizes or reads the file and hands
 * the bytes to the serial messenger. SetOpen_Brightness_Rotation forwards action codes to
 * whichever main window matches _Style, with 3 sent before a send or conversion and 4 when the
 * import dialog ends. Slot edits go into usrDataSs and classDisplay, which Button_MouseDownInfor
 * writes out as JSON through FileWrite. The colour handlers unhook and rehook slider events so
 * that programmatic value changes do not loop back into SetLcdColor.
 */
using GallaRo;
using GarraDor;
using DalsaVio;
using Newtonsoft.Json;
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELLANOR.Class;
using SELLANOR.Common;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataTheme2 : UserControl
    {
        /// <summary>
        /// Replaces classDisplay with a fresh object whose four slot sets usrDataS1 to usrDataS4
        /// get the same preset: sort 1, the default wallpaper in the current image folder, and four
        /// readouts A to D, each with its own title, device and sensor numbers and RGB colour.
        /// Infor_No is stored on the new object, and SetUserNote(0) runs only after all four sets
        /// exist, so it sees complete data. Edits held in the earlier object are not carried over.
        /// </summary>
        public void NoteInit(int Infor_No = 1)
        {
            NoteInitBool = true;
            classDisplay = new ClassDisplay();
            classDisplay.Infor_No = Infor_No;
            classDisplay.usrDataS1 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255 },
                usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0 },
                usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0 },
                usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255 }
            };

            // Same preset as the first set, but built from new UsrData objects, so editing a slot
            // in one set does not change the others.
            classDisplay.usrDataS2 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255 },
                usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0 },
                usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0 },
                usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255 }
            };

            classDisplay.usrDataS3 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255 },
                usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0 },
                usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0 },
                usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255 }
            };

            classDisplay.usrDataS4 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255 },
                usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0 },
                usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0 },
                usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255 }
            };
            SetUserNote(0);
        }
        /// <summary>
        /// Restarts the theme after the system resumes, always on the UI thread. When called from
        /// another thread it re-enters itself through Dispatcher.Invoke, which blocks the caller
        /// until the restart finishes, and then returns so the body does not run twice.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(SerialMessenger messenger, int Infor_No = 1)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    ReturnFromAPM_RESUMEAUTOMATIC(messenger, Infor_No);
                }));
                return;
            }
            // 開始安全地停止和啟動主題操作           
            StopTheme();
            // StopTheme runs first, so StartTheme begins from a stopped state with the messenger
            // passed in.
            StartTheme(messenger, Infor_No);
        }
        /// <summary>
        /// Sends one background file to the device and reports whether it was queued. It returns
        /// false when the file is missing, the messenger is null or Status() is false, the
        /// extension is neither a supported picture nor .mp4, the resized buffer is null, the clip
        /// is larger than MaxPlayVideoFileSize, or any exception is thrown. On success the queue
        /// serial number from SendBGDataBuf is kept in lCurrentQueueSN and recorded with the file
        /// name through AddMyLCDPlayData.
        /// </summary>
        public bool PlayBGFile(string fileName, int newWidth, int newHeight)
        {
            //必須調整為272x480
            if (_Style == 2)
            {
                // For _Style 2 the width is forced to 272 whatever the caller passed; the height
                // is kept, so a height of 480 gives a 272 by 480 frame.
                newWidth = 272;
            }
            if (!File.Exists(fileName))
            {
                return false;
            }
            if (_messenger != null && _messenger.Status())
            {
                try
                {
                    string stringExtension = System.IO.Path.GetExtension(fileName).ToLower();
                    // The match runs after ToLower, so ".JPG" and ".jpg" both take this path.
                    if (stringExtension == ".jpg" || stringExtension == ".jpeg" || stringExtension == ".png" || stringExtension == ".bmp")
                    {

                        byte[] resizedImageBuffer = null;
                        // nCropMethod 0 fits the whole picture into the target size with black
                        // filling the rest; any other value resizes and crops so the frame is
                        // filled.
                        if (nCropMethod == 0)
                        {
                            resizedImageBuffer = GACommonMedia.ResizeImage(fileName, newWidth, newHeight, false, System.Drawing.Color.Black);
                        }
                        else
                        {
                            resizedImageBuffer = GACommonMedia.ResizeAndCropImage(fileName, newWidth, newHeight);
                        }

                        if (resizedImageBuffer != null)
                        {
                            // The on-screen picture and the video preview are cleared and the
                            // player stopped before the new background is sent, so the old preview
                            // does not keep playing.
                            backgroundImage.Source = null;
                            backgroundMediaViewer.Stop();
                            backgroundMediaViewer.Source = null;


                            BitmapImage bitmap = new BitmapImage();
                            using (MemoryStream ms = new MemoryStream(resizedImageBuffer))
                            {
                                // 確保記憶體流從頭開始讀取
                                ms.Position = 0;
                                bitmap.BeginInit();
                                // 設置 CreateOptions 來繞過 ICC 顏色設置檢查
                                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.UriSource = null;  // 確保不使用 UriSource
                                bitmap.StreamSource = ms; // 直接使用記憶體流
                                bitmap.EndInit();
                                bitmap.Freeze();
                            }


                            SetOpen_Brightness_Rotation(3);
                            // The resized bytes, not the original file, are queued; false marks
                            // the buffer as a picture.
                            lCurrentQueueSN = _messenger.SendBGDataBuf(resizedImageBuffer, false, 0, 0, 0);
                            AddMyLCDPlayData(lCurrentQueueSN, fileName);
                            return true;
                        }
                    }

                    if (stringExtension == ".mp4")
                    {
                        // The size check uses the file length before any reading, so an oversized
                        // clip is rejected without being loaded into memory.
                        long nFileSize = new FileInfo(fileName).Length;
                        if (nFileSize > MaxPlayVideoFileSize)
                        {
                            Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB): {fileName} ({nFileSize / 1024 / 1024} MB)");
                            return false;
                        }
                        backgroundImage.Source = null;
                        backgroundMediaViewer.Stop();
                        backgroundMediaViewer.Source = null;

                        // Mp4Path is kept for backgroundMediaElement_MediaEnded, which reloads the
                        // clip from this path each time it loops.
                        Mp4Path = fileName;
                        using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                        {
                            long fileLength = file.Length;
                            // nTotalSendCount counts whole kilobytes rounded down: a
                            // 5,000,000-byte file gives 4,882.
                            nTotalSendCount = Convert.ToInt32(fileLength / 1024);
                            // The whole clip is held in memory as one array and passed to
                            // SendBGDataBuf with true, marking it as video.
                            byte[] fileData = new byte[fileLength];
                            file.Read(fileData, 0, fileData.Length);
                            SetOpen_Brightness_Rotation(3);
                            lCurrentQueueSN = _messenger.SendBGDataBuf(fileData, true, 0, 0, 0);
                            AddMyLCDPlayData(lCurrentQueueSN, fileName);
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure while resizing, reading or sending becomes a plain false with
                    // nothing logged.
                    return false;
                }

            }
            return false;
        }
        #region [BackProcess]
        /// <summary>
        /// Dispatches a numeric command. Values 5 to 9 drive the CpuId worker (start, pause,
        /// resume, stop, log thread state) and return at once, leaving TestStackPanel untouched;
        /// values above 9 also return without doing anything. Values up to 4, including zero and
        /// negatives, disable TestStackPanel, may reset the background fields and then call
        /// Init_CpuId.
        /// </summary>
        public void SetBkAPI(int no)
        {

            if (no > 4)
            {
                if (no == 5)
                {
                    CpuId_Start();
                }
                if (no == 6)
                {
                    Console.WriteLine("Pause =====");
                    CpuId_Pause();
                }
                if (no == 7)
                {
                    CpuId_Resume();
                }
                if (no == 8)
                {
                    Console.WriteLine("Stop =====");
                    CpuId_Stop();
                }
                if (no == 9)
                {
                    // Prints the thread state both by name and as its integer value.
                    Console.WriteLine($"Cthread.ThreadState {Cthread.ThreadState} {(int)Cthread.ThreadState}");
                }
                return;
            }
            TestStackPanel.IsEnabled = false;
            // Cases 1 through 4 all finish with UsrBackSort 1, the default wallpaper in the
            // current image folder and ApiNo 11; case 0 and values with no case leave those fields
            // as they were.
            switch (no)
            {
                case 1:
                    UsrBackSort = 1;
                    UsrBackPath = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
                    ApiNo = 11;
                    break;
                case 2:
                    UsrBackSort = 1;
                    UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
                    ApiNo = 11;
                    break;
                case 3:
                    UsrBackSort = 2;
                    UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
                    ApiNo = 21;

                    UsrBackSort = 1;
                    UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
                    ApiNo = 11;
                    break;
                case 4:
                    UsrBackSort = 2;
                    UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
                    ApiNo = 21;

                    UsrBackSort = 1;
                    UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
                    ApiNo = 11;
                    break;
                case 0:
                    break;
            }
            Init_CpuId();
        }
        #endregion Methods
        #region [FileReadWrite]
        /// <summary>
        /// Reads a JSON file into T. A missing file gives null; invalid JSON or a read error inside
        /// the try also gives null without a log, while an exception from opening the file is not
        /// caught and reaches the caller.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            // Validate
            if (!File.Exists(file))
            {
                return default;
            }
            // Validate
            using (FileStream stream = File.OpenRead(file))
            using (StreamReader reader = new StreamReader(stream))
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
                catch (Exception) { }
            }
            return default;
        }
        /// <summary>
        /// Writes data as JSON, with File.Create replacing any existing file. It returns true
        /// whenever it completes; an IO or serialisation exception goes to the caller rather than
        /// producing false.
        /// </summary>
        public bool FileWrite<T>(string file, T data) where T : class
        {
            // Create
            using (FileStream stream = File.Create(file))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.Write(JsonConvert.SerializeObject(data));
            }
            return true;
        }
        #endregion
        #region [SetLCD]
        /// <summary>
        /// Shows one layout frame and selects which slot the editor works on. Every call hides all
        /// five slot frames first; the picture frame is hidden only when i is greater than 1 and
        /// shown again for 0. Mode 1 picks a layout by DataTheme_No: 1 leads to SetLCD(44), larger
        /// values to SetLCD(411), and zero or less leaves every slot frame hidden. Modes 44 and 411
        /// to 414 set LcdInfor to the slot number 1 to 4 and load that slot's readout into the
        /// editor through SetInforNo.
        /// </summary>
        public void SetLCD(int i)
        {
            if (i > 1)
            {
                GridFrameLCD_Img.Visibility = Visibility.Hidden; // 暂时隐藏第一层
            }
            GridFrameLCD_4_4.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4A.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4B.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4C.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4D.Visibility = Visibility.Hidden;
            switch (i)
            {
                case 0:
                    GridFrameLCD_Img.Visibility = Visibility.Visible;
                    break;
                case 1:
                    // Example: SetLCD(1) with DataTheme_No 2 calls SetLCD(411), which hides the
                    // picture frame because 411 is above 1, shows frame A and sets LcdInfor to 1.
                    if (DataTheme_No == 1)
                    {
                        SetLCD(44);
                    }
                    if (DataTheme_No > 1)
                    {
                        SetLCD(411);
                    }
                    break;
                case 44:
                    GridFrameLCD_4_4.Visibility = Visibility.Visible;
                    // The full four-slot layout (44) and frame A (411) both edit slot A.
                    LcdInfor = 1;
                    SetInforNo(usrDataSs.usrDataA);
                    break;
                case 411:
                    GridFrameLCD_1_4A.Visibility = Visibility.Visible;
                    LcdInfor = 1;
                    SetInforNo(usrDataSs.usrDataA);
                    break;
                case 412:
                    GridFrameLCD_1_4B.Visibility = Visibility.Visible;
                    LcdInfor = 2;
                    SetInforNo(usrDataSs.usrDataB);
                    break;
                case 413:
                    GridFrameLCD_1_4C.Visibility = Visibility.Visible;
                    LcdInfor = 3;
                    SetInforNo(usrDataSs.usrDataC);
                    break;
                case 414:
                    GridFrameLCD_1_4D.Visibility = Visibility.Visible;
                    LcdInfor = 4;
                    SetInforNo(usrDataSs.usrDataD);
                    break;
            }
            Console.WriteLine(string.Format("SetLCD {0}", i));
            Console.WriteLine(string.Format("SetLCD Infor_No {0}", DataTheme_No));
            Console.WriteLine(string.Format("SetLCD LcdInfor {0}", LcdInfor));
        }
        /// <summary>
        /// Clicking the four-slot frame always selects slot A through mode 44.
        /// </summary>
        private void MouseDown_GridFrameLCD_4_4(object sender, MouseButtonEventArgs e)
        {
            SetLCD(44);
        }
        /// <summary>
        /// The Grid's Tag carries the SetLCD mode, 411 to 414 for slots A to D.
        /// </summary>
        private void MouseDown_GridFrameLCD_1_4(object sender, MouseButtonEventArgs e)
        {
            int nClick = Convert.ToInt32(((Grid)sender).Tag);
            SetLCD(nClick);
        }
        /// <summary>
        /// Switches layout when a tab is pressed. Pressing the tab already stored in tabItem does
        /// nothing, so repeat clicks do not reset the selected slot. The tab's Tag is the SetLCD
        /// mode, and tab 0 also rebuilds the picture and video thumbnail lists.
        /// </summary>
        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine($"TabItem_PreviewMouseDown Img {UniformGrid_Img.Children.Count}");
            Console.WriteLine($"TabItem_PreviewMouseDown Mp4 {UniformGrid_Mp4.Children.Count}");
            if (tabItem == (TabItem)sender)
            {
                return;
            }
            tabItem = (TabItem)sender;
            int nClick = Convert.ToInt32(((TabItem)sender).Tag);
            SetLCD(nClick);
            if (nClick == 0)
            {
                FindPage_Img();
                FindPage_Mp4();
            }
            Console.WriteLine($"TabItem_PreviewMouseDown Success");
        }
        /// <summary>
        /// Fills both thumbnail grids; the picture list is built only while imageFiles is still
        /// empty.
        /// </summary>
        private void BackgroundInit()
        {
            FindPage_Img();
            FindPage_Mp4();
        }
        #endregion
        #region [BackGroundMgr]
        /// <summary>
        /// Creates the folder when absent and logs whether it was created or already existed;
        /// errors are logged and swallowed, so the caller cannot tell that the folder is still
        /// missing.
        /// </summary>
        static public void EnsureDirectoryExists(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    Console.WriteLine("目錄 " + path + " 建立.");
                }
                else
                {
                    Console.WriteLine("目錄 " + path + " 已存在.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("無法建立目錄 " + path + ". 錯誤: " + ex.Message);
            }
        }
        /// <summary>
        /// Rebuilds video thumbnails from the current video folder into the current video
        /// collection and cache.
        /// </summary>
        private void VideoThumbnailList()
        {
            StartCreateVideoThumbnailList(_VideoPath_now, _LcdUIVideoCollection_now, _LcdUIVideoCache_now);
        }
        public void FindPage_Mp4()
        {
            VideoThumbnailList();
        }
        /// <summary>
        /// Builds the picture thumbnails once: when imageFiles already holds any entry the method
        /// returns before scanning, so later calls reuse the existing list. The build time is
        /// logged in milliseconds.
        /// </summary>
        public void FindPage_Img()
        {
            if (imageFiles.Length > 0) return;

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);


            stopwatch.Stop();
            Console.WriteLine($"Data:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
        }
        /// <summary>
        /// Only logs the child counts of both thumbnail grids.
        /// </summary>
        private void TabItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine($"TabItem_MouseDown Img {UniformGrid_Img.Children.Count}");
            Console.WriteLine($"TabItem_MouseDown Mp4 {UniformGrid_Mp4.Children.Count}");
        }
        /// <summary>
        /// Polls the preview player and restarts it from zero once its position reaches the clip
        /// length; while the length is not yet known (HasTimeSpan false) nothing happens.
        /// </summary>
        private void MediaTimer_Tick(object sender, EventArgs e)
        {
            Console.WriteLine($"MediaTimer_Tick Play {_Style}");
            if (backgroundMediaViewer.NaturalDuration.HasTimeSpan)
            {
                if (backgroundMediaViewer.Position >= backgroundMediaViewer.NaturalDuration.TimeSpan)
                {
                    // Reset the MediaElement to its starting position
                    backgroundMediaViewer.Position = TimeSpan.Zero;
                    backgroundMediaViewer.Play();
                }
            }
        }
        /// <summary>
        /// Loops the preview when the clip ends: the position is reset and Source is set again from
        /// Mp4Path, so the player reloads the last clip passed to PlayBGFile before playing.
        /// </summary>
        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Reset the MediaElement to its starting position
            backgroundMediaViewer.Position = TimeSpan.Zero;
            backgroundMediaViewer.Source = new System.Uri(Mp4Path, UriKind.RelativeOrAbsolute);
            // Play the MediaElement again
            backgroundMediaViewer.Play();
        }
        /// <summary>
        /// The Border's Tag is the action code passed on to the current main window.
        /// </summary>
        private void Border_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
        {
            int nClick = Convert.ToInt32(((Border)sender).Tag);
            SetOpen_Brightness_Rotation(nClick);
        }
        /// <summary>
        /// Forwards an action code to the main window matching _Style: styles 4, 3, 9, 2, 5 and 6
        /// each have their own window type, and any other style uses the ChioneLCDMain window. Each
        /// window is fetched from Application.Current.Properties under its key and kept in a field;
        /// while the key is absent the lookup is retried on every call and the code is dropped.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            switch (_Style)
            {
                case 4:
                    if (atlasLCDMain == null)
                    {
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
                case 9:
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)Application.Current.Properties["AIAuraLCDMain"];
                    }

                    if (AIauraLCDMain != null)
                    {
                        AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);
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
        #endregion
        #region [Information]
        /// <summary>
        /// The RadioButton's Tag indexes InformationUi_List; that entry becomes the current
        /// selection and its UiText fills the title box.
        /// </summary>
        private void RadioButton_ClickInfor(object sender, RoutedEventArgs e)
        {
            int nClick = Convert.ToInt32(((RadioButton)sender).Tag);
            InformationUi_List_No = nClick;
            TextBox_Infor.Text = InformationUi_List[InformationUi_List_No].UiText;
        }
        /// <summary>
        /// Slider Tags 1 to 3 stand for red, green and blue; adding 10 gives the source codes 11 to
        /// 13 for SetLcdColor.
        /// </summary>
        private void SliderInfor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            int nClick = Convert.ToInt32(((Slider)sender).Tag);
            double nValue = ((Slider)sender).Value;
            SetLcdColor(nClick + 10, nClick, nValue, 0);
        }
        /// <summary>
        /// The hue slider uses source code 20 and passes only the hue.
        /// </summary>
        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double nValue = ((Slider)sender).Value;
            SetLcdColor(20, 0, 0, nValue);
        }
        /// <summary>
        /// Keeps the RGB sliders, their text boxes, the preview rectangle and the hue slider in
        /// step. from names the source: 20 is the hue slider, 11 to 13 the R, G and B sliders, and
        /// 21 to 23 also move the matching R, G or B slider; rgb picks which channel v sets (1, 2
        /// or 3). Each branch unhooks the handlers of the controls it moves and hooks them back
        /// afterwards, so setting a Value does not raise ValueChanged back into this method.
        /// </summary>
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            if (from == 20)
            {
                SliderInfor_R.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged -= SliderInfor_ValueChanged;
                // Saturation and value are fixed at 1, so only the hue comes from the slider.
                ColorRGB.RGB rgb_Color = ColorRGB.HSVToRGB(new ColorRGB.HSV(h, 1, 1));
                SliderInfor_R.Value = InforColorR = rgb_Color.R;
                SliderInfor_G.Value = InforColorG = rgb_Color.G;
                SliderInfor_B.Value = InforColorB = rgb_Color.B;
                TextBoxInfor_R.Text = $"{InforColorR}";
                TextBoxInfor_G.Text = $"{InforColorG}";
                TextBoxInfor_B.Text = $"{InforColorB}";
                RectangleInfor_RGB.Fill = new SolidColorBrush(Color.FromArgb(255, InforColorR, InforColorG, InforColorB));
                SliderInfor_R.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged += SliderInfor_ValueChanged;
            }
            if (from != 20)
            {
                Slider_Color2.ValueChanged -= Slider_Color3_H_ValueChanged;
                if (rgb == 1)
                {
                    // The cast drops the fraction, so a slider value of 127.9 stores 127.
                    InforColorR = (byte)v;
                }
                if (rgb == 2)
                {
                    InforColorG = (byte)v;
                }
                if (rgb == 3)
                {
                    InforColorB = (byte)v;
                }
                RectangleInfor_RGB.Fill = new SolidColorBrush(Color.FromArgb(255, InforColorR, InforColorG, InforColorB));
                if (from == 11)
                {
                    TextBoxInfor_R.Text = $"{InforColorR}";
                }
                if (from == 12)
                {
                    TextBoxInfor_G.Text = $"{InforColorG}";
                }
                if (from == 13)
                {
                    TextBoxInfor_B.Text = $"{InforColorB}";
                }
                if (from == 21)
                {
                    SliderInfor_R.ValueChanged -= SliderInfor_ValueChanged;
                    SliderInfor_R.Value = InforColorR;
                    SliderInfor_R.ValueChanged += SliderInfor_ValueChanged;
                }
                if (from == 22)
                {
                    SliderInfor_G.ValueChanged -= SliderInfor_ValueChanged;
                    SliderInfor_G.Value = InforColorG;
                    SliderInfor_G.ValueChanged += SliderInfor_ValueChanged;
                }
                if (from == 23)
                {
                    SliderInfor_B.ValueChanged -= SliderInfor_ValueChanged;
                    SliderInfor_B.Value = InforColorB;
                    SliderInfor_B.ValueChanged += SliderInfor_ValueChanged;
                }
                // After any RGB change the hue slider is moved to the new colour's hue while its
                // handler is still unhooked, and the handler is attached again only after that.
                ColorRGB.HSV hsv = ColorRGB.RGBToHSV(new ColorRGB.RGB(InforColorR, InforColorG, InforColorB));
                Slider_Color2.Value = hsv.H;
                Slider_Color2.ValueChanged += Slider_Color3_H_ValueChanged;
            }
        }
        /// <summary>
        /// Applies the editor's choice to the slot named by LcdInfor. It packs the chosen list
        /// entry (drive name, devices, sensors), the title text and the preview colour into an
        /// InforSelection and passes it by ref to SetUsrDataInfor with that slot's data. Slot A
        /// first has its Title cleared and its R, G and B copied from the preview; slots B to D go
        /// straight to SetUsrDataInfor. classDisplay is then written to UsrFile and localized
        /// strings refreshed; with LcdInfor outside 1 to 4 no slot changes but the file is still
        /// written.
        /// </summary>
        private void Button_MouseDownInfor(object sender, RoutedEventArgs e)
        {
            var DriveName = InformationUi_List[InformationUi_List_No].DriveName;
            var Devices = InformationUi_List[InformationUi_List_No].Devices;
            var Sensors = InformationUi_List[InformationUi_List_No].Sensors;
            var S = TextBox_Infor.Text;
            SolidColorBrush C = RectangleInfor_RGB.Fill as SolidColorBrush;
            InforSelection info = new InforSelection { owner = this, DriveName = DriveName, Devices = Devices, Sensors = Sensors, S = S, C = C };
            if (LcdInfor == 1)
            {
                usrDataSs.usrDataA.Title = "";
                usrDataSs.usrDataA.R = C.Color.R;
                usrDataSs.usrDataA.G = C.Color.G;
                usrDataSs.usrDataA.B = C.Color.B;
                SetUsrDataInfor(usrDataSs.usrDataA, ref info);
            }
            if (LcdInfor == 2)
            {
                SetUsrDataInfor(usrDataSs.usrDataB, ref info);
            }
            if (LcdInfor == 3)
            {
                SetUsrDataInfor(usrDataSs.usrDataC, ref info);
            }
            if (LcdInfor == 4)
            {
                SetUsrDataInfor(usrDataSs.usrDataD, ref info);
            }
            // - Save to Custom Function
            this.FileWrite<ClassDisplay>(UsrFile, classDisplay);
            UpdateUiWithLocalizedStrings();
        }
        #endregion
        #region [Open/Brightness/Rotation]
        /// <summary>
        /// Opens the import dialog in the last used folder; when none is remembered (null or empty)
        /// it starts in the user's Videos folder.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            if (strImageVideoFolder == null)
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }
            else if (string.IsNullOrEmpty(strImageVideoFolder))
            {
                strImageVideoFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            }

            if (strImageVideoFolder != null)
            {
                OpenFile_Back(strImageVideoFolder);
            }
            else
            {
                OpenFile_Back();
            }
        }
        /// <summary>
        /// Hooked to ConvertDialog.DoneClicked but does nothing; the result is read after
        /// ShowDialog returns.
        /// </summary>
        private void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Imports one picture or video chosen by the user: file dialog, the folder remembered in
        /// settings, a size check against MaxConvertFileSize, ConvertDialog for any accepted
        /// picture or video type, then a copy of the converted output into the local folder and a
        /// new tile. If the output is neither .mp4 nor one of the four still-picture types, nothing
        /// is added. The too-large and IO-error exits leave before code 3 is sent.
        /// </summary>
        private void OpenFile_Back(string s = "")
        {
            void Mp4T()
            {
            };
            // A non-empty s becomes the dialog's start folder; an empty one keeps the earlier
            // MyPictures.
            if (s.Length > 0)
            {
                MyPictures = s;
            }
            string filePath = string.Empty;
            // Local helper that copies filePath into the video folder (n 2) or picture folder (any
            // other n) and adds a tile. It reads filePath when called, so it picks up the
            // converted output assigned after the dialog.
            void Add_Mp4Img(int n)
            {

                string sourcePath = filePath;
                string targetPath = "";
                string localFilePath = (n == 2) ? _VideoPath_now : _ImagePath_now;

                GACommonMedia.EnsureDirectoryExists(localFilePath);

                DateTime now = DateTime.Now;
                // Names are a "v" or "p" prefix plus the local time to the second; two imports of
                // one kind within the same second get the same name, and the later copy overwrites
                // the earlier file.
                string strDataTime = (n == 2) ? "v" + now.ToString("yyyyMMddHHmmss") : "p" + now.ToString("yyyyMMddHHmmss");

                // 確保目標資料夾存在
                try
                {
                    if (!Directory.Exists(localFilePath))
                    {
                        Directory.CreateDirectory(localFilePath);
                    }

                    // 獲取檔案名稱和副檔名
                    string fileName = Path.GetFileName(sourcePath);
                    string fileExtension = Path.GetExtension(sourcePath);

                    // 設定目標檔案的新路徑
                    targetPath = Path.Combine(localFilePath, strDataTime + fileExtension);

                    // 複製檔案，並覆蓋同名檔案
                    File.Copy(sourcePath, targetPath, true);
                    Console.WriteLine("Image copied successfully.");
                }
                catch (Exception ex)
                {
                    // A failed copy is logged and the import of this file stops here, so no
                    // thumbnail is made for a file that was not copied.
                    Console.WriteLine("Error: " + ex.Message);
                    return;
                }
                // Selecting the matching tab brings the grid that receives the new tile into view.
                if (n == 2)
                {
                    TabItem_BkMp4.IsSelected = true;
                    Mp4T();
                }
                else
                {
                    TabItem_BkImg.IsSelected = true;
                }

                System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                // Only pictures get a bitmap here. Videos pass an empty Image and leave the
                // thumbnail to AddBackgroundTile.
                if (n == 1)
                {
                    // OnLoad reads the picture fully during EndInit, so the bitmap does not keep
                    // the copied file open.
                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(targetPath);
                    bitmap.EndInit();
                    img.Source = bitmap;
                }
                if (n == 2)
                {
                    AddBackgroundTile(UniformGrid_Mp4, img, 2, targetPath, false);
                }
                else
                {
                    AddBackgroundTile(UniformGrid_Img, img, 1, targetPath, false);
                }
            };
            string extension = "";
            using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.InitialDirectory = MyPictures;
                // - Image/*.mp4 
                // MP4
                openFileDialog.Filter = DialogOpenFile_Image;
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // 获取用户选择的文件路径
                    filePath = openFileDialog.FileName;
                    // 获取文件的扩展名并转换为小写
                    extension = Path.GetExtension(filePath).ToLower();
                    if (filePath != null)
                    {
                        // A path with an extension stores its folder; otherwise the path itself is
                        // kept as the folder.
                        if (Path.HasExtension(filePath))
                        {
                            strImageVideoFolder = Path.GetDirectoryName(filePath);
                        }
                        else
                        {
                            // 如果path是文件夾
                            strImageVideoFolder = filePath;
                        }
                    }
                    // The folder is saved before any check, so even a rejected file updates the
                    // remembered location.
                    settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);
                    // 取得檔案大小 ------------------
                    long fileSize = 0;
                    try
                    {
                        using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            fileSize = fileStream.Length;
                            Console.WriteLine($"{filePath} fileSize:{fileSize}");
                        }
                        // Files over MaxConvertFileSize show a message and stop before any
                        // conversion.
                        if (fileSize > MaxConvertFileSize)
                        {
                            System.Windows.MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to load video: Too large");
                            return;
                        }
                    }
                    catch (IOException ioEx)
                    {
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: An IO exception has been thrown!");
                        Console.WriteLine(ioEx.ToString());
                        return;
                    }
                    // 檢查並轉換圖片格式 ---------------
                    if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp") || extension.Equals(".gif") || extension.Equals(".mp4") || extension.Equals(".mov") || extension.Equals(".avi"))
                    {
                        // GIF, MOV and AVI are accepted here only as conversion input; which
                        // branch follows depends on the extension of the dialog's output file.
                        SetOpen_Brightness_Rotation(3);
                        // OutputFolderPath null leaves the output location to the dialog;
                        // DevicePID tells it which device the output is meant for.
                        var de = new ConvertDialog
                        {
                            DevicePID = strUSB_pid,
                            InputFilePath = filePath,
                            OutputFolderPath = null
                        };
                        de.ApplyInitialSettings();
                        de.DoneClicked += Dialog_DoneClicked;
                        var window = Window.GetWindow(this);
                        if (window != null)
                        {
                            de.Owner = window;
                            de.WindowStartupLocation = WindowStartupLocation.Manual;
                            // Centres the dialog on its owner: a window at Left 100 with Width
                            // 1200 and a dialog 400 wide gives Left 100 + (1200 - 400) / 2 = 500.
                            de.Left = window.Left + (window.Width - de.Width) / 2;
                            de.Top = window.Top + (window.Height - de.Height) / 2;
                        }
                        // Only an OK result (true) continues with the converted file; cancel or
                        // close sends code 4 and ends the import.
                        if (de.ShowDialog() ?? false)
                        {
                            filePath = de.OutputFileName;
                            extension = Path.GetExtension(filePath).ToLower();
                        }
                        else
                        {
                            SetOpen_Brightness_Rotation(4);
                            return;
                        }
                    }


                    // 檢查影片是否需要轉換
                    if (extension.Equals(".mp4"))
                    {
                        // The kind of tile is chosen from the converted file's extension, not the
                        // one first picked in the file dialog.
                        Add_Mp4Img(2);
                        VideoThumbnailList();
                    }
                    // 檢查圖片 影片格式
                    else if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
                    {
                        Add_Mp4Img(1);
                        // The video list is rebuilt after a picture import as well; the picture
                        // tile itself is added by Add_Mp4Img.
                        VideoThumbnailList();

                    }
                    Console.WriteLine($"OpenFile_Back filePath {filePath}");
                    Console.WriteLine($"OpenFile_Back extension {extension}");
                    // Code 4 is sent on this path whether or not a file was added.
                    SetOpen_Brightness_Rotation(4);
                }
            }
        }
        #endregion
    }
}
