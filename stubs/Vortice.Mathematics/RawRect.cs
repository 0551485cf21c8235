// Stand-in for Vortice.Mathematics (not served for net48): RawRect, the edge rectangle DXGI uses
// for an output's desktop coordinates.
namespace Vortice.Mathematics
{
    public struct RawRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
