/*
 * Merges the PID lists of every registered OEM into single lists without duplicates, ignoring
 * case, either as bare PIDs or as full VID/PID strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GallaRo
{
    public static class OEMAggregator
    {
        public static IEnumerable<string> GetAllComPids() =>
            OEMRegistry.All.SelectMany(o => o.ComPids).Distinct(StringComparer.OrdinalIgnoreCase);

        public static IEnumerable<string> GetAllHidPids() =>
            OEMRegistry.All.SelectMany(o => o.HidPids).Distinct(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Example: B550 is listed by two OEMs but comes out once, as VID_1B80&amp;PID_B550.
        /// </summary>
        public static IEnumerable<string> GetAllFullCom() =>
            GetAllComPids().Select(p => USBHelper.ToFullVidPid(p)).Distinct(StringComparer.OrdinalIgnoreCase);

        public static IEnumerable<string> GetAllFullHid() =>
            GetAllHidPids().Select(p => USBHelper.ToFullVidPid(p)).Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
