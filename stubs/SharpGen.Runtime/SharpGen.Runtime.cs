// Stand-in for SharpGen.Runtime (the COM base types under the Vortice packages; the only Vortice
// served needs .NET 8). Only what the desktop duplication code calls: Result (an HRESULT) and the
// ComObject base of the Vortice interfaces.
using System;

namespace SharpGen.Runtime
{
    public readonly struct Result
    {
        public static readonly Result Ok = new Result(0);

        public Result(int code) { Code = code; }

        public int Code { get; }
        public bool Success => Code >= 0;
        public bool Failure => Code < 0;

        public void CheckError()
        {
            if (Failure)
                throw new SharpGenException(this);
        }
    }

    public class SharpGenException : Exception
    {
        public SharpGenException(Result result)
            : base($"HRESULT: [0x{result.Code:X8}]") { }
    }

    /// <summary>A COM interface pointer; here a plain object, as no DirectX runtime stands behind it.</summary>
    public abstract class ComObject : IDisposable
    {
        public T QueryInterface<T>() where T : ComObject
        {
            if (this is T same)
                return same;
            throw new InvalidCastException($"{GetType().Name} does not implement {typeof(T).Name}");
        }

        public void Dispose() { }
    }
}
