// Stand-in for Vortice.DXGI (the only Vortice served needs .NET 8). Only the members the desktop
// duplication code calls. A plain stand-in: the factory it creates lists no graphics adapter, so
// DxgiMapper finds no output and the duplicator reports an invalid adapter, as on a machine
// without DXGI.
using System;
using SharpGen.Runtime;
using Vortice.Mathematics;

namespace Vortice.DXGI
{
    public static class DXGI
    {
        /// <summary>DXGI_ERROR_NOT_FOUND: no adapter or output at the index asked.</summary>
        public static readonly Result NotFound = new Result(unchecked((int)0x887A0002));

        public static Result CreateDXGIFactory1<T>(out T factory) where T : IDXGIFactory1
        {
            factory = (T)new IDXGIFactory1();
            return Result.Ok;
        }

        public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1
        {
            CreateDXGIFactory1<T>(out var factory).CheckError();
            return factory;
        }
    }

    public class IDXGIFactory1 : ComObject
    {
        public Result EnumAdapters1(int adapter, out IDXGIAdapter1 adapterOut)
        {
            adapterOut = null;
            return DXGI.NotFound;
        }
    }

    public class IDXGIAdapter : ComObject
    {
        public Result EnumOutputs(int output, out IDXGIOutput outputOut)
        {
            outputOut = null;
            return DXGI.NotFound;
        }
    }

    public class IDXGIAdapter1 : IDXGIAdapter
    {
        public AdapterDescription1 Description1 { get; }
    }

    public struct AdapterDescription1
    {
    }

    public class IDXGIOutput : ComObject
    {
        public OutputDescription Description { get; }
    }

    public struct OutputDescription
    {
        public RawRect DesktopCoordinates;
    }

    public class IDXGIOutput1 : IDXGIOutput
    {
        public IDXGIOutputDuplication DuplicateOutput(ComObject device)
        {
            return new IDXGIOutputDuplication();
        }
    }

    public class IDXGIResource : ComObject
    {
    }

    public struct OutduplFrameInfo
    {
        public long LastPresentTime;
    }

    /// <summary>An output's duplication; with no adapter behind it, no new frame ever arrives.</summary>
    public class IDXGIOutputDuplication : ComObject
    {
        /// <summary>DXGI_ERROR_WAIT_TIMEOUT: no new desktop image within the timeout.</summary>
        public static readonly Result WaitTimeout = new Result(unchecked((int)0x887A0027));

        public Result AcquireNextFrame(int timeoutInMilliseconds, out OutduplFrameInfo frameInfo, out IDXGIResource desktopResource)
        {
            frameInfo = default;
            desktopResource = null;
            return WaitTimeout;
        }

        public Result ReleaseFrame()
        {
            return Result.Ok;
        }
    }

    public enum Format
    {
    }

    public struct SampleDescription
    {
        public SampleDescription(int count, int quality)
        {
            Count = count; Quality = quality;
        }

        public int Count;
        public int Quality;
    }
}
