using System;
using System.Diagnostics;
using GallaRo;
using Microsoft.Win32;
using SELLANOR.Class;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The start's plain-code rules: the OEM profile the App sets, the autorun entries the settings
    /// page keeps through ClassRegeditRun (the machine Run value and its StartupApproved flag), and
    /// the SELLANOR.Class helpers behind the HOME tiles and the colour pickers.
    /// </summary>
    public class StartTests
    {
        static StartTests()
        {
            OEMManager.SetCurrent(OEMRegistry.GA);
        }

        [Fact]
        public void AppProfile_ServesEveryDeviceTheMainWindowCanShow()
        {
            // App sets OEMRegistry.GA; Main hands a device on only when the profile lists its PID.
            Assert.All(DeviceRegistry.All.Keys, pid => Assert.True(OEMManager.IsSupportedPid(pid), pid));
            Assert.True(OEMManager.IsComFull("VID_1D6B&PID_0111"));
        }

        [Fact]
        public void AutoRun_RunEntryAndStartupApprovedFlag()
        {
            var run = new ClassRegeditRun();
            string name = OEMManager.Current.SWITCH_NAME;
            object savedRun, savedApproved, savedUserRun;
            using (var key = Registry.LocalMachine.CreateSubKey(run.path_CurrentVersionRun)) savedRun = key.GetValue(name);
            using (var key = Registry.LocalMachine.CreateSubKey(run.path_StartupApprovedRun)) savedApproved = key.GetValue(name);
            using (var key = Registry.CurrentUser.CreateSubKey(run.path_CurrentVersionRun)) savedUserRun = key.GetValue(name);
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(run.path_StartupApprovedRun)) key.DeleteValue(name, false);
                Assert.Equal(-1, run.ReadAutoRunMode());

                // Init writes the machine-wide entry for this executable and drops the per-user one.
                using (var key = Registry.CurrentUser.CreateSubKey(run.path_CurrentVersionRun)) key.SetValue(name, "old");
                run.Init();
                using (var key = Registry.LocalMachine.OpenSubKey(run.path_CurrentVersionRun))
                    Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, key.GetValue(name));
                using (var key = Registry.CurrentUser.OpenSubKey(run.path_CurrentVersionRun))
                    Assert.Null(key.GetValue(name));

                // Init2 sets only the first byte of a 12-byte StartupApproved value.
                run.Init2(3);
                Assert.Equal(3, run.ReadAutoRunMode());
                using (var key = Registry.LocalMachine.CreateSubKey(run.path_StartupApprovedRun))
                {
                    Assert.Equal(12, ((byte[])key.GetValue(name)).Length);
                    key.SetValue(name, new byte[] { 3, 7, 7, 7 }, RegistryValueKind.Binary);
                }
                run.Init2(2);
                Assert.Equal(2, run.ReadAutoRunMode());
                using (var key = Registry.LocalMachine.OpenSubKey(run.path_StartupApprovedRun))
                    Assert.Equal(new byte[] { 2, 7, 7, 7 }, (byte[])key.GetValue(name));
            }
            finally
            {
                Restore(Registry.LocalMachine, run.path_CurrentVersionRun, name, savedRun);
                Restore(Registry.LocalMachine, run.path_StartupApprovedRun, name, savedApproved);
                Restore(Registry.CurrentUser, run.path_CurrentVersionRun, name, savedUserRun);
            }
        }

        [Fact]
        public void Home_TemperatureUnitAndDriveUsage()
        {
            // The HOME tiles show °F through Class_Temperature's integer conversion.
            var temperature = new Class_Temperature();
            Assert.Equal(98, temperature.cTof(37));

            // The drive bars: nothing is picked before Update, nor past the last drive.
            var drives = new Class_DriveInfo();
            Assert.Null(drives.GetNo(0));
            int count = drives.Update();
            Assert.Equal(System.IO.DriveInfo.GetDrives().Length, count);
            Assert.Null(drives.GetNo(count));
            if (count > 0)
            {
                Assert.Equal(drives.allDrives[0].Name, drives.GetNo(0).Name);
                Assert.InRange(drives.Load, 0, 100);
            }
            Assert.Equal(3.5, Class_DriveInfo.FormatBytes(3758096384));
        }

        [Fact]
        public void ColorRGB_HsvConversionsRoundTrip()
        {
            // The light and theme colour pickers go RGB -> HSV for their sliders and back.
            var orange = ColorRGB.RGBToHSV(new ColorRGB.RGB(255, 128, 0));
            Assert.Equal(30.1, orange.H, 1);
            Assert.Equal(1.0, orange.S);
            Assert.Equal(1.0, orange.V);
            var back = ColorRGB.HSVToRGB(orange);
            Assert.Equal(255, back.R);
            Assert.InRange((int)back.G, 127, 128);
            Assert.Equal(0, back.B);

            Assert.Equal(329.9, ColorRGB.RGBToHSV(new ColorRGB.RGB(255, 0, 128)).H, 1);
            var grey = ColorRGB.RGBToHSV(new ColorRGB.RGB(128, 128, 128));
            Assert.Equal(0.0, grey.H);
            Assert.Equal(0.0, grey.S);
            Assert.True(ColorRGB.HSVToRGB(new ColorRGB.HSV(330, 1, 1)).Equals(new ColorRGB.RGB(255, 0, 127)));
            Assert.True(ColorRGB.HSLToRGB(new ColorRGB.HSL(120, 1, 0.5f)).Equals(new ColorRGB.RGB(0, 255, 0)));
            Assert.Equal(240, ColorRGB.RGBToHSL(new ColorRGB.RGB(0, 0, 255)).H);
        }

        static void Restore(RegistryKey hive, string path, string name, object value)
        {
            using (var key = hive.CreateSubKey(path))
            {
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value);
            }
        }
    }
}
