/*
 * Accepts TCP clients on a given endpoint and announces that endpoint by UDP broadcast. FindClient
 * sends the bound address and port as ASCII text to the broadcast port, and clients connect back
 * to it. Each accepted socket is wrapped in an AutoSocket, kept in a list and passed to
 * OnClientConnect. Dispose disconnects all of them before closing both sockets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace AutoSocket
{
    public class AutoSocketServer : IDisposable
    {
        private List<AutoSocket> m_clientSocks = new List<AutoSocket>();
        private Socket m_udpSock;
        private Socket m_tcpSock;

        private EndPoint m_thisTcpEp;

        public delegate void AutoSocketDel(AutoSocket sock);
        public event AutoSocketDel OnClientConnect;

        public AutoSocketServer(EndPoint ep)
        {
            m_udpSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_udpSock.EnableBroadcast = true;


            m_tcpSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            m_tcpSock.Bind(ep);
            // Up to 10 connections can wait in the queue between accepts.
            m_tcpSock.Listen(10);
            m_tcpSock.BeginAccept(process_tcp_accept, null);
            // LocalEndPoint is read after Bind, so it carries the port actually assigned even when
            // ep asks for port 0.
            m_thisTcpEp = m_tcpSock.LocalEndPoint;
        }

        ~AutoSocketServer()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Both fields are cleared below, so a second call, such as the one from the finalizer,
            // does nothing.
            if (m_tcpSock != null &&
                m_udpSock != null)
            {
                // Disposing each client sends it the disconnect code before its socket closes.
                foreach (var socket in m_clientSocks)
                    socket.Dispose();
                m_clientSocks = null;

                m_udpSock.Close();
                m_tcpSock.Close();
                m_udpSock = null;
                m_tcpSock = null;
            }
        }

        public void FindClient()
        {
            string ep = m_thisTcpEp.ToString();
            // The text has the address:port form that the client splits on ':'.
            m_udpSock.SendTo(ASCIIEncoding.ASCII.GetBytes(ep), new IPEndPoint(GlobalParam.BROADCAST_IP, GlobalParam.BROADCAST_PORT));
        }

        private void process_tcp_accept(IAsyncResult ar)
        {
            try
            {
                // After Dispose closes the listener, EndAccept throws, the empty catch absorbs it,
                // and no new accept is started.
                Socket clientSock = m_tcpSock.EndAccept(ar);
                Console.WriteLine("Client " + clientSock.RemoteEndPoint.ToString() + " Connected");
                AutoSocket autoSocket = new AutoSocket(clientSock);
                m_clientSocks.Add(autoSocket);
                m_tcpSock.BeginAccept(process_tcp_accept, null); // 처리기가 실패해도 다음 연결을 받음

                if (this.OnClientConnect != null)
                    this.OnClientConnect(autoSocket);
            }
            catch (Exception)
            {
            }
        }
    }
}
