/*
 * Expands bare PIDs into full VID_xxxx&PID_xxxx strings, with DEFAULT_VID as the vendor ID unless
 * one is passed.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace GallaRo
{
    public static class USBHelper
    {
        private const string DEFAULT_VID = "1B80";

        // 將 PID 轉為完整字串（例如 "B540" → "VID_1B80&PID_B540"）
        public static string ToFullVidPid(string pid, string vid = DEFAULT_VID)
        {
            // 特例：PID 0111 → 臨時改為 VID_1D6B&PID_0111
            if (string.Equals(pid, "0111", StringComparison.OrdinalIgnoreCase))
            {
                // Returned whatever vid is passed, so a custom vid never applies to PID 0111.
                return "VID_1D6B&PID_0111";
            }

            // 一般處理
            return $"VID_{vid}&PID_{pid}";
        }

        // 將 PID 陣列轉為完整字串陣列（例如 ["B540", "B548"] → ["VID_1B80&PID_B540", "VID_1B80&PID_B548"]）
        public static IEnumerable<string> ToFullList(IEnumerable<string> pids, string vid = DEFAULT_VID)
        {
            // A null pids argument throws ArgumentNullException at once; the mapping runs only
            // when the result is enumerated.
            return pids.Select(p => ToFullVidPid(p, vid));
        }
    }
}
