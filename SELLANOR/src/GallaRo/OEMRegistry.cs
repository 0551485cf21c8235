/*
 * Per-OEM branding and device tables. OEMInfo bundles an app's display and window names, icon
 * resource paths, update-check addresses, and its companion switch utility. It also holds the
 * schtasks.exe argument strings for that utility's task, plus the COM and HID PIDs it supports.
 * OEMRegistry exposes four fixed instances and All, which OEMAggregator walks and from which one
 * is passed to OEMManager.SetCurrent. PIDs are bare four-character hex strings; USBHelper turns
 * them into full VID/PID strings.
 */
using System;
using System.Collections.Generic;

namespace GallaRo
{
    public class OEMInfo
    {
        /// <summary>
        /// Matches the instance's position in OEMRegistry.All, 0 to 3.
        /// </summary>
        public int OEM_ID { get; set; }
        public string APP_LOGOSourcePath1 { get; set; }
        public string APP_LOGOSourcePath2 { get; set; }
        public string APP_NAME { get; set; }
        /// <summary>
        /// Every instance below sets this to APP_NAME followed by one space.
        /// </summary>
        public string APP_WINDOWSNAME { get; set; }
        public string APP_EXEC { get; set; }
        public string APP_UPDATE_CHECK { get; set; }
        public string APP_UPDATE_URL { get; set; }

        public string SWITCH_NAME { get; set; }
        public string SWITCH_EXEC { get; set; }

        /// <summary>
        /// Run with SCH_CREATE_PARA or SCH_DELTE_PARA as its arguments.
        /// </summary>
        public string SCH_EXEC { get; set; }
        /// <summary>
        /// In every instance below this holds /RUN arguments naming the switch utility's task.
        /// </summary>
        public string SCH_CREATE_PARA { get; set; }
        public string SCH_DELTE_PARA { get; set; }
        /// <summary>
        /// PIDs reached over COM; OEMManager treats a null list as empty.
        /// </summary>
        public IReadOnlyList<string> ComPids { get; set; }  // ["B53D","B540"...]
        /// <summary>
        /// PIDs reached over HID; matched case-insensitively by OEMManager.
        /// </summary>
        public IReadOnlyList<string> HidPids { get; set; }  // ["B534","B53A"...]
    }

    public static class OEMRegistry
    {
        /// <summary>
        /// Broadest table; its COM list includes 0111, which USBHelper maps to a different VID than
        /// the rest. B550, B551 and B53C also appear under other OEMs.
        /// </summary>
        public static readonly OEMInfo GA = new OEMInfo
        {
            OEM_ID = 0,
            APP_LOGOSourcePath1 = @"pack://application:,,,/Img/sellanor_logo.ico",
            APP_LOGOSourcePath2 = @"pack://application:,,,/Img/sellanor_logo.ico",
            APP_NAME = "ZENRILIN CAST",
            APP_WINDOWSNAME = "ZENRILIN CAST ",
            APP_EXEC = "ZENRILIN CAST.exe",
            APP_UPDATE_CHECK = @"https://www.vendor.example/Software/SellaNor/Version.php",
            APP_UPDATE_URL = @"https://www.vendor.example/Software/SellaNor/SellaNor.php",
            SWITCH_NAME = "ZENRILIN Switch Utility",
            SWITCH_EXEC = "ZENRILIN Switch Utility.exe",
            SCH_EXEC = "schtasks.exe",
            SCH_CREATE_PARA = @"/RUN /TN ""ZENRILIN Switch Utility""",
            SCH_DELTE_PARA = @"/Delete /TN ""ZENRILIN Switch Utility"" /F",
            ComPids = new[] { "B53D", "B53B", "B540", "B547", "0111", "B548", "B54B", "B54C", "B54F", "B54E", "B550", "B551" },
            HidPids = new[] { "B534", "B53A", "B538", "B53C", "B541", "B542", "B533", "B54D" }
        };

