// Stand-in for AForge.Video.DirectShow (USB cameras through DirectShow, not served for net48).
// Only the members GAUSBCamFun calls. A plain stand-in for the camera device: no DirectShow here,
// so the video input category lists no camera and a capture device reports no capabilities and
// raises no frame; starting and stopping it still keep IsRunning as the real device does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using AForge.Video;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid(0x860BB310, 0x5D01, 0x11D0, 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86);
    }

    public class FilterInfo
    {
        public string Name { get; }
        public string MonikerString { get; }
    }

    /// <summary>The filters of one category; DirectShow is absent here, so the list is empty.</summary>
    public class FilterInfoCollection : IEnumerable
    {
        private readonly List<FilterInfo> _filters = new List<FilterInfo>();

        public FilterInfoCollection(Guid category)
        {
        }

        public FilterInfo this[int index] => _filters[index];
        public IEnumerator GetEnumerator() => _filters.GetEnumerator();
    }

    public class VideoCapabilities
    {
        public Size FrameSize { get; }
    }

    public class VideoCaptureDevice
    {
        private readonly ManualResetEvent _stopped = new ManualResetEvent(true);

        public VideoCaptureDevice(string deviceMoniker)
        {
        }

        public VideoCapabilities[] VideoCapabilities { get; } = new VideoCapabilities[0];
        public VideoCapabilities VideoResolution { get; set; }
        public bool IsRunning { get; private set; }

        public event NewFrameEventHandler NewFrame;

        public void Start()
        {
            _stopped.Reset();
            IsRunning = true;
        }

        public void SignalToStop()
        {
            IsRunning = false;
            _stopped.Set();
        }

        public void WaitForStop()
        {
            _stopped.WaitOne();
        }
    }
}
