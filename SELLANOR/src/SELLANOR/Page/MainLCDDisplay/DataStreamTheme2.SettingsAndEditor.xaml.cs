/*
 * Runs the settings and editor side of a data-stream LCD theme page. It waits for the sensor hook
 * before filling in device names, keeps four theme slots of readout settings in one JSON file, and
 * switches which LCD frame and readout is being edited. GetUserNote reads that file, with NoteInit
 * writing defaults when the file is missing or unparsable, and copies one slot into usrDataSs.
 * SetLCD then picks readout A to D and records it in LcdInfor, so the colour and apply handlers
 * write back to that readout. Adding a background copies a converted user file into the image or
 * video folder, and the video scan reuses a path-keyed cache to rebuild the thumbnail tiles.
 */
using GallaRo;
using GarraDor;
using DalsaVio;
using HidSharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SELLANOR.Class;
using SELLANOR.Common;
using File = System.IO.File;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;

namespace SELLANOR.Page.MainLCDDisplay
{
    public partial class DataStreamTheme2
    {
        /// <summary>
        /// Applies font size, margin and both alignments to one text block in a single call, so a
        /// readout can be repositioned without touching its text or colour.
        /// </summary>
        private void SetTextLayout(TextBlock Tb, double Fs, Thickness t, HorizontalAlignment hor, VerticalAlignment ver)
        {
            Tb.FontSize = Fs;
            Tb.Margin = t;
            Tb.HorizontalAlignment = hor;
            Tb.VerticalAlignment = ver;
        }

        /// <summary>
        /// Waits for the sensor hook. HookNo 0 means it is not ready: the saved note is loaded once
        /// and a one-shot timer retries 500 ms later without blocking the calling thread;
        /// StopClock cancels it. HookNo -1 stops the page with CpuRun false.
        /// </summary>
        public void Init_CpuId()
        {
            // The sensor object is read from the application-wide Properties bag under the key
            // "cpuid" only while the field is still null; later retries reuse the cached reference
            // and only re-read HookNo.
            if (cpuid == null)
            {
                cpuid = (CPUID)System.Windows.Application.Current.Properties["cpuid"];
            }
            int hookNo = cpuid.HookNo;
            if (hookNo == 0)
            {
                if (usrDataSs == null) GetUserNote(DataTheme_No);
                if (MediaTimer == null)
                {
                    MediaTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                    // The tick stops its own timer and clears MediaTimer before calling Init_CpuId
                    // again, so if the hook is still 0 the null check above creates a fresh
                    // single-shot timer; if the field were left set, the check would skip creating
                    // one and the retries would end after one attempt.
                    MediaTimer.Tick += (s, args) => { ((System.Windows.Threading.DispatcherTimer)s).Stop(); MediaTimer = null; Init_CpuId(); };
                    MediaTimer.Start();
                }
                return;
            }
            if (hookNo == -1)
            {
                CpuRun = false;
                return;
            }
            // From here the hook is ready. CpuName and MbName come straight from the sensor
            // object's deviceName fields, and the other name calls run in the same pass, before
            // the localized strings are refreshed.
            CpuRun = true;
            bool_UpdateUiWithLocalizedStrings = true;
            CpuName = cpuid.sENSORcpuTEM.deviceName;
            GpuName();
            MbName = cpuid.sENSORmbTEM.deviceName;
            DriName();
            MemName();
            _FanName();
            _FanNamePWM();

            // The flag was set true a few lines above, so this block runs on every ready pass,
            // refreshing the localized strings once and clearing the flag afterwards.
            if (bool_UpdateUiWithLocalizedStrings == true)
            {
                UpdateUiWithLocalizedStrings();
                bool_UpdateUiWithLocalizedStrings = false;
            }
            // Sensor polling starts before the note is read again. Unlike the not-ready branch,
            // GetUserNote runs here unconditionally, so slot and background are reloaded from the
            // file even if they were loaded during the wait. BkListIsChecked then receives the
            // path GetUserNote settled on, including the default wallpaper fallback.
            CpuId_Start();

            GetUserNote(DataTheme_No);
            BkListIsChecked(UsrBackPath);
        }

