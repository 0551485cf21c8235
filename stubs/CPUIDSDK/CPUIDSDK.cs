// Stand-in for the CPUID hardware-monitor SDK (cpuidsdk64.dll and its C# wrapper classes CPUIDSDK
// and CPUIDSDK_II), which no package registry serves. Only the members that src/CPUID.cs calls.
// The SDK reads the machine's sensors; this stand-in reports the devices and sensors placed in
// Devices, so CPUID's polling runs and reads back what it is given.
using System;
using System.Collections.Generic;

namespace SELLANOR.CpuId
{
    public class CPUIDSDK : IDisposable
    {
        public const float MAX_FLOAT = 3.402823466e+38F;

        /// <summary>
        /// What the stand-in reports: one entry per device, in SDK index order.
        /// </summary>
        public static List<Device> Devices = new List<Device>();

        public class Device
        {
            public string Name = "";
            public int Class;
            public List<Sensor> Sensors = new List<Sensor>();
        }

        public class Sensor
        {
            public int Class;
            public int Id;
            public string Name = "";
            public float Value, MinValue, MaxValue;
        }

        public bool CreateInstance() { return true; }

        public bool Init(string path, string dll, uint flags, ref int error_code, ref int extended_error_code)
        {
            error_code = 0;
            extended_error_code = 0;
            return true;
        }

        public void GetDllVersion(ref int version) { version = 0; }

        public void RefreshInformation() { }

        public int GetNumberOfDevices() { return Devices.Count; }

        public int GetDeviceClass(int device_index) { return Devices[device_index].Class; }

        public string GetDeviceName(int device_index) { return Devices[device_index].Name; }

        List<Sensor> SensorsOf(int device_index, int sensor_class)
        {
            if (device_index < 0 || device_index >= Devices.Count) return new List<Sensor>();
            return Devices[device_index].Sensors.FindAll(s => s.Class == sensor_class);
        }

        public int GetNumberOfSensors(int device_index, int sensor_class)
        {
            return SensorsOf(device_index, sensor_class).Count;
        }

        public bool GetSensorInfos(int device_index, int sensor_index, int sensor_class, ref int sensor_id, ref string sensorname,
            ref int iValue, ref float fValue, ref float fMinValue, ref float fMaxValue)
        {
            List<Sensor> sensors = SensorsOf(device_index, sensor_class);
            if (sensor_index < 0 || sensor_index >= sensors.Count) return false;
            Sensor s = sensors[sensor_index];
            sensor_id = s.Id;
            sensorname = s.Name;
            iValue = (int)s.Value;
            fValue = s.Value;
            fMinValue = s.MinValue;
            fMaxValue = s.MaxValue;
            return true;
        }

        public void Close() { }

        public void Dispose() { }
    }

    public class CPUIDSDK_II : CPUIDSDK
    {
        public void SetExtractPath(string path) { }

        public bool Init2(uint flags, ref int error_code, ref int extended_error_code)
        {
            return Init("", "", flags, ref error_code, ref extended_error_code);
        }
    }
}
