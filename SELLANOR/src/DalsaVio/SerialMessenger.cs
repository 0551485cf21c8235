/*
 * Turns device commands into framed, byte-escaped packets, queues them, and has one background
 * thread send them over an ITransport (serial or HID) one at a time. The thread picks a path by
 * command name. A file goes out as header, data and MD5 steps that each wait for an
 * acknowledgement. Real-time data is streamed with no reply. Every other command is sent and its
 * JSON reply parsed. Results, errors and timings come back through DataReceived as a numeric code,
 * the command's sequence number and a text. Start must open the transport and start the thread
 * before commands can be queued.
 */
using GallaRo;
using HidSharp;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace DalsaVio
{
    /// <summary>
    /// The public Send methods run on the caller's thread and, apart from the bDirect paths, only
    /// build bytes and enqueue them; all queued transport traffic happens on the communication
    /// thread, so most DataReceived events are raised on that thread.
    /// </summary>
    public class SerialMessenger
    {
        /// <summary>
        /// Holds commands waiting for the communication thread. Any thread may enqueue, and only
        /// RunCommunicationThreadNew, Cleanup and ClearQueue dequeue, so commands are sent in the
        /// order they were queued.
        /// </summary>
        private readonly ConcurrentQueue<ControlMsgData> messageQueue3 = new ConcurrentQueue<ControlMsgData>();
        /// <summary>
        /// Loop condition of the communication thread. Start sets it. Cleanup, Stop and a recovery
        /// command clear it. SerialPortCommand queues nothing while it is false.
        /// </summary>
        private bool running;

        /// <summary>
        /// Counts idle loop passes in a row that found the transport closed. It is reset when a
        /// command is dequeued, and once it passes 15 the thread reports 105 and stops itself.
        /// </summary>
        private int nCheckExist = 0;

        /// <summary>
        /// Thread state: 0 means idle, so the next command may be dequeued; 1 means a command is
        /// running. A negative value is a back-off: each loop pass sleeps 100 ms and adds 1, so -10
        /// holds off dequeuing for about ten passes.
        /// </summary>
        private int nBusyTransfer;

        /// <summary>
        /// Sequence number that identifies each queued command in the return values and in
        /// DataReceived events. Start resets it to 100, and every sender adds 1 before queuing.
        /// </summary>
        private long commandQueueSN;
        /// <summary>
        /// When true, headers are built with REQUEST_HEADER(length), and a data-step reply only has
        /// to contain "200\r\n". When false, NEW_REQUEST_HEADER also receives the sequence number,
        /// and data-step replies must carry an AckNumber that CheckAckNumber accepts.
        /// </summary>
        public bool bUseOldProtocol = true;

        // Transport (Serial or HID)
        private ITransport _transport = null;

        private Thread communicationThread;

        /// <summary>
        /// Chunk size taken from the constructor's maxChunk. Only the serial real-time path reads
        /// it; every other send path uses _transport.MaxChunkSize.
        /// </summary>
        private int OUTPUT_DATA_BYTE_LENGTH = 1024;
        /// <summary>
        /// Every reply parser first checks that the decoded reply contains this status text;
        /// without it the reply counts as a failure.
        /// </summary>
        private string strOK = "200\r\n";
        private string strFail = "400\r\n";
        /// <summary>
        /// When true, the file, OSD, background, firmware, alarm, logo, OSD-state, mode, timestamp,
        /// heartbeat and preset-theme senders return -1 without queuing. Real-time data and the
        /// other commands are still sent.
        /// </summary>
        public bool bOnlySupportStream = false;


        /// <summary>
        /// nCode gives the meaning of an event, for example 0 for informational text, 100 for an
        /// opened device, 101 for a closed or failed open, 102 for a timeout, 104 for an I/O error,
        /// 201 for a connection reply carrying "version", and 989 to 993 for execution times.
        /// nQueueSN is the command's sequence number, 0 for port events and -1 for disconnect
        /// notices.
        /// </summary>
        public delegate void DataReceivedEventHandler(int nCode, long nQueueSN, String message);

        // Event to notify about data received from the serial port
        public event DataReceivedEventHandler DataReceived;

        private string portName;
        private int baudRate;
        /// <summary>
        /// Name of the command the thread is processing. It is written on each dequeue, and the
        /// dispatcher matches substrings of it to choose the send path.
        /// </summary>
        string strProcessMessage = "";

        private const int ReadTimeout = 5000;
        private const int WriteTimeout = 5000;

        private int page = 0;
        private int api = 0;
        private int id = 0;

        /// <summary>
        /// Reads _transport.Kind for the log line, so a null transport throws here. The object
        /// starts stopped; Start opens the transport and launches the thread.
        /// </summary>
        public SerialMessenger(ITransport transport, int maxChunk = 1024)
        {
            _transport = transport;
            OUTPUT_DATA_BYTE_LENGTH = maxChunk;
            running = false;
            Console.WriteLine($"{OEMManager.Current.APP_NAME}:Create SerialMessenger, device:{_transport.Kind} : {_transport.DisplayName}");
        }

        /// <summary>
        /// True only when a transport exists and reports itself open.
        /// </summary>
        public bool Status()
        {
            return _transport != null && _transport.IsOpen;
        }

        /// <summary>
        /// Opens the transport and starts the communication thread. InitializePort first closes a
        /// transport that is already open and then reopens it. On success the sequence number is
        /// reset to 100, the busy state is cleared and a new thread is started. On failure it
        /// returns false, leaving running unchanged and starting no thread. SerialPortCommand also
        /// calls this when it finds running false.
        /// </summary>
        public bool Start()
        {
            if (InitializePort())
            {
                if (_transport != null && _transport.IsOpen)
                {
                    commandQueueSN = 100;
                    if (running)
                    {
                        Console.WriteLine($"Start : {running} :{nBusyTransfer} :{communicationThread}");
                    }
                    else
                    {
                        Console.WriteLine($"Start : {running} :{nBusyTransfer} :{communicationThread}");
                    }

                    running = true;
                    nBusyTransfer = 0;
                    // Each successful Start creates a new thread object and stores it in
                    // communicationThread, which SafeStop and Stop use to tell the communication
                    // thread apart from other threads.
                    communicationThread = new Thread(RunCommunicationThreadNew);
                    communicationThread.Name = "RunCommunicationThreadNew_LCD";
                    communicationThread.Start();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Stops either way and then raises nMsgCode with sequence number 0. On the communication
        /// thread, Join would wait for the thread itself and never return. So it only runs Cleanup,
        /// and the loop ends at its next check of running. On any other thread it calls Stop, which
        /// waits for the thread. DataReceived handlers mostly run on the communication thread, so
        /// they should call this rather than Stop.
        /// </summary>
        public void SafeStop(int nMsgCode = 101)
        {
            if (Thread.CurrentThread == communicationThread)
            {
                // 在通訊執行緒內：直接清理
                Cleanup();
            }
            else
            {
                Stop();
            }

            if (DataReceived != null)
            {
                DataReceived(nMsgCode, 0, "Close serial port\n");
            }
             
        }

        /// <summary>
        /// Clears running first so the loop dequeues nothing more, then closes the transport and
        /// drains the queue. Drained commands are dropped without any event. It resets the busy
        /// state and drops the thread reference without waiting for the thread.
        /// </summary>
        public void Cleanup()
        {
            //Stop Services
            running = false;

            //Cleanup
            if (_transport != null && _transport.IsOpen)
            {
                _transport.Close();
            }

            Console.WriteLine(OEMManager.Current.APP_NAME + ": Clean Queue : " + messageQueue3.Count + " ======");
            while (messageQueue3.TryDequeue(out _))
            {
                // 用來清空 Queue，讓執行緒自然結束
            }

            nBusyTransfer = 0;

            // 等待執行緒結束（不等待，讓它自然結束）
            communicationThread = null;
        }

        /// <summary>
        /// Join blocks until the thread finishes the command it is running. That can include
        /// several polling windows of about three seconds each during a file transfer. Because the
        /// thread cannot join itself, this must not be called from the communication thread;
        /// SafeStop handles that case.
        /// </summary>
        public void Stop()
        {
          
            // 設置運行標誌為false，結束線程的運行
            running = false;

            //  等待執行緒結束
            communicationThread?.Join();

            //Cleanup
            Cleanup();
          

        } 

        /// <summary>
        /// Closes the transport if it is open, waits 2 seconds, and opens it again. Success means
        /// Open did not throw; its return value is not examined. It returns false when there is no
        /// transport or Open throws. Callers use it to recover from an IOException in the middle of
        /// a transfer.
        /// </summary>
        private bool ReInitialzePort(long commandProcessSN)
        {
            if (_transport != null && _transport.IsOpen)
            {
                Console.WriteLine("ReInitializePort:1");
                _transport.Close();
            }
            Thread.Sleep(2000);
            if (_transport != null)
            {
                try
                {
                    _transport.Open();
                    Console.WriteLine($"[{commandProcessSN}] :ReInitialzePort: _transport.Open()");
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[{commandProcessSN}] :ReInitialzePort :Unable to open serial port: " + ex.Message);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike ReInitialzePort, this uses Open's bool result. An open transport is closed first,
        /// with event 101. A true result raises 100 with sequence number 1. A false result or an
        /// exception raises 101 and returns false, so Start starts no thread.
        /// </summary>
        private bool InitializePort()
        {
            if (_transport != null && _transport.IsOpen)
            {
                Console.WriteLine("InitializePort : close existing transport");
                _transport.Close();
                DataReceived?.Invoke(101, 0, "Close transport\n");

            }

            // ===== 透過 ITransport(Serial/HID) 開啟 =====
            if (_transport == null)
            {
                // 僅有 COM 時，就地建立 SerialTransport
                _transport = new SerialTransport(portName, baudRate, false);
            }

            try
            {
                var ok = _transport.Open();
                if (ok)
                {
                    DataReceived?.Invoke(100, 1, "Open device ok\n");
                    return true;
                }
                else
                {
                    DataReceived?.Invoke(101, 0, "Device not found or busy\n");
                    return false;
                }
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(101, 0, "Open device failed: " + ex.Message + "\n");
                return false;
            }

        }

        /// <summary>
        /// Opens the transport and reports each exception type separately. Access denied shows a
        /// message box and returns true, so the caller does not retry. IOException shows a message
        /// box and returns false. Any other exception only raises event 101 and returns false.
        /// </summary>
        private bool InitializePort0()
        {
            if (_transport != null && _transport.IsOpen)
            {
                Console.WriteLine("InitializePort:Close");
                _transport.Close();
                _transport = null;
                DataReceived?.Invoke(101, 0, "Close serial port\n");
            }

            try
            {
                _transport.Open();
                DataReceived?.Invoke(100, 1, "Open serial port: " + portName + "\n");
                return true;
            }
            catch (UnauthorizedAccessException exUA)
            {
                MessageBox.Show(OEMManager.Current.APP_NAME + ": Unable to access the port. " +
                    portName + "，Please check if another application is already using the port.\n" +
                    "Error message: " + exUA.Message, "Access denied", MessageBoxButton.OK, MessageBoxImage.Error);

                DataReceived?.Invoke(101, 0, "Unable to open serial port: " + exUA.Message + "\n");
                Log.Error(OEMManager.Current.APP_NAME + ": exUA.Message");
                return true; // no need retry
            }
            catch (IOException exIO)
            {
                MessageBox.Show(OEMManager.Current.APP_NAME + ": Unable to open serial port: " + exIO.Message);
                DataReceived?.Invoke(101, 0, "Unable to open serial port: " + exIO.Message + "\n");
                Log.Error(OEMManager.Current.APP_NAME + ": exIO.Message");
                return false; // 重試
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(101, 0, "Unable to open serial port: " + ex.Message + "\n");
                Log.Error(OEMManager.Current.APP_NAME + ": ex.Message");
                return false;
            }
        }

        /// <summary>
        /// Cuts everything after the last closing brace. For example, "{\"a\":1}\r\n" followed by
        /// trailer bytes becomes "{\"a\":1}". Text with no brace at all is returned unchanged.
        /// </summary>
        public string CleanJsonString(string json)
        {
            int endIndex = json.LastIndexOf('}');
            if (endIndex != -1)
            {
                return json.Substring(0, endIndex + 1);
            }
            return json;  // Fallback: returns the original string if no '}' is found.
        }

        /// <summary>
        /// Judges the reply to the file-header step. Bytes 0 to 2 of the frame (start byte and two
        /// length bytes) and the last two bytes (checksum and end byte) are dropped. A 20-byte
        /// reply therefore decodes bytes 3 to 17 as ASCII, with no unescaping. With "200\r\n"
        /// present, the reply is accepted when it has no JSON, when it has "blockMaxSize" with
        /// "success", or when it has "success" alone. "blockMaxSize" with "failure" fails. Because
        /// "success" is tested first, a reply containing both words counts as success.
        /// </summary>
        private bool ProcessReceiveFileHeaderReq(Byte[] data, long commandFinishSN)
        {
            if (data.Length > 5)
            {
                //Cut string from index 3.
                int length = data.Length - 5;
                byte[] todecodeByte = new byte[length];
                Array.Copy(data, 3, todecodeByte, 0, length);
                string resultString = System.Text.Encoding.ASCII.GetString(todecodeByte);

                if (resultString.Contains(strOK))
                {
                    if (resultString.IndexOf('{') < 0)
                    {
                        DataReceived?.Invoke(0, commandFinishSN, "(F1)Received FileHeader Respond Success========\n" + "(" + resultString + ")");
                        return true;
                    }

                    if (resultString.Contains("blockMaxSize") && resultString.Contains("success"))
                    {
                        DataReceived?.Invoke(0, commandFinishSN, "(F1)Received FileHeader Respond Success========\n" + "(" + resultString + ")");
                        return true;
                    }
                    else if (resultString.Contains("blockMaxSize") && resultString.Contains("failure"))
                    {
                        DataReceived?.Invoke(0, commandFinishSN, "(F1)Received FileHeader Respond fail========\n" + "(" + resultString + ")");
                        return false;
                    }
                    else if (resultString.Contains("success"))
                    {
                        DataReceived?.Invoke(0, commandFinishSN, "(F1)Received FileHeader Respond Success2========\n" + "(" + resultString + ")");
                        return true;
                    }
                }
                else
                {
                    DataReceived?.Invoke(0, commandFinishSN, "(F1)Received FileHeader Respond fail3========\n" + "(" + resultString + ")");
                    return false;
                }
            }
            else
            {
                DataReceived?.Invoke(0, commandFinishSN, "(F1)Received FileHeader Respond fail ==========\n");
                return false;
            }
            // Reached when the reply has "200\r\n" and a brace but neither "success" nor
            // "blockMaxSize" with "failure". It fails without raising any event, and the caller
            // keeps polling.
            return false;
        }

        /// <summary>
        /// Reads the digits after "AckNumber=" and accepts three values: the sequence number plus
        /// one, 1, or 0. For sequence number 105, the values 106, 1 and 0 pass, while 105 or 107
        /// raise a failure event and return false. A missing AckNumber, or digits that overflow a
        /// long, also return false.
        /// </summary>
        private bool CheckAckNumber(string resultString, long commandFinishSN)
        {
            string pattern = @"AckNumber=(\d+)";
            Match match = Regex.Match(resultString, pattern);

            if (match.Success)
            {
                if (long.TryParse(match.Groups[1].Value, out long ackNumber))
                {
                    if (ackNumber == commandFinishSN + 1)
                    {
                        return true;
                    }
                    else
                    {
                        if (ackNumber == 1)
                        {
                            return true;
                        }
                        else
                        {
                            if (ackNumber == 0)
                            {
                                return true;
                            }
                            else
                            {
                                DataReceived?.Invoke(0, commandFinishSN, "CheckAckNumber fail========\n");
                                return false;

                            }
                        }
                    }

                }
                else
                {
                    Console.WriteLine($"[{commandFinishSN}]: AckNumber found but could not be converted to long.");
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Judges the reply to the file-data step after the same 3-byte and 2-byte trim as the
        /// header parser, with no unescaping. Without "200\r\n" it fails. With the old protocol
        /// that status alone succeeds, and no event is raised. With the new protocol the text must
        /// also contain an AckNumber that CheckAckNumber accepts.
        /// </summary>
        private bool ProcessReceiveFileDataReq(Byte[] data, long commandFinishSN)
        {
            if (data.Length > 5)
            {
                //Cut string from index 3.
                int length = data.Length - 5;
                byte[] todecodeByte = new byte[length];
                Array.Copy(data, 3, todecodeByte, 0, length);
                string resultString = System.Text.Encoding.ASCII.GetString(todecodeByte);

                if (resultString.Contains(strOK))
                {
                    if (bUseOldProtocol)
                    {
                        return true;
                    }
                    else
                    {
                        if (resultString.Contains("AckNumber"))
                        {
                            if (CheckAckNumber(resultString, commandFinishSN))
                            {
                                DataReceived?.Invoke(0, commandFinishSN, "(F2)Received FileData Respond Success========\n" + "(" + resultString + ")");
                                return true;
                            }
                            else
                            {
                                DataReceived?.Invoke(0, commandFinishSN, "(F2)Received FileData Respond fail========\n" + "(" + resultString + ")");
                                return false;
                            }
                        }
                        else
                        {
                            DataReceived?.Invoke(0, commandFinishSN, "(F2)Received FileData Respond fail========\n" + "(" + resultString + ")");
                            return false;
                        }
                    }
                }
                else
                {
                    DataReceived?.Invoke(0, commandFinishSN, "(F2)Received FileData Respond fail(No OK)========\n" + "(" + resultString + ")");
                    return false;
                }
            }
            else
            {
                DataReceived?.Invoke(0, commandFinishSN, "(F2)Received FileData Respond fail ==========\n");
                return false;
            }
        }

        /// <summary>
        /// Undoes the escaping done by GetDivertOutputBuff and ProcessOutgoingData: the pair 5B 01
        /// becomes 5A, and 5B 02 becomes 5B. For example, 41 5B 01 42 becomes 41 5A 42. A 5B at the
        /// end, or followed by any other byte, is kept as it is.
        /// </summary>
        private byte[] ProcessEscapedData(byte[] extractedData)
        {
            // Process the extracted data to handle escaped characters
            List<byte> processedData = new List<byte>();
            for (int i = 0; i < extractedData.Length; i++)
            {
                if (extractedData[i] == 0x5B)
                { // '[' character
                    if (i + 1 < extractedData.Length)
                    {
                        // Check the next character to determine which escape sequence
                        if (extractedData[i + 1] == 0x01)
                        {
                            processedData.Add(0x5A); // Convert [01] to 90 (0x5A)
                            i++; // Skip the next byte since it's part of the escape sequence
                        }
                        else if (extractedData[i + 1] == 0x02)
                        {
                            processedData.Add(0x5B); // Convert [02] to 91 (0x5B)
                            i++; // Skip the next byte
                        }
                        else
                        {
                            // If it's not a valid escape sequence, just add the '[' byte
                            processedData.Add(extractedData[i]);
                        }
                    }
                    else
                    {
                        processedData.Add(extractedData[i]);
                    }
                }
                else
                {
                    // If it's not an escape sequence, just add the byte
                    processedData.Add(extractedData[i]);
                }
            }
            return processedData.ToArray();
        }

        /// <summary>
        /// Judges the reply to the MD5 step. Unlike the header and data parsers, it unescapes the
        /// trimmed bytes before decoding. With "200\r\n", a reply with no JSON, or with JSON that
        /// contains "success", passes. JSON without "success" raises a failure event and falls
        /// through to return false.
        /// </summary>
        private bool ProcessReceiveFileMD5Req(Byte[] data, long commandFinishSN)
        {
            if (data.Length > 5)
            {
                int length = data.Length - 5;
                byte[] todecodeByte = new byte[length];
                Array.Copy(data, 3, todecodeByte, 0, length);
                byte[] resultData = ProcessEscapedData(todecodeByte);
                string resultString = System.Text.Encoding.ASCII.GetString(resultData);

                if (resultString.Contains(strOK))
                {
                    if (resultString.IndexOf('{') < 0)
                    {
                        DataReceived?.Invoke(0, commandFinishSN, "(F3)Received MD5 Respond ========\n" + "(" + resultString + ")");
                        return true;
                    }
                    if (resultString.Contains("success"))
                    {
                        DataReceived?.Invoke(0, commandFinishSN, "(F3)Received MD5 Respond Success========\n" + "(" + resultString + ")");
                        return true;
                    }
                    else
                    {
                        DataReceived?.Invoke(0, commandFinishSN, "(F3)Received MD5 Respond Fail========\n" + "(" + resultString + ")");
                    }
                }
                else
                {
                    DataReceived?.Invoke(0, commandFinishSN, "(F3)Received MD5 Respond Fail ==========\n");
                    return false;
                }
            }
            else
            {
                DataReceived?.Invoke(0, commandFinishSN, "(F3)Received MD5 Respond Fail ==========\n");
                return false;
            }
            // Only reached when the reply has "200\r\n" and JSON but no "success".
            return false;
        }

        /// <summary>
        /// Returns the first complete top-level {...} block by counting braces. The start is
        /// recorded when the depth rises from 0 to 1, and the block is cut when the depth falls
        /// back to 0. For x{"a":{"b":1}}{"c":2} it returns {"a":{"b":1}}. Braces inside string
        /// values are counted like any other. It returns null when no block closes.
        /// </summary>
        private static string ExtractFirstJsonObject(string input)
        {
            int cntBracket = 0;
            int startIdx = -1;

            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '{')
                {
                    if (cntBracket == 0)
                    {
                        startIdx = i;
                    }
                    cntBracket++;
                }
                else if (input[i] == '}')
                {
                    cntBracket--;
                    if (cntBracket == 0 && startIdx >= 0)
                    {
                        return input.Substring(startIdx, i - startIdx + 1);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parses the reply to a normal command. It trims the frame, unescapes it and decodes it as
        /// ASCII. Without "200\r\n" it raises 99. Without JSON it passes the raw text on as code 1.
        /// Otherwise the first JSON object is parsed and reported. It returns true for any frame
        /// longer than 5 bytes unless no JSON object can be extracted, so one 99 reply also ends
        /// the caller's polling. JObject.Parse throws on malformed JSON; in Process_SEND_NormalAPI
        /// that lands in the read loop's general catch.
        /// </summary>
        private bool ProcessReceivedBinaryData(Byte[] data, long commandFinishSN = 0)
        {
            if (data.Length > 5)
            {
                int length = data.Length - 5;
                byte[] todecodeByte = new byte[length];
                Array.Copy(data, 3, todecodeByte, 0, length);
                byte[] resultData = ProcessEscapedData(todecodeByte);
                string resultString = System.Text.Encoding.ASCII.GetString(resultData);

                if (resultString.Contains(strOK))
                {
                    int jsonStartIdx = resultString.IndexOf('{');
                    if (jsonStartIdx < 0)
                    {
                        DataReceived?.Invoke(0, commandFinishSN, "Received:No JSON data found========\n");
                        DataReceived?.Invoke(1, commandFinishSN, resultString ?? "");
                    }
                    else
                    {
                        // The text is cut at the first '{', trimmed after the last '}', and
                        // stripped of control characters before the first object is extracted.
                        string jsonString = resultString.Substring(jsonStartIdx);
                        jsonString = CleanJsonString(jsonString); // Clean the JSON string

                        // Removes every character from U+0000 to U+001F, such as stray CR, LF or
                        // NUL bytes inside the reply, so they cannot break JObject.Parse.
                        jsonString = Regex.Replace(jsonString, @"[\u0000-\u001F]+", string.Empty);
                        string jsonOnly = ExtractFirstJsonObject(jsonString);
                        if (string.IsNullOrEmpty(jsonOnly))
                        {
                            return false;
                        }

                        JObject jsonObject = JObject.Parse(jsonOnly);

                        if (jsonObject != null)
                        {
                            // "success" together with "blockMaxSize" is a transport
                            // acknowledgement. A "version" field marks a connection reply, which
                            // is forwarded as code 201 for the caller to read. Any other JSON is
                            // forwarded as code 0, whatever its state.
                            if ((string)jsonObject["state"] == "success" && jsonObject["blockMaxSize"] != null)
                            {
                                DataReceived?.Invoke(0, commandFinishSN, "(N)Received transport========\n");
                            }
                            else if (jsonObject["version"] != null)
                            {
                                DataReceived?.Invoke(0, commandFinishSN, "(N)Received Conn========\n");
                                DataReceived?.Invoke(201, commandFinishSN, jsonString);
                            }
                            else if ((string)jsonObject["state"] == "success")
                            {
                                DataReceived?.Invoke(0, commandFinishSN, "(N)Received 1========\n" + "(" + jsonString + ")");
                                DataReceived?.Invoke(0, commandFinishSN, jsonString ?? "");
                            }
                            else
                            {
                                DataReceived?.Invoke(0, commandFinishSN, "(N)Received 2========\n" + "(" + jsonString + ")");
                                DataReceived?.Invoke(0, commandFinishSN, jsonString ?? "");
                            }
                        }
                    }
                }
                else
                {
                    DataReceived?.Invoke(99, commandFinishSN, "(N)Received Fail 3========\n" + "(" + resultString + ")");
                }
                return true;
            }
            else
            {
                DataReceived?.Invoke(99, commandFinishSN, "Received ???========\n");
                return false;
            }
        }

        /// <summary>
        /// Logs the frame body as events 20 and 21. It shows bytes 3 to length-2 of the escaped
        /// frame, so escape pairs appear as they are. The length must be above 5, which the
        /// dispatcher checks before calling.
        /// </summary>
        private void Print_REQUEST_Content(byte[] dequeuedData, long commandProcessSN)
        {
            string tmpString = "";
            int length = dequeuedData.Length - 5;
            byte[] todecodeByte = new byte[length];
            Array.Copy(dequeuedData, 3, todecodeByte, 0, length);
            tmpString = System.Text.Encoding.ASCII.GetString(todecodeByte);
            DataReceived?.Invoke(20, commandProcessSN, "(F1)Send========\n");
            DataReceived?.Invoke(21, commandProcessSN, tmpString ?? "");
        }

        /// <summary>
        /// First file step. The framed header is written in MaxChunkSize slices with a 500 ms write
        /// timeout. After a 100 ms pause, up to 30 reads of 100 ms each wait for an acceptable
        /// reply. Each read is judged alone by ProcessReceiveFileHeaderReq, so a reply split across
        /// reads is judged in pieces. A read error other than a timeout ends polling. It returns
        /// (written, acknowledged); the reply is only awaited when the write finished.
        /// </summary>
        private (bool, bool) Process_REQUEST_Transport_POST_Step1(byte[] dequeuedData, long commandProcessSN)
        {
            bool res1 = false;

            int chunkSize = _transport.MaxChunkSize;
            int total = dequeuedData.Length;
            int offset = 0;
            try
            {

                while (offset < total)
                {
                    int toWrite = Math.Min(chunkSize, total - offset);
                    _transport.Write(dequeuedData, offset, toWrite, 500);
                    offset += toWrite;
                }
                res1 = true;

            }
            catch (TimeoutException tex)
            {
                DataReceived?.Invoke(102, commandProcessSN, $"(F1)Timeout while sending ({offset}/{total})\n");
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(104, commandProcessSN, $"(F1)Send error: {ex.Message} ({offset}/{total})\n");
            }

            bool packetHeaderReceived = false;

            /// 等待回應區
            if (res1)
            {
                Thread.Sleep(100);

                // One byte larger than a transport chunk, so a single read can take a whole chunk.
                var rxBuf = new byte[chunkSize + 1];

                for (int attempts = 0; attempts < 30 && !packetHeaderReceived; attempts++)
                {
                    try
                    {
                        int rd = _transport.Read(rxBuf, 0, rxBuf.Length, readTimeoutMs: 100);
                        if (rd > 0)
                        {
                            var data = new byte[rd];
                            Buffer.BlockCopy(rxBuf, 0, data, 0, rd);
                            packetHeaderReceived = this.ProcessReceiveFileHeaderReq(data, commandProcessSN);
                        }
                    }
                    catch (TimeoutException)
                    {
                        // keep polling until attempts exhausted
                    }
                    catch (Exception ex)
                    {
                        DataReceived?.Invoke(104, commandProcessSN, "(F1)Receive error: " + ex.Message + "\n");
                        break;
                    }
                }

                if (!packetHeaderReceived)
                {
                    DataReceived?.Invoke(102, commandProcessSN, "(F1)No valid response after timeout.\n");
                }
            }

            return (res1, packetHeaderReceived);
        }

        /// <summary>
        /// Writes the buffer in one call, reopening the transport first if it is closed (event
        /// 998). An IOException triggers ReInitialzePort, which takes 2 seconds. If that fails, the
        /// messenger stops with 103. If it succeeds, event 999 is raised and the write is tried
        /// again by recursion, so every IOException followed by a successful reopen leads to one
        /// more attempt. InvalidOperationException stops the messenger with 105.
        /// </summary>
        private bool SafeSerialWrite(Byte[] buffer, long commandProcessSN)
        {
            try
            {
                if (!_transport.IsOpen)
                {
                    _transport.Open();
                    DataReceived?.Invoke(998, commandProcessSN, "(F2)Port reopened before write.\n");
                }
                _transport.Write(buffer, 0, buffer.Length, 500);
                return true;
            }
            catch (IOException ioEx)
            {
                Console.WriteLine($"(F2)IO Exception: " + ioEx.Message);
                if (!ReInitialzePort(commandProcessSN))
                {
                    SafeStop(103);
                    DataReceived?.Invoke(103, commandProcessSN, "(F2)IO Exception: " + ioEx.Message + "\n");
                    return false;
                }
                else
                {
                    DataReceived?.Invoke(999, commandProcessSN, "(F2)Reconnected after IO Exception.\n");
                    return SafeSerialWrite(buffer, commandProcessSN);
                }
            }
            catch (InvalidOperationException invEx)
            {
                DataReceived?.Invoke(105, commandProcessSN, "(F2)Port not open: " + invEx.Message + "\n");
                SafeStop(105);
                return false;
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(104, commandProcessSN, "(F2)General write error: " + ex.Message + "\n");
                return false;
            }
        }


        /// <summary>
        /// Second file step over a serial transport. The raw file bytes are written in MaxChunkSize
        /// slices with no framing or escaping. For a chunk size of 1024, 5000 bytes go out as four
        /// 1024-byte writes and one of 904 bytes. A null file returns (false, false) without
        /// events. The reply is then awaited with up to 31 reads of 100 ms, judged by
        /// ProcessReceiveFileDataReq.
        /// </summary>
        private (bool, bool) Process_REQUEST_Transport_POST_Step2(Byte[] fileData, long cmdSN)
        {
            bool res2 = false, bPhase2 = false;
            if (fileData == null) return (res2, bPhase2);

            int chunkSize = _transport.MaxChunkSize;
            int total = fileData.Length;
            int offset = 0;
            int count = 0;

            // P2a: 送 FileData
            DataReceived?.Invoke(30, cmdSN, "(F2)Send FileData ========\n");
            try
            {
                while (offset < total)
                {
                    int toWrite = Math.Min(chunkSize, total - offset);
                    _transport.Write(fileData, offset, toWrite, writeTimeoutMs: 500);
                    offset += toWrite;
                    count += 1;

                    // Every 2000 chunks the loop sleeps 2 ms before continuing the transfer.
                    if (count % 2000 == 0)
                        // 適度讓出
                        Thread.Sleep(2);
                }
                // Only transfers of more than 3000 chunks write a console log line.
                if (count > 3000)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Send FileData {cmdSN} ({count})");
                }

                res2 = true;
            }
            catch (TimeoutException tex)
            {
                DataReceived?.Invoke(102, cmdSN, $"(F2)Timeout on write ({offset}/{total})\n");
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(104, cmdSN, $"(F2)Write error: {ex.Message} ({offset}/{total})\n");
            }

            // P2b: 等待回應區
            if (res2)
            {
                Thread.Sleep(100);
                var rxBuf = new byte[chunkSize + 1]; // +1 保留
                for (int attempts = 0; attempts < 31 && !bPhase2; attempts++)
                {
                    try
                    {
                        int rd = _transport.Read(rxBuf, 0, rxBuf.Length, readTimeoutMs: 100);
                        if (rd > 0)
                        {
                            var data = new byte[rd];
                            Buffer.BlockCopy(rxBuf, 0, data, 0, rd);
                            bPhase2 = ProcessReceiveFileDataReq(data, cmdSN);
                        }
                    }
                    catch (TimeoutException) { /* keep polling */ }
                    catch (Exception ex)
                    {
                        DataReceived?.Invoke(104, cmdSN, $"(F2)Read error: {ex.Message}\n");
                        break;
                    }
                }

                if (!bPhase2)
                {
                    DataReceived?.Invoke(102, cmdSN, "(F2)No data-ack\n");
                }
            }

            return (res2, bPhase2);
        }




        /// <summary>
        /// Second file step over HID. Each report carries a 24-byte header followed by up to
        /// MaxChunkSize - 24 file bytes. Byte 0 is 0x5C. Bytes 1 and 2 hold the payload length plus
        /// 21, big-endian. Byte 3 is 1, bytes 4 and 5 the slice total, bytes 6 and 7 the slice
        /// index, byte 8 the message type 2, and bytes 9 to 23 stay zero. With a MaxChunkSize of
        /// 64, 100 bytes go out as 40, 40 and 20 payload bytes in slices 0, 1 and 2.
        /// </summary>
        private (bool, bool) Process_REQUEST_Transport_POST_Step2_HID(Byte[] fileData, long cmdSN)
        {
            bool res2 = false, bPhase2 = false;

            int chunkSize = _transport.MaxChunkSize - 24;
            int total = fileData.Length;
            int offset = 0;
            int count = 0;
            int slice = 0;
            int len = 0;
            int total_slice = 0;

            // P2a: 送 FileData
            DataReceived?.Invoke(30, cmdSN, "(F2)Send FileData ========\n");
            try
            {
                while (offset < total)
                {
                    int toWrite = Math.Min(chunkSize, total - offset);
                    byte[] writeData = new byte[toWrite + 24];
                    writeData[0] = 0x5C;
                    len = toWrite + 21;
                    writeData[1] = (byte)(len >> 8 & 0xff);
                    writeData[2] = (byte)(len & 0xff);
                    writeData[3] = 0x01; //Version--1
                    // The slice total is computed from the file length as length / 1000 + 1,
                    // whatever the chunk size: 100 bytes give 1, and 2500 bytes give 3. Only the
                    // low 16 bits of the total and of the slice index are written.
                    total_slice = (total / 1000) + 1;
                    writeData[4] = (byte)(total_slice >> 8 & 0xff);
                    writeData[5] = (byte)(total_slice & 0xff);
                    writeData[6] = (byte)(slice >> 8 & 0xff);
                    writeData[7] = (byte)(slice & 0xff);
                    writeData[8] = 0x02; //Message Type
                    Array.Copy(fileData, offset, writeData, 24, toWrite);

                    _transport.Write(writeData, 0, writeData.Length, writeTimeoutMs: 500);
                    offset += toWrite;
                    count += 1;
                    slice += 1;
                }
                if (count > 3000)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: Send FileData {cmdSN} ({count})");
                }

                res2 = true;
            }
            catch (TimeoutException tex)
            {
                DataReceived?.Invoke(102, cmdSN, $"(F2)Timeout on write ({offset}/{total})\n");
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(104, cmdSN, $"(F2)Write error: {ex.Message} ({offset}/{total})\n");
            }

            // P2b: 等待回應區
            if (res2)
            {
                Thread.Sleep(100);
                // Sized from the full MaxChunkSize plus one, because replies arrive as whole
                // reports rather than payload-sized slices.
                var rxBuf = new byte[_transport.MaxChunkSize + 1]; // +1 保留
                for (int attempts = 0; attempts < 31 && !bPhase2; attempts++)
                {
                    try
                    {
                        int rd = _transport.Read(rxBuf, 0, rxBuf.Length, readTimeoutMs: 100);
                        if (rd > 0)
                        {
                            var data = new byte[rd];
                            Buffer.BlockCopy(rxBuf, 0, data, 0, rd);
                            bPhase2 = ProcessReceiveFileDataReq(data, cmdSN);
                        }
                    }
                    catch (TimeoutException) { /* keep polling */ }
                    catch (Exception ex)
                    {
                        DataReceived?.Invoke(104, cmdSN, $"(F2)Read error: {ex.Message}\n");
                        break;
                    }
                }

                if (!bPhase2)
                {
                    DataReceived?.Invoke(102, cmdSN, "(F2)No data-ack\n");
                }
            }

            return (res2, bPhase2);
        }



        /// <summary>
        /// Third file step. The framed MD5 message is logged as events 40 and 41, written in
        /// MaxChunkSize slices, and its reply is awaited with up to 30 reads of 100 ms, judged by
        /// ProcessReceiveFileMD5Req. It returns (written, acknowledged).
        /// </summary>
        private (bool, bool) Process_REQUEST_Transport_POST_Step3(byte[] md5Packet, long sn)
        {
            bool res3 = false, bPhase3 = false;
            int chunkSize = _transport.MaxChunkSize;
            int total = md5Packet.Length;
            int offset = 0;

            // P3a: 送 MD5
            if (total > 5)
            {
                string tmpString = System.Text.Encoding.ASCII.GetString(md5Packet, 3, total - 5);
                DataReceived?.Invoke(40, sn, "(F3)Send FileMD5 ========\n");
                DataReceived?.Invoke(41, sn, tmpString ?? "");
            }
            try
            {
                while (offset < total)
                {
                    int toWrite = Math.Min(chunkSize, total - offset);
                    _transport.Write(md5Packet, offset, toWrite, writeTimeoutMs: 500);
                    offset += toWrite;
                }
                res3 = true;
            }
            catch (TimeoutException tex)
            {
                DataReceived?.Invoke(102, sn, $"(F3)Timeout on MD5 write ({offset}/{total})\n");
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(104, sn, $"(F3)Write error: {ex.Message} ({offset}/{total})\n");
            }

            // P3b: 等待回應
            if (res3)
            {
                Thread.Sleep(100);
                var rxBuf = new byte[chunkSize + 1];
                for (int attempts = 0; attempts < 30 && !bPhase3; attempts++)
                {
                    try
                    {
                        int rd = _transport.Read(rxBuf, 0, rxBuf.Length, readTimeoutMs: 100);
                        if (rd > 0)
                        {
                            var data = new byte[rd];
                            Buffer.BlockCopy(rxBuf, 0, data, 0, rd);
                            bPhase3 = ProcessReceiveFileMD5Req(data, sn);
                        }
                    }
                    catch (TimeoutException) { /* keep polling */ }
                    catch (Exception ex)
                    {
                        DataReceived?.Invoke(104, sn, $"(F3)Read error: {ex.Message}\n");
                        break;
                    }
                }

                if (!bPhase3)
                {
                    DataReceived?.Invoke(102, sn, "(F3)No MD5 ack\n");
                }
            }

            return (res3, bPhase3);
        }



        /// <summary>
        /// Streams real-time data over a serial transport in OUTPUT_DATA_BYTE_LENGTH pieces,
        /// copying each piece into its own array, and waits for no reply. bytesRemaining counts
        /// bytes already sent. A timeout raises 102 and sets the busy state to -10. An IOException
        /// tries ReInitialzePort, raising 999 on success or stopping with 103 on failure. Any
        /// IOException or other error returns false.
        /// </summary>
        private bool Process_SEND_TransportRealTimeDATA(byte[] dequeuedFileData, long commandProcessSN)
        {
            bool bReturn = false;
            int length = 0;
            int bytesRemaining = 0;

            try
            {
                length = dequeuedFileData.Length;
                // Start sending in chunks
                while (bytesRemaining < length)
                {
                    // Determine how many bytes to send in this chunk
                    int chunkSize = Math.Min(length - bytesRemaining, OUTPUT_DATA_BYTE_LENGTH);

                    // Copy the chunk of data to send
                    byte[] dataToSend = new byte[chunkSize];
                    Array.Copy(dequeuedFileData, bytesRemaining, dataToSend, 0, chunkSize);

                    // Send the chunk
                    _transport.Write(dataToSend, 0, dataToSend.Length, 500);

                    bytesRemaining += chunkSize;
                }

                bReturn = true;

                if (bReturn)
                {
                    nBusyTransfer = 0;
                    DataReceived?.Invoke(60, commandProcessSN, "(R)Finish Realtime Transfer.\n");
                }
            }
            catch (TimeoutException tex)
            {
                DataReceived?.Invoke(102, commandProcessSN, $"(R)Timeout: No response received.(Size={bytesRemaining} / {length})\n");
                bReturn = false;
                // A negative busy state makes the thread loop back off in 100 ms steps. The
                // dispatcher writes 0 again once this method returns.
                nBusyTransfer = -10;
            }
            catch (IOException)
            {
                Console.WriteLine($"(R)IO Exception: Possible disconnection.");
                try
                {
                    if (!ReInitialzePort(commandProcessSN))
                    {
                        SafeStop(103);
                        DataReceived?.Invoke(103, commandProcessSN, $"(R)IO Exception: Re-connection Fail..(Size={bytesRemaining} / {length})\n");
                    }
                    else
                    {
                        DataReceived?.Invoke(999, commandProcessSN, $"(R)IO Exception: Re-connection Success..(Size={bytesRemaining} / {length})\n");
                    }
                    nBusyTransfer = 0;
                }
                catch (Exception ex)
                {
                    SafeStop(103);
                    DataReceived?.Invoke(103, commandProcessSN, $"(R)IO Exception: Possible disconnection.({ex.Message})(Size={bytesRemaining} / {length})\n");
                }
                bReturn = false;

            }
            catch (Exception ex)
            {
                // 其他通訊錯誤
                DataReceived?.Invoke(104, commandProcessSN, $"(R)Communication error: ({ex.Message})(Size={bytesRemaining} / {length})\n");
                bReturn = false;
                nBusyTransfer = -10;
            }

            return bReturn;
        }

        /// <summary>
        /// Streams real-time data over HID with the same 24-byte report header as
        /// Process_REQUEST_Transport_POST_Step2_HID, but with message type 1 in byte 8. No reply is
        /// awaited, so success only means every report was written. A write timeout is reported as
        /// 1102, and any other error as 104.
        /// </summary>
        private bool Process_SEND_TransportRealTimeDATA_HID(byte[] dequeuedFileData, long commandProcessSN)
        {
            bool bReturn = false;
            int length = dequeuedFileData.Length;
            int bytesRemaining = 0;
            int slice = 0;
            int chunkSize = _transport.MaxChunkSize - 24;
            int len = 0;
            int total_slice = 0;

            try
            {
                // Start sending in chunks
                while (bytesRemaining < length)
                {
                    // Determine how many bytes to send in this chunk
                    int toWrite = Math.Min(chunkSize, length - bytesRemaining);
                    byte[] writeData = new byte[toWrite + 24];
                    writeData[0] = 0x5C;
                    len = toWrite + 21;
                    writeData[1] = (byte)(len >> 8 & 0xff);
                    writeData[2] = (byte)(len & 0xff);
                    writeData[3] = 0x01; //Version--1    
                    total_slice = (length / 1000) + 1;
                    writeData[4] = (byte)(total_slice >> 8 & 0xff);
                    writeData[5] = (byte)(total_slice & 0xff);
                    writeData[6] = (byte)(slice >> 8 & 0xff);
                    writeData[7] = (byte)(slice & 0xff);
                    writeData[8] = 0x01; //Message Type(0x01:real time data , 0x02: data)

                    Array.Copy(dequeuedFileData, bytesRemaining, writeData, 24, toWrite);

                    _transport.Write(writeData, 0, writeData.Length, 500);

                    bytesRemaining += toWrite;
                    slice += 1;
                }
                bReturn = true;
                nBusyTransfer = 0;
                DataReceived?.Invoke(60, commandProcessSN, "(R)Finish Realtime Transfer.\n");
            }
            catch (TimeoutException tex)
            {
                DataReceived?.Invoke(1102, commandProcessSN, $"(R)Timeout write ({bytesRemaining}/{length})\n");
                nBusyTransfer = -10;
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(104, commandProcessSN, $"(R)Write error: {ex.Message} ({bytesRemaining}/{length})\n");
                nBusyTransfer = -10;
            }
            return bReturn;
        }

        /// <summary>
        /// Sends one framed command in MaxChunkSize slices and polls up to 30 times for its reply,
        /// which ProcessReceivedBinaryData parses and forwards. After a finished write, event 10 is
        /// always raised, with a completion or a failure text. SendPowerState and SendTimerOut also
        /// call this directly on the caller's thread when bDirect is set, outside the queue, so
        /// that send is not ordered with queued commands.
        /// </summary>
        private (bool, bool) Process_SEND_NormalAPI(byte[] cmdPacket, long sn)
        {
            bool res1 = false;
            bool     bPhase1 = false;
            int chunkSize = _transport.MaxChunkSize;
            int total = cmdPacket.Length;
            int offset = 0;
            int count = 0;
            try
            {
                while (offset < total)
                {
                    int toWrite = Math.Min(chunkSize, total - offset);
                    _transport.Write(cmdPacket, offset, toWrite, writeTimeoutMs: 500);
                    offset += toWrite;
                    count += 1;
                }
                res1 = true;
            }
            catch (TimeoutException tex)
            {
                DataReceived?.Invoke(102, sn, $"(N)Write timeout ({offset}/{total})\n");
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(104, sn, $"(N)Write error: {ex.Message} ({offset}/{total})\n");
            }

            if (res1)
            {

                Thread.Sleep(100);
                var rxBuf = new byte[chunkSize + 1];
                for (int attempts = 0; attempts < 30 && !bPhase1; attempts++)
                {
                    try
                    {
                        int rd = _transport.Read(rxBuf, 0, rxBuf.Length, readTimeoutMs: 100);
                        if (rd > 0)
                        {
                            var data = new byte[rd];
                            Buffer.BlockCopy(rxBuf, 0, data, 0, rd);
                            bPhase1 = ProcessReceivedBinaryData(data, sn);
                        }
                    }
                    catch (TimeoutException) { /* keep polling */ }
                    catch (Exception ex)
                    {
                        DataReceived?.Invoke(104, sn, $"(N)Read error: {ex.Message}\n");
                        break;
                    }
                }

                if (bPhase1)
                {
                    DataReceived?.Invoke(10, sn, "(N)Finish Command (Send+Receive) Cycle\n");
                }
                else
                {
                    DataReceived?.Invoke(10, sn, "(N)Transfer Command Receive Fail\n");
                }
            }

            return (res1, bPhase1);
        }


        // 自定義日誌函數，包含時間戳
        private void LogWithTimestamp(string message)
        {
            // Prefixes the message with the application name and the local time as hours, minutes,
            // seconds and milliseconds.
            Console.WriteLine($"{OEMManager.Current.APP_NAME} :[{DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        private void LogCommunicationWithTimestamp(string message)
        {
            Console.WriteLine($"{OEMManager.Current.APP_NAME}: RunCommunicationThreadNew :[{DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        /// <summary>
        /// True only when a transport exists and its Kind is Hid. A null transport gives false.
        /// </summary>
        public bool GetIsHID()
        {
            if (_transport == null)
            {
                return false;
            }
            if(_transport.Kind == TransportKind.Hid)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Main loop of the communication thread. While idle it dequeues one command, sets the busy
        /// state to 1 and dispatches by name. A file transfer runs header, data and MD5 steps, each
        /// only after the previous step was written and acknowledged. Real-time data is streamed.
        /// Everything else is sent as a normal command. Afterwards it raises an execution-time
        /// event. With an empty queue it sleeps and watches for a closed transport.
        /// </summary>
        private void RunCommunicationThreadNew()
        {
            // Declared outside the loop, so it keeps the last command's type. That value chooses
            // the idle sleep and the failure code when a later command does not set it.
            int nTransType = 0; // 0 unknown 1:file, 2 : realtime,3: normal
            while (running)
            {
                if (nBusyTransfer == 0)
                {

                    if (messageQueue3.TryDequeue(out ControlMsgData msgData))
                    {
                        bool bRes = false;
                        long sn = msgData.CmdSN;
                        strProcessMessage = msgData.CmdName;
                        byte[] dequeuedData = msgData.CmdData;

                        // Marking busy blocks further dequeues until the command finishes.
                        // Clearing the closed-transport counter means only idle passes in a row
                        // are counted.
                        nBusyTransfer = 1;
                        nCheckExist = 0;
                        if (messageQueue3.Count > 0)
                        {
                            LogCommunicationWithTimestamp($"Queue Count: {messageQueue3.Count}  :{sn}:{strProcessMessage} Run======");
                        }
                        var stopwatch = Stopwatch.StartNew();
                        bool received = false, ackReceived1 = false, received2 = false, ackReceived2 = false, received3 = false, ackReceived3 = false;
                        bool receivedN = false, ackReceivedN = false;

                        bool internalRes = false;
                        if (dequeuedData != null)
                        {
                            
                            // A frame of 5 bytes or fewer cannot hold a body, so it is reported as
                            // 99 and skipped. A null frame raises no event of its own and only
                            // produces the failure timing below.
                            if (dequeuedData.Length > 5)
                            {
                                Print_REQUEST_Content(dequeuedData, sn);
                                //Divide Different Condition and Action!!
                                if (strProcessMessage.Contains("REQUEST_Transport_POST"))
                                {
                                    // Step 1 returns (written, acknowledged); step 2 starts only
                                    // when both are true.
                                    nTransType = 1;
                                    // P1a:
                                    (ackReceived1, received) = Process_REQUEST_Transport_POST_Step1(dequeuedData, sn);

                                    if (received && ackReceived1)
                                    {
                                        // HID needs each data slice wrapped in its own report
                                        // header, while serial sends the raw bytes.
                                        if(_transport.Kind == TransportKind.Hid)
                                        {
                                            (ackReceived2, received2) = Process_REQUEST_Transport_POST_Step2_HID(msgData.FileData, sn);
                                        }
                                        else
                                        {
                                            (ackReceived2, received2) = Process_REQUEST_Transport_POST_Step2(msgData.FileData, sn);
                                        }
                                    }
                                    else
                                    {

                                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Process_REQUEST_Transport_POST_Step1({ackReceived1},{received}) :[{DateTime.Now:HH:mm:ss.fff}] {strProcessMessage} fail !!");
                                        DataReceived?.Invoke(30, sn, "(F1)Communication readsize =0 running: running\n");
                                        nBusyTransfer = -10;
                                    }


                                    // The MD5 step runs only after the data step was both written
                                    // and acknowledged, so one failed step skips every later one.
                                    if (ackReceived2 && received2)
                                    {
                                        (ackReceived3, received3) = Process_REQUEST_Transport_POST_Step3(msgData.FileMD5, sn);
                                    }
                                    else
                                    {
                                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Process_REQUEST_Transport_POST_Step2({ackReceived2},{received2}) :[{DateTime.Now:HH:mm:ss.fff}] {strProcessMessage} fail !!");
                                        bRes = false;

                                    }

                                    if (ackReceived3 && received3)
                                    {
                                        bRes = true;
                                    }
                                    else
                                    {
                                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Process_REQUEST_Transport_POST_Step3({ackReceived3},{received3}) :[{DateTime.Now:HH:mm:ss.fff}] {strProcessMessage} fail !!");
                                        bRes = false;
                                    }

                                    // The busy state returns to 0 after every file attempt,
                                    // successful or not, so the next command can be dequeued.
                                    nBusyTransfer = 0;
                                }
                                else if (strProcessMessage.Contains("SEND_TransportRealTimeDATA"))
                                {
                                    nTransType = 2;


                                    // The HID and serial real-time senders differ only in framing;
                                    // neither waits for a reply.
                                    if (_transport.Kind == TransportKind.Hid)
                                    {
                                        internalRes = Process_SEND_TransportRealTimeDATA_HID(msgData.FileData, sn);
                                    }
                                    else
                                    {
                                        internalRes = Process_SEND_TransportRealTimeDATA(msgData.FileData, sn);
                                    }
                                    if (internalRes)
                                    {
                                        bRes = true;
                                    }
                                    else
                                    {
                                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Process_SEND_Transport:RealTimeDATA({internalRes}) :[{DateTime.Now:HH:mm:ss.fff}] {strProcessMessage} fail !!");
                                        bRes = false;
                                    }
                                    // Resets the busy state even when the sender left it negative.
                                    nBusyTransfer = 0;
                                }
                                else if (strProcessMessage.Contains("REQUEST_Recovery_POST"))
                                {
                                    // Clearing running before the send means the loop ends after
                                    // this command. The thread then exits, and the next
                                    // SerialPortCommand finds running false and calls Start.
                                    running = false;
                                    nTransType = 3;

                                    // P1a:
                                    (ackReceivedN, receivedN) = Process_SEND_NormalAPI(dequeuedData, sn);
                                    if (ackReceivedN && receivedN)

                                    {
                                        bRes = true;
                                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Process_SEND_NormalAPI({ackReceivedN},{receivedN}) :[{DateTime.Now:HH:mm:ss.fff}] {strProcessMessage} success !!");
                                    }
                                    else 
                                    {
                                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Process_SEND_NormalAPI({ackReceivedN},{receivedN}) :[{DateTime.Now:HH:mm:ss.fff}] {strProcessMessage} fail !!");
                                        bRes = false;
                                    }

                                    running = false;
                                    nBusyTransfer = 0;

                                }
                                else
                                {
                                    nTransType = 3;

                                    // P1a:
                                    (ackReceivedN, receivedN) = Process_SEND_NormalAPI(dequeuedData, sn);
                                    if (ackReceivedN && receivedN)
                                    {
                                        bRes = true;
                                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Process_SEND_NormalAPI({ackReceivedN},{receivedN}) :[{DateTime.Now:HH:mm:ss.fff}] {strProcessMessage} success !!");
                                    }
                                    else
                                    {
                                        Console.WriteLine($"{OEMManager.Current.APP_NAME}: Process_SEND_NormalAPI({ackReceivedN},{receivedN}) :[{DateTime.Now:HH:mm:ss.fff}] {strProcessMessage} fail !!");
                                        bRes = false;
                                    }

                                    nBusyTransfer = 0;
                                }
                            }
                            else
                            {
                                nBusyTransfer = 0;
                                DataReceived?.Invoke(99, sn, "(N0)Communication short command ??: running\n");
                            }

                        }


                        stopwatch.Stop();

                        // On success, a file whose name ends in .osd or .zip, or any command that
                        // is not a file transfer, reports 990, and any other file reports 989. On
                        // failure, a file reports 991 with every step's flags, a normal command
                        // reports 993, and real-time data or a short frame reports 992.
                        if (bRes)
                        {
                            if (nTransType == 1)
                            {
                                // FileName is the name given when the file was queued. Only file
                                // transfers reach this line, and they always carry a name.
                                string fileExtension = Path.GetExtension(msgData.FileName).ToLower();
                                if (fileExtension == ".osd" || fileExtension == ".zip")
                                {
                                    DataReceived?.Invoke(990, sn, $"Execution Time(Success): {stopwatch.ElapsedMilliseconds} Milliseconds");
                                }
                                else
                                {
                                    DataReceived?.Invoke(989, sn, $"Execution Time(Success): {stopwatch.ElapsedMilliseconds} Milliseconds");
                                }
                            }
                            else
                            {
                                DataReceived?.Invoke(990, sn, $"Execution Time(Success): {stopwatch.ElapsedMilliseconds} Milliseconds");
                            }
                        }
                        else
                        {
                            if (nTransType == 1)
                            {
                                DataReceived?.Invoke(991, sn, $"Execution Time(Failure)S1:({ackReceived1},{received}) S2:({ackReceived2},{received2}) S3:({ackReceived3},{received3}): {stopwatch.ElapsedMilliseconds} Milliseconds");
                            }
                            else if (nTransType == 3)
                            {
                                DataReceived?.Invoke(993, sn, $"Execution Time(Failure)N:({ackReceivedN},{receivedN}): {stopwatch.ElapsedMilliseconds} Milliseconds");
                            }
                            else
                            {
                                DataReceived?.Invoke(992, sn, $"Execution Time(Failure)W1:{ackReceived1}: {stopwatch.ElapsedMilliseconds} Milliseconds");
                            }
                        }

                    }
                    else
                    {
                        // After a real-time transfer, the idle poll shortens to 10 ms so the next
                        // frame is picked up quickly; otherwise it sleeps 100 ms.
                        if (nTransType != 2)
                        {
                            Thread.Sleep(100);
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                        try
                        {
                            if (_transport != null)
                            {
                                // Sixteen idle passes in a row with a closed transport, about 1.6
                                // seconds at 100 ms each, count as a disconnect. A missing
                                // transport counts at once. Either case raises 105 and calls
                                // SafeStop, which on this thread runs Cleanup, so the loop ends.
                                if (!_transport.IsOpen)
                                {
                                    nCheckExist += 1;
                                    if (nCheckExist > 15)
                                    {
                                        DataReceived?.Invoke(105, -1, "Device maybe disconnect\n");
                                        SafeStop(105);
                                        nCheckExist = 0;
                                    }
                                }
                            }
                            else
                            {
                                DataReceived?.Invoke(105, -1, "Device maybe disconnect\n");
                                SafeStop(105);
                                nCheckExist = 0;
                            }
                        }
                        catch (IOException ioEx)
                        {
                            DataReceived?.Invoke(106, -1, "Device maybe disconnect\n");
                        }
                        catch (InvalidOperationException invOpEx)
                        {
                            DataReceived?.Invoke(107, -1, "Device maybe disconnect\n");
                        }

                    }

                }
                else if (nBusyTransfer < 0)
                {
                    // Back-off: each pass waits 100 ms and moves the busy state one step toward 0,
                    // where dequeuing resumes.
                    Thread.Sleep(100);
                    nBusyTransfer += 1;
                }
            }
            Console.WriteLine("Left RunCommunictionThreadNew");
        }

        /// <summary>
        /// Sends a firmware package. The file must have a .zip extension and hold an entry whose
        /// full path is exactly "update.img". Otherwise it returns 0 without sending. When the
        /// entry is found, the whole zip file, not just the entry, is read into memory and queued
        /// through SendFileDataBuf, which marks a .zip file as firmware.
        /// </summary>
        public long SendFirmwareByFile(string filePath)
        {
            long retSn = 0;
            string fileExtension = Path.GetExtension(filePath).ToLower();
            if (bOnlySupportStream)
            {
                return -1;
            }
            if (fileExtension == ".zip")
            {
                bool bFindFile = false;
                // The archive is only opened to check for the entry. It is closed before the file
                // is read again as raw bytes.
                using (ZipArchive archive = ZipFile.OpenRead(filePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.FullName == "update.img")
                        {
                            bFindFile = true;
                        }
                        Console.WriteLine(entry.FullName);
                    }
                }
                if (bFindFile) 
                {
                    try
                    {
                        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            byte[] fileBuffer = new byte[fs.Length];
                            fs.Read(fileBuffer, 0, fileBuffer.Length);
                            string fileName = Path.GetFileName(filePath);
                            retSn = SendFileDataBuf(fileBuffer, fileName);
                            return retSn;
                        }
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("An IO exception has been thrown!");
                        Console.WriteLine(ex.ToString());
                        return 0;
                    }
                }
            }
            return retSn;
        }


        /// <summary>
        /// Queues real-time data. The command frame is a zero-filled array of 31 bytes, the name's
        /// 26 characters plus 5. It is never parsed, but its length over 5 lets the dispatcher
        /// accept it, and the data itself travels in FileData. If the queue refuses the command, 0
        /// is not returned; the incremented sequence number is.
        /// </summary>
        public long SendRealTimeDataBuf(byte[] pFileData)
        {
            try
            {
                commandQueueSN += 1;
                var headerData = new byte[ System.Text.Encoding.ASCII.GetByteCount("SEND_TransportRealTimeDATA") + 5];
                SerialPortCommand(commandQueueSN, "SEND_TransportRealTimeDATA", headerData, null, pFileData, null);
                return commandQueueSN;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("文件傳輸錯誤: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Queues an OSD file as a three-step transfer. The sequence number is raised first, so the
        /// header, the generated name and the queued command all share it: sequence number 105
        /// sends "OSD_105.osd". The header frame announces type media, the name and the byte count.
        /// A second frame carries the name and the lowercase hex MD5 for step 3.
        /// </summary>
        public long SendOSDDataBuf(byte[] pFileData, int page = 0, int api = 0, int id = 0)
        {
            this.page = page;
            this.api = api;
            this.id = id;
            if (bOnlySupportStream)
            {
                return -1;
            }
            try
            {
                commandQueueSN += 1;
                        string fileName =  string.Format("OSD_{0}.osd", commandQueueSN);
 
                // 組合 OSD 傳輸 Header
                string header = $"{{\"type\":\"media\",\"fileName\":\"{fileName}\",\"fileSize\":{pFileData.Length}}}";
                string msgHeader = "POST transport 1\r\n";
                // The length given to the header builder is header.Length in characters, which
                // equals its byte count only for ASCII text; GetOutputDataBuff encodes the whole
                // message as ASCII.
                string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
                string msg = msgU + header;
                byte[] headerData;
                GetOutputDataBuff(msg, out headerData);
 
                // An empty payload gives an empty MD5 string, which is still sent in the MD5
                // frame.
                string md5 = GetMD5Str(pFileData);
 
                // 組合 MD5 header
                string strMD5_Header = "{\"fileName\":\"" + fileName + "\",\"md5\":\"" + md5 + "\"}";
                string msgmd5Header = "POST transported 1\r\n";
                string msgMd5u = bUseOldProtocol ? (msgmd5Header + ProtocolCommands.REQUEST_HEADER(strMD5_Header.Length)) : (msgmd5Header + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, strMD5_Header.Length));
                string msgMD5 = msgMd5u + strMD5_Header;
                byte[] md5Data;
                GetOutputDataBuff(msgMD5, out md5Data);
                // If running is false, the command is not queued; Start is called, which resets
                // the sequence number, yet the number computed above is still returned.
                SerialPortCommand(commandQueueSN, "REQUEST_Transport_POST", headerData, fileName, pFileData, md5Data);
                return commandQueueSN;
            }
            catch (Exception ex)
            {
                Console.WriteLine("文件傳輸錯誤: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Same three-step transfer as SendOSDDataBuf, with the name "BG_&lt;sequence
        /// number&gt;.mp4" for video or ".jpg" otherwise. The starting value "BG.jpg" is always
        /// replaced.
        /// </summary>
        public long SendBGDataBuf(byte[] pFileData, bool isVideo = false, int page = 0, int api = 0, int id = 0)
        {
            this.page = page;
            this.api = api;
            this.id = id;
            if (bOnlySupportStream)
            {
                return -1;
            }
            try
            {
                string fileName = "BG.jpg";
                commandQueueSN += 1;
                if (isVideo)
                {
                    fileName = string.Format("BG_{0}.mp4", commandQueueSN);
                }
                else
                {
                    fileName = string.Format("BG_{0}.jpg", commandQueueSN);
                }



                // 組合傳輸 Header
                string header = $"{{\"type\":\"media\",\"fileName\":\"{fileName}\",\"fileSize\":{pFileData.Length}}}";
                string msgHeader = "POST transport 1\r\n";
                string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
                string msg = msgU + header;
                byte[] headerData;
                GetOutputDataBuff(msg, out headerData);


                string md5 = GetMD5Str(pFileData);
                // 組合 MD5 header
                string strMD5_Header = "{\"fileName\":\"" + fileName + "\",\"md5\":\"" + md5 + "\"}";
                string msgmd5Header = "POST transported 1\r\n";
                string msgMd5u = bUseOldProtocol ? (msgmd5Header + ProtocolCommands.REQUEST_HEADER(strMD5_Header.Length)) : (msgmd5Header + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, strMD5_Header.Length));
                string msgMD5 = msgMd5u + strMD5_Header;
                byte[] md5Data;
                GetOutputDataBuff(msgMD5, out md5Data);
                SerialPortCommand(commandQueueSN, "REQUEST_Transport_POST", headerData, fileName, pFileData, md5Data);
                return commandQueueSN;
            }
            catch (Exception ex)
            {
                Console.WriteLine("文件傳輸錯誤: " + ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// Queues any file as a three-step transfer. An empty name becomes "BG_&lt;sequence
        /// number&gt;.osd". A name ending in .zip, checked case-insensitively, is announced as type
        /// firmware instead of media. Like the other file senders, it raises the sequence number
        /// before building the frames.
        /// </summary>
        public long SendFileDataBuf(byte[] pFileData, string filename = "")
        {
            if (bOnlySupportStream)
            {
                return -1;
            }
            try
            {
                string fileName = filename ;
                commandQueueSN += 1;
                if (filename == "")
                {
                    fileName = string.Format("BG_{0}.osd", commandQueueSN);
                }

                string header = $"{{\"type\":\"media\",\"fileName\":\"{fileName}\",\"fileSize\":{pFileData.Length}}}";
                if (Path.GetExtension(fileName).ToLower()==".zip")
                    header = $"{{\"type\":\"firmware\",\"fileName\":\"{fileName}\",\"fileSize\":{pFileData.Length}}}";
                string msgHeader = "POST transport 1\r\n";
                string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
                string msg = msgU + header;
                byte[] headerData;
                GetOutputDataBuff(msg, out headerData);


                string md5 = GetMD5Str(pFileData);
                // 組合 MD5 header
                string strMD5_Header = "{\"fileName\":\"" + fileName + "\",\"md5\":\"" + md5 + "\"}";
                string msgmd5Header = "POST transported 1\r\n";
                string msgMd5u = bUseOldProtocol ? (msgmd5Header + ProtocolCommands.REQUEST_HEADER(strMD5_Header.Length)) : (msgmd5Header + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, strMD5_Header.Length));
                string msgMD5 = msgMd5u + strMD5_Header;
                byte[] md5Data;
                GetOutputDataBuff(msgMD5, out md5Data);
                SerialPortCommand(commandQueueSN, "REQUEST_Transport_POST", headerData, fileName, pFileData, md5Data);
                return commandQueueSN;
            }
            catch (Exception ex)
            {
                Console.WriteLine("文件傳輸錯誤: " + ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// Returns the MD5 of the data as 32 lowercase hex characters, two per hash byte. Null or
        /// empty input returns an empty string without hashing.
        /// </summary>
        public static string GetMD5Str(byte[] pData)
        {
            if (pData == null || pData.Length == 0)
                return string.Empty;

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(pData);
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Unlike the file senders, this builds the header with the current sequence number and
        /// only then adds 1. Under the new protocol the frame therefore carries N while the queue
        /// entry and the return value use N + 1.
        /// </summary>
        public long SendBrightness(int nBrightness)
        {
            string header = string.Format("{{\"value\":{0}}}", nBrightness);
            string msgHeader = "POST brightness 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));

            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Brightness_POST", headerData);
            return commandQueueSN;
        }

        /// <summary>
        /// Maps the enum's integer value 0 to 3 to 0, 90, 180 or 270 degrees. Any other integer
        /// throws IndexOutOfRangeException, which this method does not catch.
        /// </summary>
        public long SendDirection(RotateDir eRotation)
        {
            int[] Mapping = { 0, 90, 180, 270 };
            string header = string.Format("{{\"degree\":{0}}}", Mapping[(int)eRotation]);
            string msgHeader = "POST rotate 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Rotate_POST", headerData);
            return commandQueueSN;
        }

        /// <summary>
        /// The body is {"enable":true} or {"enable":false}. It is sent only when stream-only mode
        /// is off.
        /// </summary>
        public long SendAlarm(bool bEnable)
        {
            string header = "{\"enable\":true}";
            if (bOnlySupportStream)
            {
                return -1;
            }
            if (bEnable)
            {
                header = "{\"enable\":true}";
            }
            else
            {
                header = "{\"enable\":false}";
            }

            string msgHeader = "POST alarm 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Alarm_POST", headerData);
            return commandQueueSN;
        }

        /// <summary>
        /// The connection probe has no JSON body and no header line, only "POST conn" and an empty
        /// line. The device's reply with a "version" field comes back as event 201.
        /// </summary>
        public long SendConn(int nDebug=0)
        {
            if (nDebug > 0) {
                Console.WriteLine($"SendConn({nDebug})");
            }
            string msgHeader = "POST conn\r\n\r\n";
            string msg = msgHeader;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Conn_POST", headerData);
            return commandQueueSN;
        }

        /// <summary>
        /// Maps each power state to an event name, with resume for any other value. With bDirect
        /// the frame is sent and its reply awaited at once on the caller's thread, bypassing the
        /// queue, and only logged. Otherwise it is queued like the other commands.
        /// </summary>
        public long SendPowerState(PowerState pwState,bool bDirect=false)
        {

            string header = "{\"event\":\"resume\"}";
            switch (pwState)
            {
                case PowerState.pw_suspend:
                    header = "{\"event\":\"suspend\"}";
                    break;
                case PowerState.pw_resume:
                    header = "{\"event\":\"resume\"}";
                    break;
                case PowerState.pw_shutdown:
                    header = "{\"event\":\"shutdown\"}";
                    break;
                case PowerState.pw_lockScreen:
                    header = "{\"event\":\"lock-screen\"}";
                    break;
                case PowerState.pw_unlockScreen:
                    header = "{\"event\":\"unlock-screen\"}";
                    break;
                default:
                    header = "{\"event\":\"resume\"}";
                    break;
            }


            string msgHeader = "POST power 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            if (bDirect)
            {
                bool receivedN = false, ackReceivedN = false;
                (ackReceivedN, receivedN) = Process_SEND_NormalAPI(headerData, commandQueueSN);
                if (ackReceivedN && receivedN)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: SendPowerState: Process_SEND_NormalAPI({ackReceivedN},{receivedN}) :[{DateTime.Now:HH:mm:ss.fff}] REQUEST_Power_POST success !!");
                }
                else
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: SendPowerState: Process_SEND_NormalAPI({ackReceivedN},{receivedN}) :[{DateTime.Now:HH:mm:ss.fff}] REQUEST_Power_POST fail !!");

                }
            }
            else
            {
                SerialPortCommand(commandQueueSN, "REQUEST_Power_POST", headerData);
            }
            return commandQueueSN;
        }
        /// <summary>
        /// When the thread processes this command, it clears running, so the thread ends after
        /// sending it.
        /// </summary>
        public long SendRecovery()
        {

            string header = "{\"enable\":true}";

            string msgHeader = "POST recovery 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));

            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Recovery_POST", headerData);
            return commandQueueSN;
        }
        /// <summary>
        /// nMode goes unchecked into the "option" field.
        /// </summary>
        public long SendStartupLogo(int nMode)
        {
            if (bOnlySupportStream)
            {
                return -1;
            }
            string header = string.Format("{{\"option\":{0}}}", nMode);
            string msgHeader = "POST logo 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Logo_POST", headerData);

            return commandQueueSN;
        }
        /// <summary>
        /// Sends the timeout value as an unsigned integer. The bDirect handling matches
        /// SendPowerState: an immediate send on the caller's thread, with the result only logged.
        /// </summary>
        public long SendTimerOut(uint nTimeout,bool bDirect=false)
        {
            string header = string.Format("{{\"value\":{0}}}", nTimeout);
            string msgHeader = "POST timeout 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            if (bDirect)
            {
                bool receivedN = false, ackReceivedN = false;
                (ackReceivedN, receivedN) = Process_SEND_NormalAPI(headerData, commandQueueSN);
                if (ackReceivedN && receivedN)
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: SendPowerState: Process_SEND_NormalAPI({ackReceivedN},{receivedN}) :[{DateTime.Now:HH:mm:ss.fff}] REQUEST_Power_POST success !!");
                }
                else
                {
                    Console.WriteLine($"{OEMManager.Current.APP_NAME}: SendPowerState: Process_SEND_NormalAPI({ackReceivedN},{receivedN}) :[{DateTime.Now:HH:mm:ss.fff}] REQUEST_Power_POST fail !!");

                }
            }
            else
            {
                SerialPortCommand(commandQueueSN, "REQUEST_Timeout_POST", headerData);
            }
            return commandQueueSN;
        }
        /// <summary>
        /// The first header is always overwritten. bool.ToString would give "True" or "False", so
        /// the branch writes lowercase true or false as JSON needs.
        /// </summary>
        public long SendLog(int nLog, bool bEnable = true)
        {
            string header = string.Format("{{\"enable\":{0},\"level\":{1}}}", bEnable, nLog);
            if (bEnable)
            {
                header = string.Format("{{\"enable\":true,\"level\":{0}}}", nLog);
            }
            else
            {
                header = string.Format("{{\"enable\":false,\"level\":{0}}}", nLog);
            }

            string msgHeader = "POST log 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Log_POST", headerData);
            return commandQueueSN;
        }
        public long SendReboot(bool bEnable = true)
        {
            string header = "{\"enable\":true}";
            if (bEnable)
            {
                header = "{\"enable\":true}";
            }
            else
            {
                header = "{\"enable\":false}";
            }

            string msgHeader = "POST reboot 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Reboot_POST", headerData);
            return commandQueueSN;
        }
        /// <summary>
        /// Defaults to disabling the OSD state.
        /// </summary>
        public long SendOSDState(bool bEnable = false)
        {
            string header = "{\"enable\":true}";
            if (bOnlySupportStream)
            {
                return -1;
            }
            if (bEnable)
            {
                header = "{\"enable\":true}";
            }
            else
            {
                header = "{\"enable\":false}";
            }

            string msgHeader = "POST osdState 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_OSDState_POST", headerData);
            return commandQueueSN;
        }
        /// <summary>
        /// Stream-only mode is checked after the frame text is built, so nothing is queued and the
        /// sequence number is unchanged when it returns -1.
        /// </summary>
        public long SendMode(long nMode)
        {
            string header = string.Format("{{\"value\":{0}}}", nMode);
            string msgHeader = "POST mode 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            if (bOnlySupportStream)
            {
                return -1;
            }
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Mode_POST", headerData);
            return commandQueueSN;
        }
        /// <summary>
        /// With a timestamp of 0, the host's local time is used. Eight hours are subtracted when
        /// compensateDeviceUtc8 is set, and the milliseconds since 1970-01-01 00:00 are counted on
        /// the local clock, since subtracting DateTime values ignores their Kind. A clock reading
        /// 09:00 on the epoch day gives 3600000. The cast to long drops fractional milliseconds.
        /// </summary>
        public long SendTimeStamp(double nTimestamp=0, bool compensateDeviceUtc8 = true)
        {
            if (bOnlySupportStream)
            {
                return -1;
            }
            if (nTimestamp == 0)
            {
                DateTime localNow = DateTime.Now; // host local time
                DateTime adjusted = compensateDeviceUtc8 ? localNow.AddHours(-8) : localNow;
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);
                nTimestamp = (long)(adjusted - epoch).TotalMilliseconds;
                Console.WriteLine("[SendTimeStamp] LocalNow     : " + localNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                Console.WriteLine("[SendTimeStamp] AdjustedTime : " + adjusted.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                Console.WriteLine("[SendTimeStamp] Timestamp(ms): " + nTimestamp.ToString());
            }
            string header = string.Format("{{\"timestamp\":{0}}}", nTimestamp);
            string msgHeader = "STATE timestamp 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Timestamp_STATE", headerData);

            // Like the other senders, the header carries the SN before the increment and the
            // queue entry and return value use SN + 1.
            return commandQueueSN;
        }

        /// <summary>
        /// Sends the counter as a number. Stream-only mode is checked before the frame is built.
        /// </summary>
        public long SendHeartbeat(double nHeartbeat)
        {
            string header = string.Format("{{\"counter\":{0}}}", nHeartbeat);
            string msgHeader = "STATE heartbeat 1\r\n";
            if (bOnlySupportStream)
            {
                return -1;
            }
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));

            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_Heartbeat_STATE", headerData);
            return commandQueueSN;
        }

        /// <summary>
        /// Enabling lists only the "Date&amp;Time" item; disabling sends an empty list.
        /// </summary>
        public long SendSysInfoDisplay(bool bEnable)
        {
            string header;
            if (bEnable)
            {
                header = "{\"items\":[\"Date&Time\"]}";
            }
            else
            {
                header = "{\"items\":[]}";
            }

            string msgHeader = "POST sysinfoDisplay 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));

            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_SysInfoDisplay_POST", headerData);
            return commandQueueSN;
        }

        /// <summary>
        /// Like SendMode, the stream-only check comes after the header text is built.
        /// </summary>
        public long SendPresetThemeId(long nMode)
        {
            string header = string.Format("{{\"index\":{0}}}", nMode);
            string msgHeader = "POST presetThemeId 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));
            if (bOnlySupportStream)
            {
                return -1;
            }
            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_PresetThemeId_POST", headerData);
            return commandQueueSN;
        }

        public long RealTimeDisplayMode(bool bEnable)
        {
            string header;
            if (bEnable)
            {
                header = "{\"enable\":true}";
            }
            else
            {
                header = "{\"enable\":false}";
            }

            string msgHeader = "POST realtimeDisplay 1\r\n";
            string msgU = bUseOldProtocol ? (msgHeader + ProtocolCommands.REQUEST_HEADER(header.Length)) : (msgHeader + ProtocolCommands.NEW_REQUEST_HEADER(commandQueueSN, header.Length));

            string msg = msgU + header;
            byte[] headerData;
            GetOutputDataBuff(msg, out headerData);
            commandQueueSN += 1;
            SerialPortCommand(commandQueueSN, "REQUEST_RealTimeDisplay_POST", headerData);
            return commandQueueSN;
        }


        /// <summary>
        /// Builds the same frame as GetOutputDataBuff but escapes it with ProcessOutgoingData, so
        /// the first and last bytes are escaped too. It returns the length after escaping.
        /// </summary>
        public int GetOutputDataBuff1(string lpstrCmd, out byte[] ppOutBuff)
        {
            byte[] p = System.Text.Encoding.ASCII.GetBytes(lpstrCmd);
            int cmdLen = p.Length;
            int totalCommandLen = 5 + cmdLen;
            byte[] commandBuff = new byte[totalCommandLen];
            commandBuff[0] = ProtocolCommands.COM_HEADER;
            commandBuff[1] = (byte)((totalCommandLen >> 8) & 0xFF);
            commandBuff[2] = (byte)(totalCommandLen & 0xFF);
            Array.Copy(p, 0, commandBuff, 3, cmdLen);
            commandBuff[3 + cmdLen] = GetCSValue(commandBuff, 1, (totalCommandLen - 3));
            commandBuff[totalCommandLen - 1] = ProtocolCommands.COM_HEADER;
            ppOutBuff = ProcessOutgoingData(commandBuff);

            return ppOutBuff.Length;
        }
        /// <summary>
        /// Frames an ASCII command. The layout is a COM_HEADER byte, the big-endian total length
        /// (body + 5), the body, a checksum, and a closing COM_HEADER. For the body "OK" the frame
        /// is 7 bytes: header, 00, 07, 4F, 4B, the checksum A1 (the sum of 00+07+4F+4B), and
        /// header. The interior is then escaped, and the escaped length is returned.
        /// </summary>
        public int GetOutputDataBuff(string lpstrCmd, out byte[] ppOutBuff)
        {
            byte[] p = System.Text.Encoding.ASCII.GetBytes(lpstrCmd);
            int cmdLen = p.Length;
            int totalCommandLen = 5 + cmdLen;
            byte[] commandBuff = new byte[totalCommandLen];
            commandBuff[0] = ProtocolCommands.COM_HEADER;
            commandBuff[1] = (byte)((totalCommandLen >> 8) & 0xFF);
            commandBuff[2] = (byte)(totalCommandLen & 0xFF);
            Array.Copy(p, 0, commandBuff, 3, cmdLen);
            commandBuff[3 + cmdLen] = GetCSValue(commandBuff, 1, (totalCommandLen - 3));
            commandBuff[totalCommandLen - 1] = ProtocolCommands.COM_HEADER;

            // The length field still holds the length before escaping; escaping may make the
            // buffer sent longer than that value.
            totalCommandLen = GetDivertOutputBuff(commandBuff, out ppOutBuff);          
            return totalCommandLen;
        }

        /// <summary>
        /// Escapes every byte except the first and last: 5A becomes 5B 01, and 5B becomes 5B 02.
        /// For example, H 00 06 5A 60 H becomes H 00 06 5B 01 60 H. The frame markers at both ends
        /// stay as they are, so the receiver can find the frame bounds. ProcessEscapedData reverses
        /// this.
        /// </summary>
        public int GetDivertOutputBuff(byte[] srcBuff, out byte[] outBuff)
        {
            // Escape header and escape bytes between the frame markers
            List<byte> processedData = new List<byte>();
            for (int i = 0; i < srcBuff.Length; i++)
            {
                byte b1 = srcBuff[i];
                if (i > 0 && i < srcBuff.Length - 1)
                {
                    if (b1 == 0x5A)
                    {
                        processedData.Add(0x5B);
                        processedData.Add(0x01);
                    }
                    else if (b1 == 0x5B)
                    {
                        processedData.Add(b1);
                        processedData.Add(0x02);
                    }
                    else
                    {
                        processedData.Add(b1);
                    }
                }
                else
                {
                    processedData.Add(b1);
                }
            }
            outBuff = processedData.ToArray();
            return outBuff.Length;
        }

        /// <summary>
        /// Applies the same escaping as GetDivertOutputBuff to every byte, the first and last
        /// included.
        /// </summary>
        private byte[] ProcessOutgoingData(byte[] pOrgOutBuff)
        {
            // Escape header and escape bytes
            List<byte> processedData = new List<byte>();
            foreach (byte b1 in pOrgOutBuff)
            {
                if (b1 == 0x5A)
                {
                    processedData.Add(0x5B);
                    processedData.Add(0x01);
                }
                else if (b1 == 0x5B)
                {
                    processedData.Add(0x5B);
                    processedData.Add(0x02);
                }
                else
                {
                    processedData.Add(b1);
                }
            }
            return processedData.ToArray();
        }

        /// <summary>
        /// Adds data[offset] through data[offset + length - 1] as ints and keeps the low 8 bits.
        /// The sum 0x00+0x07+0x4F+0x4B = 0xA1 gives A1, and a sum of 0x1A3 gives A3.
        /// </summary>
        private byte GetCSValue(byte[] data, int offset, int length)
        {
            int res = 0;
            for (int i = offset; i < offset + length; i++)
            {
                res += data[i];
            }

            return (byte)(res & 0xFF);
        }

        /// <summary>
        /// Queues one command for the communication thread and returns true. When running is false,
        /// it calls Start (which resets the sequence number to 100) and returns false without
        /// queuing. The command that triggered the restart is lost, though the caller still returns
        /// its number.
        /// </summary>
        private bool SerialPortCommand(long cmdSN, string cmdname, byte[] cmddata, string filename = "", byte[] filedata = null, byte[] filemd5 = null)
        {
            if (running == false)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}" + ":SerialPortCommand : running:false");
                Start();
                return false;
            }
            try
            {
                ControlMsgData msgData = new ControlMsgData()
                {
                    CmdSN = cmdSN,
                    CmdName = cmdname,
                    CmdData = cmddata,
                    FileName = filename,
                    FileData = filedata,
                    FileMD5 = filemd5
                };

                messageQueue3.Enqueue(msgData);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{OEMManager.Current.APP_NAME}" +": Command: 通訊錯誤: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The count is a snapshot; the thread may dequeue at the same time.
        /// </summary>
        public int GetQueueCount()
        {
            return this.messageQueue3.Count;
        }

        /// <summary>
        /// Dequeues until the queue is empty, logging each dropped sequence number, and returns the
        /// count taken before draining. Commands queued during the drain are also removed but not
        /// counted. A command already taken by the thread keeps running.
        /// </summary>
        public int ClearQueue()
        {
            int nCleared = GetQueueCount();
            if (nCleared > 0) {
                while (true)
                {
                    if (this.messageQueue3.TryDequeue(out ControlMsgData msgData))
                    {
                        long sn = msgData.CmdSN;
                        Console.WriteLine($"Clearn Queue: {sn}");
                    }
                    else {
                        break;
                    }
                }
            }
            return nCleared;
        }


    }
}
