/// <summary>
/// Chione digital display (PID B53C): the same panel and reports as the Boreas one, with its own
/// header byte.
/// </summary>
public class HIDB53CII : HIDB53AII
{
    public HIDB53CII(string FileName, HookHidToMain hookHidToMain) : base(FileName, hookHidToMain, 46396, 0x3C) { }
}
