/*
 * Holds a fixed in-memory catalogue of supported devices, keyed by product ID string. Each entry
 * gives a display name, icon key, communication protocol, main page name and child feature pages.
 * LCD models also carry a resource folder name, panel and preview sizes, a frame rate and a style
 * number. The table is built once when the type initialises, and nothing in the class modifies it
 * afterwards. TryGet is the only lookup path: Get wraps it to return null on a miss, and All hands
 * out the whole table for enumeration.
 */
using System;
using System.Collections.Generic;

namespace GallaRo
{
    /// <summary>
    /// The OEM-dependent names for B53C are evaluated in the static field initialiser, which runs
    /// no later than the first use of this class. OEMManager.Current must therefore already hold
    /// its final OEM by then, because later changes to OEM_ID are not reflected in the table. Every
    /// caller shares this one set of DeviceInfo instances.
    /// </summary>
    public static class DeviceRegistry
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "b534" and "B534" find the same entry. Each
        /// entry repeats its key in PID, but lookups match only the key, so a new device needs both
        /// set alike. Resolution names line up with panel sizes throughout: Resource1 is 272×480,
        /// Resource2 320×240, Resource3 480×480, Resource4 960×480, Resource5 1480×720 and
        /// Resource6 2240×1080. Where a preview differs from its panel it is half size, e.g. B548
        /// goes from 1480×720 to 740×360. B547 and 0111 hold identical values. B54E and B550 differ
        /// in Mode, page and names.
        /// </summary>
        private static readonly Dictionary<string, DeviceInfo> _devices =
            new Dictionary<string, DeviceInfo>(StringComparer.OrdinalIgnoreCase)
            {
                ["B534"] = new DeviceInfo
                {
                    PID = "B534",
                    Pname = "AEOLUS P2",
                    Psvg = "SVG-AEOLUS P2",
                    Protocol = DeviceProtocol.HID,
                    MainPageName = "AeolusP2Light",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-LightingEffects", Cnote="MainLighting", Cuser="AeolusP2Light" },
                        new DeviceChildInfo{ Csvg="SVG-Fan",             Cnote="MainSpeed",    Cuser="AeolusP2FanSpeed" }
                    }
                },

