/*
 * Defines the option enums and the video limits value shared by the core and the UI.
 */
namespace Pelex.Core
{
    /// <summary>
    /// Members carry explicit numbers, so their integer values stay fixed even if members are
    /// reordered.
    /// </summary>
    public enum AudioQuality
    {
        Lossless = 0,
        VeryHigh = 1,
        High = 2,
        Economy = 3,
    }

    public enum ConnectionMode
    {
        Usb = 0,
        Wifi = 1,
        Ip = 2,
    }

    public enum LatencyMode
    {
        Fast = 0,
        Balanced = 1,
        Smooth = 2,
    }

    public enum SessionState
    {
        Starting = 0,
        Running = 1,
        Reconnecting = 2,
        Stopped = 3,
        Failed = 4,
    }

    /// <summary>
    /// A default instance has both fields at zero.
    /// </summary>
    public struct VideoLimits
    {
        public int MaxSize;
        public int BitRateKbps;
    }

    public enum VideoQuality
    {
        Light = 0,
        Balanced = 1,
        High = 2,
        Max = 3,
    }
}
