// Stand-in for AForge.Video (not served for net48): the new-frame event that video sources raise.
// Only the members the program uses.
using System;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        /// <summary>The new frame; the source disposes it after the handlers return.</summary>
        public Bitmap Frame { get; }
    }
}