        /// <summary>
        /// Copies the live slot usrDataSs into slot 1 to 4 of classDisplay, then writes all four
        /// slots back to UsrFile as JSON. With the default 0, or any value outside 1 to 4, no slot
        /// is replaced and the file is simply rewritten with what classDisplay already holds.
        /// Example: SetUserNote(3) stores usrDataSs as usrDataS3 and leaves slots 1, 2 and 4 as
        /// they were.
        /// </summary>
        public void SetUserNote(int Infor_No = 0)
        {
            if (Infor_No == 1)
            {
                classDisplay.usrDataS1 = usrDataSs;
            }
            if (Infor_No == 2)
            {
                classDisplay.usrDataS2 = usrDataSs;
            }
            if (Infor_No == 3)
            {
                classDisplay.usrDataS3 = usrDataSs;
            }
            if (Infor_No == 4)
            {
                classDisplay.usrDataS4 = usrDataSs;
            }

            this.FileWrite(UsrFile, classDisplay);
        }
        /// <summary>
        /// Loads the four-slot settings from UsrFile, picks one slot into usrDataSs, copies that
        /// slot's background sort and path into fields, and starts playing the background at the
        /// panel's width and height.
        /// </summary>
        public void GetUserNote(int Infor_No)
        {
            // FileRead yields null both for a missing file and for JSON that fails to parse.
            // Either case rebuilds every slot with defaults through NoteInit, which also writes
            // them to disk.
            classDisplay = this.FileRead<ClassDisplay>(UsrFile);
            if (classDisplay == null)
            {
                NoteInit(Infor_No);
            }

            // Slot 1 is the fallback: Infor_No 2, 3 or 4 replace it, while 1, 0 or any other
            // number keep slot 1.
            usrDataSs = classDisplay.usrDataS1;
            if (Infor_No == 2)
            {
                usrDataSs = classDisplay.usrDataS2;
            }
            if (Infor_No == 3)
            {
                usrDataSs = classDisplay.usrDataS3;
            }
            if (Infor_No == 4)
            {
                usrDataSs = classDisplay.usrDataS4;
            }

            UsrBackSort = usrDataSs.UsrBackSort;
            UsrBackPath = usrDataSs.UsrBackPath;
            Console.WriteLine(string.Format("GetUserNote UsrBackSort {0}", UsrBackSort));
            Console.WriteLine(@"GetUserNote UsrBackPath " + UsrBackPath);

            // Only the UsrBackPath field is redirected to the bundled default wallpaper when the
            // stored file is gone. usrDataSs.UsrBackPath keeps the missing path until a new one is
            // saved.
            if (!File.Exists(UsrBackPath))
            {
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
            }
            PlayStreamBGFile(UsrBackPath, nLCDDisplayWidth, nLCDDisplayHeight);

            Console.WriteLine(string.Format("SetUserNote Img {0}", UniformGrid_Img.Children.Count));
            Console.WriteLine(string.Format("SetUserNote Mp4 {0}", UniformGrid_Mp4.Children.Count));
        }

