/*
 * Tests two Switch Utility registry helpers against the current user's hive, with the GA OEM
 * profile set once first. One test writes and deletes the StartupApproved value named by the
 * profile's SWITCH_NAME and then puts back what was there. The other uses a fresh subkey and
 * deletes it afterwards.
 */
extern alias Switch;

using System;
using Microsoft.Win32;
using Switch::ZENRILIN_Switch_Utility;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The Switch Utility's start rules: the StartupApproved check (ReadAutoRunMode) and the ClassRegedit
    /// settings under HKCU.
    /// </summary>
    public class SwitchUtilityTests
    {
        static SwitchUtilityTests()
        {
            // Every test names its value after the current profile's SWITCH_NAME, so the profile
            // is set before any test runs.
            OEMManager.SetCurrent(OEMManager.OEMRegistry.GA);
        }

        [Fact]
        public void ReadAutoRunMode_ReadsTheFirstByteOfTheStartupApprovedEntry()
        {
            var crr = new ClassRegeditRun();
            // Null deletes the value and an array replaces it as binary, so restoring a saved null
            // removes the entry.
            void Approved(byte[] value)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(crr.path_StartupApprovedRun))
                {
                    if (value == null) key.DeleteValue(OEMManager.Current.SWITCH_NAME, false);
                    else key.SetValue(OEMManager.Current.SWITCH_NAME, value, RegistryValueKind.Binary);
                }
            }

            object saved;
            using (var key = Registry.CurrentUser.CreateSubKey(crr.path_StartupApprovedRun)) saved = key.GetValue(OEMManager.Current.SWITCH_NAME);
            try
            {
                Approved(null);
                Assert.Equal(-1, crr.ReadAutoRunMode());

                // Only the first byte is expected back: { 3, 0, 0, 0 } reads as 3.
                Approved(new byte[] { 3, 0, 0, 0 });
                Assert.Equal(3, crr.ReadAutoRunMode());
            }
            finally
            {
                Approved((byte[])saved);
            }
        }

        [Fact]
        public void ClassRegedit_WritesEveryDefaultWhenAValueIsMissing_ThenRoundTrips()
        {
            // A GUID-named subkey keeps runs from sharing state.
            var reg = new ClassRegedit { path = @"Software\ProgramTests\" + Guid.NewGuid().ToString("N") };
            try
            {
                Assert.False(reg.Check("Minimize"));
                // The first read of a missing value is expected to write the defaults; AutoRun
                // reads 2, while a name with no default reads 0.
                Assert.Equal(2, reg.Read("AutoRun"));

                reg.Writer("AutoRun", 5);
                Assert.Equal(5, reg.Read("AutoRun"));
                Assert.Equal(0, reg.Read("NotWrittenByInit"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(reg.path, false);
            }
        }
    }
}
