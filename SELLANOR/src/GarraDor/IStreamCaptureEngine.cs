/*
 * Contract for a disposable capture engine with Start and Stop and a target frame rate, which
 * reports bitmap frames, statistics and status text through events.
 */
using System;
using System.Drawing;

namespace GarraDor
{
    public interface IStreamCaptureEngine : IDisposable
    {
        bool Start();
        void Stop();

        int TargetFps { get; set; }

        event Action<Bitmap> OnFrame;
        event Action<CaptureStats> OnStats;
        event Action<string> OnStatus;
    }
}
