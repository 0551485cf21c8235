using System;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;

namespace SELLANOR.Usb
{
    /// <summary>
    /// Tells the main window (on its UI thread) that a USB device arrived or left: hook(vid, pid,
    /// port, plug), for example ("1B80", "B534", "", 1). Only the USB device itself
    /// (USB\VID_xxxx&amp;PID_xxxx\...) is reported, not its interfaces or HID children, so each
    /// plug is reported once. It listens from the moment it is created.
    /// </summary>
    public class USB_Listener : DeviceNotificationListener
    {
        private readonly Window owner;
        private readonly Action<string, string, string, int> hook;

        public USB_Listener(Window owner, Action<string, string, string, int> hook)
        {
            this.owner = owner;
            this.hook = hook;
            Start();
        }

        protected override void OnDeviceChanged(ManagementBaseObject device, int plug)
        {
            Match id = Regex.Match(device["DeviceID"] as string ?? "", @"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})\\", RegexOptions.IgnoreCase);
            if (!id.Success)
            {
                return;
            }
            // COM 裝置的名稱帶有連接埠，例如 "USB 序列裝置 (COM5)"
            Match port = Regex.Match(device["Name"] as string ?? "", @"\((COM\d+)\)");
            owner.Dispatcher.BeginInvoke(hook, id.Groups[1].Value.ToUpper(), id.Groups[2].Value.ToUpper(), port.Success ? port.Groups[1].Value : "", plug);
        }
    }
}
