/*
 * Builds and drives one of the LCD data themes inside a WPF user control. StartTheme stores the
 * messenger and theme number and sets the per-device settings file path. It then sizes the preview
 * from the device resolution map, reads the media folder from the registry and lays out either one
 * large panel (theme 1) or two or three side panels (themes 2 and 3) by _Style. Init_CpuId ends
 * the start sequence: it retries every 500 ms until the sensor hook number is set, then reads
 * device names and loads the saved per-theme note, which picks and plays the background. Messenger
 * callbacks are queued onto the UI thread, where they record the queue sequence and update the
 * brightness and rotation labels.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataTheme2.xaml 的互動邏輯
    /// </summary>
    public partial class DataTheme2 : System.Windows.Controls.UserControl
    {

        #region StartTheme Cmd
        /// <summary>
        /// Infor_No picks the layout and the saved-note slot. Any value other than 1 sets the LCD
        /// to 411, and only 2 and 3 add extra panels.
        /// </summary>
        public void StartTheme(DalsaVio.SerialMessenger messenger, int Infor_No = 1)
        {
            // A null messenger keeps the one stored by an earlier call, so a restart without a
            // messenger keeps the existing link.
            if (messenger != null)
            {
                _messenger = messenger;
            }

            DataTheme_No = Infor_No;
            // The file name is prefixed with strUSB_pid, so each device model keeps its own note
            // file. UsrFile must be set here, before Init_CpuId reads it through GetUserNote.
            UsrFile = System.IO.Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, strUSB_pid + $"_DataTheme.zus");

            // Only W, H and LCD_Img_Size are used here. LCD_Img_Size is appended to image names to
            // pick the variant for this screen.
            var (W, H, LCD_Img_Size, Img_Size, LCDDisplay) = GallaRo.DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);

            // 設定LCD解析度
            SetLCDSize(W, H);

            // 设置背景图片
            backgroundImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Img/LCDDisplay/BG_Black{LCD_Img_Size}.png"));
            // 设置情报清除图标
            clearImagePath = $"pack://application:,,,/Img/LCDDisplay/OSD_Clear{LCD_Img_Size}.png";

            LoadSettings();
            BackgroundInit();
            Get_MonitorScale();
            // This runs after SetLCDSize, so its per-style widths and heights replace the sizes
            // SetLCDSize gave Data4_4 and Data1_4.
            Set_LcdDisplay2();
            // This must stay last: GetUserNote inside it needs UsrFile, DataTheme_No and the
            // nLCDDisplay sizes set above.
            Init_CpuId();

            if (DataTheme_No==1)
            {
                SetLCD(44);
            }
            else
            {
                SetLCD(411);
            }
            // 设置外框可见
            GridFrameLCD_4_4.Visibility = Visibility.Visible;

            void LoadSettings()
            {
                // The manager is created once and reused by later StartTheme calls, so its
                // registry key keeps the pid from the first call.
                if (settingsManager == null)
                {
                    settingsManager = new GallaRo.GACommonRegSettingsManager($@"Software\{GallaRo.OEMManager.Current.APP_NAME}\{strUSB_pid}_LCD_Display\DataTheme");
                }
                if (settingsManager != null)
                {
                    strImageVideoFolder = settingsManager.GetStringValue("ImageVideoFolder");
                }
            }

            // The result is stored in the scale field; the return value is not used by the caller.
            // M11 is the horizontal device-pixel factor, for example 1.5 at 144 DPI. It falls back
            // to 1 when the main window has no presentation source yet.
            double Get_MonitorScale()
            {
                PresentationSource source = PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
                if (source?.CompositionTarget != null)
                {
                    System.Windows.Media.Matrix matrix = source.CompositionTarget.TransformToDevice;
                    return scale = matrix.M11;
                }
                return scale = 1;
            }

            // Theme 1 sizes Data4_4 by style. Any theme above 1 shows Data1_4 with panel A, adds B
            // for themes 2 and 3 and C for theme 3, and leaves D hidden.
            void Set_LcdDisplay2()
            {
                if (DataTheme_No == 1)
                {
                    Data4_4.Visibility = Visibility.Visible;
                    Data1_4.Visibility = Visibility.Collapsed;
                    if (_Style == 1 || _Style == 3)
                    {
                        SetData4_4(280, 240, 24, 87, 9);
                    }
                    else if (_Style == 2)
                    {
                        SetData4_4(240, 200, 18, 60, 12);
                    }
                    else if (_Style == 4)
                    {
                        SetData4_4(280, 234, 36, 120, 9);
                    }
                    else if (_Style == 5 || _Style == 6)
                    {
                        // Styles 5 and 6 use exactly twice the style 4 sizes (560x468 against
                        // 280x234, fonts 72/240 against 36/120) but keep the 9 margin. A style
                        // outside 1 to 6 leaves SetLCDSize's size.
                        SetData4_4(560, 468, 72, 240, 9);
                    }
                }
                else if (DataTheme_No > 1)
                {
                    Data4_4.Visibility = Visibility.Collapsed;
                    Data1_4.Visibility = Visibility.Visible;
                    // Style 2 gets a narrower 272 width, and the other styles 1 to 6 get 480. Any
                    // other style keeps the width from SetLCDSize.
                    if (_Style == 2)
                    {
                        Data1_4.Width = 272;
                    }
                    else if (_Style >= 1 && _Style <= 6)
                    {
                        Data1_4.Width = 480;
                    }
                    // Every panel is reset to A only, and the blocks below show B and C again.
                    // This way, switching from theme 3 to theme 2 hides C.
                    B1_Data1_4A.Visibility = Visibility.Visible;
                    B1_Data1_4B.Visibility = Visibility.Collapsed;
                    B1_Data1_4C.Visibility = Visibility.Collapsed;
                    B1_Data1_4D.Visibility = Visibility.Collapsed;
                }

                if (DataTheme_No == 2)
                {
                    B1_Data1_4B.Visibility = Visibility.Visible;
                    // Styles 1 to 3 stack title, value and unit in the centre, while styles 4 to 6
                    // pin them to the top left.
                    if (_Style >= 1 && _Style <= 3)
                    {
                        SetData1_4Center(Data1_4ATexTitle, Data1_4ATexData, Data1_4ATexDataUnit);
                        SetData1_4Center(Data1_4BTexTitle, Data1_4BTexData, Data1_4BTexDataUnit);
                    }
                    else if (_Style >= 4 && _Style <= 6)
                    {
                        // Style 4 gets 32 and 80, and styles 5 and 6 double that to 64 and 160.
                        double titleSize = _Style == 4 ? 32 : 64;
                        double dataSize = _Style == 4 ? 80 : 160;
                        SetTextLayout(Data1_4ATexTitle, titleSize, new Thickness(0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexData, dataSize, new Thickness(0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetTextLayout(Data1_4ATexDataUnit, titleSize, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                        SetData1_4Top(Data1_4BTexTitle, Data1_4BTexData, Data1_4BTexDataUnit, titleSize, dataSize);
                    }
                }
                else if (DataTheme_No == 3)
                {
                    B1_Data1_4B.Visibility = Visibility.Visible;
                    B1_Data1_4C.Visibility = Visibility.Visible;

                    double titleSize;
                    double dataSize;
                    if (_Style >= 1 && _Style <= 3)
                    {
                        titleSize = 20;
                        dataSize = 60;
                    }
                    else if (_Style == 4)
                    {
                        titleSize = 32;
                        dataSize = 64;
                    }
                    else if (_Style == 5 || _Style == 6)
                    {
                        titleSize = 64;
                        dataSize = 128;
                    }
                    else
                    {
                        // With a style outside 1 to 6, panels B and C are already visible, but
                        // their text keeps its previous sizes.
                        return;
                    }
                    SetData1_4Top(Data1_4ATexTitle, Data1_4ATexData, Data1_4ATexDataUnit, titleSize, dataSize);
                    SetData1_4Top(Data1_4BTexTitle, Data1_4BTexData, Data1_4BTexDataUnit, titleSize, dataSize);
                    SetData1_4Top(Data1_4CTexTitle, Data1_4CTexData, Data1_4CTexDataUnit, titleSize, dataSize);
                }
            }

            // dataMargin pads the value above and below, and the unit always shares the title's
            // font size.
            void SetData4_4(double width, double height, double titleSize, double dataSize, double dataMargin)
            {
                Data4_4.Width = width;
                Data4_4.Height = height;
                Data4_4TexTitle.FontSize = titleSize;
                Data4_4TexData.FontSize = dataSize;
                Data4_4TexData.Margin = new Thickness(0, dataMargin, 0, dataMargin);
                Data4_4TexDataUnit.FontSize = titleSize;
            }

            void SetData1_4Center(TextBlock title, TextBlock data, TextBlock unit)
            {
                // Around a 72-point value, the title is lifted by 148 and the unit pushed down by
                // 135.
                SetTextLayout(title, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                SetTextLayout(data, 72, new Thickness(0), HorizontalAlignment.Center, VerticalAlignment.Center);
                SetTextLayout(unit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
            }

            void SetData1_4Top(TextBlock title, TextBlock data, TextBlock unit, double titleSize, double dataSize)
            {
                // Margins are fixed in every style; only the two font sizes vary.
                SetTextLayout(title, titleSize, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                SetTextLayout(data, dataSize, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                SetTextLayout(unit, titleSize, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
            }

            void SetTextLayout(TextBlock Tb, double Fs, Thickness t, HorizontalAlignment hor, VerticalAlignment ver)
            {
                Tb.FontSize = Fs;
                Tb.Margin = t;
                Tb.HorizontalAlignment = hor;
                Tb.VerticalAlignment = ver;
            }
        }
        /// <summary>
        /// StopTheme halts the clock (and with it any pending hook retry), then stops background
        /// playback.
        /// </summary>
        public void StopTheme()
        {
            StopClock();

            // Stop and hide player
            backgroundMediaViewer.Stop();
        }
        private void UserControl_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Doubled braces leave literal {0} and {1} in the interpolated string, so WriteLine
            // fills them with the old and new values.
            Console.WriteLine
            (
                $@"{GallaRo.OEMManager.Current.APP_NAME}: AlbumStreamTheme: VisibleChanged {{0}} -> {{1}}",
                e.OldValue,
                e.NewValue
            );

            // When became visible, set flag
            if (false == (bool)e.OldValue && (bool)e.NewValue)
            {
                // The flag is raised only on a hidden-to-visible change and cleared only on
                // visible-to-hidden.
                bNeedUpdateUI = true;
            }
            else if ((bool)e.OldValue && false == (bool)e.NewValue)
            {
                bNeedUpdateUI = false;
            }
        }
        #endregion


        #region Messenger
        /// <summary>
        /// Callers may be on any thread: the work is queued with BeginInvoke, so this method
        /// returns before the message is handled.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            Dispatcher.BeginInvoke
            (
                new Action(() =>
                {
                    // Brightness (1000) and rotation (2000) reports leave lProcessQueueSN
                    // unchanged, and every other code records its sequence number first.
                    if ((returncode == 1000) | (returncode == 2000))
                    {
                        // Do nothing
                    }
                    else
                    {
                        // Set sequence
                        lProcessQueueSN = lQueueSN;
                    }

                    // Do
                    switch (returncode)
                    {

                        case 989: //ProcessLCDPlayCallback Send command Start LCD
                            {
                                // lProcessQueueSN was just set from this message's lQueueSN above.
                                ProcessLCDPlayCallback(lProcessQueueSN);

                                SetOpen_Brightness_Rotation(4);

                                Console.WriteLine($"SELLANOR: Messenger_DataReceived Img {UniformGrid_Img.Children.Count}");
                                Console.WriteLine($"SELLANOR: Messenger_DataReceived Mp4 {UniformGrid_Mp4.Children.Count}");
                                break;
                            }
                        case 991: //OpenBrightnessRotation
                            {
                                SetOpen_Brightness_Rotation(4);
                                break;
                            }
                        case 1000: //Bright ( 0 ～ 100)
                            {
                                // The message is shown as received, so "75" becomes "75 %".
                                TextBright.Text = ReceivedMessage + " %";
                                break;
                            }
                        case 2000://Rotation
                            {
                                TextRotation.Text = ReceivedMessage + " °";
                                break;
                            }

                        // Unlisted codes still update the sequence number above, but do nothing
                        // else.
                        default:
                            break;
                    }

                }
                ));
        }
        #endregion

        #region LCD 參數
        /// <summary>
        /// The nLCDDisplay fields keep the true device resolution for later background playback.
        /// Three known widths are shown at a 480-wide preview size instead: for example, 960 wide
        /// becomes 480x240 and 1480 becomes 480x234. Any other width is shown at full size.
        /// </summary>
        private void SetLCDSize(double width,double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            int cX = nLCDDisplayWidth;
            int cY = nLCDDisplayHeight;


            if (width==1480)
            {
                cX = 480;
                cY = 234;
            }
            else if (width==960)
            {
                cX = 480;
                cY = 240;
            }
            else if (width==2240)
            {
                cX = 480;
                cY = 230;
            }

            backgroundMediaViewer.Width = cX;
            backgroundMediaViewer.Height = cY;
            backgroundImage.Width = cX;
            backgroundImage.Height = cY;
            Data4_4.Width = cX;
            Data4_4.Height = cY;
            Data1_4.Width = cX;
            Data1_4.Height = cY;
        }
        #endregion

        #region LCD Cpu Name/Mb Name
        /// <summary>
        /// Application.Current.Properties must hold a CPUID under "cpuid" before the first call,
        /// because HookNo is read straight after the cast.
        /// </summary>
        public void Init_CpuId()
        {
            if (cpuid == null)
            {
                cpuid = (CPUID)System.Windows.Application.Current.Properties["cpuid"];
            }
            int nHookNo;
            nHookNo = cpuid.HookNo;


            // A hook number of 0 means not ready yet, -1 means it failed, and any other value lets
            // setup continue.
            if (nHookNo == 0)
            {
                // While the hook number is still 0 the saved note is loaded for the layout, and a
                // one-shot timer checks again half a second later without blocking the calling
                // thread; StopClock cancels it.
                GetUserNote(DataTheme_No);
                // The null check keeps repeated calls from stacking timers. The tick clears the
                // field before retrying, so the retry can schedule a fresh timer.
                if (MediaTimer == null)
                {
                    MediaTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                    // 直到成功开启HOOK才初始化
                    MediaTimer.Tick += (s, args) => { ((DispatcherTimer)s).Stop(); MediaTimer = null; Init_CpuId(); };
                    MediaTimer.Start();
                }
                return;
            }
            else if (nHookNo == -1)
            {
                // 失敗
                CpuRun = false;
                return;
            }
            else
            {
                CpuRun = true;
                bool_UpdateUiWithLocalizedStrings = true;
                CpuName = cpuid.sENSORcpuTEM.deviceName;
                GpuName();
                MbName = cpuid.sENSORmbTEM.deviceName;
                DriName();
                MemName();
                _FanName();
                _FanNamePWM();
                // The flag was set just above, so the localized strings are refreshed on every
                // successful pass.
                if (bool_UpdateUiWithLocalizedStrings)
                {
                    UpdateUiWithLocalizedStrings();
                    bool_UpdateUiWithLocalizedStrings = false;
                }

                CpuId_Start();
                // The note is loaded again with names available, then UsrBackPath (possibly the
                // default wallpaper) is marked in the background list.
                GetUserNote(DataTheme_No);
                BkListIsChecked(UsrBackPath);
            }
        }
        #endregion

        #region Datatable
        /// <summary>
        /// This copies the current usrDataSs into slot 1 to 4 and rewrites the whole file. Any
        /// other number, including the default 0, rewrites the file unchanged.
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
        public void GetUserNote(int Infor_No)
        {

            // If the read returns null, NoteInit must assign classDisplay, because it is
            // dereferenced straight after.
            classDisplay = this.FileRead<ClassDisplay>(UsrFile);
            if (classDisplay == null)
            {
                NoteInit(Infor_No);
            }

            // Slot 1 is the default, so theme numbers other than 2 to 4 read slot 1.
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
            Console.WriteLine($"GetUserNote UsrBackSort {UsrBackSort}");
            Console.WriteLine("GetUserNote UsrBackPath "+UsrBackPath);
            // A missing file falls back to the default wallpaper. The substitute path is only held
            // in the field and is not saved to the note file.
            if (!File.Exists(UsrBackPath))
            {
                UsrBackPath = System.IO.Path.Combine(_ImagePath_now, $"Default_wallpaper01.jpg");
            }
            // Playback uses the device resolution, not the reduced preview size from SetLCDSize.
            PlayBGFile(UsrBackPath, nLCDDisplayWidth, nLCDDisplayHeight);

            Console.WriteLine($"SetUserNote Img {UniformGrid_Img.Children.Count}");
            Console.WriteLine($"SetUserNote Mp4 {UniformGrid_Mp4.Children.Count}");

        }

        #endregion
    }
}
