// Stand-in for the Windows Script Host Object Model COM interop (IWshRuntimeLibrary, wshom.ocx),
// which no package registry serves. Only the members ClassRunApp calls are declared; on Windows the
// CLSID activation in ClassRunApp returns the real WshShell COM object and these declarations
// dispatch to it by DISPID.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShell3
    {
        [DispId(1002)]
        object CreateShortcut(string PathLink);
    }

    /// <summary>
    /// The coclass interface of WshShell {72C24DD5-D70A-438B-8A42-98424B88AFB8}.
    /// </summary>
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell : IWshShell3
    {
    }

    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(1001)]
        string Description { get; set; }

        [DispId(1003)]
        string IconLocation { get; set; }

        [DispId(1005)]
        string TargetPath { get; set; }

        [DispId(1006)]
        int WindowStyle { get; set; }

        [DispId(1007)]
        string WorkingDirectory { get; set; }

        [DispId(2001)]
        void Save();
    }
}
