/*
 * These tests check the shared GallaRo layer under the GA OEM profile: the settings kept under
 * HKEY_CURRENT_USER, the PID matchers and the per-PID display data. The registry test writes to a
 * key no other run uses and removes it whatever the outcome. The PID tests rely on the static
 * constructor having set the profile first.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Runs once, before any test here. The PID assertions below are written against the GA
        /// profile's device list.
        /// </summary>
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
                // A missing colour comes back as four -1 components rather than null, and a
                // missing list comes back empty.
                Assert.Equal((-1, -1, -1, -1), settings.GetColorValue("Missing"));
                Assert.Empty(settings.GetStringList("Missing"));

                settings.SetStringValue("Name", "value");
                settings.SetDWordValue("Count", 7);
                settings.SetBinaryValue("Blob", new byte[] { 1, 2, 3 });
                settings.SetStringList("List", new List<string> { "a", "b" });
                settings.SetColorValue("Colour", 10, 20, 30, 200);

                Assert.Equal("value", settings.GetStringValue("Name"));
                Assert.Equal(7, settings.GetDWordValue("Count"));
                // A value stored as a string gives null from the DWORD getter rather than a
                // conversion.
                Assert.Null(settings.GetDWordValue("Name"));
                Assert.Equal(new byte[] { 1, 2, 3 }, settings.GetBinaryValue("Blob"));
                Assert.Equal(new[] { "a", "b" }, settings.GetStringList("List"));
                Assert.Equal((10, 20, 30, 200), settings.GetColorValue("Colour"));

                // DeleteRegistryValue takes the full key path, while DeleteRegistryKey below takes
                // a name relative to the manager's own key.
                settings.DeleteRegistryValue(basePath, "Name");
                Assert.Null(settings.GetStringValue("Name"));

                settings.SetStringValue("Child", "x");
                new GACommonRegSettingsManager(basePath + @"\Sub").SetDWordValue("v", 1);
                settings.DeleteRegistryKey("Sub");
                Assert.Null(Registry.CurrentUser.OpenSubKey(basePath + @"\Sub"));
            }
            finally
            {
                // Passing false keeps the clean-up quiet when the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(basePath, false);
            }
        }

        [Fact]
        public void OEMManager_MatchesOnlyTheCurrentProfilesDevices()
        {
            // PID matching ignores case, so "b53d" matches. B534 counts as a HID device under this
            // profile, not a COM one.
            Assert.True(OEMManager.IsComPid("b53d"));
            Assert.False(OEMManager.IsComPid("B534"));
            Assert.True(OEMManager.IsHidPid("B534"));
            Assert.True(OEMManager.IsHidFull("VID_1B80&PID_B534"));
            // With a "USB\\" prefix the full-id check fails, while IsHidFull accepts the bare VID
            // and PID form.
            Assert.False(OEMManager.IsAllowedFull("USB\\VID_1B80&PID_B534"));
            Assert.False(OEMManager.IsSupportedPid(" "));

            Assert.Equal("AEOLUS P2", OEMManager.GetCurrentDevice("B534").Pname);
            Assert.Null(OEMManager.GetCurrentDevice("FFFF"));
            Assert.False(OEMManager.TryGetCurrentDevice("FFFF", out var none));
            Assert.Null(none);
        }

        [Fact]
        public void DeviceResolutionMap_UsesTheRegistryAndFallsBackForUnknownPids()
        {
            // The lookup ignores case. The tuple holds the LCD width and height, then the preview
            // width and height, then the default frame rate, all from that entry.
            Assert.True(DeviceRegistry.TryGet("b548", out var wide));
            Assert.Equal(Tuple.Create(wide.LCDWidth, wide.LCDHeight, wide.PreviewWidth, wide.PreviewHeight, wide.DefaultFps),
                DeviceResolutionMap.GetLCDUIResourceByPid("B548"));
            Assert.Equal(wide.Resolution, DeviceResolutionMap.GetResolutionByPid("B548"));

            // An unknown PID falls back to 480 by 480 at 30 frames per second. A null PID gives
            // "Resource3", and TryGet takes null without throwing.
            Assert.Equal(Tuple.Create(480, 480, 480, 480, 30), DeviceResolutionMap.GetLCDUIResourceByPid("FFFF"));
            Assert.Equal("Resource3", DeviceResolutionMap.GetResolutionByPid(null));
            Assert.False(DeviceRegistry.TryGet(null, out _));
        }
    }
}
