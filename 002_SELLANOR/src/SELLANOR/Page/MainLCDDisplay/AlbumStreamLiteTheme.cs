using System.Drawing;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// The gallery theme of the HID LCDs (AuraLite2, AuraKK): AlbumStreamTheme with every device step
    /// going through HIDB54E_B550, which takes stream frames as bitmaps.
    /// </summary>
    public class AlbumStreamLiteTheme : AlbumStreamTheme
    {
        private HIDB54E_B550 _messenger;

        public AlbumStreamLiteTheme(HIDB54E_B550 messenger, int Style, int mode = 0, string szPID = "") : base(Style, mode, szPID)
        {
            _messenger = messenger;
        }

        public void StartTheme(HIDB54E_B550 messenger)
        {
            if (messenger != null)
            {
                _messenger = messenger;
            }
            StartAlbum();
        }

        public void ReturnFromAPM_RESUMEAUTOMATIC(HIDB54E_B550 messenger)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new System.Action(() => ReturnFromAPM_RESUMEAUTOMATIC(messenger)));
                return;
            }
            StopTheme();
            StartTheme(messenger);
        }

        protected override bool DeviceReady()
        {
            return _messenger != null && _messenger.Status();
        }

        protected override bool OnlySupportStream()
        {
            return _messenger.bOnlySupportStream;
        }

        protected override int QueueCount()
        {
            return _messenger.GetQueueCount();
        }

        protected override void PrepareDevice()
        {
            if (_messenger.bOnlySupportStream)
            {
                _messenger.SendPowerState(PowerState.pw_resume);
                lCurrentQueueSN = _messenger.RealTimeDisplayMode(true);
            }
        }

        protected override long SendStreamFrame(Bitmap frame)
        {
            return _messenger.SendRealTimeDataBitmapBuf(frame);
        }

        protected override long SendBackground(byte[] data, bool isVideo)
        {
            return _messenger.SendBGDataBuf(data, isVideo, 0, 0, 0);
        }

        protected override bool IsTransferDone(int returncode)
        {
            return returncode == (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_LCD_DATA_IMAGE_POSTER_PROCESS_SUCCESS
                || returncode == (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_LCD_DATA_EXIST_COUNT;
        }
    }
}
