// Stand-in for Windows' network list service (INetworkListManager), which this machine does not
// have: it answers from this machine's network interfaces.
using System.Net.NetworkInformation;

namespace TorreRel.Windows.Win7API.Net
{
    public static class NetworkListManager
    {
        /// <summary>
        /// True when a network interface other than loopback or a tunnel is up.
        /// </summary>
        public static bool IsConnectedToInternet
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }
    }
}