        /// <summary>
        /// Rebuilds classDisplay from scratch with four default slots and records the requested
        /// Infor_No on it, setting NoteInitBool to mark that defaults were created. usrDataSs is
        /// not touched here, so a caller such as GetUserNote picks the slot afterwards.
        /// </summary>
        public void NoteInit(int Infor_No = 1)
        {
            NoteInitBool = true;
            classDisplay = new ClassDisplay() { Infor_No = Infor_No };
            // Each slot starts with background sort 1, the bundled default wallpaper and four
            // readouts A to D. Each readout carries a title, a device and sensor code pair, and
            // its own R, G and B values.
            classDisplay.usrDataS1 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData()
                {
                    Title = "CPU Temp.",
                    Color = "ffffff",
                    InforName = "Intel Core i7 12650H",
                    InforDEVICE = 4,
                    InforSENSOR = 2,
                    R = 255,
                    G = 255,
                    B = 255
                },
                usrDataB = new UsrData()
                {
                    Title = "GPU Temp.",
                    Color = "ffffff",
                    InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU",
                    InforDEVICE = 20,
                    InforSENSOR = 2,
                    R = 255,
                    G = 0,
                    B = 0
                },
                usrDataC = new UsrData()
                {
                    Title = "GPU Load",
                    Color = "ffffff",
                    InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU",
                    InforDEVICE = 20,
                    InforSENSOR = 32,
                    R = 0,
                    G = 255,
                    B = 0
                },
                usrDataD = new UsrData()
                {
                    Title = "MB Temp.",
                    Color = "ffffff",
                    InforName = "MB",
                    InforDEVICE = 400,
                    InforSENSOR = 2,
                    R = 0,
                    G = 0,
                    B = 255
                },
            };
            // Slots 2, 3 and 4 repeat slot 1 value for value, so every theme starts identical;
            // changing a default means editing all four blocks alike.
            classDisplay.usrDataS2 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData()
                {
                    Title = "CPU Temp.",
                    Color = "ffffff",
                    InforName = "Intel Core i7 12650H",
                    InforDEVICE = 4,
                    InforSENSOR = 2,
                    R = 255,
                    G = 255,
                    B = 255
                },
                usrDataB = new UsrData()
                {
                    Title = "GPU Temp.",
                    Color = "ffffff",
                    InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU",
                    InforDEVICE = 20,
                    InforSENSOR = 2,
                    R = 255,
                    G = 0,
                    B = 0
                },
                usrDataC = new UsrData()
                {
                    Title = "GPU Load",
                    Color = "ffffff",
                    InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU",
                    InforDEVICE = 20,
                    InforSENSOR = 32,
                    R = 0,
                    G = 255,
                    B = 0
                },
                usrDataD = new UsrData()
                {
                    Title = "MB Temp.",
                    Color = "ffffff",
                    InforName = "MB",
                    InforDEVICE = 400,
                    InforSENSOR = 2,
                    R = 0,
                    G = 0,
                    B = 255
                },
            };
            classDisplay.usrDataS3 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData()
                {
                    Title = "CPU Temp.",
                    Color = "ffffff",
                    InforName = "Intel Core i7 12650H",
                    InforDEVICE = 4,
                    InforSENSOR = 2,
                    R = 255,
                    G = 255,
                    B = 255
                },
                usrDataB = new UsrData()
                {
                    Title = "GPU Temp.",
                    Color = "ffffff",
                    InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU",
                    InforDEVICE = 20,
                    InforSENSOR = 2,
                    R = 255,
                    G = 0,
                    B = 0
                },
                usrDataC = new UsrData()
                {
                    Title = "GPU Load",
                    Color = "ffffff",
                    InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU",
                    InforDEVICE = 20,
                    InforSENSOR = 32,
                    R = 0,
                    G = 255,
                    B = 0
                },
                usrDataD = new UsrData()
                {
                    Title = "MB Temp.",
                    Color = "ffffff",
                    InforName = "MB",
                    InforDEVICE = 400,
                    InforSENSOR = 2,
                    R = 0,
                    G = 0,
                    B = 255
                },
            };
            classDisplay.usrDataS4 = new UsrDataS()
            {
                UsrBackSort = 1,
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"),
                usrDataA = new UsrData()
                {
                    Title = "CPU Temp.",
                    Color = "ffffff",
                    InforName = "Intel Core i7 12650H",
                    InforDEVICE = 4,
                    InforSENSOR = 2,
                    R = 255,
                    G = 255,
                    B = 255
                },
                usrDataB = new UsrData()
                {
                    Title = "GPU Temp.",
                    Color = "ffffff",
                    InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU",
                    InforDEVICE = 20,
                    InforSENSOR = 2,
                    R = 255,
                    G = 0,
                    B = 0
                },
                usrDataC = new UsrData()
                {
                    Title = "GPU Load",
                    Color = "ffffff",
                    InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU",
                    InforDEVICE = 20,
                    InforSENSOR = 32,
                    R = 0,
                    G = 255,
                    B = 0
                },
                usrDataD = new UsrData()
                {
                    Title = "MB Temp.",
                    Color = "ffffff",
                    InforName = "MB",
                    InforDEVICE = 400,
                    InforSENSOR = 2,
                    R = 0,
                    G = 0,
                    B = 255
                },
            };
            // Called with its default argument, so no slot is overwritten from usrDataSs; the call
            // only writes the freshly built classDisplay to UsrFile.
            SetUserNote();
        }
        public void ReturnFromAPM_RESUMEAUTOMATIC(SerialMessenger messenger, int Infor_No = 1)
        {
            // Called off the UI thread, the method re-invokes itself synchronously on the page's
            // dispatcher with the same arguments and returns. StopTheme and StartTheme therefore
            // always run on the UI thread, and the calling thread waits until they finish.
            if (!this.Dispatcher.CheckAccess())
            {
                // InvokeRequired = true, need to use Dispatcher.Invoke
                this.Dispatcher.Invoke(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger, Infor_No));
                return;
            }

            // The running theme is stopped before StartTheme, so the restart with the given
            // messenger and slot number begins from a stopped state.
            StopTheme();
            StartTheme(messenger, Infor_No);
        }

        /// <summary>
        /// Returns the deserialized object, or null when the file is absent or its JSON cannot be
        /// parsed into T. Reading the text happens outside the try block, so an I/O error while
        /// reading still reaches the caller as an exception.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {
            if (!File.Exists(file))
            {
                return default(T); // 如果檔案不存在，直接返回 null 或預設值
            }

            string json = File.ReadAllText(file);
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                //檔案格式錯誤代表檔案出錯
                return default(T);
            }
        }

        /// <summary>
        /// Serializes data to JSON and replaces the whole file. The method returns true whenever it
        /// returns at all, because a write failure surfaces as an exception rather than as false.
        /// </summary>
        public bool FileWrite<T>(string file, T data) where T : class
        {
            File.WriteAllText(file, JsonConvert.SerializeObject(data));
            return true;
        }




        /// <summary>
        /// Chooses which LCD frame is visible and which readout of the current slot is being
        /// edited. Code 0 shows the background image frame, and 1 is handled as 411. Codes 411 to
        /// 414 show one quarter frame and load readout A to D, recording 1 to 4 in LcdInfor for the
        /// apply and colour handlers. Code 44 loads readout A without showing any frame.
        /// </summary>
        public void SetLCD(int i)
        {
            // Any value above 1 hides the image frame, and the quarter frames below are hidden for
            // every value, so only the case branch decides what becomes visible. Example:
            // SetLCD(1) leaves the image frame alone on this pass, then the recursive SetLCD(411)
            // hides it and shows quarter A.
            if (i > 1)
            {
                GridFrameLCD_Img.Visibility = Visibility.Hidden;
            }

            GridFrameLCD_1_4A.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4B.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4C.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4D.Visibility = Visibility.Hidden;

            // A value matching no case, such as 2, still hides the frames above but leaves
            // LcdInfor and the loaded readout unchanged.
            switch (i)
            {
                case 0:
                    GridFrameLCD_Img.Visibility = Visibility.Visible;
                    break;
                case 1:
                    SetLCD(411);
                    break;
                case 44:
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
        /// The clicked grid's Tag is parsed as an integer and passed to SetLCD, so it must hold one
        /// of the codes SetLCD handles; a non-numeric tag makes Convert.ToInt32 throw.
        /// </summary>
        private void MouseDown_GridFrameLCD_1_4(object sender, MouseButtonEventArgs e)
        {
            Grid TabItemTmp = (Grid)sender;
            var tag = Convert.ToInt32(TabItemTmp.Tag);

            Console.WriteLine(string.Format("{0}: Data1_4 : SetLCD({1})", OEMManager.Current.APP_NAME, tag));
            SetLCD(tag);
        }

        private void TabItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine(string.Format("TabItem_PreviewMouseDown Img {0}", UniformGrid_Img.Children.Count));
            Console.WriteLine(string.Format("TabItem_PreviewMouseDown Mp4 {0}", UniformGrid_Mp4.Children.Count));


            // A click on the tab that is already current returns early, compared by reference
            // against the stored tabItem, so repeated clicks neither rerun SetLCD nor rebuild the
            // thumbnail lists.
            if (tabItem == (TabItem)sender)
            {
                return;
            }
            tabItem = (TabItem)sender;
            var tag = Convert.ToInt32(((TabItem)sender).Tag);


            Console.WriteLine(string.Format("{0}: TabItem_PreviewMouseDown Tag {1}", OEMManager.Current.APP_NAME, tag));
            SetLCD(tag);
            // Tag 0 is the code SetLCD uses for the image frame, and only that tab rebuilds the
            // image and video thumbnail lists.
            if (tag == 0)
            {
                FindPage_Img();
                FindPage_Mp4();
            }
            Console.WriteLine(string.Format("TabItem_PreviewMouseDown Success"));

        }
        /// <summary>
        /// Logs the two tile counts and changes no state.
        /// </summary>
        private void TabItem_MouseDown(object sender, MouseButtonEventArgs e)
        {

            Console.WriteLine(string.Format("TabItem_MouseDown Img {0}", UniformGrid_Img.Children.Count));
            Console.WriteLine(string.Format("TabItem_MouseDown Mp4 {0}", UniformGrid_Mp4.Children.Count));


        }


        /// <summary>
        /// Builds both background lists. FindPage_Img skips the image list while imageFiles is
        /// non-empty, whereas the video folder is rescanned on every call.
        /// </summary>
        private void BackgroundInit()
        {
            FindPage_Img();
            FindPage_Mp4();
        }


        /// <summary>
        /// Creates the directory when it is absent. A failure is only written to the console, so
        /// callers get no signal and cannot assume the directory exists afterwards.
        /// </summary>
        public static void EnsureDirectoryExists(string path)
        {
            try
            {
                // 檢查目錄是否存在
                if (!Directory.Exists(path))
                {
                    // 如果目錄不存在，則創建新目錄
                    Directory.CreateDirectory(path);
                    Console.WriteLine($"目錄 {path} 建立.");
                }
                else
                {
                    Console.WriteLine($"目錄 {path} 已存在.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"無法建立目錄 {path}. 錯誤: {ex.Message}");
            }
        }
        /// <summary>
        /// Rescans the current video folder into the current collection and cache. The scan is
        /// async and returns to this caller at its first pending await, so the list may still be
        /// filling when this method returns.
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
        /// Returns at once whenever imageFiles already holds entries, so repeated tab clicks do not
        /// rebuild the image list; this method never fills imageFiles itself. The stopwatch times
        /// only the build call.
        /// </summary>
        public void FindPage_Img()
        {
            if (imageFiles.Length != 0)
            {
                return;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();

            StartCreateImageThumbnailList(_ImagePath_now, _LcdUIImageCollection_now, _LcdUIImageCache_now);

            stopwatch.Stop();
            Console.WriteLine($"Data:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");

        }

        /// <summary>
        /// The radio button's Tag indexes InformationUi_List. The index is kept in
        /// InformationUi_List_No because Button_MouseDownInfor later reads the drive name, device
        /// and sensor from that same entry, and the entry's UiText becomes the editable title text.
        /// </summary>
        private void RadioButton_ClickInfor(object sender, RoutedEventArgs e)
        {
            var tag = Convert.ToInt32(((RadioButton)sender).Tag);
            InformationUi_List_No = tag;
            TextBox_Infor.Text = InformationUi_List[InformationUi_List_No].UiText;
            Console.WriteLine(string.Format("{0}: TextBox_Infor(Senor name/titile): {1}", OEMManager.Current.APP_NAME, TextBox_Infor));
        }

        /// <summary>
        /// The slider's Tag 1, 2 or 3 names the channel, and 10 plus the tag becomes the source
        /// code. The R, G and B sliders therefore arrive as 11, 12 and 13, and each updates only
        /// its own text box.
        /// </summary>
        private void SliderInfor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var tag = Convert.ToInt32(((Slider)sender).Tag);
            var value = ((Slider)sender).Value;
            SetLcdColor(10 + tag, tag, value, 0);
        }
        /// <summary>
        /// The hue slider always reports code 20, with its value passed as the hue and the channel
        /// arguments unused.
        /// </summary>
        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            var value = ((Slider)sender).Value;
            SetLcdColor(20, 0, 0, value);
        }

        /// <summary>
        /// Keeps the RGB sliders, their text boxes, the swatch and the hue slider in step. The from
        /// argument selects the path: 20 means the hue changed, 11 to 13 mean an RGB slider
        /// changed, and 21 to 23 push a channel value into its slider. The rgb argument picks which
        /// channel byte receives v.
        /// </summary>
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            if (from == 20)
            {
                // The RGB sliders' ValueChanged handlers are detached while those sliders are set
                // from the hue. Otherwise each assignment would call back with code 11 to 13, and
                // the RGB branch would rewrite the hue slider from a half-updated colour.
                this.SliderInfor_R.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderInfor_ValueChanged);
                this.SliderInfor_G.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderInfor_ValueChanged);
                this.SliderInfor_B.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderInfor_ValueChanged);
                // The hue is converted with saturation and value fixed at 1, so the hue slider
                // yields only fully saturated, full-brightness colours, and the result overwrites
                // all three channels.
                var rgbF = ColorRGB.HSVToRGB(new ColorRGB.HSV(h, 1, 1));
                SliderInfor_R.Value = InforColorR = rgbF.R;
                SliderInfor_G.Value = InforColorG = rgbF.G;
                SliderInfor_B.Value = InforColorB = rgbF.B;

                TextBoxInfor_R.Text = InforColorR.ToString() ?? "";
                TextBoxInfor_G.Text = InforColorG.ToString() ?? "";
                TextBoxInfor_B.Text = InforColorB.ToString() ?? "";

                this.RectangleInfor_RGB.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, InforColorR, InforColorG, InforColorB)); ;
                this.SliderInfor_R.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderInfor_ValueChanged);
                this.SliderInfor_G.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderInfor_ValueChanged);
                this.SliderInfor_B.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.SliderInfor_ValueChanged);
            }
            // For slider or text input only the named channel changes, then the hue slider is
            // recomputed from the full RGB. Its handler is detached meanwhile, so that assignment
            // does not re-enter with code 20 and replace the colour with a fully saturated one.
            if (from != 20)
            {
                this.Slider_Color2.ValueChanged -= new System.Windows.RoutedPropertyChangedEventHandler<double>(this.Slider_Color3_H_ValueChanged);
                if (rgb == 1)
                {
                    // The cast drops the fractional part of the slider value, so 128.7 becomes
                    // 128.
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
                this.RectangleInfor_RGB.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, InforColorR, InforColorG, InforColorB)); ;

                if (from == 11)
                {
                    TextBoxInfor_R.Text = InforColorR.ToString() ?? "";
                }
                if (from == 12)
                {
                    TextBoxInfor_G.Text = InforColorG.ToString() ?? "";
                }
                if (from == 13)
                {
                    TextBoxInfor_B.Text = InforColorB.ToString() ?? "";
                }
                if (from == 21)
                {
                    SliderInfor_R.Value = InforColorR;
                }
                if (from == 22)
                {
                    SliderInfor_G.Value = InforColorG;
                }
                if (from == 23)
                {
                    SliderInfor_B.Value = InforColorB;
                }
                var hsv = ColorRGB.RGBToHSV(new ColorRGB.RGB(InforColorR, InforColorG, InforColorB));
                this.Slider_Color2.Value = hsv.H;
                this.Slider_Color2.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.Slider_Color3_H_ValueChanged);

            }
        }


        /// <summary>
        /// InforSelection is a value type filled field by field and passed by ref. Only slot A clears its title
        /// and takes the swatch colour before the apply step. All slots are then saved to the file,
        /// whichever slot changed.
        /// </summary>
        private void Button_MouseDownInfor(object sender, RoutedEventArgs e)
        {
            // Because u is filled field by field rather than constructed, C# requires each of its
            // fields to be assigned before it can be passed by ref below.
            InforSelection u;
            u.owner = this;
            u.DriveName = InformationUi_List[InformationUi_List_No].DriveName;
            u.Devices = InformationUi_List[InformationUi_List_No].Devices;
            u.Sensors = InformationUi_List[InformationUi_List_No].Sensors;
            u.S = TextBox_Infor.Text;
            u.C = RectangleInfor_RGB.Fill as SolidColorBrush;
            // LcdInfor, set by SetLCD, decides which readout receives the selection. With any
            // value outside 1 to 4 no readout is filled, but the file is still rewritten.
            if (LcdInfor == 1)
            {

                usrDataSs.usrDataA.Title = "";
                usrDataSs.usrDataA.R = u.C.Color.R;
                usrDataSs.usrDataA.G = u.C.Color.G;
                usrDataSs.usrDataA.B = u.C.Color.B;
                FillUsrData(usrDataSs.usrDataA, ref u);
            }

            if (LcdInfor == 2)
            {
                FillUsrData(usrDataSs.usrDataB, ref u);
            }
            if (LcdInfor == 3)
            {
                FillUsrData(usrDataSs.usrDataC, ref u);
            }
            if (LcdInfor == 4)
            {
                FillUsrData(usrDataSs.usrDataD, ref u);
            }

            this.FileWrite(UsrFile, classDisplay);

            UpdateUiWithLocalizedStrings();

        }
        /// <summary>
        /// Falls back to the user's Videos folder when no folder has been remembered, whether the
        /// field is null or empty, and opens the picker there.
        /// </summary>
        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            // 讓用戶選擇圖片文件夾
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
                OpenFile_Back("");
            }


        }

        private void Dialog_DoneClicked(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Lets the user pick an image or video, runs it through ConvertDialog, and copies the
        /// result into the image or video folder under a timestamped name before adding a
        /// background tile. A non-empty s becomes the picker's starting folder; an empty s leaves
        /// MyPictures as it was.
        /// </summary>
        private void OpenFile_Back(string s = "")
        {
            void Mp4T()
            {
            }

            if (s.Length > 0)
            {
                MyPictures = s;
            }
            string filePath = string.Empty;

            #region void Add_Mp4Img
            // Add_Mp4Img reads filePath when it is called rather than when it is declared, so it
            // copies the output chosen in ConvertDialog instead of the original pick. An n of 2
            // means video, and any other value is handled as an image.
            void Add_Mp4Img(int n)
            {
                string destinationFilePath = string.Empty;
                string destFilePath = n switch
                {
                    2 => _VideoPath_now,
                    _ => _ImagePath_now,
                };
                #region 檔案名稱使用日期流水號 Setting File Name
                GACommonMedia.EnsureDirectoryExists(destFilePath);

                DateTime currentTime = DateTime.Now;
                string pp = (n == 2) ? "v" : "p";

                // Names take the form p or v, then the date and time to the second, then the
                // source extension, for example p followed by 14 digits and ".png". Two adds of
                // the same type and extension within one second get the same name, and the
                // overwriting copy replaces the first file.
                var urlTitleText = pp + currentTime.ToString("yyyyMMddHHmmss");

                #endregion

                try
                {
                    // Ensure the destination directory exists
                    // 判断文件夹是否存在
                    if (!Directory.Exists(destFilePath))
                    {
                        // 如果不存在，则创建文件夹
                        Directory.CreateDirectory(destFilePath);
                    }

                    // Get the file extension from the source file path
                    string fileExtension = Path.GetExtension(filePath);

                    // Combine the destination directory and the filename to get the full destination file path
                    destinationFilePath = Path.Combine(destFilePath, urlTitleText + fileExtension);

                    // Copy the file to the destination path, overwriting any existing file
                    File.Copy(filePath, destinationFilePath, true);

                    Console.WriteLine("Image copied successfully.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    // A failed copy is logged and ends the add, so neither the tab switch nor the
                    // new tile happens for that file.
                    return;
                }
                #region 0.GridFrameLCD 底圖

                if (n == 2)
                {
                    TabItem_BkMp4.IsSelected = true;
                    Mp4T();
                }
                else
                {
                    TabItem_BkImg.IsSelected = true;
                }

                var Image1_TMP = new System.Windows.Controls.Image();
                #endregion

                // Only images get a bitmap here. OnLoad reads the whole file into memory during
                // EndInit, so the copied file is not kept open. A video tile receives an Image
                // with no Source.
                if (n == 1)
                {
                    BitmapImage Image1_TT = new BitmapImage();
                    #region Default load
                    Image1_TT.BeginInit();
                    Image1_TT.CacheOption = BitmapCacheOption.OnLoad;
                    Image1_TT.UriSource = new Uri(destinationFilePath);
                    Image1_TT.EndInit();
                    #endregion
                    Image1_TMP.Source = Image1_TT;
                }


                if (n == 2)
                {
                    AddBackgroundTile(UniformGrid_Mp4, Image1_TMP, 2, destinationFilePath, false);
                }
                else
                {
                    AddBackgroundTile(UniformGrid_Img, Image1_TMP, 1, destinationFilePath, false);
                }

            }
            #endregion


            string extension = string.Empty;
            #region using (OpenFileDialog dialog = new OpenFileDialog())
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.InitialDirectory = MyPictures;
                dialog.Filter = DialogOpenFile_Image;

                // Everything after this runs only when the picker returns OK; cancelling the
                // picker leaves all state unchanged.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    filePath = dialog.FileName;



                    extension = Path.GetExtension(filePath).ToLower();


                    // The chosen file's folder is remembered in strImageVideoFolder and saved
                    // under the "ImageVideoFolder" setting, so the next add opens the picker
                    // there.
                    if (filePath != null)
                    {
                        // 判斷 path 是否為檔案路徑（包含檔名）
                        if (Path.HasExtension(filePath))
                        {
                            strImageVideoFolder = Path.GetDirectoryName(filePath);

                        }
                        else
                        {
                            strImageVideoFolder = filePath;
                        }
                    }

                    settingsManager.SetStringValue("ImageVideoFolder", strImageVideoFolder);

                    // The size is read by opening the file. Files above MaxConvertFileSize are
                    // refused with a message, and a file that cannot be opened only logs the error
                    // and returns. Both exits happen before SetOpen_Brightness_Rotation(3), so no
                    // closing call with 4 is needed on them.
                    long fileSize = 0;
                    try
                    {
                        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            fileSize = stream.Length;
                            Console.WriteLine(string.Format("{0} fileSize:{1}", filePath, fileSize));
                        }

                        if (fileSize > MaxConvertFileSize)
                        {
                            System.Windows.MessageBox.Show(OEMManager.Current.APP_NAME + ": Failed to load video: Too large");
                            return;
                        }
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine(OEMManager.Current.APP_NAME + ": An IO exception has been thrown!");
                        Console.WriteLine(ex.ToString());
                        return;
                    }

                    #region ConvertDialog
                    // Every type that can be added, and also .gif, .mov and .avi, goes through
                    // ConvertDialog first. Files outside this list skip conversion, and they also
                    // match neither add branch below, so they are never added.
                    if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp") || extension.Equals(".gif") || extension.Equals(".mp4") || extension.Equals(".mov") || extension.Equals(".avi"))
                    {
                        // SetOpen_Brightness_Rotation is called with 3 before the dialog and with
                        // 4 on both the cancel and the success path, so the two calls stay paired
                        // once conversion begins.
                        SetOpen_Brightness_Rotation(3);
                        var cvd = new ConvertDialog { DevicePID = strUSB_pid, InputFilePath = filePath, OutputFolderPath = null };
                        cvd.ApplyInitialSettings();
                        cvd.DoneClicked += new EventHandler(Dialog_DoneClicked);

                        // When the page has a window, the dialog is owned by it and centred on it.
                        // For example, an owner at Left 100 and 1200 wide with a 600-wide dialog
                        // gives Left 100 + (1200 − 600) / 2 = 400.
                        var gg = Window.GetWindow(this);
                        if (gg != null)
                        {
                            cvd.Owner = gg; // OwnerWindow;
                            cvd.WindowStartupLocation = WindowStartupLocation.Manual;
                            cvd.Left = gg.Left + (gg.Width - cvd.Width) / 2;   // 設定彈出的視窗的 Left 使它的中心落在 Mainwindow的中心.
                            cvd.Top = gg.Top + (gg.Height - cvd.Height) / 2;  // 設定彈出的視窗的 Top  使它的中心落在 Mainwindow的中心.                                    
                        }

                        // Accepting replaces filePath and extension with the converted output, so
                        // the branches below decide by the output's type, not the picked file's;
                        // cancelling ends the whole add.
                        if (cvd.ShowDialog() == true)
                        {
                            filePath = cvd.OutputFileName;
                            extension = Path.GetExtension(filePath).ToLower();
                        }
                        else
                        {
                            SetOpen_Brightness_Rotation(4);
                            return;
                        }
                    }
                    #endregion
                    #region Add Image or Video
                    // Only .mp4 output becomes a video tile, and only .jpg, .jpeg, .png or .bmp
                    // output becomes an image tile; any other converted extension is not added.
                    // Both branches then rescan the video folder, which clears and refills the
                    // video grid.
                    if (extension.Equals(".mp4"))
                    {
                        Add_Mp4Img(2);
                        VideoThumbnailList();
                    }
                    else if (extension.Equals(".jpg") || extension.Equals(".jpeg") || extension.Equals(".png") || extension.Equals(".bmp"))
                    {
                        Add_Mp4Img(1);
                        VideoThumbnailList();
                    }
                    #endregion
                    Console.WriteLine(@"OpenFile_Back filePath " + filePath);
                    Console.WriteLine(@"OpenFile_Back extension " + extension);
                    SetOpen_Brightness_Rotation(4);
                }
            }
            #endregion
        }

        /// <summary>
        /// Counts the cache entries and how many have IsDataLoaded set, returning (0, 0) early for
        /// an empty cache. Example: five entries with three loaded give (5, 3).
        /// </summary>
        private (int count, int trueCount) GetVideoCacheStatistics(Dictionary<string, VideoData> videoCache)
        {
            // 儲存資料數量
            int totalDataCount = videoCache.Count;

            // 儲存 IsDataLoaded 為 true 的數量
            int isDataLoadedCount = 0;

            if (totalDataCount == 0)
            {
                return (totalDataCount, isDataLoadedCount);//如果沒有任何項目，提前返回
            }


            // 遍歷字典
            isDataLoadedCount = videoCache.Values.Count(videoData => videoData.IsDataLoaded);



            // 返回結果
            return (totalDataCount, isDataLoadedCount);
        }


        /// <summary>
        /// Rebuilds the video tiles for one folder. Only top-level .mp4 files are listed, and the
        /// collection and grid are cleared on the dispatcher first. The cache is keyed by full path
        /// and outlives each call, so a file loaded earlier reuses its stored thumbnail, while a
        /// new or unloaded one shows a placeholder and is loaded in turn.
        /// </summary>
        private async void StartCreateVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
        {

            var files = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();

            await this.Dispatcher.InvokeAsync(() =>
            {
                videoCollection.Clear();

                UniformGrid_Mp4.Children.Clear();


            });
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: StartCreateVideoThumbnailList() :Find:{""}{folderPath} : count: {files.Count}");

            foreach (var file in files)
            {
                long fileSize;
                try
                {
                    fileSize = new FileInfo(file).Length;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Failed to get file size: {file} : {ex.Message}");
                    continue;
                }

                if (fileSize > MaxPlayVideoFileSize)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Skip large video (>20MB) in thumbnail list: {file} ({fileSize / 1024 / 1024} MB)");
                    continue;
                }

                // Files whose width and height cannot be read are skipped, as are files wider than
                // 1200 or taller than 540; 960×540 passes, while 1280×720 is dropped.
                if (!GACommonMedia.TryGetVideoInfo(file, out int w, out int h, out TimeSpan duration))
                {
                    continue;
                }

                if (w > 1200 || h > 540)
                {
                    continue;
                }

                // A path missing from the cache gets a new unloaded entry. An existing entry keeps
                // its load state and thumbnail, but its size is refreshed on every scan.
                VideoData CurrentVideoData;
                // 如果沒有資料，則創建一個新物件
                if (!videoCache.TryGetValue(file, out CurrentVideoData))
                {
                    CurrentVideoData = new VideoData { VideoPath = file, IsDataLoaded = false };
                    videoCache[file] = CurrentVideoData; // 加入字典
                }
                CurrentVideoData.FileSize = fileSize;

                // An unloaded file gets a placeholder tile from the application resources now,
                // ahead of its thumbnail load, so the grid shows an entry while loading is
                // pending.
                if (!videoCache[file].IsDataLoaded)
                {
                    var tmpImg = new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Img/Common/VDO_placeholder.png")) };

                    AddBackgroundTile(UniformGrid_Mp4, tmpImg, 2, file, false);
                }

                await this.Dispatcher.InvokeAsync(() =>
                {
                    videoCollection.Add(CurrentVideoData);
                });

                // Loads are started one file at a time with a 360 ms pause after each, spacing the
                // work across the list. Entries already loaded get a tile built from the cached
                // thumbnail instead. Both kinds are added to the collection in file order.
                if (!videoCache[file].IsDataLoaded)
                {
                    LoadVideosFile(file, videoCache[file], 100);
                    await Task.Delay(360);
                }
                else
                {
                    var tmpImg = new System.Windows.Controls.Image { Source = videoCache[file].Thumbnail };
                    AddBackgroundTile(UniformGrid_Mp4, tmpImg, 2, file, false);
                }




            }

            // This method never removes cache entries, so the counts include paths from earlier
            // scans that this folder no longer lists. If any entry is still unloaded, a reload
            // pass runs and the counts are logged again.
            var (totalCount, loadedCount) = GetVideoCacheStatistics(videoCache);
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount} : loadedCount: {loadedCount}");


            if (totalCount > loadedCount)
            {
                ReloadNoIsDataLoadedVideoCache(videoCache);
                var (totalCount2, loadedCount2) = GetVideoCacheStatistics(videoCache);
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: GetVideoCacheStatistics(): {strMainName}: totalCount:{totalCount2} : loadedCount: {loadedCount2}");
            }

        }

        /// <summary>
        /// Writes each cached path with its dimensions, duration and load flag to the console,
        /// reading the cache without changing it.
        /// </summary>
        private void EnumerateVideoCache(Dictionary<string, VideoData> videoCache)
        {
            foreach (var kvp in videoCache)
            {
                var filePath = kvp.Key;
                var videoData = kvp.Value;

                Console.WriteLine("File: " + filePath);
                Console.WriteLine($"  Dimensions: {videoData.Dimensions.Item1}x{videoData.Dimensions.Item2}");
                Console.WriteLine($"  Duration: {videoData.Duration}");
                Console.WriteLine($"  IsDataLoaded: {videoData.IsDataLoaded}");
            }
        }

    }
}
