/*
 * Controls a second HID device with 65-byte reports headed 0x3A 0xB5, where byte 3 selects the
 * request: OffLite sends 0x00, SetLite 0x01 with display bytes, and GetLite 0xFF followed by a
 * read. Each report gets a checksum at index 21 from GetCSValue over the full buffer length. User
 * options in Note are loaded from and saved to a config file through the inherited FileRead and
 * FileWrite.
 */
using System;
using System.IO;
using System.Threading.Tasks;

public class HIDB54D : SELLANOR.Page.HidTool
{
    public HIDB54D()
    {
        SetITransport(new SELLANOR.Page.HidTool.HidTransport64X(7040, 46413, "", 64));
    }

    public void Close() { ITClose(); }

    [Serializable]
    public class Note
    {
        public byte LEDcpugpufan { get; set; }
        public byte DataSource { get; set; }
        public byte GpuListIndex { get; set; }
        public byte FanListIndex { get; set; }
        public int Loop_SecondsMax { get; set; } = 10;
        public byte PCisLiteOff { get; set; } = 1;
    }

    private string UnoteNm = Path.Combine(GallaRo.AppLocalPaths.ConfigFolder, "HIDB54D.zus");

    public Note Uinote;

    public byte Cpu { get; set; }
    public byte Gpu { get; set; }
    public byte Fan { get; set; }

    public byte Lite { get; set; }
    /// <summary>
    /// Lite comes from reply byte 3, so this is true when that byte is 0, including when no reply
    /// was read.
    /// </summary>
    public bool isLiteOff => Lite == 0;

    public byte VerH { get; set; }
    public byte VerL { get; set; }
    /// <summary>
    /// The minor part is padded to two digits. Example: VerH=1, VerL=5 gives "1.05".
    /// </summary>
    public string Ver => VerH.ToString() + "." + VerL.ToString("D2");

    public async void OffLite()
    {
        byte[] Buf = new byte[65];

        Buf[0] = 0x00;
        Buf[1] = 0x3A;
        Buf[2] = 0xB5;

        Buf[3] = 0x00;

        // All bytes after the header stay zero here; GetCSValue is given the whole 65-byte length,
        // and its result is placed at index 21.
        Buf[21] = GetCSValue(Buf, Buf.Length);

        // With no transport the report is built but nothing is sent, and no error is raised.
        if (_transport != null)
            await ITWrite(Buf);
    }

    public async void SetLite(byte L8000, byte L0800, byte L0080, byte L0008,
        byte Dot,
        byte W800, byte W080, byte W008,
        byte D100, byte D180, byte D108,
        byte Temp, byte CPU, byte GPU, byte FAN,
        byte Flash = 0, byte Time = 5)
    {
        byte[] Buf = new byte[65];

        Buf[0] = 0x00;
        Buf[1] = 0x3A;
        Buf[2] = 0xB5;

        Buf[3] = 0x01;

        Buf[4] = L8000;
        Buf[5] = L0800;
        Buf[6] = L0080;
        Buf[7] = L0008;

        Buf[8] = Dot;

        Buf[9] = W800;
        Buf[10] = W080;
        Buf[11] = W008;

        Buf[12] = D100;
        Buf[13] = D180;
        Buf[14] = D108;

        Buf[15] = Temp;
        Buf[16] = CPU;
        Buf[17] = GPU;
        Buf[18] = FAN;

        Buf[19] = Flash;
        Buf[20] = Time;

        // Index 21 follows the last payload byte (Time at 20), so the checksum is computed after
        // all of them are set.
        Buf[21] = GetCSValue(Buf, Buf.Length);

        if (_transport != null)
            await ITWrite(Buf);
    }

    public async Task GetLite()
    {
        byte[] Buf = new byte[65];

        Buf[0] = 0x00;
        Buf[1] = 0x3A;
        Buf[2] = 0xB5;

        Buf[3] = 0xFF;

        Buf[21] = GetCSValue(Buf, Buf.Length);

        if (_transport != null) await ITWrite(Buf);

        byte[] inputReportBuffer = new byte[65];

        // ITRead2 is called without await, and the fields below are read from inputReportBuffer
        // right after. When _transport is null the buffer stays zeroed, so VerH, VerL, Lite, Cpu,
        // Gpu and Fan all become 0.
        if (_transport != null) ITRead2(inputReportBuffer);

        VerH = inputReportBuffer[4];
        VerL = inputReportBuffer[5];

        Lite = inputReportBuffer[3];

        Cpu = inputReportBuffer[7];
        Gpu = inputReportBuffer[8];
        Fan = inputReportBuffer[9];

        Console.WriteLine("GetLite " + Ver);
    }

    /// <summary>
    /// Loads the options file. If FileRead gives null, defaults are created (Loop_SecondsMax 10,
    /// PCisLiteOff 1) and written back immediately, so the file exists afterwards.
    /// </summary>
    public Note GetNot()
    {
        Uinote = this.FileRead<Note>(UnoteNm);
        if (Uinote == null)
        {
            Uinote = new Note();
            SetNot();
        }
        return Uinote;
    }

    /// <summary>
    /// Writes whatever Uinote holds, so GetNot or a direct assignment must set it first; returns
    /// FileWrite's result.
    /// </summary>
    public bool SetNot()
    {
        return this.FileWrite<Note>(UnoteNm, Uinote);
    }
}
