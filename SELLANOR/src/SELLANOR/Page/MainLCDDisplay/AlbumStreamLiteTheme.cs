/*
 * Runs the gallery theme on the HID LCDs by overriding each device hook of AlbumStreamTheme, so
 * readiness, queue depth, wake-up, frames and transfer replies go through an HIDB54E_B550. Because
 * OnlySupportStream always returns true, the base SendFile always streams, sending a bitmap only
 * while the HID queue is empty.
 */
using System.Drawing;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// The gallery theme of the HID LCDs (AuraLite2, AuraKK): AlbumStreamTheme with every device step
    /// going through HIDB54E_B550, which takes stream frames as bitmaps.
    /// </summary>
    public class AlbumStreamLiteTheme : AlbumStreamTheme
    {
        private HIDB54E_B550 _hidMessenger;

        /// <summary>
        /// Chains to the string-only base constructor, so the serial _messenger stays null and
        /// every device step must use _hidMessenger.
        /// </summary>
        public AlbumStreamLiteTheme(HIDB54E_B550 messenger, int Style, int mode = 0, string szPID = "") : base(szPID)
        {
            _hidMessenger = messenger;
        }

        public void StartTheme(HIDB54E_B550 messenger)
        {
            // A null messenger keeps the one already held.
            if (messenger != null)
            {
                _hidMessenger = messenger;
            }
            StartAlbum();
        }

        public void ReturnFromAPM_RESUMEAUTOMATIC(HIDB54E_B550 messenger)
        {
            // Resume can be reported off the UI thread, so the call re-runs itself synchronously
            // on the dispatcher before stopping and restarting.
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
            return _hidMessenger != null && _hidMessenger.Status();
        }

        protected override bool OnlySupportStream()
        {
            return true;
        }

        protected override int QueueCount()
        {
            return _hidMessenger.GetQueueCount();
        }

        /// <summary>
        /// Wakes the panel only when the messenger's own flag says stream-only, although
        /// OnlySupportStream always answers true.
        /// </summary>
        protected override void PrepareDevice()
        {
            if (_hidMessenger.bOnlySupportStream)
            {
                _hidMessenger.SendPowerState(PowerState.pw_resume);
                _hidMessenger.RealTimeDisplayMode(true);
            }
        }

        protected override void SendStreamFrame(Bitmap frame)
        {
            _hidMessenger.SendRealTimeDataBitmapBuf(frame);
        }

        protected override void SendBackground(byte[] data, bool isVideo)
        {
            _hidMessenger.SendBGDataBuf(data, isVideo, 0, 0, 0);
        }

        /// <summary>
        /// Messenger_DataReceived closes the waiting window on these HID codes, in place of the
        /// serial codes 989 and 991.
        /// </summary>
        protected override bool IsTransferDone(int returncode)
        {
            return returncode == (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_LCD_DATA_IMAGE_POSTER_PROCESS_SUCCESS
                || returncode == (int)HIDB54E_B550.HID_RETURN_CODE.RETURN_TO_LCD_DATA_EXIST_COUNT;
        }
    }
}
