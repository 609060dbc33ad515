/*
 * Reads network details from the first interface that is up and is not loopback. getMacAddress
 * returns that interface's physical address as hex digits with no separators, and
 * getLocalIPAddress returns its first IPv4 unicast address. If there is no such interface or no
 * such address, First throws InvalidOperationException. The three public fields are plain data
 * with no logic.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace IxdeRo.hardware
{
    public class Maquina
    {
        public string hashIdentificacao;
        public string mac_address;
        public string ip_host;

        public string getMacAddress()
        {
            return InterfaceAtiva().GetPhysicalAddress().ToString();
        }

        public string getLocalIPAddress()
        {
            return InterfaceAtiva().GetIPProperties().UnicastAddresses
                .First(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
        }

        // A primeira interface de rede ativa que nao e a de loopback
        private static NetworkInterface InterfaceAtiva()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .First(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }
    }
}
