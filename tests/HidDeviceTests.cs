using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GallaRo;
using SELLANOR.CpuId;
using SELLANOR.Page;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The HID device classes (reports built and replies read through a test transport), their
    /// settings files and the CPUID hardware monitor.
    /// </summary>
    public class HidDeviceTests
    {
        static HidDeviceTests()
        {
            OEMManager.SetCurrent(OEMRegistry.GA);
        }

        [Fact]
        public void Cpuid_PollingReadsTheSensorsTheSdkReports()
        {
            CPUIDSDK.Devices.Clear();
            CPUIDSDK.Devices.Add(new CPUIDSDK.Device
            {
                Name = "Test CPU",
                Class = 4,
                Sensors =
                {
                    new CPUIDSDK.Sensor { Class = 8192, Name = "Core", Value = 30f },
                    new CPUIDSDK.Sensor { Class = 8192, Name = "Package", Value = 47.5f },
                }
            });
            CPUIDSDK.Devices.Add(new CPUIDSDK.Device
            {
                Name = "Test Board",
                Class = 1024,
                Sensors = { new CPUIDSDK.Sensor { Class = 12288, Name = "Fan #1", Value = 1250f } }
            });

            var cpuid = new CPUID();
            var pass = new ManualResetEventSlim();
            cpuid.hook = i => { };
            cpuid.hookup = i => pass.Set();
            try
            {
                cpuid.Init(1);
                Assert.True(pass.Wait(10000));

                Assert.Equal(1, cpuid.HookNo);
                Assert.Equal("Test CPU", cpuid.sENSORcpuTEM.deviceName);
                // The temperature is taken from the sensor named "package", not the first one.
                Assert.Equal(47.5f, cpuid.sENSORcpuTEM.Value);
                Assert.Equal(new[] { 1250f }, cpuid.ListSensorFan.Select(f => f.Value));
            }
            finally
            {
                cpuid.CloseWork();
                CPUIDSDK.Devices.Clear();
            }
        }
    }
}
