using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GallaRo;
using Microsoft.Win32;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The OEM profile, device catalogue and settings stores that both programs rest on.
    /// </summary>
    public class GallaRoTests
    {
        static GallaRoTests()
        {
            OEMManager.SetCurrent(OEMRegistry.GA);
        }

        [Fact]
        public void RegSettings_RoundTripEveryValueKind_AndDelete()
        {
            string basePath = @"Software\ProgramTests\" + Guid.NewGuid().ToString("N");
            var settings = new GACommonRegSettingsManager(basePath);
            try
            {
                Assert.Null(settings.GetStringValue("Missing"));
                Assert.Equal("fallback", settings.GetStringValue("Missing", "fallback"));
                Assert.Equal((-1, -1, -1, -1), settings.GetColorValue("Missing"));
                Assert.Empty(settings.GetStringList("Missing"));

                settings.SetStringValue("Name", "value");
                settings.SetDWordValue("Count", 7);
                settings.SetBinaryValue("Blob", new byte[] { 1, 2, 3 });
                settings.SetStringList("List", new List<string> { "a", "b" });
                settings.SetColorValue("Colour", 10, 20, 30, 200);

                Assert.Equal("value", settings.GetStringValue("Name"));
                Assert.Equal(7, settings.GetDWordValue("Count"));
                Assert.Null(settings.GetDWordValue("Name"));
                Assert.Equal(new byte[] { 1, 2, 3 }, settings.GetBinaryValue("Blob"));
                Assert.Equal(new[] { "a", "b" }, settings.GetStringList("List"));
                Assert.Equal((10, 20, 30, 200), settings.GetColorValue("Colour"));

                settings.DeleteRegistryValue(basePath, "Name");
                Assert.Null(settings.GetStringValue("Name"));

                settings.SetStringValue("Child", "x");
                new GACommonRegSettingsManager(basePath + @"\Sub").SetDWordValue("v", 1);
                settings.DeleteRegistryKey("Sub");
                Assert.Null(Registry.CurrentUser.OpenSubKey(basePath + @"\Sub"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(basePath, false);
            }
        }

        [Fact]
        public void IniSettings_RoundTripAndFallbacks()
        {
            string file = Path.Combine(Path.GetTempPath(), "ProgramTests", Guid.NewGuid().ToString("N"), "settings.ini");
            var ini = new GACommonIniSettingsManager(file);

            Assert.Null(ini.GetStringValue("Main", "Missing"));
            Assert.Equal("d", ini.GetStringValue("Main", "Missing", "d"));

            ini.SetStringValue("Main", "Name", "value");
            ini.SetDWordValue("Main", "Count", -5);
            ini.SetColorValue("Main", "Colour", 1, 2, 3, 255);
            ini.SetBinaryValue("Data", "Blob", new byte[] { 9, 8 });
            ini.SetStringList("Data", "List", new List<string> { "a|b", "c" });

            var reread = new GACommonIniSettingsManager(file);
            Assert.Equal("value", reread.GetStringValue("MAIN", "name"));
            Assert.Equal(-5, reread.GetDWordValue("Main", "Count"));
            Assert.Null(reread.GetDWordValue("Main", "Name"));
            Assert.Equal((1, 2, 3, 255), reread.GetColorValue("Main", "Colour"));
            Assert.Equal(new byte[] { 9, 8 }, reread.GetBinaryValue("Data", "Blob"));
            Assert.Equal(new[] { "a|b", "c" }, reread.GetStringList("Data", "List"));

            reread.SetStringValue("Data", "Blob", "not base64!");
            Assert.Null(reread.GetBinaryValue("Data", "Blob"));

            reread.DeleteValue("Main", "Name");
            reread.DeleteSection("Data");
            Assert.Null(reread.GetStringValue("Main", "Name"));
            Assert.Empty(reread.GetStringList("Data", "List"));
            Assert.Equal(-5, reread.GetDWordValue("Main", "Count"));
        }

        [Fact]
        public void OEMManager_MatchesOnlyTheCurrentProfilesDevices()
        {
            Assert.True(OEMManager.IsComPid("b53d"));
            Assert.False(OEMManager.IsComPid("B534"));
            Assert.True(OEMManager.IsHidPid("B534"));
            Assert.True(OEMManager.IsHidFull("VID_1B80&PID_B534"));
            Assert.False(OEMManager.IsAllowedFull("USB\\VID_1B80&PID_B534"));
            Assert.False(OEMManager.IsSupportedPid(" "));

            Assert.Equal("AEOLUS P2", OEMManager.GetCurrentDevice("B534").Pname);
            Assert.Null(OEMManager.GetCurrentDevice("FFFF"));
            Assert.False(OEMManager.TryGetCurrentDevice("FFFF", out var none));
            Assert.Null(none);
        }

        [Fact]
        public void OEMAggregator_JoinsEveryProfileWithoutRepeats()
        {
            var com = OEMAggregator.GetAllComPids().ToList();
            Assert.Equal(com.Count, com.Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.Contains("B53D", com);

            var fullCom = OEMAggregator.GetAllFullCom().ToList();
            Assert.Contains("VID_1B80&PID_B53D", fullCom);
            Assert.All(OEMAggregator.GetAllFullHid(), f => Assert.StartsWith("VID_", f));
            Assert.Equal("VID_1D6B&PID_0111", USBHelper.ToFullVidPid("0111", "1234"));
        }

        [Fact]
        public void DeviceResolutionMap_UsesTheRegistryAndFallsBackForUnknownPids()
        {
            Assert.True(DeviceRegistry.TryGet("b548", out var wide));
            Assert.Equal(Tuple.Create(wide.LCDWidth, wide.LCDHeight, wide.PreviewWidth, wide.PreviewHeight, wide.DefaultFps),
                DeviceResolutionMap.GetLCDUIResourceByPid("B548"));
            Assert.Equal(wide.Resolution, DeviceResolutionMap.GetResolutionByPid("B548"));

            Assert.Equal(Tuple.Create(480, 480, 480, 480, 30), DeviceResolutionMap.GetLCDUIResourceByPid("FFFF"));
            Assert.Equal("Resource3", DeviceResolutionMap.GetResolutionByPid(null));
            Assert.False(DeviceRegistry.TryGet(null, out _));
        }
    }
}
