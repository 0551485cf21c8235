using System.Threading.Tasks;

/// <summary>
/// Hermes M7 on the second receiver (PID B542): HIDB541's requests with report ID 0x13, battery
/// 0x4A and hookHidBkData Fw 2; the lighting comes back in pages 0-9 (byte 3) of command 0x44.
/// </summary>
public class HIDB542 : HIDB541
{
    public HIDB542(string FileName, HookHidToMain hookHidToMain, int VerH, int VerL) : base(FileName, hookHidToMain, VerH, VerL, 46402, 0x13, 0x4A, 2) { }

    /// <summary>
    /// Asks for lighting page 0.
    /// </summary>
    public async void Get1344()
    {
        await Send(0x44, 0x0A, 0);
    }

    /// <summary>
    /// Takes a lighting page the page has read and, up to page 9, asks for the next one after wait
    /// milliseconds.
    /// </summary>
    public async void LightingEffect(byte[] page, int wait)
    {
        if (page[3] >= 9)
        {
            return;
        }
        await Task.Delay(wait);
        await Send(0x44, 0x0A, (byte)(page[3] + 1));
    }
}
