/*
 * Drives a HID device with 65-byte reports that start with a two-byte header, hold command and
 * payload bytes, and end in a checksum at index 17 from the inherited GetCSValue. B538_Set sends
 * the public CPU, GPU, dot, flash, temperature and mode fields and reads a reply. B538_Get sends a
 * query and reads version, mode and ambient bytes. Both decode the ambient bytes into AMBValue the
 * same way. Settings live in an INI file: IniFile_Check creates it with defaults, and the
 * properties read and write it through ReadPrivate and WritePrivate.
 */
using System;
using System.IO;

public class HIDB538III : SELLANOR.Page.HidTool
{
    public HIDB538III()
    {
        // The transport is made once per instance; StopThread closes it through ITClose.
        SetITransport(new SELLANOR.Page.HidTool.HidTransport64X(7040, 46392, "", 64));
    }

    /// <summary>
    /// These fill indexes 1 and 2 of every outgoing report; index 0 is left at zero.
    /// </summary>
    private const byte RPT_HEADER_1 = 0x38;
    private const byte RPT_HEADER_2 = 0xB5;

    public byte VerH = 0x00;
    public byte VerL = 0x00;
    public byte CpuH = 0x00;
    public byte CpuM = 0x00;
    public byte CpuL = 0x00;
    public byte GpuH = 0x00;
    public byte GpuM = 0x00;
    public byte GpuL = 0x00;
    public float AMBValue;
    public byte AMBTemp = 0x00;
    public byte AMBH = 0x00;
    public byte AMBM = 0x00;
    public byte AMBL = 0x00;
    public byte AMBDot = 0x00;
    public byte SetCpuDot = 0x00;
    public byte SetGpuDot = 0x00;
    public byte SetFlash = 0x00;
    public byte SetTemp = 0x00;
    /// <summary>
    /// 0xFF matches the byte B538_SetStop and B538_Get send at index 16; GetMode keeps 0xFF until
    /// B538_Get reads reply byte 6.
    /// </summary>
    public byte SetMode = 0xFF;
    public byte GetMode = 0xFF;

    public void StopThread() { ITClose(); }

    public async void HookCpuIdUp(int h) { }

    /// <summary>
    /// Sends a set-type report (index 3 = 0x01) with every digit and dot byte zeroed and reads no
    /// reply. Being async void, it returns to the caller at the first await, and the caller cannot
    /// await the write.
    /// </summary>
    public async void B538_SetStop()
    {
        byte[] Buf = new byte[65];
        Buf[1] = RPT_HEADER_1;
        Buf[2] = RPT_HEADER_2;

        Buf[3] = 0x01;
        Buf[4] = 0x01;
        Buf[5] = 0x00;
        Buf[6] = 0x00;
        Buf[7] = 0x00;
        Buf[8] = 0x00;
        Buf[9] = 0x02;
        Buf[10] = 0x00;
        Buf[11] = 0x00;
        Buf[12] = 0x00;
        Buf[13] = 0x00;
        Buf[14] = 0x00;
        Buf[15] = 0x01;

        Buf[16] = 0xFF;

        // GetCSValue is given the buffer and 17, and its result goes into index 17. It must
        // therefore run after every payload byte is set.
        Buf[17] = GetCSValue(Buf, 17);
        await ITWrite(Buf);
    }

    public async void B538_Set()
    {
        byte[] Buf = new byte[65];

        Buf[1] = RPT_HEADER_1;
        Buf[2] = RPT_HEADER_2;

        Buf[3] = 0x01;
        Buf[4] = 0x01;

        Buf[5] = CpuH;
        Buf[6] = CpuM;
        Buf[7] = CpuL;

        Buf[8] = SetCpuDot;

        Buf[9] = 0x02;

        Buf[10] = GpuH;
        Buf[11] = GpuM;
        Buf[12] = GpuL;

        Buf[13] = SetGpuDot;

        Buf[14] = SetFlash;

        Buf[15] = SetTemp;

        Buf[16] = SetMode;

        Buf[17] = GetCSValue(Buf, 17);
        await ITWrite(Buf);

        byte[] inputReportBuffer = new byte[65];
        await ITRead(inputReportBuffer);

        // Reply bytes 7 to 11 use the same layout that B538_Get decodes.
        AMBTemp = inputReportBuffer[7];
        AMBH = inputReportBuffer[8];
        AMBM = inputReportBuffer[9];
        AMBL = inputReportBuffer[10];
        AMBDot = inputReportBuffer[11];

        // Three decimal digits are combined into one value. Example: H=9, M=8, L=6 gives 986; with
        // the dot flag set to 1 it becomes 98.6; with AMBTemp 0 the Fahrenheit-to-Celsius step
        // turns it into 37.0.
        AMBValue = (AMBH * 100) + (AMBM * 10) + (AMBL);
        if (AMBDot == 0x01) AMBValue /= 10f;

        if (AMBTemp == 0x00) AMBValue = (AMBValue - 32f) * 5f / 9f;
    }

