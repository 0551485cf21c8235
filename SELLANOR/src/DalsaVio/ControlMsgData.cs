namespace DalsaVio
{
    /// <summary>
    /// One queued command of SerialMessenger: its SN, its name (which picks the send path), the
    /// framed command, and for uploads the file name, file bytes and framed MD5 packet.
    /// </summary>
    public class ControlMsgData
    {
        public long CmdSN { get; set; }
        public string CmdName { get; set; }
        public byte[] CmdData { get; set; }
        public string FileName { get; set; }
        public byte[] FileData { get; set; }
        public byte[] FileMD5 { get; set; }
    }
}
