using System;
using System.Drawing;
using System.Threading.Tasks;

namespace GarraDor
{
    /// <summary>
    /// Runs a GAYouTubeStreamFun session and keeps its state: Starting until the first frame,
    /// Running while frames arrive, Reconnecting after a process error (the same stream is started
    /// again, up to MaxReconnects times), Error once those are used up, Stopped at the end.
    /// Frames are handed on to VideoFrameArrived, whose handler owns and disposes them.
    /// </summary>
    public sealed class YouTubeStreamController
    {
        private const int MaxReconnects = 3;

        private readonly GAYouTubeStreamFun _stream;

        private string _url;
        private int _width, _height, _fps;
        private ScaleMode _scaleMode;
        private Rotation _rotation;
        private int _reconnects;

        public YouTubeControllerState State { get; private set; } = YouTubeControllerState.Stopped;

        public event Action<Bitmap> VideoFrameArrived;
        public event Action<YouTubeControllerState> StateChanged;

        public YouTubeStreamController(GAYouTubeStreamFun stream)
        {
            _stream = stream;
            _stream.OnBitmapFrame += Stream_OnBitmapFrame;
            _stream.OnStreamEndedEx += Stream_OnStreamEndedEx;
        }

        public void Start(string url, int width, int height, int fps, ScaleMode scaleMode, Rotation rotation)
        {
            _url = url;
            _width = width;
            _height = height;
            _fps = fps;
            _scaleMode = scaleMode;
            _rotation = rotation;
            _reconnects = 0;

            SetState(YouTubeControllerState.Starting);
            _stream.Start(url, width, height, fps, scaleMode, rotation);
        }

        public void Stop()
        {
            // The state goes first, so the UserStop end that Stop raises is not taken for an error.
            SetState(YouTubeControllerState.Stopped);
            _stream.Stop();
        }

        private void Stream_OnBitmapFrame(object sender, Bitmap bmp)
        {
            if (State == YouTubeControllerState.Stopped)
            {
                bmp.Dispose();
                return;
            }
            if (State != YouTubeControllerState.Running)
            {
                _reconnects = 0;
                SetState(YouTubeControllerState.Running);
            }

            if (VideoFrameArrived != null)
                VideoFrameArrived(bmp);
            else
                bmp.Dispose();
        }

        private void Stream_OnStreamEndedEx(StreamEndReason reason)
        {
            switch (reason)
            {
                case StreamEndReason.InternalRestart:
                    // A live quality switch: the stream goes on at the new size.
                    return;

                case StreamEndReason.ProcessError:
                    if (State == YouTubeControllerState.Stopped)
                        return;
                    if (_reconnects >= MaxReconnects)
                    {
                        SetState(YouTubeControllerState.Error);
                        return;
                    }
                    _reconnects++;
                    SetState(YouTubeControllerState.Reconnecting);
                    // Started off the reader thread that raised the end.
                    Task.Run(() => _stream.Start(_url, _width, _height, _fps, _scaleMode, _rotation));
                    return;

                default:
                    SetState(YouTubeControllerState.Stopped);
                    return;
            }
        }

        private void SetState(YouTubeControllerState state)
        {
            if (State == state)
                return;
            State = state;
            StateChanged?.Invoke(state);
        }
    }
}