    public async void B538_Get()
    {
        byte[] Buf = new byte[65];

        Buf[1] = RPT_HEADER_1;
        Buf[2] = RPT_HEADER_2;

        Buf[3] = 0xFF;
        Buf[4] = 0x01;

        Buf[5] = 0x00;
        Buf[6] = 0x00;
        Buf[7] = 0x00;

        Buf[8] = 0x00;
        Buf[9] = 0x02;

        Buf[10] = 0x00;
        Buf[11] = 0x00;
        Buf[12] = 0x00;

        Buf[13] = 0x00;
        Buf[14] = 0x00;

        Buf[15] = 0x01;

        Buf[16] = 0xFF;

        Buf[17] = GetCSValue(Buf, 17);
        await ITWrite(Buf);

        byte[] inputReportBuffer = new byte[65];
        await ITRead(inputReportBuffer);

        // Version bytes sit at reply indexes 4 and 5 and the current mode at 6, ahead of the
        // ambient block.
        VerH = inputReportBuffer[4];
        VerL = inputReportBuffer[5];
        GetMode = inputReportBuffer[6];

        AMBTemp = inputReportBuffer[7];
        AMBH = inputReportBuffer[8];
        AMBM = inputReportBuffer[9];
        AMBL = inputReportBuffer[10];
        AMBDot = inputReportBuffer[11];
        AMBValue = (AMBH * 100) + (AMBM * 10) + (AMBL);
        if (AMBDot == 0x01) AMBValue /= 10f;
        if (AMBTemp == 0x00) AMBValue = (AMBValue - 32f) * 5f / 9f;
    }

    /// <summary>
    /// B538_Get is async void and is not awaited, so VerH, GetMode and the ambient fields may not
    /// be updated yet when GetNot returns.
    /// </summary>
    public void GetNot()
    {
        IniFile_Check("AtlasSettings2.ini");
        B538_Get();
    }

    /// <summary>
    /// The file is written only when absent, so existing settings survive. The default text lists
    /// every key the properties below read, all in the AtlasSettings section.
    /// </summary>
    public void IniFile_Check(string ini = "AtlasSettings2.ini")
    {
        IniName = ini;
        if (!File.Exists(IniFilePath))
            File.WriteAllText(IniFilePath, "[AtlasSettings]\nAlarmOnOf=false\nDefaultTemperatureThreshold=90\nSetting_Mod=1\nSetting_GPU_Index=0\nSetting_GPU_Temp=1\nSetting_GPU_Card=GPU Temperature");
    }

    /// <summary>
    /// Each property maps to one key in the AtlasSettings section. Getters return Item2 of the
    /// tuple ReadPrivate returns, and setters write the value as text.
    /// </summary>
    public string AlarmOnOf { get { return ReadPrivate("AtlasSettings", "AlarmOnOf", 255).Item2; } set { WritePrivate("AtlasSettings", "AlarmOnOf", value); } }
    public string DefaultTemperatureThreshold { get { return ReadPrivate("AtlasSettings", "DefaultTemperatureThreshold", 255).Item2; } set { WritePrivate("AtlasSettings", "DefaultTemperatureThreshold", value); } }
    /// <summary>
    /// TryParse leaves result at 0 for empty or non-numeric text, so a missing key reads as index
    /// 0.
    /// </summary>
    public int Setting_GPU_Index { get { int.TryParse(ReadPrivate("AtlasSettings", "Setting_GPU_Index", 255).Item2, out int result); return result; } set { WritePrivate("AtlasSettings", "Setting_GPU_Index", value.ToString()); } }
    public string Setting_GPU_Temp { get { return ReadPrivate("AtlasSettings", "Setting_GPU_Temp", 255).Item2; } set { WritePrivate("AtlasSettings", "Setting_GPU_Temp", value); } }
    public string Setting_GPU_Card { get { return ReadPrivate("AtlasSettings", "Setting_GPU_Card", 255).Item2; } set { WritePrivate("AtlasSettings", "Setting_GPU_Card", value); } }
    /// <summary>
    /// byte.TryParse yields 0 for text that is not a number in 0–255. For example, "300" or "abc"
    /// both read as 0.
    /// </summary>
    public byte Setting_Mod { get { byte result; byte.TryParse(ReadPrivate("AtlasSettings", "Setting_Mod", 255).Item2, out result); return result; } set { WritePrivate("AtlasSettings", "Setting_Mod", value.ToString()); } }
}
