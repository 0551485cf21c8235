/*
 * Drives the screen and settings editor for one data-stream LCD theme. It lays out one to four
 * sensor blocks, waits for the sensor hook before it gathers device names, and loads or saves each
 * theme's user notes as JSON. GetUserNote reads the note for the current theme number from the
 * file, or builds defaults through NoteInit. That note, usrDataSs, is the state the editor methods
 * read and change. Clicks on tabs and frames go through SetLCD, which records the chosen block in
 * LcdInfor; SetLcdColor keeps the colour sliders in step; Button_MouseDownInfor writes the edit
 * back to the file.
 */
using System;
using System.Windows;
using System.IO.Compression;
using System.IO;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Security.RightsManagement;
using System.Windows.Markup.Localizer;
using System.Security.Policy;
using System.Net.Http;

using HidSharp;
using Point = OpenCvSharp.Point;

using System.Diagnostics;
using System.Management;

using Brush = System.Windows.Media.Brush;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = System.Windows.Application;

using SELLANOR.Class;
using static SELLANOR.Class.ColorRGB;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataStreamLiteTheme2.xaml 的互動邏輯
    /// </summary>
    public partial class DataStreamLiteTheme2 : System.Windows.Controls.UserControl
    {
        private void Set_LcdDisplay2()
        {
            // Block A is always shown and B to D are hidden first. Each theme case then shows only
            // the extra blocks it uses, so DataTheme_No 1 shows one block, 2 shows two, 3 shows
            // three and 4 shows four.
            Data1_4.Visibility = Visibility.Visible;
            Data1_4.Width = 480;

            B1_Data1_4A.Visibility = Visibility.Visible;
            B1_Data1_4B.Visibility = Visibility.Hidden;
            B1_Data1_4C.Visibility = Visibility.Hidden;
            B1_Data1_4D.Visibility = Visibility.Hidden;
            // Theme numbers outside 1 to 4 match no case, so only block A stays visible and the
            // text layouts from the previous call are kept.
            switch (DataTheme_No)
            {
                // Themes 1 and 2 share this case and are told apart by the inner tests. Both
                // centre the title, value and unit in their block: a top margin of -148 lifts the
                // title above the centred value, and 135 pushes the unit below it.
                case 1:
                case 2:
                    if (DataTheme_No == 2) B1_Data1_4B.Visibility = Visibility.Visible;
                    // Theme 1 shows a single block, so its value gets the large 64 font; block B
                    // is laid out the same way even though it stays hidden in this theme.
                    if (DataTheme_No == 1) {
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(0, -148, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexData, 64, new Thickness(0, 0, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexDataUnit, 16, new Thickness(0, 135, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(0, -148, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexData, 64, new Thickness(0, 0, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexDataUnit, 16, new Thickness(0, 135, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                    }
                    // With two blocks shown, theme 2 halves the value font to 32 and shrinks the
                    // unit to 12, keeping the same margins as theme 1.
                    if (DataTheme_No == 2)
                    {
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(0, -148, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexData, 32, new Thickness(0, 0, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                        SetTextLayout(Data1_4ATexDataUnit, 12, new Thickness(0, 135, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(0, -148, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexData, 32, new Thickness(0, 0, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                        SetTextLayout(Data1_4BTexDataUnit, 12, new Thickness(0, 135, 0, 0), System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Center);
                    }
                    break;
                case 3:
                    B1_Data1_4B.Visibility = Visibility.Visible;
                    B1_Data1_4C.Visibility = Visibility.Visible;

                    // Theme 3 rearranges its text only when _Style is 8; for any other style the
                    // three blocks become visible but keep whatever font sizes and margins they
                    // already had.
                    if (_Style == 8)
                    {
                        // In this layout each block's text is anchored top-left: the title at
                        // (14,13), the value at (14,37) below it, and the unit at (168,80) to the
                        // right of and below the value.
                        SetTextLayout(Data1_4ATexTitle, 16, new Thickness(14, 13, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, 32, new Thickness(14, 37, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, 16, new Thickness(168, 80, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);

                        SetTextLayout(Data1_4BTexTitle, 16, new Thickness(14, 13, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexData, 32, new Thickness(14, 37, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                        SetTextLayout(Data1_4BTexDataUnit, 16, new Thickness(168, 80, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);

                        SetTextLayout(Data1_4CTexTitle, 16, new Thickness(14, 13, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexData, 32, new Thickness(14, 37, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                        SetTextLayout(Data1_4CTexDataUnit, 16, new Thickness(168, 80, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    }
                    break;
                case 4:
                    B1_Data1_4B.Visibility = Visibility.Visible;
                    B1_Data1_4C.Visibility = Visibility.Visible;
                    B1_Data1_4D.Visibility = Visibility.Visible;

                    // Theme 4 uses the same top-left positions as theme 3 with style 8, but with a
                    // unit font of 12 instead of 16, and it applies them whatever _Style is.
                    SetTextLayout(Data1_4ATexTitle, 16, new Thickness(14, 13, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    SetTextLayout(Data1_4ATexData, 32, new Thickness(14, 37, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    SetTextLayout(Data1_4ATexDataUnit, 12, new Thickness(168, 80, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);

                    SetTextLayout(Data1_4BTexTitle, 16, new Thickness(14, 13, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    SetTextLayout(Data1_4BTexData, 32, new Thickness(14, 37, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    SetTextLayout(Data1_4BTexDataUnit, 12, new Thickness(168, 80, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);

                    SetTextLayout(Data1_4CTexTitle, 16, new Thickness(14, 13, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    SetTextLayout(Data1_4CTexData, 32, new Thickness(14, 37, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    SetTextLayout(Data1_4CTexDataUnit, 12, new Thickness(168, 80, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);

                    SetTextLayout(Data1_4DTexTitle, 16, new Thickness(14, 13, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    SetTextLayout(Data1_4DTexData, 32, new Thickness(14, 37, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    SetTextLayout(Data1_4DTexDataUnit, 12, new Thickness(168, 80, 0, 0), System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top);
                    break;
            }
            // Runs after every layout pass, including theme numbers that matched no case, so it
            // always sees the font sizes and margins set above.
            AutoFitAllBlocks();
        }

        /// <summary>
        /// Applies font size, margin and both alignments to one TextBlock; the theme cases above
        /// call it once for each title, value and unit text.
        /// </summary>
        private void SetTextLayout(TextBlock Tb, double Fs, Thickness t, System.Windows.HorizontalAlignment hor, System.Windows.VerticalAlignment ver)
        {
            Tb.FontSize = Fs;
            Tb.Margin = t;
            Tb.HorizontalAlignment = hor;
            Tb.VerticalAlignment = ver;
        }

        #region SensorCollect
        /// <summary>
        /// Checks whether the sensor hook in the shared CPUID object is ready. It retries while the
        /// status is 0, gives up on -1, and otherwise gathers device names, starts collection and
        /// loads the note and background for the current theme.
        /// </summary>
        public void Init_CpuId()
        {
            // The CPUID object is fetched from the application-wide properties only once and then
            // kept in cpuid for later calls, including the timer retries.
            if (cpuid == null)
            {
                cpuid = (CPUID)Application.Current.Properties["cpuid"];
            }

            int hookStatus = cpuid.HookNo;
            if (hookStatus == 0)
            {
                // HookNo 0 means the sensor hook is not ready yet: the saved note is loaded once
                // for the layout, and a one-shot timer re-enters this method 500 ms later without
                // blocking the calling thread; StopClock cancels it.
                if (usrDataSs == null) GetUserNote(DataTheme_No);
                // Checking MediaTimer keeps repeated calls during the wait from starting a second
                // timer. The Tick handler stops the timer and clears the field before it
                // re-enters, so the next wait can create a new one.
                if (MediaTimer == null)
                {
                    MediaTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                    MediaTimer.Tick += (s, args) => { ((System.Windows.Threading.DispatcherTimer)s).Stop(); MediaTimer = null; Init_CpuId(); };
                    MediaTimer.Start();
                }
                return;
            }
            // A hook status of -1 marks the sensors as not running and stops here with no retry,
            // unlike status 0.
            if (hookStatus == -1)
            {
                CpuRun = false;
                return;
            }
            // Any status other than 0 and -1 counts as ready. Names for CPU, GPU, motherboard,
            // drives, memory and fans are gathered first, so the localized text refresh below runs
            // after all of them.
            CpuRun = true;
            bool_UpdateUiWithLocalizedStrings = true;
            CpuName = cpuid.sENSORcpuTEM.deviceName;
            GpuName();
            MbName = cpuid.sENSORmbTEM.deviceName;
            DriName();
            MemName();
            _FanName();
            _FanNamePWM();

            // The flag was set just above, so on this path the refresh runs once here and the flag
            // is then cleared.
            if (bool_UpdateUiWithLocalizedStrings)
            {
                UpdateUiWithLocalizedStrings();
                bool_UpdateUiWithLocalizedStrings = false;
            }
            // After collection starts, the note for the current theme is read again. The
            // background list is then marked with the path that read has just set, which may
            // already be the default wallpaper.
            CpuId_Start();
            GetUserNote(DataTheme_No);
            BkListIsChecked(UsrBackPath);
        }

        /// <summary>
        /// Stores the edited note usrDataSs in slot 1 to 4 of classDisplay, chosen by Infor_No, and
        /// writes the whole object to UsrFile. The default 0, or any value above 4, changes no slot
        /// but still writes the file, which is how NoteInit saves its new defaults.
        /// </summary>
        public void SetUserNote(int Infor_No = 0)
        {
            switch (Infor_No)
            {
                case 1:
                    classDisplay.usrDataS1 = usrDataSs;
                    break;
                case 2:
                    classDisplay.usrDataS2 = usrDataSs;
                    break;
                case 3:
                    classDisplay.usrDataS3 = usrDataSs;
                    break;
                case 4:
                    classDisplay.usrDataS4 = usrDataSs;
                    break;
            }
            FileWrite(UsrFile, classDisplay);

        }

        /// <summary>
        /// Reads the saved notes from UsrFile. A missing or unreadable file gives null, and
        /// NoteInit then builds defaults and writes them before a slot is chosen.
        /// </summary>
        public void GetUserNote(int Infor_No)
        {
            classDisplay = FileRead<ClassDisplay>(UsrFile);

            if (classDisplay == null)
            {
                NoteInit(Infor_No);
            }

            // Slot 1 is the default and theme numbers 2 to 4 override it, so any other value, such
            // as 0 or 5, also reads slot 1; with Infor_No 3 the note comes from usrDataS3.
            usrDataSs = classDisplay.usrDataS1;
            if (Infor_No == 2) usrDataSs = classDisplay.usrDataS2;
            if (Infor_No == 3) usrDataSs = classDisplay.usrDataS3;
            if (Infor_No == 4) usrDataSs = classDisplay.usrDataS4;

            UsrBackSort = usrDataSs.UsrBackSort;
            UsrBackPath = usrDataSs.UsrBackPath;
            Console.WriteLine($"GetUserNote UsrBackSort {UsrBackSort}");
            Console.WriteLine($"GetUserNote UsrBackPath {UsrBackPath}");
            // If the saved background file no longer exists, the default wallpaper in the current
            // image folder is played instead; the note itself keeps the old path.
            if (!File.Exists(UsrBackPath))
            {
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
            }

            // The background is played at the LCD's own width and height.
            PlayStreamBGFile(UsrBackPath, nLCDDisplayWidth, nLCDDisplayHeight);
            Console.WriteLine($"SetUserNote Img {UniformGrid_Img.Children.Count}");
            Console.WriteLine($"SetUserNote Mp4 {UniformGrid_Mp4.Children.Count}");
        }

        /// <summary>
        /// Builds a new notes object whose four theme slots hold the same defaults: background sort
        /// 1, the default wallpaper, and sensor blocks A to D with sample titles, names, device and
        /// sensor numbers, and colours white, red, green and blue. NoteInitBool is set to record
        /// that defaults were built.
        /// </summary>
        public void NoteInit(int Infor_No = 1)
        {
            NoteInitBool = true;

            classDisplay = new ClassDisplay();
            classDisplay.Infor_No = Infor_No;
            classDisplay.usrDataS1 = new UsrDataS() { UsrBackSort = 1, UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"), usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255, }, usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0, }, usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0, }, usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255, } };
            classDisplay.usrDataS2 = new UsrDataS() { UsrBackSort = 1, UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"), usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255, }, usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0, }, usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0, }, usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255, } };
            classDisplay.usrDataS3 = new UsrDataS() { UsrBackSort = 1, UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"), usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255, }, usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0, }, usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0, }, usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255, } };
            classDisplay.usrDataS4 = new UsrDataS() { UsrBackSort = 1, UsrBackPath = System.IO.Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg"), usrDataA = new UsrData() { Title = "CPU Temp.", Color = "ffffff", InforName = "Intel Core i7 12650H", InforDEVICE = 4, InforSENSOR = 2, R = 255, G = 255, B = 255, }, usrDataB = new UsrData() { Title = "GPU Temp.", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 2, R = 255, G = 0, B = 0, }, usrDataC = new UsrData() { Title = "GPU Load", Color = "ffffff", InforName = "NVIDIA GeForce RTX 3050 6GB Laptop GPU", InforDEVICE = 20, InforSENSOR = 32, R = 0, G = 255, B = 0, }, usrDataD = new UsrData() { Title = "MB Temp.", Color = "ffffff", InforName = "MB", InforDEVICE = 400, InforSENSOR = 2, R = 0, G = 0, B = 255, } };
            
            // Called without an argument, so Infor_No is 0 and SetUserNote only writes the new
            // defaults to UsrFile.
            SetUserNote();
        }

        #endregion
        #region  OLED關機復帰時處理
        /// <summary>
        /// OLED關機復帰時處理
        /// </summary>
        /// <param name="messenger"></param>
        public void ReturnFromAPM_RESUMEAUTOMATIC(HIDB54E_B550 messenger, int Infor_No = 1)
        {
            // Ensure we're on the UI thread
            if (!Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until this method has run on the UI thread, and
                // the return keeps the body from also running on the caller's thread.
                Dispatcher.Invoke(new System.Action(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger, Infor_No)));
                return;
            }

            // Stop and restart to ensure clean state
            StopTheme();
            // The theme is started again only after StopTheme has returned, with the same
            // messenger and theme number that were passed in.
            StartTheme(messenger, Infor_No);
        }
        #endregion

        #region GETANDSAVE   
        /// <summary>
        /// 透過序列化來讀取與反序列化檔案
        /// 將檔案反序列化
        /// </summary>
        /// <typeparam name="T">泛型：為你要讀取檔案的型別</typeparam>
        /// <param name="file">檔案路徑</param>
        /// <returns></returns>
        public T FileRead<T>(string file) where T : class
        {
            // A missing file gives null instead of an exception; GetUserNote treats null as having
            // no saved notes.
            if (!File.Exists(file))
                return null;

            using (var reader = File.OpenText(file))
            {
                // Only errors from deserializing are caught and turned into null; an error while
                // opening the file happens outside the try and reaches the caller.
                try
                {
                    return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 透過序列化來讀取與反序列化檔案
        /// 將物件序列化成檔案
        /// </summary>
        /// <typeparam name="T">泛型：為你要寫入檔案的型別</typeparam>
        /// <param name="file">檔案路徑</param>
        /// <param name="data">要序列化的物件</param>
        /// <returns></returns>
        public bool FileWrite<T>(string file, T data) where T : class
        {
            // CreateText creates the file or overwrites an existing one, so each write replaces
            // all saved content. The method returns true whenever no exception is thrown.
            using (var writer = File.CreateText(file))
            {
                writer.Write(JsonConvert.SerializeObject(data));
            }
            return true;
        }
        #endregion
        #region tab
        /// <summary>
        /// Shows the edit frame for a tab or frame tag and selects the sensor block that the editor
        /// changes.
        /// </summary>
        public void SetLCD(int i)
        {
            // Any tag above 1 hides the image frame first. Tag 0 shows it below, and tag 1 reaches
            // this hide through its recursive call with 411.
            if (i > 1)
            {
                GridFrameLCD_Img.Visibility = Visibility.Hidden;
            }
            GridFrameLCD_1_4A.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4B.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4C.Visibility = Visibility.Hidden;
            GridFrameLCD_1_4D.Visibility = Visibility.Hidden;
            // Tags 411 to 414 show frame A to D and set LcdInfor to 1 to 4, which
            // Button_MouseDownInfor uses to pick the block to edit. Tag 44 selects block A without
            // showing a frame. Unknown tags only hide frames and leave LcdInfor unchanged.
            switch (i)
            {
                case 0:
                    GridFrameLCD_Img.Visibility = Visibility.Visible;
                    break;
                // Tag 1 is handled as block A: SetLCD(411) hides the image frame, shows frame A
                // and selects slot A.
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
                    LcdInfor = 2; SetInforNo(usrDataSs.usrDataB);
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
            Console.WriteLine($"SetLCD {i}");
            Console.WriteLine($"SetLCD Infor_No {DataTheme_No}");
            Console.WriteLine($"SetLCD LcdInfor {LcdInfor}");
        }

        private void MouseDown_GridFrameLCD_1_4(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The grid's Tag must convert to a number. A missing Tag converts to 0, which shows
            // the image frame.
            int tag = Convert.ToInt32(((System.Windows.Controls.Grid)sender).Tag);
            System.Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: Data1_4 : SetLCD({tag})");
            SetLCD(tag);
        }

        private void TabItem_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Console.WriteLine($"TabItem_PreviewMouseDown Img {UniformGrid_Img.Children.Count}");
            Console.WriteLine($"TabItem_PreviewMouseDown Mp4 {UniformGrid_Mp4.Children.Count}");
            // A second press on the tab that is already current is ignored, so the layout and
            // thumbnail work run only when the tab changes.
            if (tabItem == (System.Windows.Controls.TabItem)sender)
            {
                return;
            }
            tabItem = (System.Windows.Controls.TabItem)sender;
            int tag = Convert.ToInt32(((System.Windows.Controls.TabItem)sender).Tag);
            System.Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: TabItem_PreviewMouseDown Tag {tag}");
            SetLCD(tag);
            // Tag 0 shows the image frame, so the image and video thumbnail lists are started only
            // when that tab is opened.
            if (tag == 0)
            {
                FindPage_Img();
                FindPage_Mp4();
            }
            Console.WriteLine($"TabItem_PreviewMouseDown Success");
        }

        private void TabItem_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Console.WriteLine($"TabItem_MouseDown Img {UniformGrid_Img.Children.Count}");
            Console.WriteLine($"TabItem_MouseDown Mp4 {UniformGrid_Mp4.Children.Count}");
        }

        /// <summary>
        /// Starts both thumbnail lists, the same pair that opening the tag 0 tab starts.
        /// </summary>
        private void BackgroundInit()
        {
            FindPage_Img();
            FindPage_Mp4();
        }
        /// <summary>
        /// 檢查指定目錄是否存在，如果不存在則創建它。
        /// </summary>
        /// <param name="path">要檢查的目錄路徑</param>
        public static void EnsureDirectoryExists(string path)
        {
            // Errors are written to the console and swallowed, so callers cannot tell from this
            // method whether the directory exists afterwards.
            try
            {
                // 檢查目錄是否不存在
                if (!Directory.Exists(path))
                {
                    // 創建目錄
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

        private void VideoThumbnailList()
        {
            // _Mode picks which main LCD object's video collection and cache get the thumbnails.
            // Modes 1 and 2 each have their own, while 0, 3 and any other value start nothing.
            switch (_Mode)
            {
                case 1:
                    StartCreateVideoThumbnailList(_VideoPath_now, auraLite2LCDMain._LcdUIVideoCollection, auraLite2LCDMain._LcdUIVideoCache);
                    break;
                case 2:
                    StartCreateVideoThumbnailList(_VideoPath_now, auraKKLCDMain._LcdUIVideoCollection, auraKKLCDMain._LcdUIVideoCache);
                    break;
                case 0:
                case 3:
                    break;
            }
        }
        /// <summary>
        /// 影片處理
        /// </summary>
        public void FindPage_Mp4()
        {
            // Has no guard like the one in FindPage_Img, so the video thumbnail pass starts on
            // every call.
            VideoThumbnailList();
        }

        /// <summary>
        /// 圖片處理
        /// </summary>
        public void FindPage_Img()
        {
            // Once imageFiles holds any entries the image thumbnail pass is skipped, so it runs
            // only while that list is empty.
            if (imageFiles.Length != 0)
            {
                return;
            }
            // The stopwatch times only the switch and the call made in it, so modes 0 and 3 log
            // close to zero.
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            switch (_Mode)
            {
                
                case 1:
                    StartCreateImageThumbnailList(_ImagePath_now, auraLite2LCDMain._LcdUIImageCollection, auraLite2LCDMain._LcdUIImageCache);
                    break;
                case 2:
                    StartCreateImageThumbnailList(_ImagePath_now, auraKKLCDMain._LcdUIImageCollection, auraKKLCDMain._LcdUIImageCache);
                    break;
                case 0:
                case 3:
                    break;
            }
            stopwatch.Stop();
            System.Console.WriteLine($"Data:FindPage_Img() Execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
        

           
        }
        #endregion

        #region  感測器畫面設定 (顏色/標題設定)
        private void RadioButton_ClickInfor(object sender, RoutedEventArgs e)
        {
            // The radio button's Tag is an index into InformationUi_List; that entry becomes the
            // current one, and its UiText is shown in the text box for editing.
            int tag = Convert.ToInt32(((System.Windows.Controls.RadioButton)sender).Tag);
            InformationUi_List_No = tag;
            TextBox_Infor.Text = InformationUi_List[InformationUi_List_No].UiText;
            System.Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: TextBox_Infor(Senor name/titile): {TextBox_Infor}");
        }

        private void SliderInfor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider tags 1, 2 and 3 stand for red, green and blue, so the source code passed on
            // is 11, 12 or 13; for example, the green slider at 200 calls SetLcdColor(12, 2, 200,
            // 0).
            int tag = Convert.ToInt32(((System.Windows.Controls.Slider)sender).Tag);
            double v = ((System.Windows.Controls.Slider)sender).Value;
            SetLcdColor(10 + tag, tag, v, 0);
        }

        private void Slider_Color3_H_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The hue slider uses source code 20, which makes SetLcdColor derive all three
            // channels from the hue.
            double h = ((System.Windows.Controls.Slider)sender).Value;
            SetLcdColor(20, 0, 0, h);
        }

        /// <summary>
        /// Keeps the hue slider and the three channel sliders in step. Each branch detaches the
        /// handlers of the sliders it is about to set and reattaches them afterwards, so setting a
        /// value there does not call back into this method.
        /// </summary>
        private void SetLcdColor(int from, int rgb, double v, double h)
        {
            if (from == 20) //由色盤過來的
            {
                SliderInfor_R.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged -= SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged -= SliderInfor_ValueChanged;

                // The hue becomes a colour at full saturation and brightness, and the same channel
                // values go to the sliders, the number boxes and the preview rectangle.
                ColorRGB.RGB c = ColorRGB.HSVToRGB(new ColorRGB.HSV(h, 1, 1));
                SliderInfor_R.Value = InforColorR = c.R;
                SliderInfor_G.Value = InforColorG = c.G;
                SliderInfor_B.Value = InforColorB = c.B;
                TextBoxInfor_R.Text = InforColorR + "";
                TextBoxInfor_G.Text = InforColorG + "";
                TextBoxInfor_B.Text = InforColorB + "";
                RectangleInfor_RGB.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, InforColorR, InforColorG, InforColorB));

                SliderInfor_R.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_G.ValueChanged += SliderInfor_ValueChanged;
                SliderInfor_B.ValueChanged += SliderInfor_ValueChanged;
            }

            // For a channel change only that channel is replaced, and the hue slider then moves to
            // the hue of the mixed colour. The value is cast to byte, which drops the fraction, so
            // 128.7 becomes 128.
            if (from != 20)
            {
                Slider_Color2.ValueChanged -= Slider_Color3_H_ValueChanged;

                if (rgb == 1) InforColorR = (byte)v;
                if (rgb == 2) InforColorG = (byte)v;
                if (rgb == 3) InforColorB = (byte)v;
                RectangleInfor_RGB.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, InforColorR, InforColorG, InforColorB));
                // Only the number box of the channel that moved is refreshed: source 11 updates
                // red, 12 green and 13 blue.
                if (from == 11)
                    TextBoxInfor_R.Text = InforColorR + "";
                if (from == 12)
                    TextBoxInfor_G.Text = InforColorG + "";
                if (from == 13)
                    TextBoxInfor_B.Text = InforColorB + "";

                if (from == 21)
                    SliderInfor_R.Value = InforColorR;
                if (from == 23)
                    SliderInfor_G.Value = InforColorG;
                if (from == 23)
                    SliderInfor_B.Value = InforColorB;

                // Only the hue of the converted colour goes to the slider; saturation and
                // brightness from the channels are not shown there.
                ColorRGB.HSV h1 = ColorRGB.RGBToHSV(new ColorRGB.RGB(InforColorR, InforColorG, InforColorB));
                Slider_Color2.Value = h1.H;

                Slider_Color2.ValueChanged += Slider_Color3_H_ValueChanged;
            }
        }

        private void Button_MouseDownInfor(object sender, RoutedEventArgs e)
        {
            // sx is passed by ref, so changes FillUsrData makes to it are visible here afterwards.
            InforSelection sx;
            // Collects the current list entry, the edited text and the preview colour into sx,
            // then applies them to the block that LcdInfor selects.
            sx.owner = this;
            sx.DriveName = InformationUi_List[InformationUi_List_No].DriveName;
            sx.Devices = InformationUi_List[InformationUi_List_No].Devices;
            sx.Sensors = InformationUi_List[InformationUi_List_No].Sensors;
            sx.S = TextBox_Infor.Text;
            sx.C = RectangleInfor_RGB.Fill as SolidColorBrush;
            // Only slot A has its title cleared and its colour copied from the preview rectangle
            // before FillUsrData runs.
            if (LcdInfor == 1)
            {
                usrDataSs.usrDataA.Title = "";
                usrDataSs.usrDataA.R = sx.C.Color.R;
                usrDataSs.usrDataA.G = sx.C.Color.G;
                usrDataSs.usrDataA.B = sx.C.Color.B;
                FillUsrData(usrDataSs.usrDataA, ref sx);
            }
            // Blocks B to D go straight to FillUsrData. A LcdInfor outside 1 to 4 edits no block.
            if (LcdInfor == 2)
            {
                FillUsrData(usrDataSs.usrDataB, ref sx);
            }
            if (LcdInfor == 3)
            {
                FillUsrData(usrDataSs.usrDataC, ref sx);
            }
            if (LcdInfor == 4)
            {
                FillUsrData(usrDataSs.usrDataD, ref sx);
            }
            // The whole classDisplay is written, so all four theme slots are saved together, and
            // the file is written even when no block was edited.
            FileWrite(UsrFile, classDisplay);
            UpdateUiWithLocalizedStrings();
        }

        private void Button_Click_Add(object sender, RoutedEventArgs e)
        {
            // A null or empty folder falls back to the user's Videos folder before the file dialog
            // helper is opened there.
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

        /// <summary>
        /// 自定義模式用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Dialog_DoneClicked(object sender, EventArgs e)
        {
        }
        #endregion     
    }
}
