using System;
using System.IO;
using GallaRo;

namespace SELLANOR.Page.ChioneVA
{
    /// <summary>
    /// The Chione VA settings (User.uo in the config folder, JSON): c holds the values, read and
    /// written whole through HidTool's FileRead/FileWrite.
    /// </summary>
    public class User
    {
        public Control c = new Control();

        [Serializable]
        public class Control
        {
            public int Display { get; set; }
            public int Temp { get; set; }
            public bool Scale { get; set; }
            public int VaMode { get; set; }
            public bool FanSpeedSwich { get; set; }
            public int FanSpeedRPM { get; set; }
            public string FanSpeedName { get; set; } = "";
            public bool PumpSpeedSwich { get; set; }
            public int PumpSpeedRPM { get; set; }
            public string PumpSpeedName { get; set; } = "";
            public string GpuSetName1 { get; set; } = "";
            public string GpuSetName2 { get; set; } = "";
            public int GpuSetTemp { get; set; }
        }

        private static string UserFile => Path.Combine(AppLocalPaths.ConfigFolder, "User.uo");

        /// <summary>
        /// A missing or unreadable file leaves c as it is.
        /// </summary>
        public void FileReadUser()
        {
            c = new HidTool().FileRead<Control>(UserFile) ?? c;
        }

        public bool FileWriteUser()
        {
            return new HidTool().FileWrite<Control>(UserFile, c);
        }
    }
}
