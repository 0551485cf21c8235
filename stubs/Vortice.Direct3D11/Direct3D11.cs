// Stand-in for Vortice.Direct3D11 and the Vortice.Direct3D enums it takes (the only Vortice served
// needs .NET 8). Only the members the desktop duplication code calls. A plain stand-in: no Direct3D
// runtime stands behind it, so D3D11CreateDevice reports DXGI_ERROR_UNSUPPORTED and no device or
// context is ever made; their methods say so if reached.
using System;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D
{
    /// <summary>
    /// DriverType keeps only Unknown in this stub. Vortice's enum also lists Hardware, Reference,
    /// Null, Software and Warp, and its Unknown is 0 as well.
    /// </summary>
    public enum DriverType
    {
        Unknown = 0,
    }

    /// <summary>
    /// FeatureLevel has no members in this stub. Vortice's enum names the levels from Level_9_1
    /// upward, so here a level can only be passed as a cast number.
    /// </summary>
    public enum FeatureLevel
    {
    }
}

namespace Vortice.Direct3D11
{
    public static class D3D11
    {
        /// <summary>DXGI_ERROR_UNSUPPORTED: no Direct3D runtime here.</summary>
        public static readonly Result Unsupported = new Result(unchecked((int)0x887A0004));

        public static Result D3D11CreateDevice(IDXGIAdapter adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
        {
            device = null;
            immediateContext = null;
            return Unsupported;
        }
    }

    [Flags]
    public enum DeviceCreationFlags
    {
        BgraSupport = 0x20,
    }

    [Flags]
    public enum BindFlags
    {
    }

    public enum ResourceUsage
    {
        Staging = 3,
    }

    [Flags]
    public enum CpuAccessFlags
    {
        Read = 0x20000,
    }

    public enum MapMode
    {
        Read = 1,
    }

    [Flags]
    public enum MapFlags
    {
    }

    public struct Texture2DDescription
    {
        public int Width;
        public int Height;
        public int MipLevels;
        public int ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
    }

    public struct MappedSubresource
    {
        public IntPtr DataPointer;
        public int RowPitch;
    }

    public class ID3D11Resource : ComObject
    {
    }

    public class ID3D11Texture2D : ID3D11Resource
    {
        public Texture2DDescription Description { get; }
    }

    public class ID3D11Device : ComObject
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description)
        {
            throw new NotSupportedException("No Direct3D runtime here.");
        }
    }

    public class ID3D11DeviceContext : ComObject
    {
        public void CopyResource(ID3D11Resource destination, ID3D11Resource source)
        {
            throw new NotSupportedException("No Direct3D runtime here.");
        }

        public MappedSubresource Map(ID3D11Resource resource, int subresource, MapMode mode, MapFlags flags)
        {
            throw new NotSupportedException("No Direct3D runtime here.");
        }

        public void Unmap(ID3D11Resource resource, int subresource)
        {
            throw new NotSupportedException("No Direct3D runtime here.");
        }

        public void ClearState()
        {
            throw new NotSupportedException("No Direct3D runtime here.");
        }

        public void Flush()
        {
            throw new NotSupportedException("No Direct3D runtime here.");
        }
    }
}
