/*
 * Names why a stream ended: user stop, restart, end, or process error.
 */
using System.Windows.Interop;

namespace GarraDor
{
    public enum StreamEndReason
    {
        UserStop,
        InternalRestart,
        EndOfStream,
        ProcessError
    }
}
