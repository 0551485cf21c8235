/*
 * HIDB533 talks to a USB HID device through HidTool by sending 9-byte feature reports. For each
 * report, SCE computes the last byte, and then ITSetGet_Feature sends the report and returns the
 * reply. The constructor installs a HidTransport64X, calls Create_AD, stores the main-window hook
 * and loads the user settings from User.uo, writing defaults if none can be read. HookCpuIdUp logs
 * CPUID start-up once and picks up the shared CPUID object. StopThread clears the run flag, sends
 * zeroed fan and pump commands, closes the device and reports "B533" with 0 to the hook.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using GallaRo;

namespace SELLANOR.Page.ChioneVA
{
    public class HIDB533 : HidTool
    {
        /// <summary>
        /// Stays null until HookCpuIdUp fetches it from Application.Current.Properties["cpuid"].
        /// </summary>
        public CPUID? cpuid;

        public int CpuidInit;

        private Thread? ThreadFan;

        private List<CPUID.SENSOR>? FanRPM;

        private List<CPUID.SENSOR>? FanPWM;

        private CPUID.SENSOR? sENSORcpuTEM;

        private List<CPUID.SENSOR>? sENSORgpuTEM;

        private int MenuFanTotal;

        private int MenuFan;

        private int MenuPump;

        public int ChangeMode;

        private IniFile? ini;

        private string? iniPath;

        private string? iniFolderPath;

        private int CpuDelay = 100;

        private Main? winmain;

        private User user = new User();

        public bool FanSpeedLightOnOf;

        public bool PumpSpeedLightOnOf;

        public string RpmSensorName;

        public int InvokeV;

        public int InvokePump;

        public int FanSpeedDisplaySwitchImg_InitC;

        public int PumpSpeedDisplaySwitchImg_InitC;

        public int VaRpmSwitchImg_InitCC;

        private int userDisplayVal;

        /// <summary>
        /// Changes from 0 to 1 on the first HookCpuIdUp call, so the start-up message is written
        /// once.
        /// </summary>
        private int nCPUIDStartSuccess;

        public nint Pro1_IntPtr = IntPtr.Zero;

        private int FwH;

        private int FwL;

        public int VaTemperature_Int;

        public int VaTempDot;

        private byte StnLightOnOf_Fan = 1;

        private byte StnLightOnOf_Pum = 1;

        private byte StnLightOnOf_Whi = 1;

        private byte StnLightOnOf_Blu = 1;

        private byte StnLightOnOf_Lig = 1;

        private int lastFanSpeedF = -1;


        /// <summary>
        /// StopThread sets this to false; no code in this class sets it to true.
        /// </summary>
        private bool bRunThread;


        private List<User.Control> Lc = new List<User.Control>();

        public bool Pro1_Bool;

        public FileStream Pro1_FileStream;


        public HIDB533()
        {
        }

        public HIDB533(string FileName, HidTool.HookHidToMain hookHidToMain)
        {
            SetITransport(new HidTool.HidTransport64X(7040, 46387, "", 64));
            Create_AD(FileName);
            this.hookHidToMain = hookHidToMain;
            // Fills user.c, whose FanSpeedSwich and PumpSpeedSwich flags StopThread later reads.
            FileReadUser();
            if (winmain == null)
            {
                // If the "winmain" entry holds null, the cast gives null and winmain stays null.
                winmain = (Main)Application.Current.Properties["winmain"];
            }
        }

        public void HookCpuIdUp(int h)
        {
            if (nCPUIDStartSuccess == 0)
            {
                nCPUIDStartSuccess = 1;
                Console.WriteLine(OEMManager.Current.APP_NAME + ": CPUID Start Success(B533)");
                Log.Info(OEMManager.Current.APP_NAME + ": CPUID Start Success(B533)");
            }

            if (cpuid == null)
            {
                // Fetched only while unset, so later calls keep the object that was already
                // assigned.
                cpuid = (CPUID)Application.Current.Properties["cpuid"];
            }
        }

        public void StopThread()
        {
            bRunThread = false;
            // Byte 1 holds command 97 (0x61) and bytes 2 to 7 are zero; USB_61H overwrites byte 8
            // with the SCE result.
            byte[] AL_buffer = new byte[9] { 0, 97, 0, 0, 0, 0, 0, 0, 0 };
            USB_61H(AL_buffer);
            // The 0x61 report goes out once regardless, and a second time when the fan speed
            // switch is off.
            if (user.c.FanSpeedSwich == false)
            {
                USB_61H(AL_buffer);
            }

            // The pump report (98, 0x62) is sent only when the pump speed switch is off.
            AL_buffer = new byte[9] { 0, 98, 0, 0, 0, 0, 0, 0, 0 };
            if (user.c.PumpSpeedSwich == false)
            {
                USB_62H(AL_buffer);
            }

            // The device is closed before the hook is told that "B533" has stopped.
            Close();
            hookHidToMain.Invoke("B533", 0);
        }

        /// <summary>
        /// USB_60H to USB_63H have identical bodies, so the command sent is whatever the caller put
        /// in byte 1. The array must have at least 9 elements and is changed in place at index 8.
        /// If Create fails, an empty array is returned and nothing is sent.
        /// </summary>
        public byte[] USB_61H(byte[] Ef_setArray)
        {
            if (!Create())
            {
                return new byte[0];
            }

            Ef_setArray[8] = SCE(Ef_setArray);
            return ITSetGet_Feature(Ef_setArray, isSend: true);
        }

        public byte[] USB_60H(byte[] Ef_setArray)
        {
            if (!Create())
            {
                return new byte[0];
            }

            Ef_setArray[8] = SCE(Ef_setArray);
            return ITSetGet_Feature(Ef_setArray, isSend: true);
        }

        public byte[] USB_62H(byte[] Ef_setArray)
        {
            if (!Create())
            {
                return new byte[0];
            }

            Ef_setArray[8] = SCE(Ef_setArray);
            return ITSetGet_Feature(Ef_setArray, isSend: true);
        }

        public byte[] USB_63H(byte[] Ef_setArray)
        {
            if (!Create())
            {
                return new byte[0];
            }

            Ef_setArray[8] = SCE(Ef_setArray);
            return ITSetGet_Feature(Ef_setArray, isSend: true);
        }

        public byte[] USB_30H()
        {
            if (!Create())
            {
                return new byte[0];
            }

            // Command 48 (0x30) with byte 8 fixed at 207 instead of being computed by SCE.
            byte[] AL_buffer = new byte[9] { 0, 48, 0, 0, 0, 0, 0, 0, 207 };
            return ITSetGet_Feature(AL_buffer, isSend: true);
        }

        public void FileReadUser()
        {
            Lc = new List<User.Control>();
            string filePath = Path.Combine(AppLocalPaths.ConfigFolder, "User.uo");

            User.Control? control = this.FileRead<User.Control>(filePath);
            // A null result leads to defaults: display and temperature 0, fan at 1800 RPM and pump
            // at 2300 RPM with both switches on.
            if (control == null)
            {
                User.Control control2 = new User.Control();
                control2.Display = 0;
                control2.Temp = 0;
                control2.Scale = true;
                control2.FanSpeedSwich = true;
                control2.FanSpeedRPM = 1800;
                control2.FanSpeedName = "";
                control2.PumpSpeedSwich = true;
                control2.PumpSpeedRPM = 2300;
                control2.PumpSpeedName = "";
                user.c = control2;
                // Lc is refilled with the settings only on this default path; otherwise it stays
                // the empty list created above.
                Lc = new List<User.Control> { user.c };
                // The defaults are saved so that the next start-up finds them in User.uo.
                FileWriteUser();
            }
            else
            {
                user.c = control;
            }
        }

        public bool FileWriteUser()
        {
            string filePath = Path.Combine(AppLocalPaths.ConfigFolder, "User.uo");
            // Returns FileWrite's success flag for user.c at the same path FileReadUser reads.
            return this.FileWrite<User.Control>(filePath, user.c);
        }
    }
}
