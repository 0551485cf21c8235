/*
 * Lists idle, downloading, buffering, playing, ended and error states for a stream.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using GallaRo;

namespace GarraDor
{
    public enum YouTubeStreamState
    {
        Idle = 0,
        Downloading,
        Buffering,
        Playing,
        Ended,
        Error
    }
}
