/*
 * Runs a data display theme on an LCD preview control: it sizes the background, lays out one, two
 * or three data boxes by theme number and style, feeds messenger return codes into the UI, and
 * loads and saves per-box user settings in a file. StartTheme stores the messenger, theme number
 * and settings file path, then sets size and background resources. It then reads the stored folder
 * setting, reads the monitor scale and lays out the boxes. Last it calls Init_CpuId, which retries
 * on a dispatcher timer until the sensor hook is ready. Init_CpuId loads the saved note through
 * GetUserNote, which picks one of four stored data sets and plays its background file.
 * Messenger_DataReceived queues every callback onto the UI dispatcher before it touches controls,
 * and visibility changes set a flag for UI updates.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using GallaRo;
using DalsaVio;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// DataTheme.xaml 的互動邏輯
    /// </summary>
    public partial class DataTheme : UserControl
    {
        /// <summary>
        /// Infor_No picks the layout. 1 shows Data4_4. Values above 1 show Data1_4: 2 shows boxes A
        /// and C, 3 shows A, C and D, and 4 or more shows only A, with its XAML layout.
        /// </summary>
        public void StartTheme(SerialMessenger messenger, int Infor_No = 1)
        {
            // A null messenger leaves any messenger stored earlier in place, so a restart can pass
            // null and keep the old link.
            if (messenger != null)
            {
                _messenger = messenger;
            }
            DataTheme_No = Infor_No;
            // The settings file name starts with the device's USB pid, so each device keeps its
            // own file; strUSB_pid must be set before this runs.
            UsrFile = Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
  
            //--- Decide LCDDisplay Resolution settings ---
            (int lcdW, int lcdH, int mUi, int vUi, int hUi) =
                DeviceResolutionMap.GetLCDUIResourceByPid(strUSB_pid);
            // SetLCDSize must run before GetUserNote, which Init_CpuId reaches later, because
            // PlayBGFile reads the stored width and height.
            this.SetLCDSize(lcdW, lcdH);

            // mUi is formatted into the resource name, so an mUi of 2 loads "BG_Black2.png". A
            // matching file must exist for every value the resolution map returns.
            this.backgroundImage.Source = new BitmapImage(new Uri(string.Format("pack://application:,,,/Img/LCDDisplay/BG_Black{0}.png", mUi)));
            // Only the path is kept here; the clear image is not loaded at this point.
            this.clearImagePath = string.Format("pack://application:,,,/Img/LCDDisplay/OSD_Clear{0}.png", mUi);

            // The order matters: DataTheme_No is already set above, and Set_LcdDisplay2,
            // Init_CpuId and the SetLCD choice below all branch on it.
            LoadSettings();
            BackgroundInit();
            // The returned factor is not read here; the call stores it in this.scale.
            Get_MonitorScale();
            Set_LcdDisplay2();
            Init_CpuId();
            // Theme 1 passes 44 to SetLCD, and every other theme number passes 411.
            if (DataTheme_No == 1)
            {
                SetLCD(44);
            }
            else
            {
                SetLCD(411);
            }

            // This frame is made visible whatever the theme number is.
            this.GridFrameLCD_4_4.Visibility = Visibility.Visible;
            // Creates the settings manager only on the first start, with a key path built from the
            // application name and the device pid, then reads the ImageVideoFolder value into
            // strImageVideoFolder.
            void LoadSettings()
            {
                if (this.settingsManager == null)
                {
                    this.settingsManager = new GACommonRegSettingsManager("Software\\" + GallaRo.OEMManager.Current.APP_NAME + "\\" + this.strUSB_pid + "_LCD_Display\\DataTheme");
                }

                if (this.settingsManager != null)
                {
                    this.strImageVideoFolder = this.settingsManager.GetStringValue("ImageVideoFolder");
                }
            }

            // M11 of TransformToDevice is the horizontal DPI scale, so at 144 DPI it is 1.5. When
            // the main window has no presentation source or composition target yet, the scale
            // falls back to 1.0.
            double Get_MonitorScale()
            {
                var source = System.Windows.PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
                if (source?.CompositionTarget != null)
                {
                    var matrix = source.CompositionTarget.TransformToDevice;
                    return this.scale = matrix.M11;
                }
                else
                {
                    return this.scale = 1.0;
                }

            }
            // Each _Style branch overwrites sizes, margins, fonts and alignments. Styles 1, 3 and
            // 9 share one set of values. A style with no branch keeps whatever the XAML or an
            // earlier call left.
            void Set_LcdDisplay2()
            {
                if (DataTheme_No == 1)
                {
                    Data4_4.Visibility = Visibility.Visible;
                    Data1_4.Visibility = Visibility.Collapsed;
                    #region switch
                    // In styles 1, 3 and 9 the single box is 280 by 240, with a 24-point title and
                    // unit around an 87-point value.
                    if ((_Style == 1) || (_Style == 3) || (_Style == 9))
                    {
                        Data4_4.Width = 280;
                        Data4_4.Height = 240;
                        Data4_4TexTitle.FontSize = 24;
                        Data4_4TexData.FontSize = 87;
                        Data4_4TexData.Margin = new Thickness(0, 9, 0, 9);
                        Data4_4TexDataUnit.FontSize = 24;
                    }
                    if (_Style == 2)
                    {
                        Data4_4.Width = 240;
                        Data4_4.Height = 200;
                        Data4_4TexTitle.FontSize = 18;
                        Data4_4TexData.FontSize = 60;
                        Data4_4TexData.Margin = new Thickness(0, 12, 0, 12);
                        Data4_4TexDataUnit.FontSize = 18;
                    }
                    // Style 4 doubles the fonts of styles 1, 3 and 9 (48 and 174 against 24 and
                    // 87) in a box only 6 units shorter.
                    if (_Style == 4)
                    {
                        Data4_4.Width = 280;
                        Data4_4.Height = 234;
                        Data4_4TexTitle.FontSize = 48;
                        Data4_4TexData.FontSize = 174;
                        Data4_4TexData.Margin = new Thickness(0, 9, 0, 9);
                        Data4_4TexDataUnit.FontSize = 48;
                    }
                    #endregion
                }
                // A theme number of 0 or less matches neither branch, so both panels keep their
                // earlier visibility.
                if (DataTheme_No > 1)
                {
                    Data4_4.Visibility = Visibility.Collapsed;
                    Data1_4.Visibility = Visibility.Visible;
                    #region switch
                    // Data1_4 is 480 wide for styles 1, 3, 4, 5, 6 and 9 and 272 wide for style 2;
                    // the box margins below are sized to fit these widths.
                    if ((_Style == 1) || (_Style == 3) || (_Style == 9))
                    {
                        Data1_4.Width = 480;
                    }
                    if (_Style == 2)
                    {
                        Data1_4.Width = 272;
                    }
                    if (_Style == 4)
                    {
                        Data1_4.Width = 480;
                    }
                    if (_Style == 5)
                    {
                        Data1_4.Width = 480;
                    }
                    if (_Style == 6)
                    {
                        Data1_4.Width = 480;
                    }
                    #endregion

                    // First only box A is made visible, so switching from theme 3 to theme 2 hides
                    // D, and the switch then shows the boxes this theme needs.
                    B1_Data1_4A.Visibility = Visibility.Visible;
                    B1_Data1_4B.Visibility = Visibility.Collapsed;
                    B1_Data1_4C.Visibility = Visibility.Collapsed;
                    B1_Data1_4D.Visibility = Visibility.Collapsed;
                    switch (DataTheme_No)
                    {

                        case 2:

                            B1_Data1_4C.Visibility = Visibility.Visible;
                            #region switch
                            if ((_Style == 1) || (_Style == 3) || (_Style == 9))
                            {
                                // The two 240-wide boxes sit 120 in from the left, and 120 + 240 +
                                // 120 = 480 centres them in the 480-wide panel. The title's -148
                                // top margin lifts it above the centred value, and the unit's 135
                                // margin drops it below.
                                SetGridLayout(B1_Data1_4A, 240, 200, new Thickness(120, 30, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetGridAlignment(B2_Data1_4A, HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4ATexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4ATexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4ATexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);

                                SetGridLayout(B1_Data1_4C, 240, 200, new Thickness(120, 0, 0, 30), HorizontalAlignment.Left, VerticalAlignment.Bottom);
                                SetGridAlignment(B2_Data1_4C, HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4CTexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4CTexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4CTexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                            }
                            if (_Style == 2)
                            {
                                #region REAL 272
                                // The left margin drops to 16 for the 272-wide panel, and 16 + 240
                                // + 16 = 272 keeps the boxes centred.
                                SetGridLayout(B1_Data1_4A, 240, 200, new Thickness(16, 30, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetGridAlignment(B2_Data1_4A, HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4ATexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4ATexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4ATexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);

                                SetGridLayout(B1_Data1_4C, 240, 200, new Thickness(16, 0, 0, 30), HorizontalAlignment.Left, VerticalAlignment.Bottom);
                                SetGridAlignment(B2_Data1_4C, HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4CTexTitle, 24, new Thickness(0, -148, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4CTexData, 72, new Thickness(0, 0, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);
                                SetTextLayout(Data1_4CTexDataUnit, 24, new Thickness(0, 135, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Center);

                                #endregion
                            }
                            if (_Style == 4)
                            {
                                #region switch
                                // Style 4 stacks two 120-high boxes on the left, A at 38 from the
                                // top and C at 324, with fonts anchored to the top-left.
                                SetGridLayout(B1_Data1_4A, 240, 120, new Thickness(30, 38, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetGridAlignment(B2_Data1_4A, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexTitle, 32, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexData, 80, new Thickness(0, 0, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                                SetGridLayout(B1_Data1_4C, 240, 120, new Thickness(30, 324, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetGridAlignment(B1_Data1_4C, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexData, 80, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                // The margin set by SetGridLayout above is set again here with the
                                // same value.
                                B1_Data1_4C.Margin = new Thickness(30, 324, 0, 0);
                                #endregion
                            }
                            #endregion
                            break;
                        case 3:

                            B1_Data1_4C.Visibility = Visibility.Visible;
                            B1_Data1_4D.Visibility = Visibility.Visible;
                            #region switch
                            if ((_Style == 1) || (_Style == 3) || (_Style == 9))
                            {
                                // Three 120-high boxes at top margins 38, 180 and 324 leave gaps
                                // of 22 (38 + 120 = 158, up to 180) and 24 (180 + 120 = 300, up to
                                // 324).
                                SetGridLayout(B1_Data1_4A, 240, 120, new Thickness(30, 38, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetGridAlignment(B2_Data1_4A, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                                SetGridLayout(B1_Data1_4C, 240, 120, new Thickness(30, 180, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetGridAlignment(B2_Data1_4C, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                                SetGridLayout(B1_Data1_4D, 240, 120, new Thickness(30, 324, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetGridAlignment(B2_Data1_4D, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4DTexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4DTexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4DTexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                            }
                            if (_Style == 2)
                            {
                                // Style 2 uses the same vertical stack as the other styles, but
                                // centres each box across the narrower 272-wide panel.
                                SetGridLayout(B1_Data1_4A, 240, 120, new Thickness(0, 38, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Top);
                                SetGridAlignment(B2_Data1_4A, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                                SetGridLayout(B1_Data1_4C, 240, 120, new Thickness(0, 180, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Top);
                                SetGridAlignment(B2_Data1_4C, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                                SetGridLayout(B1_Data1_4D, 240, 120, new Thickness(0, 324, 0, 0), HorizontalAlignment.Center, VerticalAlignment.Top);
                                SetGridAlignment(B2_Data1_4D, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4DTexTitle, 20, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4DTexData, 60, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4DTexDataUnit, 20, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                            }
                            if (_Style == 4)
                            {
                                // In style 4 the boxes are 100 by 60 and placed by margin alone,
                                // so A at left 38 and C at left 180 sit side by side. D, with a
                                // zero margin, sits in the top-left corner.
                                B1_Data1_4A.Margin = new Thickness(38, 30, 0, 0);
                                B1_Data1_4A.Width = 100;
                                B1_Data1_4A.Height = 60;

                                SetGridAlignment(B2_Data1_4A, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4ATexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                                B1_Data1_4C.Margin = new Thickness(180, 30, 0, 0);
                                B1_Data1_4C.Width = 100;     
                                B1_Data1_4C.Height = 60;
                                SetGridAlignment(B2_Data1_4C, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexData,  64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4CTexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);

                                B1_Data1_4D.Margin = new Thickness(0, 0, 0, 0);
                                B1_Data1_4D.Width = 100;
                                B1_Data1_4D.Height = 60;
                                SetGridAlignment(B2_Data1_4D, HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4DTexTitle, 32, new Thickness(14, 13, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4DTexData, 64, new Thickness(14, 37, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                                SetTextLayout(Data1_4DTexDataUnit, 32, new Thickness(168, 80, 0, 0), HorizontalAlignment.Left, VerticalAlignment.Top);
                            }
                            #endregion
                            break;
                    }
                }
                // These helpers are local to Set_LcdDisplay2 and set each layout property
                // directly, so a later call fully replaces an earlier one.
                void SetGridLayout(Grid u, double w, double v, Thickness t, HorizontalAlignment hor, VerticalAlignment ver)
                {
                    u.Width = w;
                    u.Height = v;
                    u.Margin = t;
                    u.HorizontalAlignment = hor;
                    u.VerticalAlignment = ver;
                }
                void SetGridAlignment(Grid x, HorizontalAlignment hor, VerticalAlignment ver)
                {
                    x.HorizontalAlignment = hor;
                    x.VerticalAlignment = ver;
                }
                // Font size, margin and both alignments are all set together, so a caller cannot
                // change one of them alone through this helper.
                void SetTextLayout(TextBlock Tb, double Fs, Thickness t, HorizontalAlignment hor, VerticalAlignment ver)
                {
                    Tb.FontSize = Fs;
                    Tb.Margin = t;
                    Tb.HorizontalAlignment = hor;
                    Tb.VerticalAlignment = ver;
                }
            }
        }

        /// <summary>
        /// Stops the clock and the background media. It does not reset the layout, settings or
        /// messenger, so StartTheme can be called again later.
        /// </summary>
        public void StopTheme()
        {
            this.StopClock();
            backgroundMediaViewer.Stop();
        }
        /// <summary>
        /// bNeedUpdateUI becomes true when the control turns visible and false when it is hidden. A
        /// change that leaves visibility unchanged does not touch the flag.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            System.Console.WriteLine(string.Format("{0}: AlbumStreamTheme: VisibleChanged {1} -> {2}",
             GallaRo.OEMManager.Current.APP_NAME,
             (bool)e.OldValue, (bool)e.NewValue));

            bool isVisibleOld = (bool)e.OldValue;
            bool isVisibleNew = (bool)e.NewValue;

            if (isVisibleOld == false && isVisibleNew == true)
            {
                this.bNeedUpdateUI = true;
            }

            if (isVisibleOld == true && isVisibleNew == false)
            {
                this.bNeedUpdateUI = false;
            }
        }

        /// <summary>
        /// The return codes the messenger reports through DataReceived.
        /// </summary>
        private enum MessengerCommandCode
        {
            /// <summary>
            /// These values match the return codes passed to Messenger_DataReceived, and the switch
            /// there compares against them as ints.
            /// </summary>
            RETURN_LCD_PLAY_END = 989,
            RETURN_LCD_CLEAR = 991,
            RETURN_LCD_BRIGHTNESS = 1000,
            RETURN_LCD_ROTATION = 2000
        }

        /// <summary>
        /// BeginInvoke queues the work on the UI dispatcher and returns at once, so the control
        /// updates run later on the UI thread, in the order the callbacks arrived.
        /// </summary>
        public void Messenger_DataReceived(int returncode, long lQueueSN, string ReceivedMessage)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {

                if (returncode != (int)MessengerCommandCode.RETURN_LCD_BRIGHTNESS || returncode != (int)MessengerCommandCode.RETURN_LCD_ROTATION)
                {
                    // The queue serial number stored here is the one passed to
                    // ProcessLCDPlayCallback when a play-end code arrives.
                    this.lProcessQueueSN = lQueueSN;
                }

                switch (returncode)
                {
                    case ((int)MessengerCommandCode.RETURN_LCD_PLAY_END):

                        // After a play-end, the callback is processed first and then
                        // SetOpen_Brightness_Rotation(4) runs. The image and video counts are
                        // written to the console.
                        ProcessLCDPlayCallback(this.lProcessQueueSN);
                        SetOpen_Brightness_Rotation(4);

                        System.Console.WriteLine(string.Format("SELLANOR: Messenger_DataReceived Img {0}",
                        UniformGrid_Img.Children.Count));
                        System.Console.WriteLine(string.Format("SELLANOR: Messenger_DataReceived Mp4 {0}",
                        UniformGrid_Mp4.Children.Count));
                        break;

                    case ((int)MessengerCommandCode.RETURN_LCD_CLEAR):
                        this.SetOpen_Brightness_Rotation(4);

                        break;

                    case ((int)MessengerCommandCode.RETURN_LCD_BRIGHTNESS):
                        // A brightness reply is shown as the received text with " %" added, so
                        // "80" appears as "80 %"; no parsing or range check is done.
                        this.TextBright.Text = ReceivedMessage + " %";
                        break;

                    case ((int)MessengerCommandCode.RETURN_LCD_ROTATION):
                        // A rotation reply is shown with a degree sign added, and the text is used
                        // as received.
                        this.TextRotation.Text = ReceivedMessage + " °";
                        break;
                }

            }));
        }

        /// <summary>
        /// Stores the panel size as ints, dropping any fraction. For widths 1480, 960 and 2240 the
        /// background is fixed at 480 wide, with heights 234, 240 and 230. Any other width, for
        /// example 800 by 480, sizes the background to the panel itself.
        /// </summary>
        private void SetLCDSize(double width, double height)
        {
            nLCDDisplayWidth = (int)width;
            nLCDDisplayHeight = (int)height;
            if (width == 1480)
            {
                int Width = 480;
                int Height = 234;
                backgroundMediaViewer.Width = Width;
                backgroundMediaViewer.Height = Height;
                backgroundImage.Width = Width;
                backgroundImage.Height = Height;
            }
            else if (width == 960)
            {
                int Width = 480;
                int Height = 240;
                backgroundMediaViewer.Width = Width;
                backgroundMediaViewer.Height = Height;
                backgroundImage.Width = Width;
                backgroundImage.Height = Height;
            }
            else if (width == 2240)
            {
                int Width = 480;
                int Height = 230;
                backgroundMediaViewer.Width = Width;
                backgroundMediaViewer.Height = Height;
                backgroundImage.Width = Width;
                backgroundImage.Height = Height;
            }
            else
            {
                backgroundMediaViewer.Width = nLCDDisplayWidth;
                backgroundMediaViewer.Height = nLCDDisplayHeight;
                backgroundImage.Width = nLCDDisplayWidth;
                backgroundImage.Height = nLCDDisplayHeight;
            }
        }

        /// <summary>
        /// cpuid is read from Application.Current.Properties under "cpuid" only while the field is
        /// null, and reused after that.
        /// </summary>
        public void Init_CpuId()
        {
            if (cpuid == null)
            {
                cpuid = (CPUID)Application.Current.Properties["cpuid"];
            }

            // HookNo decides the path: 0 retries later, -1 marks the sensors as not running, and
            // any other value reads device names and starts polling.
            int tHookNo = cpuid.HookNo;
            if (tHookNo == 0)
            {
                // HookNo 0 means the sensor hook is not ready yet. The saved note is loaded now
                // for the layout, and a timer tries again 500 ms later without blocking the
                // calling thread; StopClock cancels it.
                GetUserNote(DataTheme_No);
                // The null check keeps only one retry pending. The tick handler stops its timer
                // and clears the field before calling again, so a hook that is still 0 arms a
                // fresh timer.
                if (MediaTimer == null)
                {
                    MediaTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                    MediaTimer.Tick += (s, e) => { ((DispatcherTimer)s).Stop(); MediaTimer = null; Init_CpuId(); };
                    MediaTimer.Start();
                }
                return;
            }
            else if (tHookNo == -1)
            {
                // At -1, CpuRun is cleared and nothing else is done, so no user note or background
                // is loaded on this path.
                CpuRun = false;
            }
            else
            {
                CpuRun = true;
                // The flag is set and then cleared around UpdateUiWithLocalizedStrings, so each
                // pass through this branch refreshes the localized strings once.
                this.bool_UpdateUiWithLocalizedStrings = true;

                this.CpuName = this.cpuid.sENSORcpuTEM.deviceName;
                this.GpuName();
                this.MbName = this.cpuid.sENSORmbTEM.deviceName;
                this.DriName();
                this.MemName();
                this._FanName();
                this._FanNamePWM();

                if (this.bool_UpdateUiWithLocalizedStrings)
                {
                    this.UpdateUiWithLocalizedStrings();
                    this.bool_UpdateUiWithLocalizedStrings = false;
                }

                // Polling starts before the user note is loaded. BkListIsChecked then gets
                // UsrBackPath after GetUserNote may have replaced it with the default wallpaper.
                CpuId_Start();


                GetUserNote(DataTheme_No);//userNote->ClassDisplay;
                BkListIsChecked(UsrBackPath);
            }
        }
        /// <summary>
        /// Copies usrDataSs into slot 1 to 4 and then writes the whole classDisplay to UsrFile. For
        /// any other number, including the default 0, no slot changes but the file is still
        /// written.
        /// </summary>
        public void SetUserNote(int Infor_No = 0)
        {
            if (Infor_No == 1)
            {
                this.classDisplay.usrDataS1 = this.usrDataSs;
            }
            if (Infor_No == 2)
            {
                this.classDisplay.usrDataS2 = this.usrDataSs;
            }
            if (Infor_No == 3)
            {
                this.classDisplay.usrDataS3 = this.usrDataSs;
            }
            if (Infor_No == 4)
            {
                this.classDisplay.usrDataS4 = this.usrDataSs;
            }

            FileWrite(UsrFile, classDisplay);
        }

        /// <summary>
        /// Reads the file again on every call, so edits saved through SetUserNote are picked up.
        /// NoteInit runs when the read gives null.
        /// </summary>
        public void GetUserNote(int Infor_No)
        {
            classDisplay = FileRead<ClassDisplay>(UsrFile);

            if (classDisplay == null)
            {
                NoteInit(Infor_No);
            }
            // Slot 1 is the starting value, so any number other than 2, 3 or 4, such as 0 or 5,
            // uses slot 1.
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
            // The sort value and background path copied here are the ones later used for playback
            // and for BkListIsChecked.
            UsrBackSort = usrDataSs.UsrBackSort;
            UsrBackPath = usrDataSs.UsrBackPath;

            System.Console.WriteLine(string.Format("{0}: GetUserNote UsrBackSort {1}",
            GallaRo.OEMManager.Current.APP_NAME,UsrBackSort));
             System.Console.WriteLine(GallaRo.OEMManager.Current.APP_NAME+": GetUserNote UsrBackPath "+UsrBackPath);

            // A stored path that no longer exists falls back to Default_wallpaper01.jpg in
            // _ImagePath_now, and the fallback is not written back to the file.
            if (!File.Exists(UsrBackPath))
            {
                UsrBackPath = Path.Combine(this._ImagePath_now, "Default_wallpaper01.jpg");
            }
            // The background plays at the size stored by SetLCDSize, so that call must come before
            // this one.
            this.PlayBGFile(UsrBackPath, nLCDDisplayWidth, nLCDDisplayHeight);

            System.Console.WriteLine(string.Format("{0}: SetUserNote Img {1}",
            GallaRo.OEMManager.Current.APP_NAME,UniformGrid_Img.Children.Count));
            System.Console.WriteLine(string.Format("{0}: SetUserNote Mp4 {1}",
            GallaRo.OEMManager.Current.APP_NAME,UniformGrid_Mp4.Children.Count));
        }

    }
}
