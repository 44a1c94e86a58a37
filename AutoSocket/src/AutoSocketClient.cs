/*
 * Waits for UDP broadcasts on the shared port and turns announced addresses into TCP connections
 * while connection requests are pending. ConnectOne adds a request. The receive callback uses up
 * one request per datagram, parses the text as address and port, connects, wraps the socket in an
 * AutoSocket and passes it to OnConnected. A failed connection puts the request back, and the UDP
 * read is started again after each datagram that is handled.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;

namespace AutoSocket
{
    public class AutoSocketClient : IDisposable
    {
        public enum Status
        {
            Undefine,
            Initialized,
            ListeningBroadcast,
            TcpConnected
        }

        public delegate void AutoSocketDel(AutoSocket sock);
        public event AutoSocketDel OnConnected;

        private Socket m_udpSock;
        private Socket m_tcpSock;
        private byte[] m_buf;

        private EndPoint m_remoteEp = null;
        private Status m_status = Status.Undefine;

        /// <summary>
        /// Each call allows one more connection from a later broadcast. The counter is changed with
        /// Interlocked because the receive callback runs on another thread.
        /// </summary>
        public void ConnectOne()
        {
            Interlocked.Increment(ref m_connectCount);
        }
        private int m_connectCount = 0;

        public AutoSocketClient(string ip)
        {
            m_buf = new byte[1024];

            m_remoteEp = new IPEndPoint(IPAddress.Any, GlobalParam.BROADCAST_PORT);

            m_udpSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Binding to the broadcast port on every local address lets this socket receive the
            // servers' announcements.
            m_udpSock.Bind(new IPEndPoint(IPAddress.Any, GlobalParam.BROADCAST_PORT));
            m_udpSock.EnableBroadcast = true;
            m_status = Status.Initialized;

            begin_listen_udp_broadcast();
        }

        ~AutoSocketClient()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Undefine marks a disposed client, so repeated calls, such as the one from the
            // finalizer, do nothing.
            if (m_status != Status.Undefine)
            {
                if (m_tcpSock != null)
                    m_tcpSock.Close();
                m_udpSock.Close();
                m_status = Status.Undefine;
            }
        }

        private void process_udp_recv(IAsyncResult ar)
        {
            int recvSize;
            try
            {
                recvSize = m_udpSock.EndReceive(ar);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted)
            {
                return; // Dispose가 소켓을 닫음
            }

            // A request is used up before connecting. Datagrams that arrive while no request is
            // pending are ignored, and the read is started again.
            if (m_connectCount > 0)
            {
                Interlocked.Decrement(ref m_connectCount);

                string str = ASCIIEncoding.ASCII.GetString(m_buf, 0, recvSize);
                Console.WriteLine(str);

                // The text is expected as address:port, as sent by the server's FindClient. A
                // malformed value makes the parsing below throw inside the try, so it counts as a
                // failed connection.
                string[] splitedStr = str.Split(':');
                Debug.Assert(splitedStr.Length == 2);

                // Only the latest TCP socket is kept in this field, and it is the one Dispose
                // closes.
                m_tcpSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    m_tcpSock.Connect(new IPEndPoint(IPAddress.Parse(splitedStr[0]), int.Parse(splitedStr[1])));
                    AutoSocket autoSocket = new AutoSocket(m_tcpSock);
                    if (OnConnected != null)
                        OnConnected(autoSocket);
                    // Listening goes on after a connection, so further requests can be served.
                    m_status = Status.TcpConnected;

                    m_udpSock.BeginReceive(m_buf, 0, m_buf.Length,
                        SocketFlags.None, process_udp_recv, null);
                }
                catch
                {
                    // If the socket did connect and the failure came later, for example from an
                    // OnConnected handler, the request stays used up.
                    if (!m_tcpSock.Connected)
                    {
                        // 연결 실패: 소켓을 닫고 요청을 되돌려 다음 알림에서 다시 시도
                        m_tcpSock.Close();
                        Interlocked.Increment(ref m_connectCount);
                    }
                    begin_listen_udp_broadcast();
                }
            }
            else m_udpSock.BeginReceive(m_buf, 0, m_buf.Length,
                   SocketFlags.None, process_udp_recv, null);
        }

        private void begin_listen_udp_broadcast()
        {
            m_status = Status.ListeningBroadcast;
            m_udpSock.BeginReceive(m_buf, 0, m_buf.Length,
                SocketFlags.None, process_udp_recv, null);
        }

    }
}
