using System;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace SELLANOR.Class
{
    /// <summary>
    /// Upload and download speed of the network adapters that are up (loopback left out), as text
    /// in Mbps for the HOME page. Each GetNet measures the bytes moved since the call before it, so
    /// the first call leaves both speeds at "0 Mbps".
    /// </summary>
    public class MonitorNetwork
    {
        private long lastSent = -1;
        private long lastReceived = -1;
        private Stopwatch watch = new Stopwatch();

        public string UpSpeed { get; private set; } = "0 Mbps";
        public string DownSpeed { get; private set; } = "0 Mbps";

        public void GetNet()
        {
            long sent = 0;
            long received = 0;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPv4InterfaceStatistics statistics = adapter.GetIPv4Statistics();
                sent += statistics.BytesSent;
                received += statistics.BytesReceived;
            }

            double seconds = watch.Elapsed.TotalSeconds;
            if (lastSent >= 0 && seconds > 0)
            {
                UpSpeed = ToMbps(sent - lastSent, seconds);
                DownSpeed = ToMbps(received - lastReceived, seconds);
            }
            lastSent = sent;
            lastReceived = received;
            watch.Restart();
        }

        /// <summary>
        /// A counter that went down (an adapter left) counts as no traffic.
        /// </summary>
        private static string ToMbps(long bytes, double seconds)
        {
            return (Math.Max(bytes, 0) * 8 / 1000000.0 / seconds).ToString("0.##") + " Mbps";
        }
    }
}
