// Stand-in for Windows dial-up networking (RAS), which is not on these machines. It keeps the
// dialer's members; a dial takes the link as up on this machine's loopback interface, and while the
// link is up it reports that interface's traffic once a second.
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace MelsatiaMobile
{
    /// <summary>
    /// A dial-up link.
    /// </summary>
    public class RASConnection : IDisposable
    {
        private NetworkInterface link;
        private long sentAtStart;
        private long receivedAtStart;
        private Timer timer;

        public event TrafficOccurredDelegate TrafficOccurred;

        /// <summary>
        /// Dials and returns once the link is up; throws a ZMException when there is no number.
        /// </summary>
        public void ConnectSync(string entryName, DialupInformation dialup, UserCredentials credentials)
        {
            if (dialup == null || dialup.PhoneNumber.Trim().Length == 0)
            {
                throw new ZMException(10203, "No number to dial for " + entryName + ".");
            }
            lock (this)
            {
                stop();
                foreach (NetworkInterface candidate in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (candidate.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        link = candidate;
                    }
                }
                if (link == null)
                {
                    throw new ZMException(10203, "No interface to take the link on.");
                }
                IPv4InterfaceStatistics statistics = link.GetIPv4Statistics();
                sentAtStart = statistics.BytesSent;
                receivedAtStart = statistics.BytesReceived;
                timer = new Timer(new TimerCallback(reportTraffic), null, 1000, 1000);
            }
        }

        /// <summary>
        /// Gives the link's IPv4 address while it is up, else "".
        /// </summary>
        public void GetConnectionInfo(ref string ipAddress)
        {
            ipAddress = "";
            NetworkInterface current = link;
            if (current == null)
            {
                return;
            }
            foreach (UnicastIPAddressInformation address in current.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddress = address.Address.ToString();
                    return;
                }
            }
        }

        public void Disconnect(bool wait)
        {
            lock (this)
            {
                stop();
            }
        }

        public void Dispose()
        {
            Disconnect(true);
        }

        private void stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
            link = null;
        }

        private void reportTraffic(object state)
        {
            NetworkInterface current = link;
            TrafficOccurredDelegate handler = TrafficOccurred;
            if (current == null || handler == null)
            {
                return;
            }
            IPv4InterfaceStatistics statistics = current.GetIPv4Statistics();
            handler(NetworkType.WirelessWAN, (int)(statistics.BytesSent - sentAtStart), (int)(statistics.BytesReceived - receivedAtStart));
        }
    }
}