                ["B53A"] = new DeviceInfo
                {
                    PID = "B53A",
                    Pname = "BOREAS Digital",
                    Psvg = "SVG-BOREAS Digital Display",
                    Protocol = DeviceProtocol.HID,
                    MainPageName = "BoreasDigital",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="BOREAS Digital Display" }
                    }
                },

                ["B538"] = new DeviceInfo
                {
                    PID = "B538",
                    Pname = "ATLAS Digital",
                    Psvg = "SVG-ATLAS Digital Display",
                    Protocol = DeviceProtocol.HID,
                    MainPageName = "AtlasDigital",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="ATLAS Digital Display" }
                    }
                },

                ["B53C"] = new DeviceInfo
                {
                    PID = "B53C",
                    Pname = OEMManager.Current.OEM_ID == 0 ? "CHIONE Digital" : "ICEROCK EL Digital",
                    Psvg = "SVG-BOREAS Digital Display",
                    Protocol = DeviceProtocol.HID,
                    MainPageName = "ChioneDigital",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser = OEMManager.Current.OEM_ID == 0 ? "CHIONE Digital Display" : "ICEROCK EL Digital Display" }
                    }
                },

                ["B53D"] = new DeviceInfo
                {
                    PID = "B53D",
                    Pname = "CHIONE LCD Display",
                    Psvg = "SVG-CHIONE LCD Display",
                    Resolution = "Resource3",
                    LCDWidth = 480, LCDHeight = 480,
                    PreviewWidth = 480, PreviewHeight = 480,
                    DefaultFps = 30,
                    Style = 1,
                    Protocol = DeviceProtocol.COM,
                    MainPageName = "ChioneLCDMain",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="CHIONE LCD Display" }
                    }
                },

                ["B53B"] = new DeviceInfo
                {
                    PID = "B53B",
                    Pname = "BOREAS LCD Display",
                    Psvg = "SVG-BOREAS Digital Display",
                    Resolution = "Resource1",
                    LCDWidth = 272, LCDHeight = 480,
                    PreviewWidth = 272, PreviewHeight = 480,
                    DefaultFps = 30,
                    Style = 2,
                    Protocol = DeviceProtocol.COM,
                    MainPageName = "BoreasLCDMain",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="BOREAS LCD Display" }
                    }
                },

                ["B540"] = new DeviceInfo
                {
                    PID = "B540",
                    Pname = "HELIOS P2",
                    Psvg = "SVG-HELIOS P2 PSU",
                    Protocol = DeviceProtocol.COM,
                    MainPageName = "HeliosP2Main",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-HeliosP2", Cnote="MainProperties", Cuser="HeliosP2" }
                    }
                },

                ["B547"] = new DeviceInfo
                {
                    PID = "B547",
                    Pname = "AURA LCD Display",
                    Psvg = "SVG-CHIONE LCD Display",
                    Resolution = "Resource3",
                    LCDWidth = 480, LCDHeight = 480,
                    PreviewWidth = 480, PreviewHeight = 480,
                    DefaultFps = 30,
                    Style = 3,
                    Protocol = DeviceProtocol.COM,
                    MainPageName = "AuraLCDMain",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="AURA LCD Display" }
                    }
                },

                ["0111"] = new DeviceInfo
                {
                    PID = "0111",
                    Pname = "AURA LCD Display",
                    Psvg = "SVG-CHIONE LCD Display",
                    Resolution = "Resource3",
                    LCDWidth = 480, LCDHeight = 480,
                    PreviewWidth = 480, PreviewHeight = 480,
                    DefaultFps = 30,
                    Style = 3,
                    Protocol = DeviceProtocol.COM,
                    MainPageName = "AuraLCDMain",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="AURA LCD Display" }
                    }
                },

                ["B548"] = new DeviceInfo
                {
                    PID = "B548",
                    Pname = "ATLAS LCD Display",
                    Psvg = "SVG-ATLAS LCD Display",
                    Resolution = "Resource5",
                    LCDWidth = 1480, LCDHeight = 720,
                    PreviewWidth = 740, PreviewHeight = 360,
                    DefaultFps = 30,
                    Style = 4,
                    Protocol = DeviceProtocol.HID2,
                    MainPageName = "AtlasLCDMain",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="ATLAS LCD Display" }
                    }
                },

                ["B54B"] = new DeviceInfo
                {
                    PID = "B54B",
                    Pname = "CHIONE AMOLED LCD",
                    Psvg = "SVG-CHIONE LCD Display",
                    Resolution = "Resource6",
                    LCDWidth = 2240, LCDHeight = 1080,
                    PreviewWidth = 1120, PreviewHeight = 540,
                    DefaultFps = 30,
                    Style = 6,
                    Protocol = DeviceProtocol.HID2,
                    MainPageName = "ChioneLCD6Main",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="CHIONE LCD 6 Display" }
                    }
                },

                ["B54C"] = new DeviceInfo
                {
                    PID = "B54C",
                    Pname = "CHIONE 6\" LCD",
                    Psvg = "SVG-CHIONE LCD Display",
                    Resolution = "Resource4",
                    LCDWidth = 960, LCDHeight = 480,
                    PreviewWidth = 960, PreviewHeight = 480,
                    DefaultFps = 30,
                    Style = 5,
                    Protocol = DeviceProtocol.HID3,
                    MainPageName = "ChioneLCD5Main",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="CHIONE LCD 5 Display" }
                    }
                },

                ["B54F"] = new DeviceInfo
                {
                    PID = "B54F",
                    Pname = "CHIONE 4\" LCD",
                    Psvg = "SVG-CHIONE LCD Display",
                    Resolution = "Resource3",
                    LCDWidth = 480, LCDHeight = 480,
                    PreviewWidth = 480, PreviewHeight = 480,
                    DefaultFps = 30,
                    Style = 7,
                    Protocol = DeviceProtocol.HID3,
                    MainPageName = "ChioneLCD4Main",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="CHIONE LCD 4 Display" }
                    }
                },

                ["B54E"] = new DeviceInfo
                {
                    PID = "B54E",
                    Pname = "AURA LITE LCD",
                    Psvg = "SVG-CHIONE LCD Display",
                    Resolution = "Resource2",
                    LCDWidth = 320, LCDHeight = 240,
                    PreviewWidth = 320, PreviewHeight = 240,
                    DefaultFps = 30,
                    Style = 8,
                    Mode = 1,
                    Protocol = DeviceProtocol.COM_SDK,
                    MainPageName = "AuraLite2LCDMain",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="AURA Lite II LCD Display" }
                    }
                },

                ["B550"] = new DeviceInfo
                {
                    PID = "B550",
                    Pname = "KALKAN LCD Display",
                    Psvg = "SVG-CHIONE LCD Display",
                    Resolution = "Resource2",
                    LCDWidth = 320, LCDHeight = 240,
                    PreviewWidth = 320, PreviewHeight = 240,
                    DefaultFps = 30,
                    Style = 8,
                    Mode = 2,
                    Protocol = DeviceProtocol.COM_SDK,
                    MainPageName = "AuraKKLCDMain",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="AURA DRAVOLIN LCD Display" }
                    }
                },

                ["B551"] = new DeviceInfo
                {
                    PID = "B551",
                    Pname = "AI LCD Display",
                    Psvg = "SVG-CHIONE LCD Display",
                    Resolution = "Resource3",
                    LCDWidth = 480, LCDHeight = 480,
                    PreviewWidth = 480, PreviewHeight = 480,
                    DefaultFps = 30,
                    Style = 9,
                    Protocol = DeviceProtocol.HID2,
                    MainPageName = "AIAuraLCDMain",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="AI LCD Display" }
                    }
                },

                ["B541"] = new DeviceInfo
                {
                    PID = "B541",
                    Pname = "HERMES M7",
                    Psvg = "SVG-HERMES M7",
                    Protocol = DeviceProtocol.HID,
                    MainPageName = "HermesM7Main",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="HERMES M7" }
                    }
                },

                ["B542"] = new DeviceInfo
                {
                    PID = "B542",
                    Pname = "HERMES M7",
                    Psvg = "SVG-HERMES M7",
                    Protocol = DeviceProtocol.HID,
                    MainPageName = "HermesM7Main",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="HERMES M7 2" }
                    }
                },

                ["B533"] = new DeviceInfo
                {
                    PID = "B533",
                    Pname = "CHIONE VA Display",
                    Psvg = "SVG-CHIONE VA Display",
                    Protocol = DeviceProtocol.HID,
                    MainPageName = "ChioneVAstn",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="CHIONE VA Display" }
                    }
                },

                ["B54D"] = new DeviceInfo
                {
                    PID = "B54D",
                    Pname = "AURA LITE Digital",
                    Psvg = "SVG-CHIONE VA Display",
                    Protocol = DeviceProtocol.HID,
                    MainPageName = "auraLiteIIdigital",
                    Children = new List<DeviceChildInfo>
                    {
                        new DeviceChildInfo{ Csvg="SVG-DigitalDisplay", Cnote="MainProperties", Cuser="AURA LITE Digital" }
                    }
                },
            };

        // Lookup helpers
        public static bool TryGet(string pid, out DeviceInfo info)
        {
            // Set first so that info is null on every false return, including the blank-PID path
            // that never reaches the dictionary.
            info = null;
            // Null, empty and whitespace PIDs return false here. Dictionary.TryGetValue throws
            // ArgumentNullException on a null key, and no registered key is blank, so these could
            // never match anyway.
            if (string.IsNullOrWhiteSpace(pid)) return false;
            // Matching ignores letter case only; nothing is trimmed, so " B534" with a leading
            // space is a miss.
            return _devices.TryGetValue(pid, out info);
        }

        /// <summary>
        /// Collapses a miss into null, so callers must check for null. DeviceResolutionMap
        /// substitutes Resource3 and 480×480 at 30 fps only for unknown PIDs. A registered PID
        /// whose entry sets no Resolution or LCD sizes, such as B534 or B540, instead yields
        /// whatever defaults DeviceInfo gives those properties.
        /// </summary>
        public static DeviceInfo Get(string pid)
            => TryGet(pid, out var d) ? d : null;

        /// <summary>
        /// Returns the shared dictionary itself, typed as read-only, rather than a copy.
        /// Enumeration order is the dictionary's own and is not promised to follow the order of the
        /// listing above.
        /// </summary>
        public static IReadOnlyDictionary<string, DeviceInfo> All => _devices;
    }
}
