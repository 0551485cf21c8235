using System.Collections.Concurrent;
using Vortice.Direct3D11;
using Vortice.DXGI;
using GarraDor;

namespace GarraDor
{
}
