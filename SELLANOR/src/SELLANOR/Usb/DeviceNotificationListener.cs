using System.Management;

namespace SELLANOR
{
    /// <summary>
    /// Watches Windows (WMI) for Plug and Play devices that arrive (plug 1) or leave (plug 0) and
    /// hands each one to OnDeviceChanged, on a WMI thread. Start does nothing while the watchers
    /// run; after sleep the owner calls Stop and Start to get fresh ones.
    /// </summary>
    public abstract class DeviceNotificationListener
    {
        private ManagementEventWatcher arrivalWatcher;
        private ManagementEventWatcher removalWatcher;

        public void Start()
        {
            if (arrivalWatcher != null)
            {
                return;
            }
            arrivalWatcher = Watch("__InstanceCreationEvent", 1);
            removalWatcher = Watch("__InstanceDeletionEvent", 0);
        }

        public void Stop()
        {
            foreach (ManagementEventWatcher watcher in new[] { arrivalWatcher, removalWatcher })
            {
                if (watcher != null)
                {
                    watcher.Stop();
                    watcher.Dispose();
                }
            }
            arrivalWatcher = null;
            removalWatcher = null;
        }

        private ManagementEventWatcher Watch(string eventClass, int plug)
        {
            var watcher = new ManagementEventWatcher(new WqlEventQuery(
                "SELECT * FROM " + eventClass + " WITHIN 1 WHERE TargetInstance ISA 'Win32_PnPEntity'"));
            watcher.EventArrived += (sender, e) => OnDeviceChanged((ManagementBaseObject)e.NewEvent["TargetInstance"], plug);
            watcher.Start();
            return watcher;
        }

        protected abstract void OnDeviceChanged(ManagementBaseObject device, int plug);
    }
}
