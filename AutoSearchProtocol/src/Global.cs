/*
 * Shared constants and helpers for both ends: the fixed ports, the broadcast address, the frame
 * marker, the local IPv4 lookup, and the framing pair behind every TCP data message.
 * WriteVerifiedTcpData writes the marker, the length and the payload. VerifyTcpData checks the
 * same layout at the read cursor and, when a whole frame is present, moves past the marker and
 * length and returns the payload size.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace AutoSearchProtocol {
    public class Global {
        public const int ASP_UDP_PORT = 37615;       //搜索端口
        public const int ASP_TCP_SERVER_PORT = 37616;//连接端口
        public static IPAddress ASP_BROADCAST_IP = IPAddress.Broadcast;//广播地址
        /// <summary>
        /// Passed to IOControl by both the client and server UDP sockets, and only when running on
        /// Windows.
        /// </summary>
        internal const uint SIO_UDP_CONNRESET = IOC_IN | IOC_VENDOR | 12;
        private const uint IOC_IN = 0x80000000;
        private const uint IOC_VENDOR = 0x18000000;
        internal static readonly byte[] SOCKET_DATA_HEADER = Encoding.ASCII.GetBytes("HEADER");
        //获取本机所有ip
        internal static string[] GetAllIp() {
            // Keeps only the IPv4 entries from the host's DNS record, so the result can be empty.
            string hostName = Dns.GetHostName();
            IPHostEntry host = Dns.GetHostEntry(hostName);
            List<string> ipStringList = new List<string>();
            foreach (IPAddress ip in host.AddressList) if (ip.AddressFamily == AddressFamily.InterNetwork) ipStringList.Add(ip.ToString());
            return ipStringList.ToArray();
        }
        //验证Tcp的数据是否验证合法，如果合法，有足够的长度，则返回需要读取的数据长度，否则返回<0的数值
        internal static int VerifyTcpData(ByteStream bs) {
            // Needs the 6 marker bytes plus a 4-byte length before checking anything. The cursor
            // moves only on success, so a result of -1 leaves it on the marker.
            if (bs.wCursor - bs.rCursor < SOCKET_DATA_HEADER.Length + 4) return -1; //数据头尚未读全
            if (Encoding.ASCII.GetString(bs.data, bs.rCursor, SOCKET_DATA_HEADER.Length) == "HEADER") { //包确实的HEADER标志是对的
                // The length is read in machine byte order, matching StreamIn(int).
                int datalen = BitConverter.ToInt32(bs.data, bs.rCursor + SOCKET_DATA_HEADER.Length);
                if (datalen < 0) return -1; //长度非法
                // For example, a payload of 10 bytes needs 20 unread bytes counted from the
                // marker; with only 19 the result is -1.
                if (datalen > bs.wCursor - bs.rCursor - 4 - SOCKET_DATA_HEADER.Length) return -1; //数据包长度不匹配，代表读入数据不全
                bs.SetR(bs.rCursor + 4 + SOCKET_DATA_HEADER.Length);//读入数据头
                return datalen;
            }
            return -1; //头标记不匹配
        }
        internal static void WriteVerifiedTcpData(ByteStream bs, byte[] data, int offset, int len) {
            // Throws through StreamIn if bs lacks room; both senders size bs at payload length
            // plus 64.
            bs.StreamIn(SOCKET_DATA_HEADER).StreamIn(len).StreamIn(data, offset, len);
        }
    }
    /// <summary>
    /// These values travel as 4-byte integers at the start of every UDP datagram and TCP message,
    /// so both ends must agree on them.
    /// </summary>
    internal enum Protocol {
        SERVER_FIND_CLIENT = 1,                     //服务器发送信息，让自己被发现
        SERVER_READY_TCP = 2,                       //服务器准备好接受tcp连接了
        SERVER_NOT_TCP = 3,                         //服务器没有合适的Tcp连接 
        SERVER_DISCONNECT = 4,                      //服务器通知客户端断开连接
        TCP_DATA = 5,                               //发送tcp数据                                
        CLIENT_DISCONNECT = 6,                      //客户端主动断开tcp连接
        CLIENT_REQUIRE_CONNECT_TCP = 7,             //客户端向服务器发送Udp，请求链接以提高速度
    }
}
