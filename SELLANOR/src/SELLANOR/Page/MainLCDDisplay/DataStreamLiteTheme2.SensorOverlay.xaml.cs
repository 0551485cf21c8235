/*
 * Builds the list of selectable sensor entries for one LCD data theme, turns current `cpuid`
 * readings into formatted strings, maps each user slot's device and sensor codes to a value and
 * unit, and renders the overlay bitmap. The name collectors (`DriName`, `MemName`, `_FanName`,
 * `_FanNamePWM`) and the value collectors (`DriValue`, `MemValue`, `_FanValue`, `_FanValuePWM`)
 * fill parallel lists in the same index order, and `FindData` relies on that alignment.
 * `LoadCPU_ID` reads `FanName` and `FanNamePWM`, so those must be filled first.
 * `UpdateUiWithLocalizedStrings` passes each user slot to `UpNickName` through the shared fields
 * `noDev`, `noSen`, `txDev` and `txNit`. `SetApi` draws the overlay, shows it in the preview and
 * forwards a copy, while the remaining helpers compute block rectangles and fit WPF blocks.
 */
using GarraDor;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Shapes;
using SELLANOR.Lang;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using Image = System.Drawing.Image;
using Rectangle = System.Drawing.Rectangle;

namespace SELLANOR.Page.MainLCDDisplay
{
	/// <summary>
	/// DataStreamLiteTheme2.xaml 的互動邏輯
	/// </summary>
	public partial class DataStreamLiteTheme2 : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Rebuilds `DriveName` from the device names of the drive temperature sensors, in list
		/// order, so index i here matches index i of `DriveTem` and `DriveUti` in `FindData`.
		/// </summary>
		private void DriName()
		{
			DriveName = new List<string>();
			int i, x;
			x = cpuid.ListSensorDriveTEM.Count;
			for (i = 0; i < x; i++)
			{
				DriveName.Add(cpuid.ListSensorDriveTEM[i].deviceName);
			}
		}
		/// <summary>
		/// Rebuilds `MemoryName` in the same order as the memory temperature list, so `FindData`
		/// can pick `MemoryTem` by the same index.
		/// </summary>
		private void MemName()
		{
			MemoryName = new List<string>();
			int i, x;
			x = cpuid.ListSensorMemoryTEM.Count;
			for (i = 0; i < x; i++)
			{
				MemoryName.Add(cpuid.ListSensorMemoryTEM[i].deviceName);
			}
		}
		/// <summary>
		/// Uses `sensorName`, not `deviceName`, and keeps list order so positions match `FanValue`;
		/// `LoadCPU_ID` iterates this list, so it must be built before that call.
		/// </summary>
		private void _FanName()
		{
			FanName = new List<string>();
			int i, x;
			x = cpuid.ListSensorFan.Count;
			for (i = 0; i < x; i++)
			{
				FanName.Add(cpuid.ListSensorFan[i].sensorName);
			}
		}
		/// <summary>
		/// Same as `_FanName` for the PWM fan list; positions match `FanValuePWM`.
		/// </summary>
		private void _FanNamePWM()
		{
			FanNamePWM = new List<string>();
			int i, x;
			x = cpuid.ListSensorFanPWM.Count;
			for (i = 0; i < x; i++)
			{
				FanNamePWM.Add(cpuid.ListSensorFanPWM[i].sensorName);
			}
		}
		/// <summary>
		/// Rebuilds `InformationUi_List` from scratch, so earlier nicknames are lost until
		/// `UpNickName` runs again. The first entry is the "none" choice with `No` 0 and `Devices`
		/// -1. Each other entry gets the next `No` from 1 upward, which becomes the radio button
		/// `Tag`. With two GPUs and one fan the numbering runs: CPU temp 1, CPU load 2, GPU temp 3,
		/// GPU load 4, GPU2 temp 5, GPU2 load 6, MB 7, fan 8.
		/// </summary>
		private void LoadCPU_ID()
		{
			InforNo = 0;
			InformationUi_List.Clear();
			InformationUi_List.Add(new Infor()
			{
				Devices = -1,
				Sensors = 0,
				UiName = LanguageManager.Instance.GetLocalizedString("StrLcdDataNoneService"),
				DriveName = "None",
				No = 0,
				UiText = "",
			});
			InformationUi_List.Add(new Infor()
			{
				Devices = 4,
				Sensors = 2,
				UiName = LanguageManager.Instance.GetLocalizedString("StrLcdCpuTempService"),
				DriveName = CpuName,
				No = ++InforNo,
				UiText = "CPU Temp.",
			});
			InformationUi_List.Add(new Infor()
			{
				Devices = 4,
				Sensors = 32,
				UiName = LanguageManager.Instance.GetLocalizedString("StrLcdCpuUtilizationService"),
				DriveName = CpuName,
				No = ++InforNo,
				UiText = "CPU Load",
			});
			int a;
			// The GPU count comes from the temperature list alone. The checks are cumulative, so
			// three or more GPUs add all three pairs, and any GPU past the third gets no entry.
			a = cpuid.ListSensorGpuTEM.Count;
			if (a >= 1)
			{
				InformationUi_List.Add(new Infor()
				{
					Devices = 20,
					Sensors = 2,
					UiName = LanguageManager.Instance.GetLocalizedString("StrLcdGpuTemp"),
					DriveName = GpuName1,
					No = ++InforNo,
					UiText = "GPU Temp.",
				});
				InformationUi_List.Add(new Infor()
				{
					Devices = 20,
					Sensors = 32,
					UiName = LanguageManager.Instance.GetLocalizedString("StrLcdGpuUtilization"),
					DriveName = GpuName1,
					No = ++InforNo,
					UiText = "GPU Load",
				});
			}
			if (a >= 2)
			{
				InformationUi_List.Add(new Infor()
				{
					Devices = 20,
					Sensors = 2,
					UiName = LanguageManager.Instance.GetLocalizedString("StrLcdGpu2Temp"),
					DriveName = GpuName2,
					No = ++InforNo,
					UiText = "GPU2 Temp.",
				});
				InformationUi_List.Add(new Infor()
				{
					Devices = 20,
					Sensors = 32,
					UiName = LanguageManager.Instance.GetLocalizedString("StrLcdGpu2Utilization"),
					DriveName = GpuName2,
					No = ++InforNo,
					UiText = "GPU2 Load",
				});
			}
			if (a >= 3)
			{
				InformationUi_List.Add(new Infor()
				{
					Devices = 20,
					Sensors = 2,
					UiName = LanguageManager.Instance.GetLocalizedString("StrLcdGpu3Temp"),
					DriveName = GpuName3,
					No = ++InforNo,
					UiText = "GPU3 Temp.",
				});
				InformationUi_List.Add(new Infor()
				{
					Devices = 20,
					Sensors = 32,
					UiName = LanguageManager.Instance.GetLocalizedString("StrLcdGpu3Utilization"),
					DriveName = GpuName3,
					No = ++InforNo,
					UiText = "GPU3 Load",
				});
			}
			InformationUi_List.Add(new Infor()
			{
				Devices = 400,
				Sensors = 2,
				UiName = LanguageManager.Instance.GetLocalizedString("StrLcdMBTem"),
				DriveName = MbName,
				No = ++InforNo,
				UiText = "MB Temp.",
			});
			// The raw sensor name becomes `DriveName` so that `UpNickName` and `FindData` can
			// match a saved slot to this fan by name.
			foreach (string x in FanName)
			{
				InformationUi_List.Add(new Infor()
				{
					Devices = 1,
					Sensors = 4,
					UiName = "FAN " + x,
					DriveName = x,
					No = ++InforNo,
					UiText = "FAN " + x,
				});
			}
			foreach (string x in FanNamePWM)
			{
				InformationUi_List.Add(new Infor()
				{
					Devices = 2,
					Sensors = 4,
					UiName = "FAN " + x,
					DriveName = x,
					No = ++InforNo,
					UiText = "FAN " + x,
				});
			}
		}
		/// <summary>
		/// Reads the shared fields set just before the call. Every entry whose `DriveName`,
		/// `Devices` and `Sensors` all match gets `txNit` as its `UiText`, so duplicates all change
		/// and no match changes nothing. The non-short-circuit `&amp;` evaluates all three
		/// comparisons each time.
		/// </summary>
		private void UpNickName()
		{
			foreach (Infor s in InformationUi_List)
			{
				if (txDev.Equals(s.DriveName) & noDev == s.Devices & noSen == s.Sensors)
				{
					s.UiText = txNit;
				}
			}
		}
		/// <summary>
		/// Adds one radio button per entry, carrying the entry's `No` in `Tag` so the click handler
		/// can identify it. `FindResource` throws if `winmain` has no "RadioButtonTemplate1"
		/// resource.
		/// </summary>
		private void SetInfor(String s, int No)
		{
			System.Windows.Controls.RadioButton btn = new System.Windows.Controls.RadioButton();
			btn.Template = (ControlTemplate)winmain.FindResource("RadioButtonTemplate1");
			btn.Margin = new Thickness(0, 0, 0, 21);
			btn.FontFamily = new System.Windows.Media.FontFamily("Poppins");
			btn.FontSize = 16;
			btn.Foreground = (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#C5BCBC");
			btn.Content = s;
			btn.Click += RadioButton_ClickInfor;
			btn.Tag = No;
			UniformGridCpuId_Data.Children.Add(btn);
		}
		/// <summary>
		/// Slots A to D are applied in order after the list is rebuilt, so a later slot overrides
		/// an earlier one on the same entry. A missing slot yields device 0 and name "", which no
		/// entry built by `LoadCPU_ID` carries, so it matches nothing.
		/// </summary>
		public void UpdateUiWithLocalizedStrings()
		{
			LoadCPU_ID();
			UniformGridCpuId_Data.Children.Clear();

			noDev = usrDataSs?.usrDataA?.InforDEVICE ?? 0;
			noSen = usrDataSs?.usrDataA?.InforSENSOR ?? 0;
			txDev = usrDataSs?.usrDataA?.InforName ?? "";
			txNit = usrDataSs?.usrDataA?.Title ?? "";
			UpNickName();
			noDev = usrDataSs?.usrDataB?.InforDEVICE ?? 0;
			noSen = usrDataSs?.usrDataB?.InforSENSOR ?? 0;
			txDev = usrDataSs?.usrDataB?.InforName ?? "";
			txNit = usrDataSs?.usrDataB?.Title ?? "";
			UpNickName();
			noDev = usrDataSs?.usrDataC?.InforDEVICE ?? 0;
			noSen = usrDataSs?.usrDataC?.InforSENSOR ?? 0;
			txDev = usrDataSs?.usrDataC?.InforName ?? "";
			txNit = usrDataSs?.usrDataC?.Title ?? "";
			UpNickName();
			noDev = usrDataSs?.usrDataD?.InforDEVICE ?? 0;
			noSen = usrDataSs?.usrDataD?.InforSENSOR ?? 0;
			txDev = usrDataSs?.usrDataD?.InforName ?? "";
			txNit = usrDataSs?.usrDataD?.Title ?? "";
			UpNickName();

			// Buttons show `UiName`, not `UiText`, so nicknames do not change the button labels.
			foreach (Infor s in InformationUi_List)
			{
				SetInfor(s.UiName, s.No);
			}
		}
		/// <summary>
		/// Each reading is formatted to one decimal, e.g. 45.63 becomes "45.6"; the five sensor
		/// objects must be non-null.
		/// </summary>
		private void CpuValue()
		{
			CpuTem = cpuid.sENSORcpuTEM.Value.ToString("0.0");
			CpuUti = cpuid.sENSORcpuUTI.Value.ToString("0.0");
			CpuPow = cpuid.sENSORcpuPOW.Value.ToString("0.0");
			CpuClo = cpuid.sENSORcpuCLO.Value.ToString("0.0");
			CpuVol = cpuid.sENSORcpuVOL.Value.ToString("0.0");
		}
		/// <summary>
		/// Walks the GPU temperature count and indexes the utilization, clock and voltage lists
		/// with the same i, so those lists need at least as many items. Only indexes 0 to 2 are
		/// stored.
		/// </summary>
		private void GpuValue()
		{
			int i, x;
			x = cpuid.ListSensorGpuTEM.Count;
			for (i = 0; i < x; i++)
			{
				if (i == 0)
				{
					GpuTem1 = cpuid.ListSensorGpuTEM[i].Value.ToString("0.0");
					GpuUti1 = cpuid.ListSensorGpuUTI[i].Value.ToString("0.0");
					GpuClo1 = cpuid.ListSensorGpuCLO[i].Value.ToString("0.0");
					GpuVol1 = cpuid.ListSensorGpuVOL[i].Value.ToString("0.0");
				}
				if (i == 1)
				{
					GpuTem2 = cpuid.ListSensorGpuTEM[i].Value.ToString("0.0");
					GpuUti2 = cpuid.ListSensorGpuUTI[i].Value.ToString("0.0");
					GpuClo2 = cpuid.ListSensorGpuCLO[i].Value.ToString("0.0");
					GpuVol2 = cpuid.ListSensorGpuVOL[i].Value.ToString("0.0");
				}
				if (i == 2)
				{
					GpuTem3 = cpuid.ListSensorGpuTEM[i].Value.ToString("0.0");
					GpuUti3 = cpuid.ListSensorGpuUTI[i].Value.ToString("0.0");
					GpuClo3 = cpuid.ListSensorGpuCLO[i].Value.ToString("0.0");
					GpuVol3 = cpuid.ListSensorGpuVOL[i].Value.ToString("0.0");
				}
			}
		}
		private void MbValue()
		{
			MbTem = cpuid.sENSORmbTEM.Value.ToString("0.0");
			MbUti = cpuid.sENSORmbUTI.Value.ToString("0.0");
		}
		/// <summary>
		/// Fresh lists on each call, one temperature and one utilization string per drive, indexed
		/// from the temperature list's count.
		/// </summary>
		private void DriValue()
		{
			DriveTem = new List<string>();
			DriveUti = new List<string>();
			int i, x;
			x = cpuid.ListSensorDriveTEM.Count;
			for (i = 0; i < x; i++)
			{
				DriveTem.Add(cpuid.ListSensorDriveTEM[i].Value.ToString("0.0"));
				DriveUti.Add(cpuid.ListSensorDriveUTI[i].Value.ToString("0.0"));
			}
		}
		private void MemValue()
		{
			MemoryTem = new List<string>();
			int i, x;
			x = cpuid.ListSensorMemoryTEM.Count;
			for (i = 0; i < x; i++)
			{
				MemoryTem.Add(cpuid.ListSensorMemoryTEM[i].Value.ToString("0.0"));
			}
		}
		/// <summary>
		/// Format "0" rounds to a whole number, e.g. 1234.6 becomes "1235"; the PWM variant below
		/// does the same.
		/// </summary>
		private void _FanValue()
		{
			FanValue = new List<string>();
			int i, x;
			x = cpuid.ListSensorFan.Count;
			for (i = 0; i < x; i++)
			{
				FanValue.Add(cpuid.ListSensorFan[i].Value.ToString("0"));
			}
		}        
		private void _FanValuePWM()
		{
			FanValuePWM = new List<string>();
			int i, x;
			x = cpuid.ListSensorFanPWM.Count;
			for (i = 0; i < x; i++)
			{
				FanValuePWM.Add(cpuid.ListSensorFanPWM[i].Value.ToString("0"));
			}
		}
		private string FindName(UsrData usrData)
		{
			return usrData.Title;
		}
		/// <summary>
		/// Returns { value, unit }. The `Sensor` code picks the quantity and unit, and the `Device`
		/// code picks the source. A combination with no branch leaves both strings empty.
		/// </summary>
		private string[] FindData(UsrData usrData)
		{
			string FindData = "";
			string FindData2 = "";
			int Device = usrData.InforDEVICE;
			int Sensor = usrData.InforSENSOR;
			if (Sensor == 1)
			{
				FindData = "0";
				if (Device == 4) FindData = CpuVol;
				// For GPU devices the first GPU is the fallback, and later name checks override
				// it, so if two GPU names are equal the higher-numbered GPU wins.
				if (Device == 20)
				{
					FindData = GpuVol1;
					if (usrData.InforName.Equals(GpuName1)) FindData = GpuVol1;
					if (usrData.InforName.Equals(GpuName2)) FindData = GpuVol2;
					if (usrData.InforName.Equals(GpuName3)) FindData = GpuVol3;
				}
				FindData2 = "V";
			}
			// Power is read from the CPU whatever the device code is.
			if (Sensor == 11)
			{
				FindData = CpuPow;
				FindData2 = "W";
			}
			if (Sensor == 2)
			{
				if (Device == 400) FindData = MbTem;
				if (Device == 4) FindData = CpuTem;
				if (Device == 20)
				{
					FindData = GpuTem1;
					if (usrData.InforName.Equals(GpuName1)) FindData = GpuTem1;
					if (usrData.InforName.Equals(GpuName2)) FindData = GpuTem2;
					if (usrData.InforName.Equals(GpuName3)) FindData = GpuTem3;
				}
				if (Device == 10)
				{
					if (DriveTem.Count < 0)
					{
						FindData = "";
					}
					// A match on the drive name picks the value at the same index. Otherwise the
					// first drive's value is used.
					if (DriveTem.Count > 0)
					{
						FindData = DriveTem[0];
						int i = 0;
						foreach (string x in DriveName)
						{
							if (usrData.InforName.Equals(x) && i < DriveTem.Count)
							{
								FindData = DriveTem[i];
							}
							i++;
						}
					}
				}
				// Same index-matching rule as drives, using `MemoryName` against `MemoryTem`; the
				// last matching name wins.
				if (Device == 100)
				{
					if (MemoryTem.Count < 0)
					{
						FindData = "";
					}
					if (MemoryTem.Count > 0)
					{
						FindData = MemoryTem[0];
						int i = 0;
						foreach (string x in MemoryName)
						{
							if (usrData.InforName.Equals(x) && i < MemoryTem.Count)
							{
								FindData = MemoryTem[i];
							}
							i++;
						}
					}
				}
				FindData2 = "°C";
				if (winmain.Temperature == 2)
				{
					FindData2 = "°F";
					// Works on the Celsius text only and truncates toward zero after scaling, so
					// 45.6 °C becomes (int)82.08 + 32 = 114 °F. It throws a FormatException if
					// FindData is not numeric. An empty string from the branches above is left
					// as it is.
					if (FindData != "")
						FindData = ((int)(Convert.ToDouble(FindData) * 9 / 5) + 32).ToString();
				}
			}
			// Utilization follows the same device rules as temperature, but memory has no branch
			// here, and no Fahrenheit conversion applies.
			if (Sensor == 32)
			{
				if (Device == 400) FindData = MbUti;
				if (Device == 4) FindData = CpuUti;
				if (Device == 20)
				{
					FindData = GpuUti1;
					if (usrData.InforName.Equals(GpuName1)) FindData = GpuUti1;
					if (usrData.InforName.Equals(GpuName2)) FindData = GpuUti2;
					if (usrData.InforName.Equals(GpuName3)) FindData = GpuUti3;
				}
				if (Device == 10)
				{
					if (DriveUti.Count < 0)
					{
						FindData = "";
					}
					if (DriveUti.Count > 0)
					{
						FindData = DriveUti[0];
						int i = 0;
						foreach (string x in DriveName)
						{
							if (usrData.InforName.Equals(x) && i < DriveUti.Count)
							{
								FindData = DriveUti[i];
							}
							i++;
						}
					}
				}
				FindData2 = "%";
			}
			// Clock exists only for CPU and GPU devices; other device codes return an empty value
			// with the "MHz" unit.
			if (Sensor == 34)
			{
				if (Device == 4) FindData = CpuClo;
				if (Device == 20)
				{
					FindData = GpuClo1;
					if (usrData.InforName.Equals(GpuName1)) FindData = GpuClo1;
					if (usrData.InforName.Equals(GpuName2)) FindData = GpuClo2;
					if (usrData.InforName.Equals(GpuName3)) FindData = GpuClo3;
				}
				FindData2 = "MHz";
			}

			if (Sensor == 4)
			{
				// `i` counts positions in `FanName` and indexes `FanValue`, falling back to the
				// first fan when no name matches; if names repeat, the last match wins.
				if (Device == 1)
				{
					int i = 0;
					if (FanValue.Count > 0)
					{
						FindData = FanValue[0];

						foreach (string x in FanName)
						{
							if (usrData.InforName.Equals(x))
							{
								FindData = FanValue[i];
							}
							i++;
						}
					}
					FindData2 = "RPM";
				}
				else if (Device == 2)
				{
					int i = 0;
					if (FanValuePWM.Count > 0)
					{
						FindData = FanValuePWM[0];

						foreach (string x in FanNamePWM)
						{
							if (usrData.InforName.Equals(x))
							{
								FindData = FanValuePWM[i];
							}
							i++;
						}
					}
					FindData2 = "%";
				}
			}
			return new string[] { FindData, FindData2 };
		}
		/// <summary>
		/// Allocates a transparent bitmap at LCD size and draws the blocks for themes 1 to 4; any
		/// other theme returns before anything is shown or forwarded.
		/// </summary>
		private void SetApi()
		{
			Bitmap overlayBmp = new Bitmap(nLCDDisplayWidth, nLCDDisplayHeight);

			using (Graphics g = System.Drawing.Graphics.FromImage(overlayBmp))
			{
				g.Clear(System.Drawing.Color.Transparent);
				switch (DataTheme_No)
				{
					case 1:
						SetCAN_Horizontal(g, 1);
						break;
					case 2:
						SetCAN_Horizontal(g, 2);
						break;
					case 3:
						SetCAN_Horizontal(g, 3);
						break;
					case 4:
						SetCAN_Horizontal(g, 4);
						break;
					default:
						return;
				}
				// Only runs when both `_messenger` and `osdTimer` exist. The bitmap is PNG-encoded
				// for the WPF preview first.
				if (_messenger != null && osdTimer != null)
				{
					try
					{
						using (MemoryStream ms = new MemoryStream())
						{
							overlayBmp.Save(ms, ImageFormat.Png);
							overlayImage.Source = GACommonMedia.GetImageFromByteArray(ms.ToArray());
							Bitmap snapshot = null;
							try
							{
								// `snapshot` is the same object as `overlayBmp`, so the finally
								// block disposes the overlay bitmap itself.
								// `ProcessOSD_NewFrame_WithOwnership` is given a separate clone,
								// so it is unaffected by that dispose.
								snapshot = overlayBmp;
								UpdateOsdSnapshot(snapshot);
								// A frame is forwarded only when neither video nor image streaming
								// is active.
								if (!bStreamVideo && !bStreamImage)
								{
									ProcessOSD_NewFrame_WithOwnership((System.Drawing.Bitmap)snapshot.Clone());
								}
							}
							finally
							{
								snapshot?.Dispose();
							}
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("An error occurred: " + ex.Message);
					}
				}
			}
		}
		/// <summary>
		/// Runs synchronously on the UI thread through the dispatcher and uses a fully opaque
		/// colour. Empty text collapses the block so it takes no layout space, and a null string
		/// throws at `Length`.
		/// </summary>
		private void SetTextBlock(System.Windows.Controls.TextBlock T1t, string T1s, byte R, byte G, byte B)
		{
			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				T1t.Text = T1s;
				T1t.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, R, G, B));
				if (T1s.Length == 0)
					T1t.Visibility = System.Windows.Visibility.Collapsed;
				else
					T1t.Visibility = System.Windows.Visibility.Visible;
			});
		}
		void DrawBlock(Graphics g, DataBlock blk, int x, int y, int w, int h)
		{
			DrawTextBlock(g, x, y, w, h, blk.Title, blk.Data, blk.Unit, blk.TitleSize, blk.DataSize, blk.UnitSize, blk.Color);
		}
		/// <summary>
		/// Sizes are converted as size / 96 × 80 / `scale`, e.g. 24 with `scale` 1 gives 20 pt. The
		/// title is centred on `cx`, and data plus unit are centred as one pair with an 8 px gap.
		/// The unit is centred vertically against the data line, and both branches currently
		/// compute the same positions. For example, with w = 200, data width 60 and unit width 30,
		/// totalW is 98, data starts at x + 51 and the unit at x + 119.
		/// </summary>
		void DrawTextBlock(Graphics g, int x, int y, int w, int h, string title, string data, string unit, double fTitle, double fData, double fUnit, System.Drawing.Color color, bool isVertical = false)
		{
			float titlePt = (float)(fTitle / 96.0 * 80 / scale);
			float dataPt = (float)(fData / 96.0 * 80 / scale);
			float unitPt = (float)(fUnit / 96.0 * 80 / scale);
			using (Font titleFont = new Font("Poppins", titlePt, System.Drawing.FontStyle.Bold))
			using (Font dataFont = new Font("Poppins", dataPt, System.Drawing.FontStyle.Bold))
			using (Font unitFont = new Font("Poppins", unitPt, System.Drawing.FontStyle.Bold))
			using (SolidBrush brush = new SolidBrush(color))
			{
				SizeF sizeTitle = g.MeasureString(title, titleFont);
				SizeF sizeData = g.MeasureString(data, dataFont);
				SizeF sizeUnit = g.MeasureString(unit, unitFont);
				float cx = x + w / 2f;

				if (isVertical)
				{
					float gapTitle = 8f;
					float lineHeight = Math.Max(sizeData.Height, sizeUnit.Height);
					float totalHeight = sizeTitle.Height + gapTitle + lineHeight;
					// Centres the title line plus data line vertically in the block. If the text
					// is taller than h, titleY goes above y.
					float titleY = y + (h - totalHeight) / 2f;
					float dataY = titleY + sizeTitle.Height + gapTitle;
					float unitY = dataY + (sizeData.Height - sizeUnit.Height) / 2f;
					float gapData = 8f;
					float totalW = sizeData.Width + sizeUnit.Width + gapData;
					float startX = x + (w - totalW) / 2f;
					float unitX = startX + sizeData.Width + gapData;
					g.DrawString(title, titleFont, brush, cx - sizeTitle.Width / 2f, titleY);
					g.DrawString(data, dataFont, brush, startX, dataY);
					g.DrawString(unit, unitFont, brush, unitX, unitY);
				}
				else
				{
					float gapTitle = 8f;
					float totalHeight = sizeTitle.Height + gapTitle + Math.Max(sizeData.Height, sizeUnit.Height);
					float titleY = y + (h - totalHeight) / 2f;
					float dataY = titleY + sizeTitle.Height + gapTitle;
					float unitY = dataY + (sizeData.Height - sizeUnit.Height) / 2f;
					float gapData = 8f;
					float totalW = sizeData.Width + sizeUnit.Width + gapData;
					float startX = x + (w - totalW) / 2f;
					float unitX = startX + sizeData.Width + gapData;
					g.DrawString(title, titleFont, brush, cx - sizeTitle.Width / 2f, titleY);
					g.DrawString(data, dataFont, brush, startX, dataY);
					g.DrawString(unit, unitFont, brush, unitX, unitY);
				}
			}
		}
        /// <summary>
        /// Clamps the count to 1 to 4, so 0 gives one block and 7 gives four. Gaps are a fortieth
        /// of each side with integer division. On a 480 × 480 LCD the gap is 12. Two blocks are 234
        /// × 432 at y 24 with x 0 and 246, three are 152 wide at x 0, 164 and 328, and four form a
        /// 2 × 2 grid of 234 × 234 with the second row at y 246.
        /// </summary>
        LcdRect[] CalcRects_Horizontal(int blockCount)
        {
            blockCount = Math.Max(1, Math.Min(4, blockCount));
            int w = nLCDDisplayWidth;
            int h = nLCDDisplayHeight;
            int gap = w / 40;
            int gapH = h / 40;

            var rects = new LcdRect[blockCount];

            if (blockCount == 1)
            {
                int bw = (int)(w * 0.70);   // 70% 畫面寬
                int bh = (int)(h * 0.70);   // 70% 畫面高
                // A single block is 70 % of each side and centred, e.g. 336 × 336 at (72, 72) on
                // 480 × 480.
                rects[0] = new LcdRect
                {
                    X = (w - bw) / 2,
                    Y = (h - bh) / 2,
                    Width = bw,
                    Height = bh
                };
            }
            else if (blockCount == 2)
            {
                int blockW = (w - gap) / 2;
                int blockH = (int)(h * 0.9);
                int y = (h - blockH) / 2;

                rects[0] = new LcdRect { X = 0, Y = y, Width = blockW, Height = blockH };
                rects[1] = new LcdRect { X = blockW + gap, Y = y, Width = blockW, Height = blockH };
            }
            else if (blockCount == 3)
            {
                int blockW = (w - 2 * gap) / 3;
                int blockH = (int)(h * 0.9);
                int y = (h - blockH) / 2;

                for (int i = 0; i < 3; i++)
                {
                    rects[i] = new LcdRect
                    {
                        X = i * (blockW + gap),
                        Y = y,
                        Width = blockW,
                        Height = blockH
                    };
                }
            }
            else // blockCount == 4
            {
                int blockW = (w - gap) / 2;
                int blockH = (h - gapH) / 2;

                rects[0] = new LcdRect { X = 0, Y = 0, Width = blockW, Height = blockH };
                rects[1] = new LcdRect { X = blockW + gap, Y = 0, Width = blockW, Height = blockH };
                rects[2] = new LcdRect { X = 0, Y = blockH + gapH, Width = blockW, Height = blockH };
                rects[3] = new LcdRect { X = blockW + gap, Y = blockH + gapH, Width = blockW, Height = blockH };
            }

            return rects;
        }
        /// <summary>
        /// Scales an LCD pixel rectangle to the preview canvas, each axis on its own. Uses
        /// `canvas.Width` and `canvas.Height`, which must be set explicitly because an unset WPF
        /// `Width` is NaN. Example: LCD 480 and canvas 240 give scale 0.5, so X 246 maps to 123.
        /// </summary>
        void PlaceOnPreviewCanvas(System.Windows.FrameworkElement fe, LcdRect r)
        {
            if (fe == null)
                return;

            // 預覽區實際大小
            double previewW = canvas.Width;
            double previewH = canvas.Height;

            // LCD 原始 pixel 大小
            double lcdW = nLCDDisplayWidth;
            double lcdH = nLCDDisplayHeight;

            // 計算預覽縮放比例
            double scaleX = previewW / lcdW;
            double scaleY = previewH / lcdH;

            // 轉換方塊位置與大小
            double x = r.X * scaleX;
            double y = r.Y * scaleY;
            double w = r.Width * scaleX;
            double h = r.Height * scaleY;

            // 設定元件顯示大小
            fe.Width = w;
            fe.Height = h;

            // 設定在 Canvas 上的絕對位置
            Canvas.SetLeft(fe, x);
            Canvas.SetTop(fe, y);
        }
        /// <summary>
        /// Forces a layout pass so `ActualWidth` and `ActualHeight` are current, then unions the
        /// bounds of visible, non-empty contents in the block's coordinates. It adds 16 px of
        /// padding on each side and never goes below `MinWidth` or `MinHeight`.
        /// `TransformToAncestor` throws if an element is not inside `block`.
        /// </summary>
        void AutoFitBlock(System.Windows.Controls.Grid block, bool resizeHeight, params System.Windows.FrameworkElement[] contents)
        {
            if (block == null || contents == null || contents.Length == 0)
                return;

            // 更新自己的 layout，確保 Grid 可用尺寸正確
            block.UpdateLayout();

            // 先更新所有內容的 layout
            foreach (var e in contents)
                e?.UpdateLayout();

            // 計算所有內容“目前顯示”的最大寬高
            System.Windows.Rect totalBounds = System.Windows.Rect.Empty;

            foreach (var fe in contents)
            {
                if (fe == null || !fe.IsVisible || fe.ActualWidth <= 0 || fe.ActualHeight <= 0)
                    continue;

                // 把 fe 在自己座標系中的矩形轉換到 Grid (block) 的座標系
                var rect = fe.TransformToAncestor(block)
                             .TransformBounds(new System.Windows.Rect(0, 0, fe.ActualWidth, fe.ActualHeight));

                if (totalBounds == System.Windows.Rect.Empty)
                    totalBounds = rect;
                else
                    totalBounds.Union(rect);
            }

            // If every content is hidden or has zero size, the block keeps its current size.
            if (totalBounds == System.Windows.Rect.Empty)
                return;

            // 加一些 padding（左右各 16，上下各 16）
            double neededWidth = totalBounds.Width + 32;
            double neededHeight = totalBounds.Height + 32;

            // 套用到 Grid：最小不低於自己的 MinWidth / MinHeight
            block.Width = Math.Max(block.MinWidth, neededWidth);

            if (resizeHeight)
            {
                block.Height = Math.Max(block.MinHeight, neededHeight);
            }
        }
        /// <summary>
        /// Hidden and collapsed blocks both count as height 0.
        /// </summary>
        private double GetHeightIfVisible(Grid g)
        {
            if (g == null) return 0;
            if (g.Visibility != System.Windows.Visibility.Visible) return 0;
            return g.ActualHeight;
        }
        /// <summary>
        /// Fits each of the four blocks to its text, then gives every visible block the tallest
        /// visible height so the row lines up. If none is visible, the fitted sizes stay as they
        /// are.
        /// </summary>
        private void AutoFitAllBlocks()
        {
            AutoFitBlock(
                B1_Data1_4A,
                resizeHeight: true,
                Data1_4ATexTitle, Data1_4ATexData, Data1_4ATexDataUnit);

            AutoFitBlock(
                B1_Data1_4B,
                resizeHeight: true,
                Data1_4BTexTitle, Data1_4BTexData, Data1_4BTexDataUnit);

            AutoFitBlock(
                B1_Data1_4C,
                resizeHeight: true,
                Data1_4CTexTitle, Data1_4CTexData, Data1_4CTexDataUnit);

            AutoFitBlock(
                B1_Data1_4D,
                resizeHeight: true,
                Data1_4DTexTitle, Data1_4DTexData, Data1_4DTexDataUnit);

            double maxH = 0;

            maxH = Math.Max(maxH, GetHeightIfVisible(B1_Data1_4A));
            maxH = Math.Max(maxH, GetHeightIfVisible(B1_Data1_4B));
            maxH = Math.Max(maxH, GetHeightIfVisible(B1_Data1_4C));
            maxH = Math.Max(maxH, GetHeightIfVisible(B1_Data1_4D));

            if (maxH <= 0) return;

            // 統一高度
            if (B1_Data1_4A.Visibility == System.Windows.Visibility.Visible)
                B1_Data1_4A.Height = maxH;

            if (B1_Data1_4B.Visibility == System.Windows.Visibility.Visible)
                B1_Data1_4B.Height = maxH;

            if (B1_Data1_4C.Visibility == System.Windows.Visibility.Visible)
                B1_Data1_4C.Height = maxH;

            if (B1_Data1_4D.Visibility == System.Windows.Visibility.Visible)
                B1_Data1_4D.Height = maxH;
        }
    }
}
