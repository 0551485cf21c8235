// Stand-in for Vortice.Direct3D11 and the Vortice.Direct3D enums it takes (the only Vortice served
// needs .NET 8). Only the members the desktop duplication code calls. A plain stand-in: no Direct3D
// runtime stands behind it, so D3D11CreateDevice reports DXGI_ERROR_UNSUPPORTED; textures are kept
// in memory, so a device made by hand still copies and maps them as the capture code expects.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D
{
    public enum DriverType
    {
        Unknown = 0,
        Hardware = 1,
        Reference = 2,
        Null = 3,
        Software = 4,
        Warp = 5,
    }

    public enum FeatureLevel
    {
        Level_11_0 = 0xb000,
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
        None = 0,
        BgraSupport = 0x20,
    }

    [Flags]
    public enum BindFlags
    {
        None = 0,
    }

    public enum ResourceUsage
    {
        Default = 0,
        Immutable = 1,
        Dynamic = 2,
        Staging = 3,
    }

    [Flags]
    public enum CpuAccessFlags
    {
        None = 0,
        Write = 0x10000,
        Read = 0x20000,
    }

    public enum MapMode
    {
        Read = 1,
        Write = 2,
    }

    [Flags]
    public enum MapFlags
    {
        None = 0,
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
        public int DepthPitch;
    }

    public class ID3D11Resource : ComObject
    {
        internal byte[] Data;
    }

    public class ID3D11Texture2D : ID3D11Resource
    {
        public Texture2DDescription Description { get; internal set; }
    }

    public class ID3D11Device : ComObject
    {
        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description)
        {
            // 4 bytes a pixel, as the BGRA desktop surfaces the capture code reads.
            return new ID3D11Texture2D { Description = description, Data = new byte[description.Width * description.Height * 4] };
        }
    }

    public class ID3D11DeviceContext : ComObject
    {
        private readonly Dictionary<ID3D11Resource, GCHandle> _mapped = new Dictionary<ID3D11Resource, GCHandle>();

        public void CopyResource(ID3D11Resource destination, ID3D11Resource source)
        {
            Buffer.BlockCopy(source.Data, 0, destination.Data, 0, Math.Min(source.Data.Length, destination.Data.Length));
        }

        public MappedSubresource Map(ID3D11Resource resource, int subresource, MapMode mode, MapFlags flags)
        {
            var handle = GCHandle.Alloc(resource.Data, GCHandleType.Pinned);
            _mapped[resource] = handle;
            int rowPitch = resource is ID3D11Texture2D tex ? tex.Description.Width * 4 : resource.Data.Length;
            return new MappedSubresource { DataPointer = handle.AddrOfPinnedObject(), RowPitch = rowPitch, DepthPitch = resource.Data.Length };
        }

        public void Unmap(ID3D11Resource resource, int subresource)
        {
            if (_mapped.TryGetValue(resource, out var handle))
            {
                handle.Free();
                _mapped.Remove(resource);
            }
        }

        public void ClearState()
        {
            foreach (var handle in _mapped.Values)
                handle.Free();
            _mapped.Clear();
        }

        public void Flush()
        {
            // Every call above runs at once, so no command is ever left queued.
        }
    }
}
