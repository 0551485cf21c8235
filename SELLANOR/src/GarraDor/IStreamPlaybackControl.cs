/*
 * Describes the playback commands a stream source may offer, with a flags value that reports which
 * of them apply.
 */
using System;

namespace GarraDor
{
    /// <summary>
    /// Each member is a distinct power of two, so abilities combine; for example Pause plus Resume
    /// is 1 | 2 = 3.
    /// </summary>
    [Flags]
    public enum PlaybackCapability
    {
        None = 0,
        Pause = 1 << 0,
        Resume = 1 << 1,
        Seek = 1 << 2,
        Next = 1 << 3,
        Previous = 1 << 4,
        Shuffle = 1 << 5
    }

    public interface IStreamPlaybackControl
    {
        PlaybackCapability Capabilities { get; }

        void Pause();
        void Resume();
        void Next();
        void Previous();
        void Seek(TimeSpan position);
        void Shuffle();
    }
}
