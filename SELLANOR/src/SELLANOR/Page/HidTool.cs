/*
 * Wraps Windows access to a USB HID device by two routes. The first is a raw Win32 handle, opened
 * by path, that carries feature and output reports. The second is a pluggable ITransport; its
 * HidSharp-based implementation pairs a stream for report reads and writes with a native handle
 * for feature reports. Create or Create_AD must succeed before SetFeature, GetFeature_P2 and
 * GetFeature do any I/O, because they check HidBool, which Create sets and Close clears.
 * SetITransport must run before any IT* method, since each of them dereferences _transport.
 * Helpers for checksums, hex dumps, JSON files and INI settings sit alongside.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;
using System.Windows;
using System.Windows.Controls;

using System.Timers;
using System.Runtime.InteropServices;

using System.Management;
using System.Threading;
using System.Threading.Tasks;


using GallaRo;

namespace SELLANOR.Page
{
    public class HidTool
    {


        public string APP_LCDUSER = @"USER\";
        #region DLLIMPORT




        /// <summary>
        /// Win32 returns this value (all bits set) when CreateFile fails, so the handle checks in
        /// Create and Close compare against it as well as against IntPtr.Zero.
        /// </summary>
        const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Win32 access, share, disposition and flag bits for the uint overload of CreateFile that
        /// Create uses. They are OR-ed together, so each must stay a distinct bit or an exact enum
        /// value.
        /// </summary>
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;
        const uint FILE_SHARE_READ = 0x00000001;
        const uint FILE_SHARE_WRITE = 0x00000002;
        const uint CREATE_NEW = 1;
        const uint CREATE_ALWAYS = 2;
        const uint OPEN_EXISTING = 3;
        const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;







        public HookHidToMain hookHidToMain;

        public delegate void HookHidToMain(string pid, int mes);

        public HookHidBkData hookHidBkData;

        public delegate void HookHidBkData(int Fw, byte[] SetF, byte[] SetB, byte[] BkF, byte[] BkB);

        public bool HidBool = false;

        public FileStream HidFileStream = null;
        public FileStream HidFileStreamBw = null;

        /// <summary>
        /// The uint-typed overload returns a bare IntPtr that Create stores in HidIntPtr. Close
        /// must release that IntPtr with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateFile(
           string lpFileName,
           uint dwDesiredAccess,
           uint dwShareMode,
           uint lpSecurityAttributes,
           uint dwCreationDisposition,
           uint dwFlagsAndAttributes,
           uint hTemplateFile
       );

        [DllImport("hid.dll", SetLastError = true)]
        static extern bool HidD_SetFeature(IntPtr hidDevice, byte[] lpReportBuffer, int ReportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        public static extern bool HidD_GetFeature(IntPtr hidDevice, byte[] lpReportBuffer, int ReportBufferLength);


        [DllImport("GDFeature.dll")]
        public static extern bool GDSetFeature(IntPtr hidDevice, byte[] lpReportBuffer, int ReportBufferLength);

        [DllImport("GDFeature.dll")]
        public static extern bool GDGetFeature(IntPtr hidDevice, byte[] lpReportBuffer, int ReportBufferLength);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImportAttribute("hid.dll", SetLastError = true)]
        static extern bool HidD_SetOutputReport(IntPtr hidDeviceObject, byte[] reportBuffer, uint reportBufferLength);

        [DllImportAttribute("hid.dll")]
        static extern bool HidD_GetPreparsedData(IntPtr hidDeviceObject, out IntPtr PreparsedData);

        [DllImportAttribute("hid.dll")]
        static extern uint HidP_GetCaps(IntPtr PreparsedData, out HIDP_CAPS Capabilities);

        [DllImportAttribute("hid.dll")]
        static extern bool HidD_FreePreparsedData(IntPtr PreparsedData);


        /// <summary>
        /// The SafeFileHandle overload is the one HidTransport64X uses. The handle it returns
        /// releases itself on Dispose, so the transport never calls CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
            string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
            [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
            IntPtr lpSecurityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
            EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// The SafeFileHandle overloads of HidD_GetFeature and HidD_SetFeature serve the transport,
        /// while the IntPtr overloads serve HidTool's own Create/Close handle.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        static extern bool HidD_GetFeature(Microsoft.Win32.SafeHandles.SafeFileHandle handle, byte[] buffer, int length);

        [DllImport("hid.dll", SetLastError = true)]
        static extern bool HidD_SetFeature(Microsoft.Win32.SafeHandles.SafeFileHandle handle, byte[] buffer, int length);

        [DllImport("kernel32", SetLastError = false)]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", SetLastError = false)]
        static extern int GetPrivateProfileString(
        string section, // 欲找对象名称
        string key, //欲找Key名称
        string def, // 若不存在放入默认值
        System.Text.StringBuilder retVal, //读入文件资料
        int size, //读入大小
        string filePath); //档名


        #endregion

        /// <summary>
        /// Computes a one-byte checksum by starting at 0xFF and subtracting every byte with byte
        /// wrap-around. For example, {0x10, 0xF0} gives 0xFF-0x10=0xEF, then 0xEF-0xF0 wraps to
        /// 0xFF. An empty array returns 0xFF.
        /// </summary>
        public byte SCE(byte[] Data)
        {

            byte CS = 0xFF;

            foreach (byte ddd in Data)
            {

                CS -= ddd;

            }

            return CS;
        }


        /// <summary>
        /// Formats bytes as space-separated uppercase hex pairs, so {0x01, 0xAB} becomes "01 AB".
        /// An empty array gives an empty string.
        /// </summary>
        public string B2S(byte[] Buffer)
        {
            return BitConverter.ToString(Buffer).Replace("-", " ");
        }
        /// <summary>
        /// Deserializes a JSON file with Newtonsoft.Json. It returns null when the file is missing,
        /// when deserialization throws, or when the result is not a T, so callers cannot tell these
        /// cases apart.
        /// </summary>
        public T FileRead<T>(string file) where T : class
        {

            //若檔案不存在則回傳 null

            if (!File.Exists(file))

            {

                return null;

            }


            using (var reader = File.OpenText(file))

            {

                var serializer = new Newtonsoft.Json.JsonSerializer();

                try

                {

                    return serializer.Deserialize(reader, typeof(T)) as T;

                }

                catch (Exception)

                {



                }


                return null;//若反序列化失敗亦回傳null

            }

        }
        /// <summary>
        /// Overwrites or creates the file and serializes data into it as JSON. It returns true
        /// whenever no exception escapes, and errors from opening the file propagate to the caller.
        /// </summary>
        public bool FileWrite<T>(string file, T data) where T : class

        {

            using (var writer = File.CreateText(file))

            {

                var serializer = new Newtonsoft.Json.JsonSerializer();

                serializer.Serialize(writer, data);

            }

            return true;

        }

        public int FirmwareVer_H { get; set; }
        public int FirmwareVer_L { get; set; }

        /// <summary>
        /// Reuses an already open handle. Otherwise it opens UsbFileName for overlapped read/write
        /// and sizes a FileStream buffer from the device's report lengths.
        /// </summary>
        public bool Create()
        {

            // Returning early here means a second Create, or a Create_AD with a new path, keeps
            // the old handle until Close resets HidIntPtr.
            if (HidIntPtr != IntPtr.Zero && HidIntPtr != ((IntPtr)INVALID_HANDLE_VALUE))
            {
                return true;
            }


            HidIntPtr = CreateFile(
                    UsbFileName,
                    GENERIC_READ | GENERIC_WRITE,
                    FILE_SHARE_READ | FILE_SHARE_WRITE,
                    0,
                    OPEN_EXISTING,
                    FILE_FLAG_OVERLAPPED | FILE_ATTRIBUTE_NORMAL,
                    0
                );




            if (HidIntPtr == System.IntPtr.Zero || HidIntPtr == ((IntPtr)INVALID_HANDLE_VALUE))
            {
                HidBool = false;


            }
            else
            {

                // The preparsed data is only needed to read the capabilities, and it is freed
                // right after. The HID call results are not checked, so Capabilities is used as
                // returned.
                IntPtr PreparsedData;
                HidD_GetPreparsedData(HidIntPtr, out PreparsedData);
                HIDP_CAPS Capabilities;
                HidP_GetCaps(PreparsedData, out Capabilities);
                HidD_FreePreparsedData(PreparsedData);
                HidBool = true;

                // The SafeFileHandle is built with ownsHandle false, so disposing HidFileStream
                // leaves HidIntPtr open. Close therefore closes it separately with CloseHandle.
                // The buffer is the larger of the input and output report lengths, and the stream
                // is opened asynchronously to match FILE_FLAG_OVERLAPPED.
                HidFileStream = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(HidIntPtr, false), FileAccess.ReadWrite,
                   Math.Max(Capabilities.OutputReportByteLength, Capabilities.InputReportByteLength), true);

                string fullh;
                fullh = System.IO.Path.Combine(AppLocalPaths.ConfigFolder, @"File.sour");
                // A second async stream is opened on a File.sour file in the config folder.
                // OpenOrCreate makes the file if it is absent, and ReadWrite sharing allows other
                // opens of the same file.
                HidFileStreamBw = new FileStream(fullh, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 1024, true);


            }
            return HidBool;



        }



        /// <summary>
        /// Tears down in a fixed order: first the stream that wraps the handle, then a 500 ms
        /// pause, then the raw handle itself. All exceptions are swallowed, so Close never throws,
        /// though a failure partway can leave HidBool unchanged.
        /// </summary>
        public void Close()
        {
            try
            {



                if (HidFileStream != null)
                {
                    HidFileStream.Dispose();
                    HidFileStream = null;
                }

                Thread.Sleep(500);

                
                if (HidIntPtr != System.IntPtr.Zero && HidIntPtr.ToInt64() != INVALID_HANDLE_VALUE)
                {
                    // A failed CloseHandle only logs the Win32 error code. HidIntPtr is still
                    // reset, so the next Create opens a fresh handle.
                    if (!CloseHandle(HidIntPtr))
                    {
                        int error = Marshal.GetLastWin32Error();
                        Console.WriteLine($"CloseHandle 失败, 错误代码: {error}");
                    }
                    HidIntPtr = System.IntPtr.Zero;
                }



                HidBool = false;

            }
            catch
            {



            }


        }


        /// <summary>
        /// Sends data as a feature report only while HidBool is true, and otherwise does nothing.
        /// The byte array must include the report ID as its first byte, as the HID API expects, and
        /// the call's success result is discarded.
        /// </summary>
        public void SetFeature(byte[] data)
        {

            if (HidBool)
            {
                HidD_SetFeature(HidIntPtr, data, data.Length);
            }


        }
        /// <summary>
        /// Sends data as a feature report, then reads a feature report of the same length into a
        /// fresh buffer and returns it, leaving data unchanged. When the device is closed, it
        /// returns a zero-filled array of data's length.
        /// </summary>
        public byte[] GetFeature_P2(byte[] data)
        {

            byte[] reback;
            if (!HidBool)
            {


                reback = new byte[data.Length];
            }
            else
            {

                int len = data.Length;
                reback = new byte[len];

                HidD_SetFeature(HidIntPtr, data, len);

                HidD_GetFeature(HidIntPtr, reback, len);

            }


            return reback;

        }

        /// <summary>
        /// Unlike GetFeature_P2, this reads the reply back into data itself and returns that same
        /// array, so the caller's request bytes are overwritten. When the device is closed, it
        /// returns a separate zero-filled array.
        /// </summary>
        public byte[] GetFeature(byte[] data)
        {
            byte[] reback;
            if (!HidBool)
            {


                reback = new byte[data.Length];
                return reback;
            }
            else
            {

                int len = data.Length;

                reback = new byte[len];

                HidD_SetFeature(HidIntPtr, data, len);
                HidD_GetFeature(HidIntPtr, data, len);
            }


            return data;

        }
        /// <summary>
        /// Unlike SetFeature, this does not check HidBool, so it passes HidIntPtr to the HID API
        /// even when no device is open. The result is discarded.
        /// </summary>
        public void SetOutputReport(byte[] reportBuffer)
        {
            HidD_SetOutputReport(HidIntPtr, reportBuffer, (uint)reportBuffer.Length);
            return;

        }

        
        /// <summary>
        /// Stores the path before calling Create, because Create reads UsbFileName.
        /// </summary>
        public bool Create_AD(string FileName)
        {
            UsbFileName = FileName;
            return Create();
        }
        
        #region Init/USB  
        
        

        public string UsbFileName = "";
        public IntPtr HidIntPtr = IntPtr.Zero;


        #endregion

        /// <summary>
        /// Only the overlapped flag is defined. It is passed to the SafeFileHandle CreateFile
        /// overload so HidSharp-independent feature calls use the same open mode as Create.
        /// </summary>
        [Flags]
        private enum EFileAttributes : uint
        {

            Overlapped = 0x40000000,

        }





        //-----------------------------------------------------------------------------
        private struct HIDP_CAPS
        {

            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }
        //-----------------------------------------------------------------------------
        #region INI
        public string IniName { get; set; } = "config.ini";
        /// <summary>
        /// Resolved once per process, from the user's local application data folder.
        /// </summary>
        public static readonly string AppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// The path is rebuilt on every access from AppData, OEMManager.AppName, a Config folder
        /// and IniName, so changing IniName redirects later reads and writes.
        /// </summary>
        public string IniFilePath { get { return System.IO.Path.Combine(AppData, OEMManager.AppName, "Config", IniName); } }
        public long WritePrivate(string section, string key, string value)
        {

            return WritePrivateProfileString(section, key, value, IniFilePath);

        }
        /// <summary>
        /// Returns the number of characters the profile API copied together with the text. A
        /// missing key yields (0, ""), because the default passed is empty. Values longer than
        /// buffer-1 characters come back truncated.
        /// </summary>
        public (int, string) ReadPrivate(string section, string key, int buffer = 255)
        {
            Console.WriteLine("ReadPrivate " + IniFilePath);



            System.Text.StringBuilder temp = new System.Text.StringBuilder(buffer);

            int cc = GetPrivateProfileString(section, key, "", temp, buffer, IniFilePath);

            return (cc, temp.ToString());



        }

        /// <summary>
        /// Self-contained INI accessor bound to one file path given at construction. Unlike
        /// WritePrivate/ReadPrivate, it does not depend on IniName or AppData.
        /// </summary>
        public class IniFile
        {
            private string path;

            [DllImport("kernel32")]
            private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

            [DllImport("kernel32")]
            private static extern int GetPrivateProfileString(string section, string key, string def,
                StringBuilder retVal,
                int size, string filePath);

            public IniFile(string iniPath)
            {
                path = iniPath;
            }

            /// <summary>
            /// Reads into a fixed 255-character buffer, so longer values come back truncated. A
            /// missing key returns an empty string rather than null.
            /// </summary>
            public string? Read(string section, string key)
            {
                StringBuilder sb = new StringBuilder(255);
                GetPrivateProfileString(section, key, "", sb, 255, path);
                return sb.ToString();
            }

            public void Write(string section, string key, string value)
            {
                WritePrivateProfileString(section, key, value, path);
            }

            public void Write(string section, string key, int value)
            {
                WritePrivateProfileString(section, key, value.ToString(), path);
            }

            /// <summary>
            /// Returns 0 both for a missing or non-numeric value and for a stored 0, so callers
            /// cannot tell the three apart.
            /// </summary>
            public int ReadInt(string section, string key)
            {
                if (int.TryParse(Read(section, key), out var result))
                {
                    return result;
                }

                return 0;
            }
        }
        #endregion INI
        #region 傳送介面



        /// <summary>
        /// Abstraction the IT* methods call through. Open must succeed before Read, Write or the
        /// feature calls, and Dispose is expected to close the transport.
        /// </summary>
        public interface ITransport : IDisposable
        {
            bool Open();
            void Close();
            void Read(byte[] buffer);
            Task<int> ReadAsync(byte[] buffer);
            Task<bool> Write(byte[] buffer);

            bool SetFeature(byte[] buffer);

            byte[] GetFeature(byte[] buffer);
        }
        public ITransport _transport;

        /// <summary>
        /// Combines two channels to one device: a HidSharp stream for input and output reports, and
        /// a native SafeFileHandle for feature reports through hid.dll. Both are set up by Open and
        /// released by Close.
        /// </summary>
        public class HidTransport64X : ITransport
        {
            private readonly int _vid;
            private readonly int _pid;
            private readonly int _reportSize;
            private string _fileName;

            private HidSharp.HidDevice _device;
            private Microsoft.Win32.SafeHandles.SafeFileHandle _handle;


            private HidSharp.HidDevice rw_device;
            private HidSharp.HidStream _stream;
            public HidTransport64X(int vid, int pid, string FileName = "", int reportSize = 64)
            {
                _vid = vid;
                _pid = pid;
                _fileName = FileName;
                _reportSize = reportSize;


            }
            /// <summary>
            /// Always opens the HidSharp stream by vid/pid. The feature handle comes either from a
            /// vid/pid scan, when no file name was given, or directly from _fileName.
            /// </summary>
            public bool Open()
            {
               
                void OpenStream()
                {

                    // GetHidDeviceOrNull picks one device matching vid/pid, which may differ from
                    // the device chosen by the scan below when several match.
                    rw_device = HidSharp.DeviceList.Local.GetHidDeviceOrNull(vendorID: _vid, productID: _pid);


                    if (rw_device != null)
                    {
                        if (rw_device.TryOpen(out _stream))
                        {
                            if (_stream != null)
                            {
                                _stream.ReadTimeout = 0;
                                _stream.WriteTimeout = 500;

                                Console.WriteLine("_stream 找到");
                            }
                            else
                                Console.WriteLine("_stream NULL");
                        }
                    }
                }
                void OpenHandleByVidPid()
                {

                    // Every matching device that opens is assigned to _device and its probe stream
                    // is closed again, so the last openable match wins the handle.
                    foreach (var device in HidSharp.DeviceList.Local.GetHidDevices())
                    {
                        // 檢查是否為目標裝置
                        if (device.VendorID == _vid && device.ProductID == _pid)
                        {
                            Console.WriteLine("找到目標 HID 裝置：");
                            Console.WriteLine($"廠商ID: 0x{device.VendorID:X4}");
                            Console.WriteLine($"產品ID: 0x{device.ProductID:X4}");
                            Console.WriteLine("裝置路徑: " + device.DevicePath);
                            Console.WriteLine(new string('-', 40));
                            HidSharp.HidStream stream;


                            if (device.TryOpen(out stream))
                            {
                                Console.WriteLine("裝置成功開啟！");

                                _device = device;
                                stream.Close();
                            }
                        }
                    }
                    if (_device != null)
                    {
                        Console.WriteLine("DevicePath " + _device.DevicePath);
                        _handle = CreateFile(_device.DevicePath, FileAccess.ReadWrite, FileShare.ReadWrite, (IntPtr)0,
                            FileMode.Open, EFileAttributes.Overlapped, (IntPtr)0);

                    }

                   

                }
                void OpenHandleByFileName()
                {
                   
                    _handle = CreateFile(_fileName, FileAccess.ReadWrite, FileShare.ReadWrite, (IntPtr)0,
                          FileMode.Open, EFileAttributes.Overlapped, (IntPtr)0);

                }
                OpenStream();

                // An empty file name selects the vid/pid scan. Otherwise the given device path is
                // opened as-is.
                if (_fileName.Length == 0)
                    OpenHandleByVidPid();
                else
                    OpenHandleByFileName();

                Console.WriteLine("HidTransport64X Open");
                Console.WriteLine($"_stream {_stream}");
                Console.WriteLine($"_handle {_handle}");

                // Success requires both a device for the stream and a non-null handle. The null
                // test on _handle only catches the case where the vid/pid scan found no openable
                // device.
                if ((_handle == null) | (rw_device == null))
                {
                    return false;
                }    

                return true;


            }

            public void Close()
            {
                _handle?.Dispose();
                _handle = null;
                if (_stream != null) {
                    _stream.Close();
                    _stream.Dispose();
                }

                rw_device = null;
            }

            public void Dispose()
            {
                Close();
            }

            /// <summary>
            /// Waits up to the 100 ms read timeout for an input report. It returns 0 when no stream
            /// is open or when the read throws, for example on a timeout.
            /// </summary>
            public async Task<int> ReadAsync(byte[] buffer)
            {
                if (_stream == null) { return 0;  }
                int bytesRead = 0;
                try {
                    _stream.ReadTimeout = 100;
                    bytesRead = await _stream.ReadAsync(buffer, 0, buffer.Length);
                }catch { 
                }
                
                return bytesRead;
            }

            /// <summary>
            /// Synchronous version of ReadAsync. Exceptions, timeouts included, are swallowed, so
            /// on failure the buffer keeps its previous contents and the caller gets no signal.
            /// </summary>
            public void Read(byte[] buffer)
            {
                if (_stream == null) { return; }
                try
                {
                    _stream.ReadTimeout = 100;
                    _stream.Read(buffer, 0, buffer.Length);
                }
                catch
                {
                }

                return;
            }

            /// <summary>
            /// Writes one output report with a 100 ms timeout, which replaces the 500 ms set in
            /// Open. It returns false when no stream is open or when the write throws.
            /// </summary>
            public async Task<bool> Write(byte[] buffer)
            {
                if (_stream == null) { return false; }
                try
                {
                    _stream.WriteTimeout = 100;
                    await _stream.WriteAsync(buffer, 0, buffer.Length);
                }catch
                {
                    return false;
                }
                return true;
            }

            public bool SetFeature(byte[] buffer)
            {
                // 使用 HID API 設置 Feature 報告
                    return HidD_SetFeature(_handle, buffer, buffer.Length);

                
            }

            /// <summary>
            /// On success the caller's buffer is filled in place and returned. On failure an empty
            /// array is returned, so a Length of 0 marks a failed read.
            /// </summary>
            public byte[] GetFeature(byte[] buffer)
            {
                if (HidD_GetFeature(_handle, buffer, buffer.Length))
                {
                    return buffer;
                }
                else
                {
                    return new byte[0];
                }
            }
        }


        /// <summary>
        /// HID裝置傳送
        /// </summary>
        /// <param name="transport"></param>
        /// <returns></returns>
        public bool SetITransport(ITransport transport)
        {
            _transport = transport;
            return ITOpen();
        }
        public bool ITOpen()
        {
            return _transport.Open();
        }
        public void ITClose()
        {
            _transport.Close();
        }
        public void ITSetFeature(byte[] buffer)
        {
            _transport.SetFeature(buffer);


        }
        public byte[] ITGetFeature(byte[] buffer)
        {
            return _transport.GetFeature(buffer);
        }
        /// <summary>
        /// Sends buffer as a feature report, then reads the reply. With isSend true, the reply goes
        /// into a fresh zeroed array of equal length; on failure that reply is an empty array. With
        /// isSend false, the reply is written back into buffer itself.
        /// </summary>
        public byte[] ITSetGet_Feature(byte[] buffer, bool isSend = true)
        {
            byte[] reback;

            reback = new byte[buffer.Length];

           
            _transport.SetFeature(buffer);

            if (isSend)
                return _transport.GetFeature(reback);
            else
            return _transport.GetFeature(buffer);

            
           
        }
     

        public async Task<bool> ITWrite(byte[] buffer)
        {
            return await _transport.Write(buffer);
        }
        public async Task<int> ITRead(byte[] buffer)
        {
            return await _transport.ReadAsync(buffer);
        }

        public void ITRead2(byte[] buffer)
        {
            _transport.Read(buffer);
        }
        #endregion

        /// <summary>
        /// Sums only the first 13 bytes and keeps the low byte; the size argument does not change
        /// the range. For example, 13 bytes of 0x20 sum to 416 = 0x1A0, giving 0xA0. The array must
        /// hold at least 13 bytes, or indexing throws.
        /// </summary>
        public byte GetCSValue(byte[] pReportData, int size)
        {
            int sum = 0;
            for (int index = 0; index < 13; index++)
            {
                sum += pReportData[index];
            }
            return (byte)(0xFF & sum);

        }
    }

}