        /// <summary>
        /// Supports only B550, which is also in GA's COM list, so both OEMs accept that device.
        /// </summary>
        public static readonly OEMInfo DRAVOLIN = new OEMInfo
        {
            OEM_ID = 1,
            APP_LOGOSourcePath1 = @"pack://application:,,,/Img/KK_Logo_256x256.ico",
            APP_LOGOSourcePath2 = @"pack://application:,,,/Img/KK_Logo_256x256.ico",
            APP_NAME = "DRAVOLIN",
            APP_WINDOWSNAME = "DRAVOLIN ",
            APP_EXEC = "DRAVOLIN.exe",
            APP_UPDATE_CHECK = @"https://www.vendor.example/Software/SellaNor/Oem/DRAVOLIN/Version.php",
            APP_UPDATE_URL = @"https://www.vendor.example/Software/SellaNor/Oem/DRAVOLIN/Kk.php",
            SWITCH_NAME = "DRAVOLIN Switch Utility",
            SWITCH_EXEC = "DRAVOLIN Switch Utility.exe",
            SCH_EXEC = "schtasks.exe",
            SCH_CREATE_PARA = @"/RUN /TN ""DRAVOLIN Switch Utility""",
            SCH_DELTE_PARA = @"/Delete /TN ""DRAVOLIN Switch Utility"" /F",
            ComPids = new[] { "B550" },
            HidPids = Array.Empty<string>()
        };

        /// <summary>
        /// Uses two different icon files, unlike the other instances; supports only B551, shared
        /// with GA.
        /// </summary>
        public static readonly OEMInfo AI = new OEMInfo
        {
            OEM_ID = 2,
            APP_LOGOSourcePath1 = @"pack://application:,,,/Img/AI_Logo_256x256 - W.ico",
            APP_LOGOSourcePath2 = @"pack://application:,,,/Img/AI_Logo_256x256.ico",
            APP_NAME = "AI",
            APP_WINDOWSNAME = "AI ",
            APP_EXEC = "AI.exe",
            APP_UPDATE_CHECK = @"https://www.vendor.example/Software/SellaNor/Oem/AI/Version.php",
            APP_UPDATE_URL = @"https://www.vendor.example/Software/SellaNor/Oem/AI/Ai.php",
            SWITCH_NAME = "AI Switch Utility",
            SWITCH_EXEC = "AI Switch Utility.exe",
            SCH_EXEC = "schtasks.exe",
            SCH_CREATE_PARA = @"/RUN /TN ""AI Switch Utility""",
            SCH_DELTE_PARA = @"/Delete /TN ""AI Switch Utility"" /F",
            ComPids = new[] { "B551" },
            HidPids = Array.Empty<string>()
        };

        /// <summary>
        /// HID only; its single PID B53C is also in GA's HID list.
        /// </summary>
        public static readonly OEMInfo MIC = new OEMInfo
        {
            OEM_ID = 3,
            APP_LOGOSourcePath1 = @"pack://application:,,,/Img/MIC_Logo_256x256.ico",
            APP_LOGOSourcePath2 = @"pack://application:,,,/Img/MIC_Logo_256x256.ico",
            APP_NAME = "ICEROCK COOLER",
            APP_WINDOWSNAME = "ICEROCK COOLER ",
            APP_EXEC = "ICEROCK COOLER.exe",
            APP_UPDATE_CHECK = @"https://www.vendor.example/Software/SellaNor/Oem/MIC/Version.php",
            APP_UPDATE_URL = @"https://www.vendor.example/Software/SellaNor/Oem/MIC/MIC.php",
            SWITCH_NAME = "ICEROCK COOLER Switch Utility",
            SWITCH_EXEC = "ICEROCK COOLER Switch Utility.exe",
            SCH_EXEC = "schtasks.exe",
            SCH_CREATE_PARA = @"/RUN /TN ""ICEROCK COOLER Switch Utility""",
            SCH_DELTE_PARA = @"/Delete /TN ""ICEROCK COOLER Switch Utility"" /F",
            ComPids = Array.Empty<string>(),
            HidPids = new[] { "B53C" }
        };

        /// <summary>
        /// Builds a new array on each access, ordered by OEM_ID.
        /// </summary>
        public static IReadOnlyList<OEMInfo> All => new[] { GA, DRAVOLIN, AI, MIC };
    }
}
