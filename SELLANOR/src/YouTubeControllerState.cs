/*
 * Lists controller states, including Reconnecting; Stopped is zero, the default value.
 */
using GallaRo;
using GarraDor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELLANOR.Class;

public enum YouTubeControllerState
{
    Stopped = 0,
    Starting,
    Running,
    Reconnecting,
    Error
}
