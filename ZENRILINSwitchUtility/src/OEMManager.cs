/*
 * Holds the fixed branding data for each OEM build: names, icon paths, executable names, schtasks
 * argument strings and the registry path for settings. OEMRegistry defines four OEMInfo instances
 * and lists them in All. OEMManager.Current is the one process-wide selection, set by SetCurrent
 * in App.OnStartup and then read by MainWindow, ClassRegeditRun and Log, so it must be set before
 * any of them runs.
 */
using System.Collections.Generic;

namespace ZENRILIN_Switch_Utility
{
    public class OEMManager
    {
        /// <summary>
        /// null until SetCurrent is called; the setter is private, so SetCurrent is the only way to
        /// change it.
        /// </summary>
        public static OEMInfo Current { get; private set; }

        public static void SetCurrent(OEMInfo oem)
        {
            // Stores the reference itself, so Current and the OEMRegistry entry are the same
            // object, and because OEMInfo setters are public, changing a property through one
            // changes the other.
            Current = oem;
        }


        public class OEMInfo
        {
            public int OEM_ID { get; set; }
            public string APP_LOGOSourcePath1 { get; set; }
            public string APP_LOGOSourcePath2 { get; set; }
            public string APP_NAME { get; set; }
            /// <summary>
            /// Exact window title that MainWindow looks up with FindWindow; each entry ends with a
            /// space.
            /// </summary>
            public string APP_WINDOWSNAME { get; set; }
            public string APP_EXEC { get; set; }

            /// <summary>
            /// Also the value name read under StartupApproved\Run and the title given to
            /// MainWindow.
            /// </summary>
            public string SWITCH_NAME { get; set; }
            public string SWITCH_EXEC { get; set; }

            /// <summary>
            /// A complete command line that starts with schtasks.exe and runs the task named after
            /// the switch utility.
            /// </summary>
            public string SCH_CREATE_PARA { get; set; }
            /// <summary>
            /// Holds only the arguments after the executable, unlike SCH_CREATE_PARA, which
            /// includes schtasks.exe itself.
            /// </summary>
            public string SCH_DELTE_PARA { get; set; }

            /// <summary>
            /// Path under HKEY_CURRENT_USER that MainWindow passes to the
            /// GACommonRegSettingsManager constructor.
            /// </summary>
            public string GACommonRegSettingsManager { get; set; }
        }
        public static class OEMRegistry
        {
            /// <summary>
            /// The entry App.OnStartup selects; OEM_ID runs from 0 here to 3 for MIC.
            /// </summary>
            public static readonly OEMInfo GA = new OEMInfo
            {

                OEM_ID = 0,
                APP_LOGOSourcePath1 = "pack://application:,,,/Img/sellanor_logo.ico",
                APP_LOGOSourcePath2 = "pack://application:,,,/Img/sellanor_logo.ico",
                APP_NAME = "ZENRILIN CAST",
                APP_WINDOWSNAME = "ZENRILIN CAST ",
                APP_EXEC = "ZENRILIN CAST.exe",

                SWITCH_NAME = "ZENRILIN Switch Utility",
                SWITCH_EXEC = "ZENRILIN Switch Utility.exe",

                SCH_CREATE_PARA = "schtasks.exe /RUN /TN \"ZENRILIN Switch Utility\"",
                SCH_DELTE_PARA = "/Delete /TN \"ZENRILIN Switch Utility\" /F",

                GACommonRegSettingsManager = "Software\\SELLANOR\\SWITCH_UTILITY"
            };

            public static readonly OEMInfo KK = new OEMInfo
            {

                OEM_ID = 1,
                APP_LOGOSourcePath1 = "pack://application:,,,/Img/KK_Logo_256x256.ico",
                APP_LOGOSourcePath2 = "pack://application:,,,/Img/KK_Logo_256x256.ico",
                APP_NAME = "KK",
                APP_WINDOWSNAME = "KK ",
                APP_EXEC = "KK.exe",

                SWITCH_NAME = "KK Switch Utility",
                SWITCH_EXEC = "KK Switch Utility.exe",

                SCH_CREATE_PARA = "schtasks.exe /RUN /TN \"KK Switch Utility\"",
                SCH_DELTE_PARA = "/Delete /TN \"KK Switch Utility\" /F",

                GACommonRegSettingsManager = "Software\\KK\\SWITCH_UTILITY"
            };

            public static readonly OEMInfo AI = new OEMInfo
            {

                OEM_ID = 2,
                APP_LOGOSourcePath1 = "pack://application:,,,/Img/AI_Logo_256x256 - W.ico",
                APP_LOGOSourcePath2 = "pack://application:,,,/Img/AI_Logo_256x256.ico",
                APP_NAME = "AI",
                APP_WINDOWSNAME = "AI ",
                APP_EXEC = "AI.exe",

                SWITCH_NAME = "AI Switch Utility",
                SWITCH_EXEC = "AI Switch Utility.exe",

                SCH_CREATE_PARA = "schtasks.exe /RUN /TN \"AI Switch Utility\"",
                SCH_DELTE_PARA = "/Delete /TN \"AI Switch Utility\" /F",

                GACommonRegSettingsManager = "Software\\AI\\SWITCH_UTILITY"
            };

            /// <summary>
            /// For this entry APP_NAME and APP_WINDOWSNAME differ beyond the trailing space, so the
            /// log folder and the searched window title use different names.
            /// </summary>
            public static readonly OEMInfo MIC = new OEMInfo
            {

                OEM_ID = 3,
                APP_LOGOSourcePath1 = "pack://application:,,,/Img/MIC_Logo_256x256.ico",
                APP_LOGOSourcePath2 = "pack://application:,,,/Img/MIC_Logo_256x256.ico",
                APP_NAME = "ICEROCK COOLER",
                APP_WINDOWSNAME = "MIC ",
                APP_EXEC = "ICEROCK COOLER.exe",

                SWITCH_NAME = "ICEROCK COOLER Switch Utility",
                SWITCH_EXEC = "ICEROCK COOLER Switch Utility.exe",

                SCH_CREATE_PARA = "schtasks.exe /RUN /TN \"ICEROCK COOLER Switch Utility\"",
                SCH_DELTE_PARA = "/Delete /TN \"ICEROCK COOLER Switch Utility\" /F",

                GACommonRegSettingsManager = "Software\\MIC\\SWITCH_UTILITY"
            };

            /// <summary>
            /// 唯一权威机型表（后续新增 OEM 只在这里加）
            /// </summary>
            public static IReadOnlyList<OEMInfo> All => new[]
            {
                GA,KK, AI, MIC
            };
        }
    }
}
