// Stand-in for the link-speed COM wrapper, which cannot be had here. It reads the speed of the network card
// through System.Net.NetworkInformation.
using System.Linq;
using System.Net.NetworkInformation;

namespace LinkSpeedWrapperLib
{
    public class COMLinkSpeedWrapper
    {
        /// <summary>
        /// Link speed of the first interface that is up and not loopback, in bytes per second; 0 when there is none.
        /// </summary>
        public long linkSpeedInBytes
        {
            get
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                // Speed is in bits per second.
                return nic == null ? 0 : nic.Speed / 8;
            }
        }
    }
}
