/*
 * Runs the settings page for one USB LCD device. At construction it prepares the per-resolution
 * resource folders and the thumbnail caches, reads registry settings and builds the theme buttons.
 * It then opens a SerialMessenger over a COM port, which it finds through WMI by vendor and
 * product id, or over HID when no port matches, and starts the saved theme. Each theme is a
 * control created on first use, placed in contentControl and started with the shared messenger;
 * StopAllTheme stops them before another one starts. Device replies arrive in
 * Messenger_DataReceived, which forwards them to the created themes and then, on the dispatcher,
 * updates connection state and the brightness, rotation, startup-logo and clock-position controls.
 * Power and session callbacks suspend the device link or resume it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Media;



using SELLANOR.Themes;

using GallaRo;
using DalsaVio;
using Newtonsoft.Json;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using Image = System.Windows.Controls.Image;

using Microsoft.Win32;
using System.Windows.Markup;
using System.Net.NetworkInformation;
using System.Windows.Media.Effects;
using SELLANOR.Common;
using MyClassLibrary.LCD;



namespace SELLANOR.Page.MainLCDDisplay
{
	/// <summary>
	/// Interaction logic for BoreasLCDMain.xaml
	/// </summary>
	public partial class BoreasLCDMain : System.Windows.Controls.UserControl
    {
		/// <summary>
		/// The ids are kept as hex text because this form is matched against PnP device ids and
		/// used in registry key and file names; the parsed integers below feed the HID transport.
		/// </summary>
		private static string strUSB_vid = "1B80";
		private static string strUSB_pid = "B53B";


		/// <summary>
		/// Parsed with base 16, so HidTransport gets the numeric values of the same two strings.
		/// </summary>
		static int hexUSB_vid = Convert.ToInt32(strUSB_vid, 16);
		static int hexUSB_pid = Convert.ToInt32(strUSB_pid, 16);

		/// <summary>
		/// Both device values are passed unchanged to every theme constructor.
		/// </summary>
		int nCurrentDeviceType = 2;
		int nCurrentDeviceMode;
        /// <summary>
        /// Theme id now on screen. LoadSettings restores it from the registry, the demo timer
        /// advances it, and a user pick stores it as LastStartLCDTheme.
        /// </summary>
        int nCurrentStartTheme = 1;
		

		/// <summary>
		/// settingsManagerMain opens the per-product root key and is used to delete subkeys on
		/// restore-default. settingsManager opens its Main subkey, which holds the theme,
		/// brightness, version and path values.
		/// </summary>
		GACommonRegSettingsManager settingsManagerMain;
		GACommonRegSettingsManager settingsManager;

		DeviceNotificationListener deviceNotificationListener;

		/// <summary>
		/// Counts reply codes 102 to 104 since the last 100 or 201; past 36 the link is stopped
		/// with code 101.
		/// </summary>
		int nTryCount = 0;

		

		/// <summary>
		/// Static initializers run in text order, so resolution is computed from strUSB_pid before
		/// the two folder paths below use it.
		/// </summary>
		static string resolution = DeviceResolutionMap.GetResolutionByPid(strUSB_pid);
		static string _VideoPath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
		static string _ImagePath_now = System.IO.Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

		/// <summary>
		/// Device application version without its leading 'V', filled when a firmware info reply
		/// arrives.
		/// </summary>
		public string strFWVersion_AP = "";

		/// <summary>
		/// Caches keyed by full file path; the thumbnail builders add an entry per file and leave
		/// entries that are already loaded untouched.
		/// </summary>
		public Dictionary<string, VideoData> _LcdUIVideoCache = new Dictionary<string, VideoData>();
		public Dictionary<string, ImageData> _LcdUIImageCache = new Dictionary<string, ImageData>();
		public ObservableCollection<VideoData> _LcdUIVideoCollection = new ObservableCollection<VideoData>();
		public ObservableCollection<ImageData> _LcdUIImageCollection = new ObservableCollection<ImageData>();

		#region SELLANOR 
		public string Appl = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

		/// <summary>
		/// themeSwitchTimer cycles themes in demo mode; inactivityTimer restarts that cycle once a
		/// quiet period follows a mouse press.
		/// </summary>
		DispatcherTimer themeSwitchTimer;
		DispatcherTimer inactivityTimer;
		//定時切換theme 



		int SwitchPeriodMinutes = 0; // 0=off
		/// <summary>
		/// Counts demo switches and appears only in log lines.
		/// </summary>
		int SwitchDemoCount = 0;

		int InactivityPeriodMinutes = 10; // timeout without user input

		/// <summary>
		/// Per-product binary file that the constructor reads through FileRead to get the four user
		/// wallpaper paths.
		/// </summary>
		string UsrFile = Path.Combine(AppLocalPaths.ConfigFolder, $"{strUSB_pid}" + $"_DataTheme.zus");

		/// <summary>
		/// Fallbacks kept when the user file is missing or unreadable; all four start as the same
		/// default image.
		/// </summary>
		string UsrBackPath_S1 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
		string UsrBackPath_S2 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
		string UsrBackPath_S3 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");
		string UsrBackPath_S4 = Path.Combine(_ImagePath_now, "Default_wallpaper01.jpg");

		/// <summary>
		/// Decides how many theme buttons LoadDisplayTheme adds; LoadSettings raises any stored
		/// value below 7 to 7.
		/// </summary>
		int nTotalTheme = 7;

		/// <summary>
		/// Wrap point of the demo cycle: with 8 the ids run 1 to 8 and then return to 1.
		/// </summary>
		int themeCount = 8;

		/// <summary>
		/// Messenger_DataReceived logs every reply only when this registry value equals 0xFF00.
		/// </summary>
		int DebugMode = 0; // 0=off, 1=on

		/// <summary>
		/// Set true by reply code 100 and false by 101.
		/// </summary>
		bool bDeviceConnected = false;

		/// <summary>
		/// The single device link shared with every theme; startConnect creates it and
		/// destroyConnect disposes it and sets it back to null.
		/// </summary>
		SerialMessenger messenger = null;

		/// <summary>
		/// Each theme control is created on first use and kept, so switching back reuses the same
		/// instance. Every created theme except controlValue receives each device reply and each
		/// brightness and rotation update.
		/// </summary>
		MemoTheme memoValue = null;
		CalendarTheme calendarValue = null;
		ClockTheme clockValue = null;
		AlbumTheme albumValue = null;
		AdvSetupTheme controlValue = null;
		WebCamTheme webcamValue = null;
		WeatherTheme weatherValue = null;
		RSSTheme rssValue = null;
		DataTheme DataThemeA = null;

		//Number of selection items for multiple environments
		public const int THEME_ID01 = 1;
		/// <summary>
		/// Ids 1 to 3 all select the shared DataTheme and pass the id to StartTheme as its layout;
		/// ids 4 to 11 each select their own theme class.
		/// </summary>
		public const int THEME_ID02 = 2;
		public const int THEME_ID03 = 3;
		public const int THEME_ID04 = 4;
		public const int THEME_ID05 = 5;
		public const int THEME_ID06 = 6;
		public const int THEME_ID07 = 7;
		public const int THEME_ID08 = 8;
		public const int THEME_ID09 = 9;
		public const int THEME_ID10 = 10;
		public const int THEME_ID11 = 11;

		/// <summary>
		/// BrightnessSliderValue holds the last slider or device brightness. RotateDirValue holds
		/// degrees as reported by the device or set by the rotation radios, and is forwarded to
		/// themes with code 2000.
		/// </summary>
		int BrightnessSliderValue = 0;
		int RotateDirValue = 0; // 0=0, 90, 180, 270 degrees

		// 🔧 Brightness / Rotation slider 控制（避免狂送 + 避免用戶手動被覆寫）
		private bool _isDraggingBrightness = false;
		/// <summary>
		/// Debounce timer. _pendingBrightness holds the latest slider value, with -1 meaning none
		/// yet, and _lastAppliedBrightness lets ApplyBrightness skip repeats. _brightnessUiReady
		/// keeps ValueChanged idle until MainWindow_Loaded has created the timer.
		/// </summary>
		private DispatcherTimer _brightnessApplyTimer;
		private bool _brightnessUiReady = false;
		private int _pendingBrightness = -1;
		private int _lastAppliedBrightness = -1;

		/// <summary>
		/// Mirrors the device Logo value: 1 selects the default startup screen, 2 the custom one.
		/// </summary>
		int StartupScreenMode = 1;

		/// <summary>
		/// HWTimePOS is the low 4 bits of the device mode word (0 off, 1 to 3 positions A to C);
		/// ModeSetting keeps the whole word so its upper bits survive a position change.
		/// </summary>
		int HWTimePOS = 0;
		int ModeSetting = 0;

		// Power status values
		const int PBT_APMPOWERSTATUSCHANGE = 0x0A;  // 電源狀態已變更
		/// <summary>
		/// These values are compared with the type argument that DeviceNotifyCallback receives.
		/// </summary>
		const int PBT_APMRESUMEAUTOMATIC = 0x12;    // 操作系統由低極電源狀態自動恢復
		const int PBT_APMRESUMESUSPEND = 0x07;      // 操作系統從低極電源狀態恢復
		const int PBT_APMSUSPEND = 0x04;            // 操作系統正在暫停操作
		const int PBT_POWERSETTINGCHANGE = 0x8013;  // 電源設定變更事件已接收到

		int PowerStatus;    // 電源狀態
		
		volatile bool _isReconnecting = false;

		bool bFirstRun = true;
		#endregion SELLANOR 



		#region LOADPREVIEW
		/// <summary>
		/// Queue serial returned by the most recent messenger send.
		/// </summary>
		long lCurrentQueueSN = 0;

		int nDemoMode = 0;
		long lProcessQueueSN = 0;
		#endregion LOADPREVIEW

		Main window;

		/// <summary>
		/// Order matters: resources and thumbnails come first. LoadFirst then loads settings,
		/// builds buttons, connects and starts the theme, and settingsManager exists only after
		/// LoadFirst, so the SwitchPeriod check must follow it.
		/// </summary>
		public BoreasLCDMain(SerialMessenger _messenger, Window win)
		{
			InitializeComponent();
	
			// 將 auto 存到 App-Level
			Application.Current.Properties["BoreasLCDMain"] = this;

			// Actively update HID device list and auto-configure mouse movement
			OnDeviceConnectedSync(strUSB_pid);

			// A direct cast, so a window that is not a Main throws InvalidCastException here.
			window = (Main)win;
			// The Loaded handler needs the slider template applied to find its thumb, so that
			// wiring waits for this event.
			this.Loaded += MainWindow_Loaded;

			// Blocks the constructing thread for one second before LoadFirst opens the device
			// link.
			Thread.Sleep(1000);

			LoadFirst();

			if (settingsManager != null)
			{
				// Only 1, 2 and 5 minutes are accepted; any other stored value, for example 3, is
				// written back as 0.
				SwitchPeriodMinutes = settingsManager.GetDWordValue("SwitchPeriod") ?? 0;
				switch (SwitchPeriodMinutes)
				{
					case 1:
					case 2:
					case 5:
						DemoModeSetting(SwitchPeriodMinutes);
						break;
					default:
						settingsManager.SetDWordValue("SwitchPeriod", 0);
						break;
				}
			}


			// FileRead returns null when the file is missing or deserialization fails, and then
			// the default wallpaper paths stay.
			DataTheme.ClassDisplay _DataArray = FileRead<DataTheme.ClassDisplay>(UsrFile);

			if (_DataArray != null)
			{
				UsrBackPath_S1 = _DataArray.usrDataS1.UsrBackPath;
				UsrBackPath_S2 = _DataArray.usrDataS2.UsrBackPath;
				UsrBackPath_S3 = _DataArray.usrDataS3.UsrBackPath;
				UsrBackPath_S4 = _DataArray.usrDataS4.UsrBackPath;
			}

			Console.WriteLine($"BoreasLCDMain: UsrBackPath_S1 {UsrBackPath_S1} ");
			Console.WriteLine($"BoreasLCDMain: UsrBackPath_S2 {UsrBackPath_S2} ");
			Console.WriteLine($"BoreasLCDMain: UsrBackPath_S3 {UsrBackPath_S3} ");
			Console.WriteLine($"BoreasLCDMain: UsrBackPath_S4 {UsrBackPath_S4} ");

		}


		/// <summary>
		/// Blocks until the resources for this pid's resolution are ready, then gives every video a
		/// placeholder thumbnail and loads a small thumbnail for every image.
		/// </summary>
		public void OnDeviceConnectedSync(string pid)
		{
			//phase1
			string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
			ResourceManager.EnsureResolutionReadySync(resolution);

			string videoFolderPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
			string imageFolderPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

			//phase2
			StartCreateEmptyVideoThumbnailList(videoFolderPath, _LcdUIVideoCollection, _LcdUIVideoCache);
			StartCreateEmptyImageThumbnailList(imageFolderPath, _LcdUIImageCollection, _LcdUIImageCache);
		}

		/// <summary>
		/// Same two phases, but only the resource preparation is awaited; the thumbnail building
		/// after it runs synchronously on the continuation.
		/// </summary>
		public async Task OnDeviceConnectedAsync(string pid)
		{
			//phase1
			string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
			await ResourceManager.EnsureResolutionReadyAsync(resolution);

			string videoFolderPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "video");
			string imageFolderPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "image");

			//phase2
			StartCreateEmptyVideoThumbnailList(videoFolderPath, _LcdUIVideoCollection, _LcdUIVideoCache);
			StartCreateEmptyImageThumbnailList(imageFolderPath, _LcdUIImageCollection, _LcdUIImageCache);

		}



		/// <summary>
		/// The binder limits deserialized types to T's assembly. Any exception from Deserialize is
		/// swallowed and gives null, as does an object that is not a T; errors while opening the
		/// file are outside the try and propagate.
		/// </summary>
		public T FileRead<T>(String @file) where T : class
		{
			if (!File.Exists(@file))
				return null;

			using (FileStream FS = File.OpenRead(@file))
			{
				var bf = new BinaryFormatter();
				bf.Binder = new AtlasLCDMain.RestrictedTypeBinder(typeof(T).Assembly);

				try
				{
					return bf.Deserialize(FS) as T;
				}
				catch (Exception)
				{
				}
			}

			return null;
		}



		#region SELLANOR
		/// <summary>
		/// Stops every theme, then waits 200 ms and stops the link with code 113; the messenger
		/// field stays set.
		/// </summary>
		public void ExitControl()
		{
			StopAllTheme(nCurrentStartTheme);

            if (messenger != null)
            {
                Thread.Sleep(200);

                messenger.SafeStop(113);
            }
        }

		/// <summary>
		/// Publishes the pid and the config, log, video and image folders under the Main key.
		/// </summary>
		private void ProductRegSettings(string pid)
		{
			if (settingsManager != null)
			{
				string resolution = DeviceResolutionMap.GetResolutionByPid(pid);
				string _VDOPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Video");
				string _ImgPath = Path.Combine(AppLocalPaths.ResourceFolder, resolution, "Image");
				settingsManager.SetStringValue("Pid", pid);
				settingsManager.SetStringValue("Config", AppLocalPaths.ConfigFolder);
				settingsManager.SetStringValue("Log", AppLocalPaths.LogFolder);
				settingsManager.SetStringValue("VideoPath", _VDOPath);
				settingsManager.SetStringValue("ImagePath", _ImgPath);
			}
		}

		/// <summary>
		/// Both managers are created once and reused on later calls.
		/// </summary>
		void LoadSettings()
        {
			if (settingsManagerMain == null)
			{
				settingsManagerMain = new GACommonRegSettingsManager($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display");
			}

			if (settingsManager == null)
			{
				settingsManager = new GACommonRegSettingsManager($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\Main");
			}

			if (settingsManager != null)
            {
				string curPath = Directory.GetCurrentDirectory();
				settingsManager.SetStringValue("WorkDirectory", curPath);

				nCurrentStartTheme = settingsManager.GetDWordValue("LastStartLCDTheme") ?? THEME_ID01;

				// The saved theme is clamped to 1..7, so a stored 9 starts as theme 1.
				if ((nCurrentStartTheme < 1) || (nCurrentStartTheme > 7))
				{
					nCurrentStartTheme = THEME_ID01;
				}

				DebugMode = settingsManager.GetDWordValue("DebugMode") ?? 0;

				// A missing value gives 7; a stored 11 offers all eleven buttons, a stored 3 is
				// raised to 7.
				nTotalTheme = settingsManager.GetDWordValue("TotalTheme") ?? 7;

				if (nTotalTheme < 7)
				{
					nTotalTheme = 7;
				}

			}

			ProductRegSettings(strUSB_pid);

			return;
		}

		public void StartMainTheme()
		{
		}



		/// <summary>
		/// Drops any sends still queued, then turns the OSD off when the link is open.
		/// </summary>
		void CleanOSDFrame()
		{
			if (messenger != null)
			{
				if (messenger.GetQueueCount() > 0)
				{
					messenger.ClearQueue();
				}

				if (messenger.Status())
				{
					messenger.SendOSDState(false);
				}
			}
		}

		/// <summary>
		/// When called off the UI thread it re-runs itself through a blocking Dispatcher.Invoke. It
		/// stops every theme created so far, not only the active one, then waits 200 ms before
		/// clearing the OSD.
		/// </summary>
		void StopAllTheme(int nLast)
		{
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke( () =>
				{
					StopAllTheme(nLast);
				 });
				return;
			}

			if (DataThemeA != null)
			{
				DataThemeA.StopTheme();	
			}

			if (albumValue != null)
			{
				albumValue.StopTheme();
			}

			if (clockValue != null)
			{
				clockValue.StopTheme();
			}

			if (calendarValue != null)
			{
				calendarValue.StopTheme();
			}

			if (memoValue != null)
			{
				memoValue.StopTheme();
			}

			if (controlValue != null)
			{
				controlValue.StopTheme();
			}

			if (webcamValue != null)
			{
				webcamValue.StopTheme();
			}

			if (weatherValue != null)
			{
				weatherValue.StopTheme();
			}

			if (rssValue != null)
			{
				rssValue.StopTheme();
			}

			Thread.Sleep(200);

			CleanOSDFrame();

		}

		/// <summary>
		/// When the control is not yet in a window this returns early and _brightnessUiReady stays
		/// false, so slider changes are ignored.
		/// </summary>
		private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{

			if (Window.GetWindow(this) == null) return;

			var track = _BrightnessSlider.Template.FindName("PART_Track", _BrightnessSlider) as Track;
			if (track != null)
			{
				track.Thumb.DragCompleted += Thumb_DragCompleted;
			}

			InitBrightnessTimer();
			_brightnessUiReady = true;
		}

		/// <summary>
		/// RemoveHandler with a new delegate works because delegates with the same target and
		/// method compare equal.
		/// </summary>
		void SELLANOR_DemoModeStop()
		{
			if (themeSwitchTimer != null)
			{
				themeSwitchTimer.Stop();

			}

			themeSwitchTimer = null;

			if (inactivityTimer != null)
			{
				inactivityTimer.Stop();

			}

			inactivityTimer = null;

			// 移除全域使用者操作監聽

			this.RemoveHandler(Window.MouseDownEvent, new RoutedEventHandler(UserActivityHandler));

			Console.WriteLine("SELLANOR_DemoMode:End...");
		}

		/// <summary>
		/// Each timer is created once, so its interval comes from the first call and later periods
		/// are ignored. Only the switch timer starts here; the inactivity timer starts at the first
		/// mouse press. handledEventsToo is true, so presses that child controls handle still
		/// count.
		/// </summary>
		void SELLANOR_DemoMode(int SwitchPeriodMinutes, int InactivityPeriodMinutes)
		{
			Console.WriteLine($"SELLANOR_DemoMode({SwitchDemoCount},{InactivityPeriodMinutes})");

			if (themeSwitchTimer == null)
			{
				themeSwitchTimer = new DispatcherTimer();
				themeSwitchTimer.Interval = TimeSpan.FromMinutes(SwitchPeriodMinutes);
				themeSwitchTimer.Tick += ThemeSwitchTimer_Tick;
			}

			if (inactivityTimer == null)
			{
				inactivityTimer = new DispatcherTimer();
				inactivityTimer.Interval = TimeSpan.FromMinutes(InactivityPeriodMinutes);
				inactivityTimer.Tick += InactivityTimer_Tick;
			}

			themeSwitchTimer.Start();


			// 監聽全域使用者操作（滑鼠或鍵盤）

			this.AddHandler(Window.MouseDownEvent, new RoutedEventHandler(UserActivityHandler), true);


			Console.WriteLine("SELLANOR_DemoMode:Start...");
		}


		#region SELLANOR THEME DEMO TIME SET

		private void ThemeSwitchTimer_Tick(object sender, EventArgs e)
		{

			// With themeCount 8: theme 3 gives 3 % 8 + 1 = 4, and theme 8 gives 8 % 8 + 1 = 1.
			nCurrentStartTheme = (nCurrentStartTheme % themeCount) + 1;

			// The running theme is stopped first so that only the new one sends to the device.
			StopAllTheme(nCurrentStartTheme);
			SwitchTheme(nCurrentStartTheme);

			Console.WriteLine($"SELLANOR_DemoMode:ThemeSwitchTimer_Tick({SwitchDemoCount}) : switch Theme({nCurrentStartTheme})");
			SwitchDemoCount++;
		}

		/// <summary>
		/// One-shot: after a quiet period the cycling resumes and this timer waits for the next
		/// press.
		/// </summary>
		private void InactivityTimer_Tick(object sender, EventArgs e)
		{

			inactivityTimer.Stop();
			themeSwitchTimer.Start();
			Console.WriteLine($"SELLANOR_DemoMode:{InactivityPeriodMinutes}分鐘無操作後，重新啟動主題切換定時器");

		}

		/// <summary>
		/// Each mouse press pauses the cycling and restarts the inactivity countdown from zero.
		/// </summary>
		private void UserActivityHandler(object sender, RoutedEventArgs e)
		{

			themeSwitchTimer.Stop();
			inactivityTimer.Stop();
			inactivityTimer.Start();

			Console.WriteLine("SELLANOR_DemoMode:有使用者操作時，暫停主題切換定時器，重新啟動無操作定時器");
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			// 清理定時器
			if (themeSwitchTimer != null) themeSwitchTimer.Stop();
			if (inactivityTimer != null) inactivityTimer.Stop();
		}

		/// <summary>
		/// Returns the DeviceID, such as COM3, of the first serial port whose PnP id contains both
		/// VID_ and PID_ markers, or null so that the caller uses HID. The match is case-sensitive.
		/// </summary>
		public static string FindComPortByVidPid(string vid, string pid)
		{
			using (var searcher = new ManagementObjectSearcher(
				"SELECT * FROM Win32_SerialPort"))
			{
				foreach (ManagementObject port in searcher.Get())
				{
					string deviceId = (string)port.GetPropertyValue("DeviceID"); // e.g. COM3
					string pnpDeviceId = (string)port.GetPropertyValue("PNPDeviceID");

					if (pnpDeviceId.Contains($"VID_{vid}") && pnpDeviceId.Contains($"PID_{pid}"))
					{
						return deviceId;
					}
				}
			}

			return null;
		}


		/// <summary>
		/// Tags hold int ids, so they are compared as strings; the first match is checked and no
		/// match leaves every button as it was.
		/// </summary>
		public void SelectDisplayThemeByTag(string tagValue)
		{
			foreach (var child in displayThemePanel.Children)
			{
				var mode = child as DisplayMode;
				if (mode != null && mode.Tag.ToString() == tagValue)
				{
					mode.IsChecked = true; // 套用選取狀態
					return;
				}
			}
		}


		/// <summary>
		/// bUpdateReg true marks a user pick: the id is saved and the already clicked button is
		/// left alone. False marks a programmatic switch: the matching button is checked and
		/// nothing is saved. Callers stop the old theme first.
		/// </summary>
		void SwitchTheme(int nThemeID, bool bUpdateReg = false)
		{
			nCurrentStartTheme = nThemeID;

			if (settingsManager != null)

			{
				if (bUpdateReg == true)
				{
						settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
				}
			}

			if (bUpdateReg == false)
			{
				SelectDisplayThemeByTag($"{nThemeID}");
			}


			// The theme is created on first use, put in contentControl and started with the shared
			// messenger.
			switch (nThemeID)
			{
				case THEME_ID01:
					{

						if (DataThemeA == null)
						{

							DataThemeA = new DataTheme(

								messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid


								);
						}

						contentControl.Content = DataThemeA;
						DataThemeA.StartTheme(messenger, THEME_ID01);
					}
					break;
				case THEME_ID02:
					{
						if (DataThemeA == null)
						{

							DataThemeA = new DataTheme(

								messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = DataThemeA;
						DataThemeA.StartTheme(messenger, THEME_ID02);

					}
					break;
				case THEME_ID03:
					{
						if (DataThemeA == null)
						{

							DataThemeA = new DataTheme(

								messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = DataThemeA;
						DataThemeA.StartTheme(messenger, THEME_ID03);
					}
					break;

				case THEME_ID04:
					{
						if (clockValue == null)
						{
							clockValue = new ClockTheme(
								messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = clockValue;
						clockValue.StartTheme(messenger);

					}
					break;
				case THEME_ID05:
					{
						if (calendarValue == null)
						{
							calendarValue = new CalendarTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = calendarValue;
						calendarValue.StartTheme(messenger);

					}
					break;
				case THEME_ID06:
					{
						if (albumValue == null)
						{
							albumValue = new AlbumTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = albumValue;
						albumValue.StartTheme(messenger);

					}
					break;
				case THEME_ID07:
					{

						if (memoValue == null)
						{
							memoValue = new MemoTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = memoValue;
						memoValue.StartTheme(messenger);

					}
					break;
				case THEME_ID08:
					{

						if (weatherValue == null)
						{
							weatherValue = new WeatherTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = weatherValue;
						weatherValue.StartTheme(messenger);

					}
					break;
				case THEME_ID09:
					{

						if (rssValue == null)
						{
							rssValue = new RSSTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = rssValue;
						rssValue.StartTheme(messenger);

					}
					break;
				case THEME_ID10:
					{
						if (controlValue == null)
						{
							controlValue = new AdvSetupTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = controlValue;
						controlValue.StartTheme(messenger);

					}
					break;

				case THEME_ID11:
					{

						if (webcamValue == null)
						{
							webcamValue = new WebCamTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}

						contentControl.Content = webcamValue;
						webcamValue.StartTheme(messenger);

					}
					break;
				// An unknown id, for example 12, shows DataTheme layout 1 and saves 1 as the start
				// theme.
				default:
					{
						if (DataThemeA == null)
						{

							DataThemeA = new DataTheme(
								
								messenger, 
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								
								
								);
						}

						contentControl.Content = DataThemeA;
						DataThemeA.StartTheme(messenger, THEME_ID01);

						nCurrentStartTheme = THEME_ID01;

						settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);

					}
					break;
			}

			// After a theme starts on an open link, resume, timestamp and connection messages are
			// sent again.
			if (messenger != null && messenger.Status())
			{
				messenger.SendPowerState(PowerState.pw_resume);
				messenger.SendTimeStamp(0.0, true);
				messenger.SendConn(0);
			}

		}

		/// <summary>
		/// Reads the theme id from the sender's Tag, stops all themes and switches with the choice
		/// saved.
		/// </summary>
		private void ThemeOptions_Border_MouseDown(object sender, MouseButtonEventArgs e)
		{
			int nTheme = Convert.ToInt32((sender as RadioButtonLCDFrame).Tag);

			StopAllTheme(nCurrentStartTheme);

			SwitchTheme(nTheme, true);

		}

		/// <summary>
		/// Same path for the DisplayMode buttons that LoadDisplayTheme creates.
		/// </summary>
		private void RadioButtonLCDFrame_Click(object sender, RoutedEventArgs e)
		{
			int nTheme = Convert.ToInt32((sender as DisplayMode).Tag);

			StopAllTheme(nCurrentStartTheme);

			SwitchTheme(nTheme, true);
		}




		#endregion SELLANOR THEME DEMO TIME SET




		/// <summary>
		/// Builds one theme button from a ready geometry with a fixed font; Tag holds the int id
		/// that the click handler converts back.
		/// </summary>
		private void AddDisplayMode(int tag, string note, Geometry svgDataIcon)
		{
			var displayMode = new DisplayMode
			{
				Note = note,
				SVGDataIcon = svgDataIcon,
				EfTy = 0,
				StrokeThickness1 = 0.1,
				Margin = new Thickness(0, 0, 10, 0),
				Tag = tag,

			};

			displayMode.FontSize = 36;
			displayMode.FontFamily = new FontFamily("pack://application:,,,/Fonts/Poppins/#Poppins Medium");




			displayMode.Click += RadioButtonLCDFrame_Click;
			displayThemePanel.Children.Add(displayMode);
		}


		/// <summary>
		/// This overload looks up the icon geometry in application resources by key; FindResource
		/// throws when the key is missing.
		/// </summary>
		private void AddDisplayMode(int tag, string note, string strSvgDataIcon)
		{
			var displayMode = new DisplayMode
			{
				Note = note,
				SVGDataIcon = Application.Current.FindResource(strSvgDataIcon) as Geometry,
				EfTy = 0,
				StrokeThickness1 = 0.1,
				Margin = new Thickness(0, 0, 10, 0),
				Tag = tag,

			};

			displayMode.Click += RadioButtonLCDFrame_Click;
			displayThemePanel.Children.Add(displayMode);
		}

		/// <summary>
		/// Removes the first button whose Tag equals the id; an unknown id does nothing.
		/// </summary>
		private void RemoveDisplayMode(int tag)
		{
			var itemToRemove = displayThemePanel.Children
				.OfType<DisplayMode>()
				.FirstOrDefault(dm => Convert.ToInt32(dm.Tag) == tag);

			if (itemToRemove != null)
			{
				displayThemePanel.Children.Remove(itemToRemove);
			}
		}

		private void ClearDisplayModes()
		{
			// A copy is taken because removing children while enumerating the live collection
			// would throw.
			var items = displayThemePanel.Children.OfType<DisplayMode>().ToList();
			foreach (var item in items)
			{
				displayThemePanel.Children.Remove(item);
			}
		}


		/// <summary>
		/// Buttons are added in id order up to nTotalTheme, for example ids 1 to 9 when it is 9.
		/// Labels for ids 1 to 7 come from the current language resources (null for a missing key);
		/// ids 8 to 11 use fixed English text.
		/// </summary>
		public void LoadDisplayTheme()
		{
			ClearDisplayModes(); // 每次先清除舊的

			ResourceDictionary languageResource = System.Windows.Application.Current.Resources;
			string GetLocalizedString(string key)
			{
				return languageResource[key] as string;
			}

			// 建議寫法：適用所有語系
			if (nTotalTheme > 0)
				AddDisplayMode(THEME_ID01, GetLocalizedString("StrLcdOneBlock"), "SVG-Block_1");
			if (nTotalTheme > 1)
				AddDisplayMode(THEME_ID02, GetLocalizedString("StrLcdTwoBlock"), "SVG-Block_2");
			if (nTotalTheme > 2)
				AddDisplayMode(THEME_ID03, GetLocalizedString("StrLcdThreeBlock"), "SVG-Block_3");
			if (nTotalTheme > 3)
				AddDisplayMode(THEME_ID04, GetLocalizedString("StrLcdClock"), "SVG-Clock");
			if (nTotalTheme > 4)
				AddDisplayMode(THEME_ID05, GetLocalizedString("StrLcdCalendar"), "SVG-Calendar");
			if (nTotalTheme > 5)
				AddDisplayMode(THEME_ID06, GetLocalizedString("StrLcdGallery"), "SVG-Image");
			if (nTotalTheme > 6)
				AddDisplayMode(THEME_ID07, GetLocalizedString("StrLcdNote"), "SVG-Note");
			if (nTotalTheme > 7)
				AddDisplayMode(THEME_ID08, $"Weather", "SVG-Note");

			if (nTotalTheme > 8)
				AddDisplayMode(THEME_ID09, "RSS", "SVG-Note");

			if (nTotalTheme > 9)
				AddDisplayMode(THEME_ID10, $"Advanced", "SVG-Gear");

			if (nTotalTheme > 10)
				AddDisplayMode(THEME_ID11, "WebCam", "SVG-Lens");

		}


		//Function: Called once by Initialize()
		public void LoadFirst()
		{
			// Settings load first because nTotalTheme and nCurrentStartTheme come from the
			// registry. Then come the buttons and the connection; themes are built even when no
			// link opened, receiving a null messenger.
			LoadSettings(); //Load the local register value

			LoadDisplayTheme(); // Lcd-UI Button SetUp

            bool bRet = startConnect();

			switch (nCurrentStartTheme)
			{
				case THEME_ID01:
					{
						if (DataThemeA == null)
						{

							DataThemeA = new DataTheme(

								messenger, 
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid

								
								);
						}
						break;
					}
				case THEME_ID02:
					{
						if (DataThemeA == null)
						{

							DataThemeA = new DataTheme(

								messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								

								);
						}
						break;
					}
				case THEME_ID03:
					{
						if (DataThemeA == null)
						{

							DataThemeA = new DataTheme(

								messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid


								);
						}
						break;
					}
				case THEME_ID04:
					{
						if (clockValue == null)
						{
							clockValue = new ClockTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}
						break;
					}

				case THEME_ID05:
					{
						if (calendarValue == null)
						{
							calendarValue = new CalendarTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}
						break;
					}

				case THEME_ID06:
					{

						if (albumValue == null)
						{
							albumValue = new AlbumTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}
						break;
					}

				case THEME_ID07:
					{
						if (memoValue == null)
						{
							memoValue = new MemoTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}
						break;
					}
				case THEME_ID08:
					{
						if (weatherValue == null)
						{
							weatherValue = new WeatherTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}
						break;
					}

				case THEME_ID09:
					{
						if (rssValue == null)
						{
							rssValue = new RSSTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}
						break;
					}

				case THEME_ID10:
					{
						if (controlValue == null)
						{
							controlValue = new AdvSetupTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}
						break;
					}
				case THEME_ID11:
					{
						if (webcamValue == null)
						{
							webcamValue = new WebCamTheme(messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid
								);
						}
						break;
					}
				default:
					{
						nCurrentStartTheme = THEME_ID01;
						
						if (DataThemeA == null)
						{

							DataThemeA = new DataTheme(

								messenger,
								nCurrentDeviceType,
								nCurrentDeviceMode,
								strUSB_pid


								);
						}

						settingsManager.SetDWordValue("LastStartLCDTheme", nCurrentStartTheme);
						break;
					}
			}

			bFirstRun = false;

			// Called without bUpdateReg, so the button for the start theme is checked and nothing
			// is saved.
			SwitchTheme(nCurrentStartTheme);



        }


		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{		

		}


		/// <summary>
		/// Stops an open link, disposes the messenger when it supports IDisposable, and always
		/// clears the field, even after an error.
		/// </summary>
		void destroyConnect()
        {
            if (messenger == null)
            {
                return;
            }

            try
            {
                if (messenger.Status())
                {
                    messenger.SafeStop(113);
                }

                if (messenger is IDisposable disposableMessenger)
                {
                    disposableMessenger.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("destroyConnect error: " + ex.Message);
            }
            finally
            {
                messenger = null;
            }
        }


        /// <summary>
        /// The transport is fixed when the messenger is created, so with an existing messenger
        /// strCOM is ignored and only restarted. An open link is stopped and started again; a
        /// closed one is just started. A new messenger is built over the found COM port or, when
        /// none matches, over HID.
        /// </summary>
        bool startConnect(string strCOM = null)
        {
            if (strCOM == null)
            {
                strCOM = FindComPortByVidPid(strUSB_vid, strUSB_pid);
            }


            if (strCOM != null)
            {

                Dispatcher.Invoke(() =>
                {


                });

                if (messenger == null)
                {
                    //default set is 115200 ( industry standard )

                    messenger = new SerialMessenger(new SerialTransport(strCOM));
                    // The handler is attached before Start so that replies sent right after
                    // opening reach it.
                    messenger.DataReceived += Messenger_DataReceived;
                    messenger.Start();
                    if (messenger.Status() == true)
                    {
                        messenger.SendPowerState(PowerState.pw_resume);
                        messenger.SendTimeStamp(0.0, true);
                        messenger.SendConn(0);
                        messenger.SendTimerOut(0, false);

                        return true;
                    }

                }
                else
                {
                    if (messenger.Status() == true)
                    {
                        messenger.SafeStop(113);
                        messenger.Start();
                        if (messenger.Status() == true)
                        {
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0.0, true);
                            messenger.SendConn(0);

                            return true;
                        }
                        else
                        {

                            return true;
                        }

                    }

                    // close
                    // open serial port
                    messenger.Start();
                    if (messenger.Status() == true)
                    {

                        {
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0.0, true);
                            messenger.SendConn(0);
                        }

                        return true;
                    }
                }

            }
            else
            {

				Dispatcher.Invoke(() =>
                {

                });

                if (messenger == null)
                {

					// HID transport takes the numeric ids parsed from the hex strings.
					messenger = new SerialMessenger(new HidTransport(hexUSB_vid, hexUSB_pid));
					messenger.DataReceived += Messenger_DataReceived;
					messenger.Start();
					if (messenger.Status() == true)
                    {
                        messenger.SendPowerState(PowerState.pw_resume);
                        messenger.SendTimeStamp(0.0, true);
                        messenger.SendConn(0);					
						messenger.SendTimerOut(0, false);

                        return true;
                    }

                }
                else
                {
                    if (messenger.Status() == true)
                    {
                        messenger.SafeStop(113);
                        messenger.Start();
                        if (messenger.Status() == true)
                        {
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0.0, true);
                            messenger.SendConn(0);

                            return true;
                        }
                        else
                        {

                            return true;
                        }

                    }

                    // close
                    // open serial port
                    messenger.Start();
                    if (messenger.Status() == true)
                    {

                        {
                            messenger.SendPowerState(PowerState.pw_resume);
                            messenger.SendTimeStamp(0.0, true);
                            messenger.SendConn(0);
                        }

                        return true;
                    }
                }


            }



            return false;
		}

		/// <summary>
		/// Brace counting: for "OK {"a":{"b":1}} x" it returns {"a":{"b":1}}. Braces inside JSON
		/// string values count too, and the result is null when no balanced object closes.
		/// </summary>
		private static string ExtractFirstJsonObject(string input)
		{
			int braceCount = 0;
			int start = -1;

			for (int i = 0; i < input.Length; i++)
			{
				if (input[i] == '{')
				{
					if (braceCount == 0)
						start = i;
					braceCount++;
				}
				else if (input[i] == '}')
				{
					braceCount--;
					if (braceCount == 0 && start >= 0)
					{
						// 擷取到封閉的 JSON 字串
						return input.Substring(start, i - start + 1);
					}
				}
			}

			return null; // 沒有找到完整的 JSON
		}

		/// <summary>
		/// Forwards each reply to the created themes on the calling thread, then queues its own
		/// handling with BeginInvoke so UI controls are touched only on the dispatcher.
		/// </summary>
		private void Messenger_DataReceived(int returncode, long nQueueSN, string ReceivedMessage)
		{

			if (DebugMode == 0xFF00)
			{
				Console.WriteLine($"SELLANOR: Messenger_DataReceived returncode {returncode}" + $" nQueueSN {nQueueSN}" + $" ReceivedMessage {ReceivedMessage}");
			}


			if (DataThemeA != null)
			{
				DataThemeA.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
			}
			if (clockValue != null)
			{
				clockValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
			}

			if (calendarValue != null)
			{
				calendarValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
			}

			if (albumValue != null)
			{
				albumValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
			}

			if (memoValue != null)
			{
				memoValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
			}

			if (webcamValue != null)
			{
				webcamValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
			}

			if (weatherValue != null)
			{
				weatherValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
			}

			if (rssValue != null)
			{
				rssValue.Messenger_DataReceived(returncode, nQueueSN, ReceivedMessage);
			}

			Dispatcher.BeginInvoke(
				new Action(() =>
				{
					// 100 marks connected, 101 disconnected, 102 to 104 count failures, 1102 turns
					// real-time display off and on, and 201 carries device info.
					switch (returncode)
					{
						case 100:
							nTryCount = 0;
							bDeviceConnected = true;
							break;
						case 101:
							bDeviceConnected = false;
							break;
						case 102:
						case 103:
						case 104:
							nTryCount += 1;

							// 12 * 3 = 36, so the 37th failure without a 100 or 201 between stops
							// the link.
							if ((nTryCount > (12 * 3)))
							{
								if (messenger != null)
								{
									messenger.SafeStop(101);
								}
							}
							break;
						case 1102:
							if (messenger != null && messenger.Status())
							{
								lCurrentQueueSN = messenger.RealTimeDisplayMode(false);
								// Sleeps 100 ms on the UI thread between the off and on requests.
								Thread.Sleep(100);
								lCurrentQueueSN = messenger.RealTimeDisplayMode(true);
							}
							break;
						case 201:
							{
								nTryCount = 0;

								// Only replies containing "version" are parsed, starting from
								// their first JSON object.
								if (ReceivedMessage.Contains("version"))

								{
									Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: System:{strUSB_pid} : {ReceivedMessage}");

									MyFWInfoData g = JsonConvert.DeserializeObject<MyFWInfoData>(ExtractFirstJsonObject(ReceivedMessage));

									if (g != null)
									{

										int Brightness = g.Brightness;
										int Degree = g.Degree;
										int Mode = g.Mode;
										var OsdState = g.OsdState;
										string OS = g.OS;
										var ProductId = g.ProductId;
										int Space = g.Space;
										int Logo = g.Logo;
										int Timeout = g.Timeout;

										// A field value of -1 means the device did not report it,
										// and it is not stored.
										if (Space != -1)
										{
											float rAvaiSize = Space / 1024f;
											settingsManager.SetDWordValue("HD Space", Space);
										}

										if (Brightness != -1)
										{
											int nValue = Brightness;
											settingsManager.SetDWordValue("Brightness", nValue);

											// Setting the slider raises ValueChanged; after load
											// that schedules ApplyBrightness, which sends the
											// value unless it equals the last one sent.
											_BrightnessSlider.Value = nValue;
											_BrightnessValue.Text = nValue + "%";

											BrightnessSliderValue = nValue;
										}

										if (Logo != -1)
										{
											settingsManager.SetDWordValue("Logo", Logo);
										}

										// Only 1 and 2 move the startup radios; other values leave
										// them as they were.
										StartupScreenMode = Logo;
										switch (StartupScreenMode)
										{
											case 1:
												if (StartupScreen_Default.IsChecked != true)
													StartupScreen_Default.IsChecked = true;

												break;
											case 2:
												if (StartupScreen_Custom.IsChecked != true)
													StartupScreen_Custom.IsChecked = true;

												break;
										}

										if (Logo != -1)
										{
											settingsManager.SetDWordValue("Timeout", Timeout);
										}



										RotateDirValue = Degree;
										// 90 and 270 check their radios and 0 or 180 leave them. A
										// radio that becomes checked raises
										// Rotation_RadioButton_Checked, which sends that direction
										// when the link is open.
										switch (Degree)
										{
											case 90:
												if (radioDegree2.IsChecked != true)
													radioDegree2.IsChecked = true;
												break;
											case 270:
												if (radioDegree4.IsChecked != true)
													radioDegree4.IsChecked = true;
												break;
											case 0:
											case 180:
												break;
											default:
												if (radioDegree2.IsChecked != true)
													radioDegree2.IsChecked = true;

												RotateDirValue = 0;
												break;
										}


										// Pushes the slider brightness and RotateDirValue into the
										// themes.
										SetBrightnessRotate();



										settingsManager.SetDWordValue("Degree", Degree);
										settingsManager.SetDWordValue("Mode", Mode);

										ModeSetting = Mode;
										// Example: a mode of 0x23 gives 0x23 & 0x0F = 3, position
										// C.
										HWTimePOS = ModeSetting & 0x0F;   // 低 4 位元 → HW time 位置

										Console.WriteLine($"SELLANOR: Messenger_DataReceived() :Mode:{ModeSetting} , TimePOS: {HWTimePOS}");

										switch (HWTimePOS)
										{
											case 0:
												if (HWTimePosOFF.IsChecked != true)
													HWTimePosOFF.IsChecked = true;
												break;

											case 1:
												if (HWTimePosA.IsChecked != true)
													HWTimePosA.IsChecked = true;
												break;

											case 2:
												if (HWTimePosB.IsChecked != true)
													HWTimePosB.IsChecked = true;
												break;


											case 3:
												if (HWTimePosC.IsChecked != true)
													HWTimePosC.IsChecked = true;
												break;

										}



										string s = g.SN ?? $"Unknown";
										settingsManager.SetStringValue("SN", s);

										if (g.Version != null)
										{
											string appV = g.Version.App ?? $"Unknown";
											string fwV = g.Version.Firmware ?? $"Unknown";
											string hwV = g.Version.Hardware ?? $"Unknown";


											// For example "V1.0.12" becomes "1.0.12".
											strFWVersion_AP = appV.TrimStart('V');


											settingsManager.SetStringValue("AP Version", appV);
											settingsManager.SetStringValue("F/W Version", fwV);
											settingsManager.SetStringValue("H/W Version", hwV);

											APVerText.Text = appV;
											FWVerText.Text = fwV;
											HWVerText.Text = hwV;
											SNText.Text = s;

											if ((messenger != null) && (messenger.Status()))
											{
												// Firmware application versions before V1.0.10
												// switch the messenger to its old protocol.
												if (GACommanFun.IsVersionBefore(appV, "V1.0.10"))
												{
													messenger.bUseOldProtocol = true;
												}
												else
												{
													messenger.bUseOldProtocol = false;
												}

											}



										}

										string attrib = g.Attribute;





									}
							}

								break;
							}
						default:
							break;
					}

				}));

		
		}

		#endregion SELLANOR

		public void Open_Warning_MessageBox()
		{
		}

		public void Close_Warning_MessageBox()
		{
		}

		/// <summary>
		/// 1:Brightness, 2:Rotation, 3:Waiting, 4:Hide waiting, 5:Advance, 6:VideoCropping
		/// </summary>
		/// <param name="i"></param>
		public void Open_Brightness_Rotation_Waiting(int i = 1)
		{
			// Shows the overlay with the panel that i selects and hides the others; for example i
			// = 5 shows only Advance, and i = 4 hides the overlay and the waiting box.
			ViewWindow.Visibility = Visibility.Visible;

			_Brightness.Visibility = i == 1 ? Visibility.Visible : Visibility.Hidden;
			_Rotation.Visibility = i == 2 ? Visibility.Visible : Visibility.Hidden;
			_WaitingBox.Visibility = i == 3 ? Visibility.Visible : Visibility.Hidden;

			if (i == 1)
			{
				_BrightnessSlider.Focus();
				Keyboard.Focus(_BrightnessSlider);
			}


			if (i == 4)
			{
				ViewWindow.Visibility = Visibility.Hidden;
				_WaitingBox.Visibility = Visibility.Hidden;

			}

			_Advance.Visibility = i == 5 ? Visibility.Visible : Visibility.Hidden;
			VideoCropping.Visibility = i == 6 ? Visibility.Visible : Visibility.Hidden;

		}

		/// <summary>
		/// Collapses the overlay and pushes the current brightness and rotation into the themes.
		/// </summary>
		public void Close_Brightness_Rotation()
		{
			ViewWindow.Visibility = Visibility.Collapsed;

			SetBrightnessRotate();
		}


		/// <summary>
		/// Sends the slider value on drag end, bypassing the debounce and the duplicate check.
		/// </summary>
		private void _BrightnessSlider_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			SetBrightness();
		}

		/// <summary>
		/// Sends nothing to the device: it feeds themes synthetic replies, code 1000 with the
		/// slider brightness and 2000 with RotateDirValue. controlValue gets neither.
		/// </summary>
		public void SetBrightnessRotate()
		{
			BrightnessSliderValue = (int)_BrightnessSlider.Value;

			// 連線隔離原則: no messenger
			if (DataThemeA != null)
			{
				DataThemeA.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());// LCD_BRIGHTNESS = 1000
				DataThemeA.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());// LCD_ROTATION_CLOCK = 2000
			}

			if (clockValue != null)
			{
				clockValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());// LCD_BRIGHTNESS = 1000
				clockValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());// LCD_ROTATION_CLOCK = 2000
			}

			if (calendarValue != null)
			{
				calendarValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());// LCD_BRIGHTNESS = 1000
				calendarValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());// LCD_ROTATION_CLOCK = 2000
			}

			if (albumValue != null)
			{
				albumValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());// LCD_BRIGHTNESS = 1000
				albumValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());// LCD_ROTATION_CLOCK = 2000
			}

			if (memoValue != null)
			{
				memoValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());// LCD_BRIGHTNESS = 1000
				memoValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());// LCD_ROTATION_CLOCK = 2000
			}

			if (webcamValue != null)
			{
				webcamValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());// LCD_BRIGHTNESS = 1000
				webcamValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());// LCD_ROTATION_CLOCK = 2000
			}

			if (weatherValue != null)
			{
				weatherValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());// LCD_BRIGHTNESS = 1000
				weatherValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());// LCD_ROTATION_CLOCK = 2000
			}

			if (rssValue != null)
			{
				rssValue.Messenger_DataReceived(1000, 0, BrightnessSliderValue.ToString());// LCD_BRIGHTNESS = 1000
				rssValue.Messenger_DataReceived(2000, 0, RotateDirValue.ToString());// LCD_ROTATION_CLOCK = 2000
			}
		}





		private void ViewWindow_MouseDownBrightness_Rotation(object sender, MouseButtonEventArgs e)
		{
			Close_Brightness_Rotation();
		}

		/// <summary>
		/// Changing the slider value here also runs ValueChanged and its debounced send.
		/// </summary>
		public void SetValue_Brightness(double i)
		{
			_BrightnessSlider.Value = i;

			_BrightnessValue.Text = i + "%";
		}


		/// <summary>
		/// i is 1-based: 1 checks the first child of StackPanel_Rotation. An out-of-range i throws
		/// ArgumentOutOfRangeException, and a child that is not a RadioButton throws
		/// InvalidCastException.
		/// </summary>
		public void SetValue_Rotation(int i)
		{
			((RadioButton)StackPanel_Rotation.Children[i - 1]).IsChecked = true;
		}

		private void Border_MouseDownSetBrightness(object sender, MouseButtonEventArgs e)
		{
		}


		/// <summary>
		/// Only radioDegree2 and radioDegree4 send a direction and update RotateDirValue; with the
		/// link closed nothing changes.
		/// </summary>
		private void Rotation_RadioButton_Checked(object sender, RoutedEventArgs e)
		{
			RadioButton radioButton = sender as RadioButton;
			if (radioButton == null) return;

			if (messenger != null && messenger.Status())
			{
				if (radioButton == radioDegree2)
				{
					lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir90Deg);

					RotateDirValue = 90;
				}

				if (radioButton == radioDegree4)
				{
					lCurrentQueueSN = messenger.SendDirection(RotateDir.Dir270Deg);

					RotateDirValue = 270;
				}
			}

		}

		private void Border_MouseDownSetRotation(object sender, MouseButtonEventArgs e)
		{

		}

		private void Border_MouseDownSetWarning(object sender, MouseButtonEventArgs e)
		{
		}

		/// <summary>
		/// One-shot 200 ms timer: it stops itself and applies the newest pending value.
		/// </summary>
		private void InitBrightnessTimer()
		{
			_brightnessApplyTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(200)
			};

			_brightnessApplyTimer.Tick += (s, e) =>
			{
				_brightnessApplyTimer.Stop();
				ApplyBrightness(_pendingBrightness);
			};
		}



		/// <summary>
		/// Each change restarts the timer, so keys taking the value 50, 51, 52 within 200 ms send
		/// only 52.
		/// </summary>
		private void _BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (!_brightnessUiReady) return;

			int value = (int)e.NewValue;

			// UI 即時更新
			_BrightnessValue.Text = $"{value} %";

			// 暫存本次數值
			_pendingBrightness = value;

			// 如果不是拖動中（例如鍵盤 / 點擊）
			if (!_isDraggingBrightness)
			{
				// debounce：短時間內只會送「最後一個值」
				// 避免鍵盤連續觸發或滑鼠滾輪快速變動
				_brightnessApplyTimer.Stop();
				_brightnessApplyTimer.Start();
			}
		}


		private void _BrightnessSlider_PreviewMouseLeftButtonDown(
			object sender,
			MouseButtonEventArgs e
		)
		{
			// A press on the slider marks a drag and cancels any pending timed send.
			_isDraggingBrightness = true;
			_brightnessApplyTimer.Stop();
		}

		private void _BrightnessSlider_PreviewMouseLeftButtonUp(
			object sender,
			MouseButtonEventArgs e
		)
		{
			// Releasing the mouse sends the value reached during the drag.
			_isDraggingBrightness = false;

			// ✅ 滑鼠放開那一刻才送「實際值」
			ApplyBrightness(_pendingBrightness);
		}

		/// <summary>
		/// Ignores -1, the value before any change, and a value equal to the last one applied. The
		/// value is recorded before SetLcdBrightness, which sends it only when the link is open.
		/// </summary>
		private void ApplyBrightness(int value)
		{
			if (value < 0)
				return;

			// 避免送同一個值
			if (value == _lastAppliedBrightness)
				return;

			_lastAppliedBrightness = value;
			SetLcdBrightness(value);
		}


		private void _BrightnessSlider_PreviewKeyDown(object sender, KeyEventArgs e)
		{

		}

		/// <summary>
		/// Sends the value and refreshes the label only on an open link.
		/// </summary>
		private void SetLcdBrightness(int value)
		{
			// 替代原本 ValueChanged 拖動時送 SendBrightness 的行為
			if (messenger != null && messenger.Status())
			{
				lCurrentQueueSN = messenger.SendBrightness(value);
				_BrightnessValue.Text = value + "%";
			}
		}





		/// <summary>
		/// Same direct send as _BrightnessSlider_DragCompleted, wired to the template's thumb in
		/// MainWindow_Loaded.
		/// </summary>
		private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			SetBrightness();
		}

		private void SetBrightness()
		{
			int i = (int)_BrightnessSlider.Value;

			if (messenger != null && messenger.Status())
			{
				lCurrentQueueSN = messenger.SendBrightness(i);

				_BrightnessValue.Text = i + "%";
			}
		}





		/// <summary>
		/// 0xFF means use the stored HWTimePOS. A non-zero position first sends preset 0 and then
		/// the position, for example 0 and then 2; position 0 sends only 0.
		/// </summary>
		public void ResetClockPosition(int TimePOS)
		{

			if (TimePOS == 0xFF)
			{
				TimePOS = HWTimePOS;
			}

			if (TimePOS != 0)
			{
				lCurrentQueueSN = messenger.SendPresetThemeId(0);
			}

			lCurrentQueueSN = messenger.SendPresetThemeId(TimePOS);

			Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: BoreasLCD: ResetClockPosition {TimePOS}");
		}




		/// <summary>
		/// Keeps the upper bits of ModeSetting and replaces the low 4: with ModeSetting 0x25,
		/// choosing C sends 0x23. ModeSetting itself is left unchanged, and a reply that checks a
		/// radio also runs this handler.
		/// </summary>
		private void HWTime_RadioButton_Checked(object sender, RoutedEventArgs e)
		{

			int i = 0;
			RadioButton radioButton = sender as RadioButton;
			if (radioButton == null) return;

			if (messenger != null && messenger.Status())
			{
				if (radioButton == HWTimePosA)
				{
					HWTimePOS = 1;
					i = (ModeSetting & 0xFFF0) | HWTimePOS;
					lCurrentQueueSN = messenger.SendPresetThemeId(0);
					lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
					lCurrentQueueSN = messenger.SendMode(i);
				}

				if (radioButton == HWTimePosB)
				{
					HWTimePOS = 2;
					i = (ModeSetting & 0xFFF0) | HWTimePOS;
					lCurrentQueueSN = messenger.SendPresetThemeId(0);
					lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
					lCurrentQueueSN = messenger.SendMode(i);
				}


				if (radioButton == HWTimePosC)
				{
					HWTimePOS = 3;
					i = (ModeSetting & 0xFFF0) | HWTimePOS;
					lCurrentQueueSN = messenger.SendPresetThemeId(0);
					lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
					lCurrentQueueSN = messenger.SendMode(i);
				}

				if (radioButton == HWTimePosOFF)
				{
					HWTimePOS = 0;
					i = (ModeSetting & 0xFFF0) | HWTimePOS;
					lCurrentQueueSN = messenger.SendPresetThemeId(HWTimePOS);
					lCurrentQueueSN = messenger.SendMode(i);
				}



			}
		}

		/// <summary>
		/// Sends 1 for the default startup logo and 2 for the custom one, only on an open link.
		/// </summary>
		private void StartupScreen_RadioButton_Checked(object sender, RoutedEventArgs e)
				{
			RadioButton radioButton = sender as RadioButton;
			if (radioButton == null) return;

			if (messenger != null && messenger.Status())
			{
				if (radioButton == StartupScreen_Default)
				{
					StartupScreenMode = 1;
					lCurrentQueueSN = messenger.SendStartupLogo(1);
				}

				if (radioButton == StartupScreen_Custom)
				{
					StartupScreenMode = 2;
					lCurrentQueueSN = messenger.SendStartupLogo(2);
				}

			}
		}
		
		private void Border_MouseDownSetReboot(object sender, MouseButtonEventArgs e)
		{
			if (messenger != null && messenger.Status())
			{
				// Checking OFF runs HWTime_RadioButton_Checked when it changes the radio, so
				// position 0 is sent before the reboot.
				HWTimePOS = 0;
				HWTimePosOFF.IsChecked = true;

				lCurrentQueueSN = messenger.SendReboot(true);
			}
		}

		/// <summary>
		/// Deletes the theme and Main subkeys before their root key and removes the user data file.
		/// It then clears the clock position, asks the device to recover and saves theme 1 as the
		/// start theme.
		/// </summary>
		private void Button_SetLoadDefault(object sender, RoutedEventArgs e)
		{

			if (messenger != null && messenger.Status())
			{
				if (settingsManagerMain != null)
				{
					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\AlbumTheme");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\CalendarTheme");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\ClockTheme");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\MemoTheme");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\Main");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display");


				}

				string DataTheme_strUsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
				if (File.Exists(DataTheme_strUsrFile))
				{
					File.Delete(DataTheme_strUsrFile);
				}
						

				HWTimePOS = 0;
				HWTimePosOFF.IsChecked = true;

				lCurrentQueueSN = messenger.SendRecovery();


				nCurrentStartTheme = THEME_ID01;

				SwitchTheme(nCurrentStartTheme, true);


			}
		}

		/// <summary>
		/// Same restore-default steps as Button_SetLoadDefault, reached from the Border control.
		/// </summary>
		private void Border_MouseDownSetLoadDefault(object sender, MouseButtonEventArgs e)
		{
			if (messenger != null && messenger.Status())
			{
				if (settingsManagerMain != null)
				{
					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\AlbumTheme");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\CalendarTheme");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\ClockTheme");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\MemoTheme");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display\\Main");

					settingsManagerMain.DeleteRegistryKey($"Software\\{GallaRo.OEMManager.Current.APP_NAME}\\" + $"{strUSB_pid}" + $"_LCD_Display");


				}

				string DataTheme_strUsrFile = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, strUSB_pid + "_DataTheme.zus");
				if (File.Exists(DataTheme_strUsrFile))
				{
					File.Delete(DataTheme_strUsrFile);
				}

				HWTimePOS = 0;
				HWTimePosOFF.IsChecked = true;

				lCurrentQueueSN = messenger.SendRecovery();


				nCurrentStartTheme = THEME_ID01;
				SwitchTheme(nCurrentStartTheme, true);

			}
		}

        #region VideoCropping
        private void Border_MouseDownVideoCropping_DefaultSelect(object sender, MouseButtonEventArgs e)
        {
        }

        private void Border_MouseDownVideoCropping_Done(object sender, MouseButtonEventArgs e)
        {
        }

        private void Border_MouseDownVideoCropping_Cancel(object sender, MouseButtonEventArgs e)
        {
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void Canvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void Canvas_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void Canvas_MouseMove(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion VideoCropping

        #region SELLANOR

        public void DemoModeSetting(int switchPeriodMinutes)
        {
        }


        #endregion SELLANOR


		/// <summary>
		/// Creates the folder when needed and lists top-level .mp4 files. A new entry, or one not
		/// yet marked loaded, gets the shared placeholder thumbnail; the Image control is created
		/// only to produce that bitmap.
		/// </summary>
		private void StartCreateEmptyVideoThumbnailList(string folderPath, ObservableCollection<VideoData> videoCollection, Dictionary<string, VideoData> videoCache)
		{

			// 獲取開始時間
			Stopwatch stopwatch = Stopwatch.StartNew();

			//create、check folder path
			GarraDor.GACommonMedia.EnsureDirectoryExists(folderPath);

			var videoFiles = Directory.EnumerateFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly)
									  .ToList();

			Console.WriteLine($"BoreasLCDMain: StartCreateEmptyVideoThumbnailList() :Find:{folderPath} : count: {videoFiles.Count}");

			int maxCount = videoFiles.Count; // 最大的迴圈次數
			int currentCount = 1; // 目前的迴圈次數

			foreach (string videoPath in videoFiles)
			{
				// 開始計時
				Stopwatch eachStopwatch = Stopwatch.StartNew();

				VideoData videoCacheItem;
				// 检查缓存
				if (!videoCache.TryGetValue(videoPath, out videoCacheItem))
				{
					// 创建新的缓存条目
					videoCacheItem = new VideoData
					{
						VideoPath = videoPath,
						IsDataLoaded = false
					};
					videoCache[videoPath] = videoCacheItem;
				}

					if (videoCache[videoPath].IsDataLoaded == false)
					{
						Image image = new Image();
						image.Source = new BitmapImage(new Uri(@"pack://application:,,,/Img/Common/VDO_placeholder.png"));
						videoCache[videoPath].Thumbnail = image.Source as BitmapSource;
					}

				eachStopwatch.Stop();
				Console.WriteLine($"BoreasLCDMain:StartCreateEmptyVideoThumbnailList({currentCount}/{maxCount}) Execution time: {eachStopwatch.ElapsedMilliseconds} Milliseconds");

				currentCount++;
			}

			// 结束计时
			stopwatch.Stop();

			// 输出执行时间
			Console.WriteLine($"BoreasLCDMain:StartCreateEmptyVideoThumbnailList({maxCount}) Total execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
		}


		/// <summary>
		/// Lists top-level files for the four patterns and builds an 80-pixel thumbnail for each
		/// entry not yet loaded. A failed load leaves IsDataLoaded false, so the next call tries
		/// that file again.
		/// </summary>
		private void StartCreateEmptyImageThumbnailList(string folderPath, ObservableCollection<ImageData> imageCollection, Dictionary<string, ImageData> imageCache)
		{
			// 獲取開始時間
			Stopwatch stopwatch = Stopwatch.StartNew();

			//create、check folder path
			GarraDor.GACommonMedia.EnsureDirectoryExists(folderPath);

			// 獲取符合副檔名的檔案路徑清單
			var imageFiles = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" }
						  .SelectMany(ext => Directory.EnumerateFiles(folderPath, ext, SearchOption.TopDirectoryOnly))
						  .ToList();

			Console.WriteLine($"BoreasLCDMain:StartCreateEmptyImageThumbnailList(): Find:{folderPath} : count: {imageFiles.Count}");

			int maxCount = imageFiles.Count; // 最大的迴圈次數
			int currentCount = 1; // 目前的迴圈次數

			foreach (string imagePath in imageFiles)
			{
				// 開始計時
				Stopwatch eachStopwatch = Stopwatch.StartNew();

				// 检查缓存
				if (!imageCache.TryGetValue(imagePath, out var imageData))
				{
					// 创建新的缓存条目
					imageData = new ImageData
					{
						ImagePath = imagePath,
						IsDataLoaded = false
					};
					imageCache[imagePath] = imageData;
				}

					if (imageCache[imagePath].IsDataLoaded == false)
					{
						LoadImageFile(imagePath, imageCache[imagePath], 80);
					}
				
				eachStopwatch.Stop();
				Console.WriteLine($"BoreasLCDMain:StartCreateEmptyImageThumbnailList({currentCount}/{maxCount}) Execution time: {eachStopwatch.ElapsedMilliseconds} Milliseconds");

				currentCount++;
			}

			// 结束计时
			stopwatch.Stop();

			// 输出执行时间
			Console.WriteLine($"BoreasLCDMain:StartCreateEmptyImageThumbnailList({maxCount}) Total execution time: {stopwatch.ElapsedMilliseconds} Milliseconds");
		}

		/// <summary>
		/// scale is the smaller of the two ratios: a 64x48 image gives min(1.25, 1.67) = 1.25, and
		/// since that is at least 1 it keeps the original bitmap.
		/// </summary>
		void LoadImageFile2(string filePath, ImageData imageCacheItem, int maxDimension = 80)
		{
			try
			{
				// 一开始设置它的目的是为了让 BitmapImage 去读取图像的宽高，确认后面的长宽比例
				var bitmap = new BitmapImage();
				bitmap.BeginInit();
				bitmap.UriSource = new Uri(filePath);
				bitmap.CacheOption = BitmapCacheOption.OnLoad;
				bitmap.EndInit();

				// 获取原图大小
				int originalWidth = bitmap.PixelWidth;
				int originalHeight = bitmap.PixelHeight;

				// 计算缩小比例
				double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

				if (scale >= 1.0)
				{
					// 图片小于80的直接用原图
					bitmap.Freeze();
					imageCacheItem.Thumbnail = bitmap;
					imageCacheItem.Dimensions = (bitmap.PixelWidth, bitmap.PixelHeight);
				}
				else
				{
					// 使用 TransformedBitmap 来缩小
					var transform = new ScaleTransform(scale * 100, scale * 100); // 注意单位为百分比
					var thumbnail = new TransformedBitmap((BitmapSource)bitmap, transform);

					imageCacheItem.Thumbnail = thumbnail;
					imageCacheItem.Dimensions = (thumbnail.PixelWidth, thumbnail.PixelHeight);
				}

				imageCacheItem.IsDataLoaded = true;
				Console.WriteLine($"BoreasLCDMain:LoadImageFile({filePath}) : Success to get image data ({imageCacheItem.Dimensions.Item1}x{imageCacheItem.Dimensions.Item2})");
			}
			catch (Exception ex)
			{
				Console.WriteLine($"BoreasLCDMain:LoadImageFile({filePath}) : Failed to load image: " + ex.Message);

				var bitmap = new BitmapImage();
				bitmap.BeginInit();
				bitmap.UriSource = new Uri(@"pack://application:,,,/Img/Common/FAIL_placeholder.png");
				bitmap.CacheOption = BitmapCacheOption.OnLoad; // 加载完成后立刻解码并加载到内存
				bitmap.EndInit();
				bitmap.Freeze();

				imageCacheItem.Thumbnail = bitmap;
			}
		}

		/// <summary>
		/// Decodes twice: first at full size to read the dimensions, then with DecodePixelWidth and
		/// Height set. A 1920x1080 image gives scale 80/1920, so about 80x45; a 40x30 image gives
		/// scale 2 and is decoded at 80x60.
		/// </summary>
		void LoadImageFile(string filePath, ImageData imageCacheItem, int maxDimension = 80)
		{
			try
			{
				// 一开始设置它的目的是为了让 BitmapImage 去读取图像的宽高，确认后面的长宽比例
				var bitmap = new BitmapImage();
				bitmap.BeginInit();
				bitmap.UriSource = new Uri(filePath);
				bitmap.CacheOption = BitmapCacheOption.OnLoad;

				bitmap.EndInit();

				// 获取原图大小
				int originalWidth = bitmap.PixelWidth;
				int originalHeight = bitmap.PixelHeight;

				// 计算缩小比例
				double scale = Math.Min((double)maxDimension / originalWidth, (double)maxDimension / originalHeight);

				// ✅ 重新构建新的 BitmapImage，设置 DecodePixelWidth/Height
				bitmap = new BitmapImage();
				bitmap.BeginInit();
				bitmap.UriSource = new Uri(filePath);
				bitmap.CacheOption = BitmapCacheOption.OnLoad;
				bitmap.DecodePixelWidth = (int)(originalWidth * scale);
				bitmap.DecodePixelHeight = (int)(originalHeight * scale);
				bitmap.EndInit();
				// Freezing lets threads other than the UI thread use the bitmap.
				bitmap.Freeze(); // ✅ 建议加这个，供多执行绪访问

				// ✅ 重新确认缩图后大小
				int thumbWidth = bitmap.PixelWidth;
				int thumbHeight = bitmap.PixelHeight;

				imageCacheItem.Thumbnail = bitmap;
				imageCacheItem.Dimensions = (thumbWidth, thumbHeight);
				imageCacheItem.IsDataLoaded = true;

				Console.WriteLine($"BoreasLCDMain:LoadImageFile({filePath}) : Success to get image data({thumbWidth}x{thumbHeight})");
			}
			catch (Exception ex)
			{
				// On failure the placeholder is built on the UI thread; IsDataLoaded and
				// Dimensions stay as they were.
				Console.WriteLine($"BoreasLCDMain:LoadImageFile({filePath}) : Failed to load image: " + ex.Message);

				// Must run in the UI thread
				Dispatcher.Invoke(() =>
				{
					var bitmap = new BitmapImage();
					bitmap.BeginInit();
					bitmap.UriSource = new Uri(@"pack://application:,,,/Img/Common/FAIL_placeholder.png");
					bitmap.EndInit();

					imageCacheItem.Thumbnail = bitmap;
				});
			}
		}

		/// <summary>
		/// Handles the event on the UI thread through a blocking Invoke and always returns 0.
		/// Automatic resume reconnects, lets the active theme among ids 1 to 7 resume and sends a
		/// resume message; suspend quiets the device, stops the themes and stops the link.
		/// </summary>
		public int DeviceNotifyCallback(IntPtr context, int type,	IntPtr setting)
		{
			Dispatcher.Invoke
			(() =>

			{
			switch (type)
			{
				case PBT_APMPOWERSTATUSCHANGE:
					GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Power status has changed.");
					break;
				case PBT_APMRESUMEAUTOMATIC:
				{
					GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Operation is resuming automatically from a low-power state.");
						// The messenger kept from suspend is reused here, so its transport is
						// simply started again.
						startConnect();

						if (messenger != null)
						{
							if (messenger.Status() == true)
							{
								switch (nCurrentStartTheme)
								{
									case THEME_ID01:
									case THEME_ID02:
									case THEME_ID03:
										{
											if (DataThemeA != null)
											{
												DataThemeA.ReturnFromAPM_RESUMEAUTOMATIC(messenger, nCurrentStartTheme);
											}


											break;
										}
									case THEME_ID04:
										{
											if (clockValue != null)
											{
												clockValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
											}

											break;
										}

									case THEME_ID05:
										{
											if (calendarValue != null)
											{
												calendarValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
											}

											break;
										}
									case THEME_ID06:
										{
											if (albumValue != null)
											{
												albumValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
											}

											break;
										}

									case THEME_ID07:
										{
											if (memoValue != null)
											{
												memoValue.ReturnFromAPM_RESUMEAUTOMATIC(messenger);
											}

											break;
										}
								}

								lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_resume);
							}
						}

						break;
				}
				case PBT_APMRESUMESUSPEND:
					GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Operation is resuming from a low-power state.");
					break;
				case PBT_APMSUSPEND:
				{
					GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:System is suspending operation.");


					// Pause all theme transmissions			
					if (messenger != null)
						if (messenger.Status())
						{
							// Suspend and OSD-off are sent before the themes stop and again
							// afterwards, so the device ends quiet.
							lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
							lCurrentQueueSN = messenger.SendOSDState(false);
						}

					StopAllTheme(nCurrentStartTheme);

					if (messenger != null)
						if (messenger.Status())
						{
							lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
							lCurrentQueueSN = messenger.SendOSDState(false);

							GACommanFun.AppendLogWithTimestamp($"All transfers have been stopped. Keeping SerialPort open.");
							}

						// Close serial port or HID device
						if (messenger != null)
						{

                        	Thread.Sleep(100);

                        	// SafeStop leaves the messenger field set so that automatic resume can
                        	// restart the same link.
                        	messenger.SafeStop(101);
							GACommanFun.AppendLogWithTimestamp($"All transfers have been stopped and  SerialPort close.");
						}
					}

					break;
				case PBT_POWERSETTINGCHANGE:
					GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:A power setting change event has been received.");
					break;
				default:
					GACommanFun.AppendLogWithTimestamp($"DeviceNotifyCallback:Unknown power status change.");
					break;
			}
			});
			
			return 0;
		}

		/// <summary>
		/// Tells an open device to suspend and turn its OSD off, leaving the link open.
		/// </summary>
		public void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
		{

			Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: The system is shutting down or logging off. Reason:" + e.Reason.ToString());
			GACommanFun.AppendLogWithTimestamp($"The system is shutting down or logging off. Reason: {e.Reason}");


			if (messenger != null)
				if (messenger.Status())
				{
					lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
					lCurrentQueueSN = messenger.SendOSDState(false);
				}
			

		}

		/// <summary>
		/// Sends the same suspend and OSD-off pair when the session has ended.
		/// </summary>
		public void OnSessionEnded(object sender, SessionEndedEventArgs e)
		{

			Console.WriteLine($"{GallaRo.OEMManager.Current.APP_NAME}: The system has been shut down or logged off. Reason:" + e.Reason.ToString());
			GACommanFun.AppendLogWithTimestamp($"The system has been shut down or logged off. Reason: {e.Reason}");

			if (messenger != null)
				if (messenger.Status())
				{
					lCurrentQueueSN = messenger.SendPowerState(PowerState.pw_suspend, true);
					lCurrentQueueSN = messenger.SendOSDState(false);
				}
		

		}



	}

}
