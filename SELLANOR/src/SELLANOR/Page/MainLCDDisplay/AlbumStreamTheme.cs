using GallaRo;
using GarraDor;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Threading;

namespace SELLANOR.Page.MainLCDDisplay
{
    /// <summary>
    /// The gallery theme of the LCDs that may only take a real-time stream (ChioneLCD2/4/5). It shows
    /// the AlbumTheme view. While the device supports backgrounds it sends files as AlbumTheme does;
    /// in stream-only mode a picture is streamed as one frame sent once a second, and a video is
    /// decoded to panel-sized frames by the GAVideoFileFun player.
    /// </summary>
    public class AlbumStreamTheme : AlbumTheme
    {
        // JPEG quality of the streamed frames, as in ClockStreamTheme.
        private int nLCDJpegQuality = 30;
        private GAVideoFileFun videoFileCam = new GAVideoFileFun();
        private DispatcherTimer imageStreamTimer;
        private Bitmap streamImage;

        public AlbumStreamTheme(DalsaVio.SerialMessenger messenger, int Style, int mode = 0, string szPID = "") : base(messenger, Style, mode, szPID)
        {
        }

        /// <summary>
        /// For AlbumStreamLiteTheme, which talks to its device through its own messenger.
        /// </summary>
        protected AlbumStreamTheme(string szPID) : base(szPID)
        {
        }

        protected virtual bool OnlySupportStream()
        {
            return _messenger.bOnlySupportStream;
        }

        protected virtual int QueueCount()
        {
            return _messenger.GetQueueCount();
        }

        protected virtual void SendStreamFrame(Bitmap frame)
        {
            _messenger.SendRealTimeDataBuf(GACommonMedia.ConvertBitmapToJpgBuffer(frame, nLCDJpegQuality));
        }

        /// <summary>
        /// Stream-only devices are woken and switched to real-time mode before any frame is sent.
        /// </summary>
        protected override void PrepareDevice()
        {
            if (OnlySupportStream())
            {
                _messenger.SendPowerState(PowerState.pw_resume, false);
                _messenger.RealTimeDisplayMode(true);
            }
        }

        protected override bool SendFile(string filePath, bool isVideo)
        {
            if (!OnlySupportStream())
            {
                return base.SendFile(filePath, isVideo);
            }

            StopSending();
            if (isVideo)
            {
                videoFileCam.StartSingleWithFFmpegPipe(filePath, nLCDDisplayWidth, nLCDDisplayHeight, nFPS, FrameCallbackFormat.Bitmap, null, new BitmapFrameHandler(VideoFileCam_NewFrame));
            }
            else
            {
                byte[] imageBuffer = DeviceImageBuffer(filePath);
                if (imageBuffer == null)
                {
                    return false;
                }
                using (MemoryStream imageStream = new MemoryStream(imageBuffer))
                using (Bitmap decoded = new Bitmap(imageStream))
                {
                    streamImage = new Bitmap(decoded);
                }
                imageStreamTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                imageStreamTimer.Tick += (s, e) => SendWhenIdle(streamImage);
                imageStreamTimer.Start();
                SendWhenIdle(streamImage);
            }
            // A stream has no transfer-done reply, so the waiting window closes here.
            SetOpen_Brightness_Rotation(4);
            return true;
        }

        private void VideoFileCam_NewFrame(object sender, Bitmap bitmap)
        {
            SendWhenIdle(bitmap);
        }

        /// <summary>
        /// A frame is sent only while the device queue is empty; otherwise it is dropped and the next
        /// one is sent fresh.
        /// </summary>
        private void SendWhenIdle(Bitmap frame)
        {
            try
            {
                if (DeviceReady() && QueueCount() < 1)
                {
                    SendStreamFrame(frame);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}: AlbumStream: send frame: {ex.Message}");
            }
        }

        protected override void StopSending()
        {
            if (videoFileCam.IsRunning())
            {
                videoFileCam.Stop();
            }
            imageStreamTimer?.Stop();
            imageStreamTimer = null;
            streamImage?.Dispose();
            streamImage = null;
        }
    }
}
