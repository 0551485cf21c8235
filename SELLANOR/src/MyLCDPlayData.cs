/// <summary>
/// Holds a processSN, a file name and a sendTime for one play entry.
/// </summary>
internal struct MyLCDPlayData
{
    public long processSN;
    public string fileName;
    public long sendTime;
}
