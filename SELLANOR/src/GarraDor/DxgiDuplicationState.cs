/*
 * Names four lifecycle states: stopped, initializing, running and stopping.
 */
using System.Drawing.Imaging;
using SELLANOR.Class;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace GarraDor
{
    public enum DxgiDuplicationState
    {
        Stopped,
        Initializing,
        Running,
        Stopping
    }
}
