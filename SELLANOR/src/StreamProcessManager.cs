/*
 * Lists the stream source kinds (desktop, video file, image file, YouTube, USB camera) and a
 * service lifecycle of Stopped, Starting, Running, Stopping and Error.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO.Ports;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Controls;

public enum StreamSourceType
{
    /// <summary>
    /// None is 0, so a field left at its default value means no source.
    /// </summary>
    None = 0,
    Desktop,
    VideoFile,
    ImageFile,
    YouTube,
    UsbCamera
}

public enum StreamServiceState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Error
}
