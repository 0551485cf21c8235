using System.Collections.Generic;
using GallaRo;
using HidSharp;

namespace SELLANOR.Usb
{
    /// <summary>
    /// The HID devices of the current OEM that are plugged in now. Find enumerates the HID
    /// devices again and keeps those whose "VID_xxxx&amp;PID_xxxx" is one of the OEM's HID
    /// devices; the list is replaced as a whole, so a reader on another thread never sees it half
    /// built.
    /// </summary>
    public class USB_Online
    {
        public class HIDPort
        {
            public string PID { get; set; }
            public string DevicePath { get; set; }
            public int FirmwareVer_H { get; set; }
            public int FirmwareVer_L { get; set; }
        }

        private readonly DeviceList _deviceList;

        public List<HIDPort> ListHIDPorts { get; private set; } = new List<HIDPort>();

        public USB_Online() : this(DeviceList.Local)
        {
        }

        public USB_Online(DeviceList deviceList)
        {
            _deviceList = deviceList;
        }

        public void Find()
        {
            var found = new List<HIDPort>();
            foreach (HidDevice device in _deviceList.GetHidDevices())
            {
                string vid = device.VendorID.ToString("X4");
                string pid = device.ProductID.ToString("X4");
                if (!OEMManager.IsHidFull(USBHelper.ToFullVidPid(pid, vid)))
                {
                    continue;
                }
                // bcdDevice：高位元組為主版本，低位元組為次版本
                found.Add(new HIDPort
                {
                    PID = pid,
                    DevicePath = device.DevicePath,
                    FirmwareVer_H = (device.ReleaseNumberBcd >> 8) & 0xFF,
                    FirmwareVer_L = device.ReleaseNumberBcd & 0xFF
                });
            }
            ListHIDPorts = found;
        }
    }
}
