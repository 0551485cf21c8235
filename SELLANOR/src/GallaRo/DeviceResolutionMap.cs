using System;
using System.IO;

namespace GallaRo
{
    /// <summary>
    /// Looks up device values in the registry, falling back to
    /// default values for any PID that isn't registered.
    /// </summary>
    public static class DeviceResolutionMap
    {
        /// <summary>
        /// The resource folder name for a PID, for example "Resource3". It is passed to
        /// ResourceManager.EnsureResolutionReadyAsync.
        /// </summary>
        public static string GetResolutionByPid(string pid)
        {
            // Entries without LCD fields, such as the HID-only devices, are found here but return
            // their own Resolution value, not the fallback below.
            var info = DeviceRegistry.Get(pid);
            // Only a PID missing from the registry gets "Resource3". That is the same folder the
            // default 480×480 size below uses.
            return info == null ? "Resource3" : info.Resolution;
        }

        /// <summary>
        /// Returns (LCDWidth, LCDHeight, PreviewWidth, PreviewHeight, DefaultFps)
        /// for the given PID, falling back to the original 480×480 / 30 FPS defaults.
        /// </summary>
        public static Tuple<int, int, int, int, int> GetLCDUIResourceByPid(string pid)
        {
            // Preview size can be smaller than the panel. For example, "B548" has a 1480×720 panel
            // shown at a 740×360 preview, which is half in each direction.
            var info = DeviceRegistry.Get(pid);
            if (info == null)
                return Tuple.Create(480, 480, 480, 480, 30);

            // Returns the registry values as they are. An entry without LCD fields gives whatever
            // those fields hold, not the 480×480 fallback.
            return Tuple.Create(
                info.LCDWidth,
                info.LCDHeight,
                info.PreviewWidth,
                info.PreviewHeight,
                info.DefaultFps);
        }
    }
}
