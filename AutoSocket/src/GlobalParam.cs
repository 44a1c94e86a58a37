/*
 * Holds the UDP port and address used for discovery and the codes that start each frame on the TCP
 * link.
 */
using System.Net;

namespace AutoSocket
{
    public class GlobalParam
    {
        public const int BROADCAST_PORT = 25567;
        public static IPAddress BROADCAST_IP = IPAddress.Broadcast;
        
        public enum AutoSocketProtocol
        {
            TCP_DISCONNECT = 0x1010,
            TCP_DATA = 0x1011
        }
    }
}
