/*
 * Handles the background and readout editor of an LCD theme control in WPF. It builds a default
 * four-slot display configuration, sends a chosen image or MP4 to the device through the
 * messenger, and switches which layout frame is shown. It keeps an RGB/HSV colour editor in sync,
 * imports media through a file dialog and a conversion dialog, and saves the configuration with
 * DataContractSerializer. Shared fields tie these together: LcdInfor picks the readout slot that
 * the apply button edits, Mp4Path lets the media viewer reload the last video, and each
 * SetOpen_Brightness_Rotation(3) is followed by a later call with 4.
 */
using GallaRo;
using GarraDor;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SELLANOR.Class;
using SELLANOR.Common;
using static System.Net.Mime.MediaTypeNames;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataTheme : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// Throws away any existing classDisplay and builds a new one whose four UsrDataS slots
        /// each get the default wallpaper and the same four readouts. Infor_No is stored on the new
        /// object. NoteInitBool is raised before any of this starts.
        /// </summary>
        public void NoteInit(int Infor_No = 1)
        {
            NoteInitBool = true;
            classDisplay = new ClassDisplay();
            classDisplay.Infor_No = Infor_No;
            // Each slot is built by its own object initializer, so the four slots and their
            // UsrData entries are separate instances and an edit to one slot does not show up in
            // another.
            classDisplay.usrDataS1 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255, },
                usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0, },
                usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0, },
                usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255, },
            };
            classDisplay.usrDataS2 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255, },
                usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0, },
                usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0, },
                usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255, },
            };
            classDisplay.usrDataS3 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255, },
                usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0, },
                usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0, },
                usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255, },
            };
            classDisplay.usrDataS4 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255, },
                usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0, },
                usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0, },
                usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255, },
            };
            // Runs only after all four slots have been assigned.
            SetUserNote(0);
        }

        /// <summary>
        /// Restarts the theme on the UI thread. A call from any other thread re-enters itself
        /// through Dispatcher.Invoke, which blocks until the UI-thread pass finishes, and then
        /// returns so the work is not done twice.
        /// </summary>
        public void ReturnFromAPM_RESUMEAUTOMATIC(DalsaVio.SerialMessenger messenger, int Infor_No = 1)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(() => {
                    ReturnFromAPM_RESUMEAUTOMATIC (messenger, Infor_No);
                }));
                return;
            }
            // The theme is stopped before it is started, so the new start uses the messenger
            // passed in here.
            StopTheme();
            StartTheme(messenger, Infor_No);
        }

        //==========
        public bool PlayBGFile(string fileName, int newWidth, int newHeight)
        {
            // Returns true only when a supported file was handed to the messenger. For _Style 2
            // the width is forced to 272 whatever the caller passed, and the height is kept: a
            // call with 480×480 becomes 272×480.
            if (this._Style == 2)
            {
                newWidth = 272;
            }
            // A missing file, or a messenger that is absent or not ready, returns false before any
            // preview control is cleared, so the current background stays on screen.
            if (!File.Exists(fileName))
            {
                return false;
            }
            if (_messenger == null || !_messenger.Status())
            {
                return false;
            }
            try
            {
                // The extension is lowercased so that ".JPG" and ".jpg" take the same branch.
                string ext = Path.GetExtension(fileName).ToLower();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                {
                    byte[] data = null;
                    // nCropMethod 0 uses ResizeImage with black as the colour argument. Any other
                    // value uses ResizeAndCropImage.
                    if (this.nCropMethod == 0)
                    {
                        // Resize the image
                        data = GACommonMedia.ResizeImage(
                            fileName,
                            newWidth,
                            newHeight,
                            false,
                            System.Drawing.Color.Black
                        );
                    }
                    else
                    {
                        data = GACommonMedia.ResizeAndCropImage(
                            fileName,
                            newWidth,
                            newHeight,
                            false
                        );
                    }
                    // A failed conversion returns false before the preview is cleared.
                    if (data == null)
                    {
                        return false;
                    }
                    // The still image and the media viewer are both cleared, so no earlier video
                    // keeps playing behind a new picture.
                    backgroundImage.Source = null;
                    backgroundMediaViewer.Stop();
                    backgroundMediaViewer.Source = null;
                    // Create a BitmapImage from the byte array
                    BitmapImage image = new BitmapImage();
                    // CacheOption.OnLoad makes EndInit read the whole stream right away, which is
                    // why the MemoryStream can be disposed at the end of the using block. Freeze
                    // then makes the bitmap read-only.
                    using (MemoryStream stream = new MemoryStream(data))
                    {
                        stream.Position = 0;
                        image.BeginInit();
                        image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        // This is important!!!!!
                        image.UriSource = null;
                        image.StreamSource = stream;
                        image.EndInit();
                        image.Freeze();
                    }
                    // Called with 3 before the data is sent. OpenFile_Back uses the same value
                    // before its conversion dialog.
                    SetOpen_Brightness_Rotation(3);
                    // false marks the buffer as a still image. The queue serial number returned by
                    // the messenger is kept in lCurrentQueueSN and recorded together with the file
                    // name.
                    lCurrentQueueSN = _messenger.SendBGDataBuf(data, false, 0, 0, 0);
                    AddMyLCDPlayData(lCurrentQueueSN, fileName);
                    return true;
                }
                else if (ext == ".mp4")
                {
                    // Size is checked against MaxPlayVideoFileSize before anything is cleared or
                    // read. Too large a file is logged in MB with integer division and skipped.
                    long fileSize = new FileInfo(fileName).Length;
                    if (fileSize > MaxPlayVideoFileSize)
                    {
                        // 太大就直接跳過，並記 log
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB): {fileName} ({fileSize / 1024 / 1024} MB)");
                        return false;
                    }
                    backgroundImage.Source = null;
                    backgroundMediaViewer.Stop();
                    backgroundMediaViewer.Source = null;
                    //Means Video, video time not find yet.
                    this.Mp4Path = fileName;
                    using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        long fileSizeb = fs.Length;
                        // nTotalSendCount is the size in whole KiB, rounded down: 2,500,000 bytes
                        // gives 2441. Convert.ToInt32 would throw past the int range, and the
                        // catch below turns that into false.
                        nTotalSendCount = Convert.ToInt32(fileSizeb / 1024);
                        // The whole video is loaded into one array before it is sent.
                        byte[] data = new byte[fileSizeb];
                        fs.Read(data, 0, data.Length);

                        // Send the byte array
                        SetOpen_Brightness_Rotation(3);
                        // true marks the buffer as video.
                        lCurrentQueueSN = _messenger.SendBGDataBuf(data, true, 0, 0, 0);
                        AddMyLCDPlayData(lCurrentQueueSN, fileName);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception returns false. If it comes after the clearing steps above, the
                // preview stays blank.
                return false;
            }
            // Extensions other than the four image types and .mp4 return false without touching
            // the UI.
            return false;
        }

        /// <summary>
        /// Values above 4 control the CpuId worker: 5 start, 6 pause, 7 resume, 8 stop, 9 log
        /// Cthread's state. Values above 9 do nothing. Values of 4 and below, negatives included,
        /// disable TestStackPanel, may set the background fields and ApiNo, and always end with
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
                    Console.WriteLine($"Pause =====");
                    CpuId_Pause();
                }
                if (no == 7)
                {
                    CpuId_Resume();
                }
                if (no == 8)
                {
                    Console.WriteLine($"Stop =====");
                    CpuId_Stop();
                }
                if (no == 9)
                {
                    // The state is logged both by name and as its numeric flag value.
                    int stateValue = (int)Cthread.ThreadState;
                    Console.WriteLine($"Cthread.ThreadState {Cthread.ThreadState} {stateValue}");
                }
            }
            else
            {
                TestStackPanel.IsEnabled = false;
                // 根據輸入的數字控制相應的區塊顯示
                switch (no)
                {
                    // Cases 1 and 2 set the same values: sort 1, the default wallpaper and ApiNo
                    // 11.
                    case 1:
                        UsrBackSort = 1;
                        UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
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
                    // 0 leaves the background fields as they are, but still disables the panel and
                    // reruns Init_CpuId.
                    case 0:
                        break;
                }
                Init_CpuId();
            }
        }

        /// <summary>
        /// Returns null both when the file is missing and when deserialization fails or yields
        /// another type, so callers cannot tell the two apart. Exceptions from opening the file are
        /// raised outside the try and reach the caller.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            if (!File.Exists(file))
            {
                return null;
            }

            using (FileStream fs = File.OpenRead(file))
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                try
                {
                    return serializer.ReadObject(fs) as T;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// File.Create replaces any existing file. The method either returns true or throws, and if
        /// WriteObject throws, the old contents are already gone.
        /// </summary>
        public bool FileWrite<T>(string file, T data) where T : class
        {
            using (System.IO.FileStream fs = System.IO.File.Create(file))
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                serializer.WriteObject(fs, data);
                return true;
            }
        }

        //====

        public void SetLCD(int i)
        {
            // Hides the four quarter frames and the full frame, then shows the one named by i. The
            // image frame is hidden only for i above 1. Code 1 resolves through DataTheme_No: 1
            // recurses with 44, above 1 with 411, and 0 or less shows nothing. Each layout case
            // sets LcdInfor, which picks the slot Button_MouseDownInfor edits.
            if (i > 1)
            {
                GridFrameLCD_Img.Visibility = System.Windows.Visibility.Hidden;
            }
            GridFrameLCD_4_4.Visibility = System.Windows.Visibility.Hidden;
            GridFrameLCD_1_4A.Visibility = System.Windows.Visibility.Hidden;
            GridFrameLCD_1_4B.Visibility = System.Windows.Visibility.Hidden;
            GridFrameLCD_1_4C.Visibility = System.Windows.Visibility.Hidden;
            GridFrameLCD_1_4D.Visibility = System.Windows.Visibility.Hidden;
            switch (i)
            {
                case 0:
                    GridFrameLCD_Img.Visibility = System.Windows.Visibility.Visible;
                    break;
                case 1:
                    // Because of the recursion, the three log lines are written twice, once from
                    // the inner call and once from this one.
                    if (DataTheme_No == 1)
                    {
                        SetLCD(44);
                    }
                    else if (DataTheme_No > 1)
                    {
                        SetLCD(411);
                    }
                    break;
                // 44 and 411 both work on slot A with LcdInfor 1, so the full frame and the first
                // quarter frame edit the same readout.
                case 44:
                    GridFrameLCD_4_4.Visibility = System.Windows.Visibility.Visible;
                    LcdInfor = 1;
                    SetInforNo(usrDataSs.usrDataA);
                    break;
                case 411:
                    GridFrameLCD_1_4A.Visibility = System.Windows.Visibility.Visible;
                    LcdInfor = 1;
                    SetInforNo(usrDataSs.usrDataA);
                    break;
                // Example: 412 shows the B frame, sets LcdInfor to 2 and passes usrDataB to
                // SetInforNo.
                case 412:
                    GridFrameLCD_1_4B.Visibility = System.Windows.Visibility.Visible;
                    LcdInfor = 2;
                    SetInforNo(usrDataSs.usrDataB);
                    break;
                case 413:
                    GridFrameLCD_1_4C.Visibility = System.Windows.Visibility.Visible;
                    LcdInfor = 3;
                    SetInforNo(usrDataSs.usrDataC);
                    break;
                case 414:
                    GridFrameLCD_1_4D.Visibility = System.Windows.Visibility.Visible;
                    LcdInfor = 4;
                    SetInforNo(usrDataSs.usrDataD);
                    break;
            }
            Console.WriteLine($"SetLCD {i}");
            Console.WriteLine($"SetLCD Infor_No {DataTheme_No}");
            Console.WriteLine($"SetLCD LcdInfor {LcdInfor}");
        }

        /// <summary>
        /// A click anywhere on the full frame selects layout 44.
        /// </summary>
        private void MouseDown_GridFrameLCD_4_4(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetLCD(44);
        }

        private void MouseDown_GridFrameLCD_1_4(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The grid's Tag carries the layout code. A null Tag converts to 0, which shows the
            // image frame instead.
            int i = Convert.ToInt32((((Grid)sender).Tag));
            SetLCD(i);
        }

        private void TabItem_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Console.WriteLine($"TabItem_PreviewMouseDown Img {UniformGrid_Img.Children.Count}");
            Console.WriteLine($"TabItem_PreviewMouseDown Mp4 {UniformGrid_Mp4.Children.Count}");
            // A repeat press on the tab that is already current does nothing. The tabItem field
            // remembers the last tab handled.
            if (tabItem == (TabItem)sender)
            {
                return;
            }
            tabItem = (TabItem)sender;
            // The tab's Tag is used as a layout code. Tag 0 also refreshes both thumbnail lists.
            int i = Convert.ToInt32(((TabItem)sender).Tag);
            SetLCD(i);
            if (i == 0)
            {
                FindPage_Img();
                FindPage_Mp4();
            }
            Console.WriteLine($"TabItem_PreviewMouseDown Success");
        }

        private void BackgroundInit()
        {
            FindPage_Img();
            FindPage_Mp4();
        }

        /// <summary>
        /// Logs instead of throwing, so a caller cannot tell from the call whether the folder
        /// exists. Add_Mp4Img calls the GACommonMedia method of the same name, not this one.
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    // If the directory does not exist, create it
                    Directory.CreateDirectory(path);
                    Console.WriteLine($"目錄 {path} 建立.");
                }
                else
                {
                    Console.WriteLine($"目錄 {path} 已存在.");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"無法建立目錄 {path}. 錯誤: {e.Message}");
            }
        }

        // ========================
        //  VIDEO / THUMBNAIL 清單
        // ========================
        private void VideoThumbnailList()
        {
            // Builds the video thumbnails from the current video folder, collection and cache
            // fields.
            StartCreateVideoThumbnailList(
                _VideoPath_now,
                _LcdUIVideoCollection_now,
                _LcdUIVideoCache_now
            );
        }

        public void FindPage_Mp4()
        {
            // Unlike FindPage_Img, this has no guard, so the thumbnail build is started on every
            // call.
            VideoThumbnailList();
        }

        public void FindPage_Img()
        {
            // Once imageFiles has entries, the image thumbnails are not built again. imageFiles
            // must not be null here, since Length is read directly.
            if (imageFiles.Length > 0)
            {
                return;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // When it does run, the build is timed and the time is logged in milliseconds.
            StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);

            sw.Stop();
            Console.WriteLine($"Data:FindPage_Img() Execution time: {sw.ElapsedMilliseconds} Milliseconds");
        }

        private void TabItem_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Console.WriteLine($"TabItem_MouseDown Img {UniformGrid_Img.Children.Count}");
            Console.WriteLine($"TabItem_MouseDown Mp4 {UniformGrid_Mp4.Children.Count}");
        }

        private void MediaTimer_Tick(object sender, EventArgs e)
        {
            Console.WriteLine($"MediaTimer_Tick Play {_Style}");
            // Does nothing until the viewer knows the media length. After that, a position at or
            // past the end is rewound to zero and played again, which loops the video.
            if (backgroundMediaViewer.NaturalDuration.HasTimeSpan)
            {
                if (backgroundMediaViewer.Position >= backgroundMediaViewer.NaturalDuration.TimeSpan)
                {
                    backgroundMediaViewer.Position = TimeSpan.Zero;
                    backgroundMediaViewer.Play();
                }
            }
        }

        private void backgroundMediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Reassigning Source from Mp4Path reloads the last video sent by PlayBGFile. If
            // Mp4Path is still null, the Uri constructor throws.
            backgroundMediaViewer.Position = TimeSpan.Zero;
            backgroundMediaViewer.Source = new Uri(Mp4Path, UriKind.RelativeOrAbsolute);
            backgroundMediaViewer.Play();
        }

        private void Border_MouseDownBrightness_Rotation(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The border's Tag holds the code passed on; a null Tag becomes 0.
            int i = Convert.ToInt32((((Border)sender).Tag));
            SetOpen_Brightness_Rotation(i);
        }

        /// <summary>
        /// Sends the code to the main window object for the current _Style. Styles 4, 3, 9, 2, 5
        /// and 6 each have their own key, and every other style, for example 7, uses the
        /// ChioneLCDMain key. The object is looked up in Application.Current.Properties only while
        /// its field is null, and an absent entry just skips the call so it can be found on a later
        /// one.
        /// </summary>
        private void SetOpen_Brightness_Rotation(int i)
        {
            switch (_Style)
            {
                case 4:
                    if (atlasLCDMain == null)
                    {
                        atlasLCDMain = (AtlasLCDMain)System.Windows.Application.Current.Properties["AtlasLCDMain"];
                    }
                    if (atlasLCDMain != null)
                    {
                        atlasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 3:
                    if (auraLCDMain == null)
                    {
                        auraLCDMain = (AuraLCDMain)System.Windows.Application.Current.Properties["AuraLCDMain"];
                    }
                    if (auraLCDMain != null)
                    {
                        auraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 9:
                    if (AIauraLCDMain == null)
                    {
                        AIauraLCDMain = (AIAuraLCDMain)System.Windows.Application.Current.Properties["AIAuraLCDMain"];
                    }
                    if (AIauraLCDMain != null)
                    {
                        AIauraLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 2:
                    if (boreasLCDMain == null)
                    {
                        boreasLCDMain = (BoreasLCDMain)System.Windows.Application.Current.Properties["BoreasLCDMain"];
                    }
                    if (boreasLCDMain != null)
                    {
                        boreasLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 5:
                    if (chioneLCD5Main == null)
                    {
                        chioneLCD5Main = (ChioneLCD5Main)System.Windows.Application.Current.Properties["ChioneLCD5Main"];
                    }
                    if (chioneLCD5Main != null)
                    {
                        chioneLCD5Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                case 6:
                    if (chioneLCD6Main == null)
                    {
                        chioneLCD6Main = (ChioneLCD6Main)System.Windows.Application.Current.Properties["ChioneLCD6Main"];
                    }
                    if (chioneLCD6Main != null)
                    {
                        chioneLCD6Main.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
                default:
                    if (chioneLCDMain == null)
                    {
                        chioneLCDMain = (ChioneLCDMain)System.Windows.Application.Current.Properties["ChioneLCDMain"];
                    }
                    if (chioneLCDMain != null)
                    {
                        chioneLCDMain.Open_Brightness_Rotation_Waiting(i);
                    }
                    break;
            }
        }

        private void RadioButton_ClickInfor(object sender, RoutedEventArgs e)
        {
            // The button's Tag indexes InformationUi_List; an index outside the list throws. The
            // text box is loaded with that entry's UiText.
            int i = Convert.ToInt32(((System.Windows.Controls.RadioButton)sender).Tag);
            InformationUi_List_No = i;
            TextBox_Infor.Text = InformationUi_List[InformationUi_List_No].UiText;
        }

        private void SliderInfor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's Tag picks the channel, and 10 is added to form the source code: Tag 1
            // gives 11 and edits red, 2 gives 12 for green, 3 gives 13 for blue.
            int i = Convert.ToInt32((((Slider)sender).Tag));
            double v = ((Slider)sender).Value;
            SetLcdColor(10 + i, i, v, 0);
        }

        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double v = ((Slider)sender).Value;
            // Code 20 marks a change that comes from the hue slider.
            SetLcdColor(20, 0, 0, v);
        }

        /// <summary>
        /// Keeps the RGB sliders, text boxes, swatch and hue slider in step in both directions. In
        /// each direction, the handlers of the controls about to be written are detached first and
        /// reattached afterwards. Without that, setting a slider value would raise ValueChanged
        /// again and run this method in a loop.
        /// </summary>
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            if (from == 20)
            {
                SliderInfor_R.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged -= SliderInfor_ValueChanged;
                //
                ColorRGB.HSV c = new ColorRGB.HSV(h, 1, 1);
                ColorRGB.RGB r = ColorRGB.HSVToRGB(c);
                // Each converted channel is stored in its InforColor field and copied to its
                // slider in one statement.
                SliderInfor_R.Value = InforColorR = r.R;
                SliderInfor_G.Value = InforColorG = r.G;
                SliderInfor_B.Value = InforColorB = r.B;
                //
                TextBoxInfor_R.Text = InforColorR.ToString();
                TextBoxInfor_G.Text = InforColorG.ToString();
                TextBoxInfor_B.Text = InforColorB.ToString();
                //
                RectangleInfor_RGB.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, (byte)InforColorR, (byte)InforColorG, (byte)InforColorB));
                //
                SliderInfor_R.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged += SliderInfor_ValueChanged;
                return;
            }

            if (from != 20)
            {
                // Only the hue slider's handler is detached, because it is the one written at the
                // end of this branch.
                Slider_Color2.ValueChanged -= Slider_Color3_H_ValueChanged;
                //
                if (rgb == 1)
                {
                    // A double is cast to byte by truncation: a slider at 200.7 stores 200. An rgb
                    // value other than 1 to 3 changes no channel, but the swatch and hue are still
                    // refreshed.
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
                //
                RectangleInfor_RGB.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, InforColorR, InforColorG, InforColorB));
                //
                if (from == 11)
                {
                    // Codes 11 to 13 come from the sliders and update only the matching text box.
                    TextBoxInfor_R.Text = InforColorR.ToString();
                }
                if (from == 12)
                {
                    TextBoxInfor_G.Text = InforColorG.ToString();
                }
                if (from == 13)
                {
                    TextBoxInfor_B.Text = InforColorB.ToString();
                }
                //========
                if (from == 21)
                {
                    // Codes in the 20s write the stored channel back to its slider.
                    SliderInfor_R.Value = InforColorR;
                }
                if (from == 23)
                {
                    SliderInfor_G.Value = InforColorG;
                }
                if (from == 23)
                {
                    SliderInfor_B.Value = InforColorB;
                }
                // RGB to HSV
                ColorRGB.RGB c = new ColorRGB.RGB(InforColorR, InforColorG, InforColorB);
                ColorRGB.HSV r = ColorRGB.RGBToHSV(c);
                Slider_Color2.Value = r.H;
                //
                Slider_Color2.ValueChanged += Slider_Color3_H_ValueChanged;
            }
        }

        private void Button_MouseDownInfor(object sender, RoutedEventArgs e)
        {
            // Declared without new, so InforSelection is a value type. Each field is assigned
            // before it is passed by ref, which the language requires.
            InforSelection infor;
            infor.dqc = this;
            infor.DriveName = InformationUi_List[InformationUi_List_No].DriveName;
            infor.Devices = InformationUi_List[InformationUi_List_No].Devices;
            infor.Sensors = InformationUi_List[InformationUi_List_No].Sensors;
            infor.S = TextBox_Infor.Text;
            // If Fill is not a SolidColorBrush, infor.C is null and the slot-1 branch below throws
            // when it reads the colour.
            infor.C = RectangleInfor_RGB.Fill as System.Windows.Media.SolidColorBrush;
            // Only slot 1 clears its Title and copies the swatch colour into R, G and B before
            // ApplyInforSelection runs. Slots 2 to 4 go straight to ApplyInforSelection. An
            // LcdInfor outside 1 to 4 applies nothing.
            if (LcdInfor == 1)
            {
                usrDataSs.usrDataA.Title = "";
                usrDataSs.usrDataA.R = infor.C.Color.R;
                usrDataSs.usrDataA.G = infor.C.Color.G;
                usrDataSs.usrDataA.B = infor.C.Color.B;
                ApplyInforSelection(usrDataSs.usrDataA, ref infor);
            }
            if (LcdInfor == 2)
            {
                ApplyInforSelection(usrDataSs.usrDataB, ref infor);
            }
            if (LcdInfor == 3)
            {
                ApplyInforSelection(usrDataSs.usrDataC, ref infor);
            }
            if (LcdInfor == 4)
            {
                ApplyInforSelection(usrDataSs.usrDataD, ref infor);
            }
            // The whole classDisplay is written to UsrFile even when no slot was changed. The
            // result is not checked, and a write failure throws out of this handler.
            this.FileWrite<ClassDisplay>(UsrFile, this.classDisplay);
        }

        // ======================
        //  Add Picture Button
        // ======================
        private void Button_Click_Add(object sender, System.Windows.RoutedEventArgs e)
        {
            // A null or empty remembered folder falls back to the user's Videos folder before the
            // dialog opens.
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

        private void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }

        // ===============
        //  檔案解析與註冊
        // ===============
        private void OpenFile_Back(String s = "")
        {
            // Picks a file, checks its size, runs media through ConvertDialog, then copies the
            // result into the app's image or video folder as a new tile. A non-empty s becomes the
            // dialog's starting folder, and an empty one keeps MyPictures as it is. Cancelling the
            // file dialog does nothing.
            if (s.Length > 0)
                this.MyPictures = s;

            string filePath = string.Empty;
            string extension = string.Empty;

            using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.InitialDirectory = MyPictures;
                openFileDialog.Filter = this.DialogOpenFile_Image;
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    filePath = openFileDialog.FileName;
                    // The extension is lowercased, and it is taken from the chosen file before any
                    // conversion.
                    extension = Path.GetExtension(filePath).ToLower(); // 使用 Path.GetExtension 獲取副檔名
                    if (filePath != null)
                    {
                        // The folder of the chosen file is remembered for the next Add click and
                        // saved in settings under "ImageVideoFolder".
                        if (System.IO.Path.HasExtension(filePath))
                        {
                            strImageVideoFolder = Path.GetDirectoryName(filePath);
                        }
                        else
                        {
                            strImageVideoFolder = filePath;
                        }
                    }
                    settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);
                    //檢查檔案是否在長度
                    long fileSize = 0;
                    // The size is read from an open stream. A file larger than MaxConvertFileSize
                    // stops the import with a message box before any conversion.
                    try
                    {
                        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            fileSize = fs.Length;
                            Console.WriteLine($"{filePath} fileSize:{fileSize}");
                        }
                        if (fileSize > MaxConvertFileSize)
                        {
                            MessageBox.Show($"{OEMManager.Current.APP_NAME}: Failed to load video: Too large");
                            return;
                        }
                    }
                    catch (IOException e)
                    {
                        // Only IOException is caught here. Other exceptions, such as a denied
                        // access, reach the click handler.
                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: An IO exception has been thrown!");
                        Console.WriteLine(e.ToString());
                        return;
                    }

                    //檢查是否需要處理檔案
                    if (extension.Equals(".jpg") ||
                        extension.Equals(".jpeg") ||
                        extension.Equals(".png") ||
                        extension.Equals(".bmp") ||
                        extension.Equals(".gif") ||
                        extension.Equals(".mp4") ||
                        extension.Equals(".mov") ||
                        extension.Equals(".avi")
                        )
                    {
                        //======================
                        SetOpen_Brightness_Rotation(3);
                        // OutputFolderPath is left null. The device PID and the input path are
                        // what ApplyInitialSettings and the dialog start from.
                        SELLANOR.Common.ConvertDialog convertDialog = new SELLANOR.Common.ConvertDialog
                        {
                            DevicePID = this.strUSB_pid,
                            InputFilePath = filePath,
                            OutputFolderPath = null,
                        };

                        // 設定那些可以直接從父 Window 取得的預設值
                        convertDialog.ApplyInitialSettings();

                        // 被按下「確定」按鈕後會觸發的函數
                        convertDialog.DoneClicked += new EventHandler(Dialog_DoneClicked);

                        // 確保畫面間的相對顯示位置正確
                        Window parent = Window.GetWindow(this);
                        // Owner and a manual position keep the dialog on the parent's screen.
                        // Example: parent Left 100 and Width 1200 with a 400-wide dialog gives
                        // Left 100 + (1200 − 400) / 2 = 500.
                        if (parent != null)
                        {
                            // https://stackoverflow.com/questions/14030017/showing-a-child-window-on-the-same-monitor-as-the-parent
                            // 1.確保 MediaGoal 和 SelectMaterialDialog 在相同螢幕
                            convertDialog.Owner = parent;
                            convertDialog.WindowStartupLocation = WindowStartupLocation.Manual;
                            // 2.讓 SelectMaterialDialog 位在 MediaGoal 正中央
                            convertDialog.Left = parent.Left + (parent.Width - convertDialog.Width) / 2;
                            convertDialog.Top = parent.Top + (parent.Height - convertDialog.Height) / 2;
                        }

                        // On confirm, the converter's output replaces the chosen file and the
                        // extension is taken again. From here on, the type of the output decides
                        // whether a video or an image tile is made.
                        if (convertDialog.ShowDialog() == true)
                        {
                            // Use the output file name for the downstream process: 
                            filePath = convertDialog.OutputFileName;
                            extension = Path.GetExtension(filePath).ToLower();
                        }
                        else
                        {
                            // Cancelling the conversion calls 4 to balance the earlier 3, and
                            // returns before anything is copied.
                            SetOpen_Brightness_Rotation(4);
                            return;
                        }
                    }

                    //註冊檔案
                    if (extension.Equals(".mp4"))
                    {
                        // 1: 為圖片 ，2:為影片
                        Add_Mp4Img(2);
                        // Only .mp4 and the four still-image types are registered. Any other
                        // output type is logged but gets no tile.
                        this.VideoThumbnailList();
                    }
                    else if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
                    {
                        Add_Mp4Img(1);
                        this.VideoThumbnailList();
                    }
                    Console.WriteLine($"OpenFile_Back filePath {filePath}");
                    Console.WriteLine($"OpenFile_Back extension {extension}");
                    // Also runs when the chosen type skipped the conversion step, in which case 3
                    // was never called.
                    SetOpen_Brightness_Rotation(4);
                }
            }
            // Captures filePath as it is when called, which is after conversion. Videos go to
            // _VideoPath_now with a "v" prefix and images to _ImagePath_now with "p". The name is
            // the prefix plus a 14-digit timestamp to the second, plus the original extension.
            void Add_Mp4Img(int n)
            {
                // 獲取原始檔案的完整路徑
                string sourceFilePath = filePath;
                String destFilePath = "";
                // 複製檔案到指定資料夾
                string dPath = n == 2 ? this._VideoPath_now : this._ImagePath_now;
                GACommonMedia.EnsureDirectoryExists(dPath);
                //***檔名***//
                DateTime dt = DateTime.Now;
                string fileName = n == 2 ? "v" + dt.ToString("yyyyMMddHHmmss") : "p" + dt.ToString("yyyyMMddHHmmss");
                //====
                try
                {
                    // 確保目標資料夾存在
                    if (!Directory.Exists(dPath))
                    {
                        Directory.CreateDirectory(dPath);
                    }
                    // 提取文件名和擴展名
                    string ext = Path.GetExtension(sourceFilePath);
                    //
                    destFilePath = Path.Combine(dPath, fileName + ext);
                    // 複製影像檔到指定資料夾
                    File.Copy(sourceFilePath, destFilePath, true); // true 表示如果檔案已存在則覆蓋

                    Console.WriteLine("Image copied successfully.");
                }
                catch (Exception ex)
                {
                    // A failed copy is logged and nothing is registered, so no thumbnail is built
                    // from a file that does not exist or is still empty.
                    Console.WriteLine("Error: " + ex.Message);
                    return;
                }
                // The tab of the matching kind is selected so the new tile is in view.
                if (n == 2)
                {
                    this.TabItem_BkMp4.IsSelected = true;
                    Mp4T();
                }
                else
                {
                    this.TabItem_BkImg.IsSelected = true;
                }
                // Only pictures get a Source. With OnLoad the file is read completely at EndInit,
                // so the copied file is not kept open by the tile. Video tiles start with an Image
                // that has no source.
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (n == 1)
                {
                    BitmapImage image1 = new BitmapImage();
                    image1.BeginInit();
                    image1.CacheOption = BitmapCacheOption.OnLoad; // 关键！立即加载而非延迟加载
                    image1.UriSource = new Uri(destFilePath);
                    image1.EndInit(); // 确保初始化完成

                    image.Source = image1;
                }
                if (n == 2)
                {
                    // The tile goes into the video or image grid with its kind code (2 or 1) and
                    // the copied path.
                    AddBackgroundTile(this.UniformGrid_Mp4, image, 2, destFilePath, false);
                }
                else
                {
                    AddBackgroundTile(this.UniformGrid_Img, image, 1, destFilePath, false);
                }
            }
            void Mp4T()
            {
            }
        }
    }
}
