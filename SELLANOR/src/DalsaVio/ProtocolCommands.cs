namespace DalsaVio
{
    /// <summary>
    /// Pieces of a SerialMessenger frame. COM_HEADER opens and closes every frame, which is why the
    /// sender stuffs 0x5A inside a frame. The request header follows the command line
    /// ("POST brightness 1\r\n") and gives the body length; the new protocol also gives the SN,
    /// which the device answers with AckNumber=SN+1.
    /// </summary>
    public static class ProtocolCommands
    {
        public const byte COM_HEADER = 0x5A;

        public static string REQUEST_HEADER(int contentLength)
        {
            return string.Format("ContentLength={0}\r\n\r\n", contentLength);
        }

        public static string NEW_REQUEST_HEADER(long seqNumber, int contentLength)
        {
            return string.Format("SeqNumber={0}\r\nContentLength={1}\r\n\r\n", seqNumber, contentLength);
        }
    }
}
