/*
 * Holds the OEM chosen for this run and answers whether a PID or full VID/PID string belongs to
 * it. SetCurrent stores the OEM and rebuilds five case-insensitive lookup sets from its PID lists.
 * Every query reads only those sets, so results follow the latest SetCurrent call. Before any call
 * the sets are empty, so every check returns false, GetCurrentDevice returns null and AppName
 * reports UNKNOWN.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GallaRo
{
    public static class OEMManager
    {
        public static OEMInfo Current { get; private set; }

        public static void SetCurrent(OEMInfo oem)
        {
            if (oem == null) throw new ArgumentNullException(nameof(oem));
            Current = oem;
            // A null PID list is treated as empty rather than throwing.
            _comPidSet = new HashSet<string>(oem.ComPids ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _hidPidSet = new HashSet<string>(oem.HidPids ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Union of COM and HID PIDs, read by IsSupportedPid.
            _allPidSet = new HashSet<string>(_comPidSet.Concat(_hidPidSet), StringComparer.OrdinalIgnoreCase);
            _comFullSet = new HashSet<string>(USBHelper.ToFullList(oem.ComPids ?? Array.Empty<string>()), StringComparer.OrdinalIgnoreCase);
            _hidFullSet = new HashSet<string>(USBHelper.ToFullList(oem.HidPids ?? Array.Empty<string>()), StringComparer.OrdinalIgnoreCase);
        }

        public static string AppName => Current == null ? "UNKNOWN" : Current.APP_NAME;

        /// <summary>
        /// Null, empty or whitespace input returns false without touching the set.
        /// </summary>
        public static bool IsComPid(string pid) =>
            !string.IsNullOrWhiteSpace(pid) && _comPidSet.Contains(pid);

        public static bool IsHidPid(string pid) =>
            !string.IsNullOrWhiteSpace(pid) && _hidPidSet.Contains(pid);

        public static bool IsComFull(string deviceId) =>
            !string.IsNullOrWhiteSpace(deviceId) && _comFullSet.Contains(deviceId);

        public static bool IsHidFull(string deviceId) =>
            !string.IsNullOrWhiteSpace(deviceId) && _hidFullSet.Contains(deviceId);

        public static bool IsAllowedFull(string deviceId) =>
            !string.IsNullOrWhiteSpace(deviceId) && (
                _comFullSet.Contains(deviceId) ||
                _hidFullSet.Contains(deviceId)
            );

        public static bool IsSupportedPid(string pid) =>
            !string.IsNullOrWhiteSpace(pid) && _allPidSet.Contains(pid);

        public static DeviceInfo GetCurrentDevice(string pid)
        {
            // Filters by the current OEM first, so a PID that DeviceRegistry knows but this OEM
            // does not list still yields null.
            if (!IsSupportedPid(pid)) return null;
            return DeviceRegistry.Get(pid);
        }

        public static bool TryGetCurrentDevice(string pid, out DeviceInfo info)
        {
            // Set before the check so the out value is null whenever the PID is not supported.
            info = null;
            if (!IsSupportedPid(pid)) return false;
            return DeviceRegistry.TryGet(pid, out info);
        }

        static HashSet<string> _comPidSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> _hidPidSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> _comFullSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> _hidFullSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static HashSet<string> _allPidSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
