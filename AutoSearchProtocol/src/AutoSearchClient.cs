/*
 * Finds a server by UDP broadcast and then exchanges data with it over one TCP connection, all by
 * polling. Setting Active to true binds one UDP socket per local IPv4 address on the search port.
 * Each Mainloop call then polls those sockets without blocking. It answers SERVER_FIND_CLIENT with
 * a connect request, and on SERVER_READY_TCP it parses the "ip:port" text and opens the TCP
 * socket. While connected, Mainloop also reads the TCP socket into m_tcpBs, which keeps unfinished
 * frames between calls, and raises OnRecvData for each complete frame. SendData and the disconnect
 * path write to that same socket, so they need an open connection.
 */
using System;
using System.Net;
using System.Text;
using System.Collections;
using System.Net.Sockets;

namespace AutoSearchProtocol {
    public class AutoSearchClient {
        public event EpDelegate OnServerConnected;
        public event EpDelegate OnServerDisconnected;
        public event DataDelegate OnRecvData;
        public bool Connected { get { return m_connected; } }
        public bool Active {
            get { return m_active; }
            set {
                if (value != m_active) {
                    if (value) {
                        create_udp_listener();
                    } else {
                        disconnect_udp_and_tcp();
                    }
                    // m_active changes only after the call, so disconnect_udp_and_tcp still sees
                    // Active as true and closes the UDP sockets; turning on creates the listeners
                    // before the flag is set.
                    m_active = value;
                }
            }
        }
        /// <summary>
        /// Null while not connected; otherwise this is the address the TCP socket is connected to.
        /// </summary>
        public EndPoint ServerEp { get { return Connected ? m_tcpSock.RemoteEndPoint : null; } }
        private Socket[] m_udpSocks = null;
        private Socket m_tcpSock = null;
        /// <summary>
        /// Scratch buffer for UDP: each received datagram overwrites it from offset 0, and the
        /// reply is rebuilt in the same array.
        /// </summary>
        private ByteStream m_bs = null;
        /// <summary>
        /// Receive buffer for TCP that keeps the bytes of an unfinished frame between Mainloop
        /// calls; it can be enlarged by Expand.
        /// </summary>
        private ByteStream m_tcpBs = null;
        private const int BUFFER_SIZE = 4096;
        private bool m_connected = false;
        private bool m_active = false;
        public AutoSearchClient() {
            m_bs = new ByteStream(BUFFER_SIZE);
            m_tcpBs = new ByteStream(BUFFER_SIZE);
        }
        ~AutoSearchClient() {
            //进程结束后，自动清除所有socket数据
            disconnect_udp_and_tcp();//如果直接点击Unity的结束按钮，终结者不会调用这个函数
        }
        /// <summary>
        /// Meant to be called repeatedly from the host loop. UDP is handled first, so a connection
        /// opened by SERVER_READY_TCP is already polled for TCP data in the same call.
        /// </summary>
        public void Mainloop() {
            handle_udp_recv();
            handle_tcp_recv();
        }
        //向服务器发送数据，格式与服务端的BroadcastData相同
        public void SendData(byte[] data) {
            // The frame is a 4-byte TCP_DATA flag, the marker bytes, a 4-byte length, then the
            // payload, and the 64 spare bytes cover that overhead. For a 10-byte payload the frame
            // is 4 + 6 + 4 + 10 = 24 bytes.
            ByteStream bs = new ByteStream(data.Length + 64);
            bs.StreamIn((int)Protocol.TCP_DATA);
            Global.WriteVerifiedTcpData(bs, data, 0, data.Length);
            // Requires an open connection, because m_tcpSock stays null until connect_to_tcp
            // succeeds.
            m_tcpSock.Send(bs.data, bs.wCursor, SocketFlags.None);
        }
        //销毁Udp，如果Tcp还存活着，你最好先把它关掉
        private void disconnect_udp_and_tcp() {
            //检查tcp连接状态
            bool tempConnected = Connected;
            // tempConnected holds the state from before disconnect_tcp clears m_connected, so the
            // loop below still knows a connection existed.
            if (Connected) {
                disconnect_tcp();
            }
            //检验监听状态
            if (Active) {
                foreach (Socket sock in m_udpSocks) {
                    if (tempConnected)//如果之前是连接状态，则关闭也要进行
                        try { sock.Shutdown(SocketShutdown.Both); } catch { }//udp套接字未连接时会失败，忽略
                    sock.Close();
                }
                // Cleared so that a later activation builds a fresh set of listeners.
                m_udpSocks = null;
            }
        }
        //断开tcp连接
        private void disconnect_tcp() {
            // The handler runs before the socket is closed, so it can still read the remote
            // endpoint.
            if (OnServerDisconnected != null) OnServerDisconnected(m_tcpSock.RemoteEndPoint);
            // The notice is a bare 4-byte CLIENT_DISCONNECT flag with no marker or length; the
            // server checks for this flag before looking for a frame.
            try {//服务端已断开时通知会失败，照样关闭
                //通知服务端你要断开
                m_tcpSock.Send(BitConverter.GetBytes((int)Protocol.CLIENT_DISCONNECT));
                //完全关闭套接字
                m_tcpSock.Shutdown(SocketShutdown.Both);
            } catch (SocketException) { }
            m_tcpSock.Close();
            // With the socket nulled and m_connected false, Mainloop skips TCP polling and
            // ServerEp returns null.
            m_tcpSock = null;
            //记录状态
            m_connected = false;
        }
        //创建Udp监听
        private void create_udp_listener() {
            // Uses one socket per local IPv4 address, each bound to the fixed search port, so a
            // broadcast is heard on every interface. If the host has no IPv4 address, the array is
            // empty and nothing is heard.
            string[] ipArray = Global.GetAllIp();
            m_udpSocks = new Socket[ipArray.Length];
            for (int i = 0; i < ipArray.Length; i++) {
                //因为是Udp，所以采用数据包的
                Socket udp_listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                //设置广播属性，让服务器端能够发现客户端
                udp_listener.EnableBroadcast = true;
                //创建网络地址
                IPEndPoint lep = new IPEndPoint(IPAddress.Parse(ipArray[i]), Global.ASP_UDP_PORT);
                //绑定socket网络地址
                udp_listener.Bind(lep);
                //使socket不会导致reset的错误信息（该控制码仅Windows支持）
                if (OperatingSystem.IsWindows())
                    udp_listener.IOControl(unchecked((int)Global.SIO_UDP_CONNRESET), new byte[] { Convert.ToByte(false) }, null);
                m_udpSocks[i] = udp_listener;
            }
        }
        private void connect_to_tcp(string ep) {
            int splitLoc = ep.LastIndexOf(':');
            string ip = ep.Substring(0, splitLoc);
            int port = int.Parse(ep.Substring(splitLoc + 1, ep.Length - splitLoc - 1));

            Console.WriteLine(string.Format("Connect To TcpServer At {0}:{1}", ip, port));

            m_tcpSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try {
                m_tcpSock.Connect(new IPEndPoint(IPAddress.Parse(ip), port));//成功连接
                m_connected = true;
                if (OnServerConnected != null) OnServerConnected(m_tcpSock.RemoteEndPoint);
            } catch {
                // Any connect failure closes the socket and is rethrown as a plain Exception
                // naming the target; nothing in this class catches it, so it leaves Mainloop.
                m_tcpSock.Close();
                throw new Exception(string.Format("无法连接至tcp服务器[{0}:{1}]", ip, port));
            }
        }
        private void handle_udp_recv() {
            if (!Active) return;
            ArrayList sockList = new ArrayList(m_udpSocks);
            // With a timeout of 0, Select trims sockList to the sockets that already have a
            // datagram waiting, so ReceiveFrom below does not block.
            Socket.Select(sockList, null, null, 0);//不阻塞的查询，因为要循环的操作
            EndPoint tempServerEp = new IPEndPoint(IPAddress.Any, 0);//临时变量，主要是接受来的ep
            foreach (Socket sock in sockList) {
                // tempServerEp is overwritten with the sender's address, and the reply is sent to
                // that address.
                int size = sock.ReceiveFrom(m_bs.data, ref tempServerEp);//得到的是接受的数量,不过不是我要的
                if (size > 0) {
                    //把接受到的信息装入流中
                    m_bs.SetR(0);
                    m_bs.SetW(size);
                    Protocol flag = (Protocol)m_bs.ReadInt32();
                    Console.WriteLine(flag);
                    // This is answered only while not connected, so a connected client ignores
                    // further search broadcasts.
                    if (flag == Protocol.SERVER_FIND_CLIENT && !Connected) {//找到了服务器发出广播，开始找服务器了
                                                                            //向Udp发送连接请求，用于获得更快速的连接
                        m_bs.SetW(0);
                        // The reply reuses m_bs after its write cursor is reset; it is a bare
                        // 4-byte flag.
                        m_bs.StreamIn((int)Protocol.CLIENT_REQUIRE_CONNECT_TCP);
                        sock.SendTo(m_bs.data, m_bs.wCursor, SocketFlags.None, tempServerEp);
                    } else if (flag == Protocol.SERVER_READY_TCP && !Connected) {//得到了一个服务器的ip端口，开始连接
                        // Everything after the 4-byte flag is the endpoint text, read as ASCII by
                        // length, because the server writes it without a terminating zero.
                        string ipEp = m_bs.ReadString(size - 4);//剩余的字符就是ip端口
                        connect_to_tcp(ipEp);
                    } else if (flag == Protocol.SERVER_NOT_TCP) {
                        //什么也不做就好
                    }
                }
            }
        }
        private void handle_tcp_recv() {
            if (!Connected) return;
            ArrayList sockList = new ArrayList { m_tcpSock };
            ArrayList edsSocks = new ArrayList { m_tcpSock };
            Socket.Select(sockList, null, edsSocks, 0);//不阻塞的查询
            foreach (Socket sock in sockList) {
                try {
                    // Receives into the free space after wCursor, at most writeLeft bytes, so
                    // bytes left over from the last call are kept in front.
                    int readLen = sock.Receive(m_tcpBs.data, m_tcpBs.wCursor, m_tcpBs.writeLeft, SocketFlags.None);
                    m_tcpBs.SetR(0);
                    m_tcpBs.SetW(m_tcpBs.wCursor + readLen);
                    while (true) {
                        bool isAllReaded = false;
                        // Each pass reads a 4-byte flag. Unless the flag is SERVER_DISCONNECT,
                        // VerifyTcpData either consumes a marker and length and returns the
                        // payload size, or returns -1 and leaves the cursor where it was.
                        Protocol flag = (Protocol)m_tcpBs.ReadInt32();
                        //服务器端通知客户端要断开连接
                        if (flag == Protocol.SERVER_DISCONNECT) {
                            // Empties the buffer so that a later connection starts clean;
                            // disconnect_tcp still tries to send CLIENT_DISCONNECT and ignores
                            // socket errors.
                            m_tcpBs.SetR(0);
                            m_tcpBs.SetW(0);
                            disconnect_tcp();
                            return;
                        } else {
                            int datalen = Global.VerifyTcpData(m_tcpBs);
                            while (datalen >= 0) {
                                byte[] data = m_tcpBs.ReadBytes(datalen);
                                if (OnRecvData != null) OnRecvData(data);
                                isAllReaded = true;
                                datalen = Global.VerifyTcpData(m_tcpBs);
                            }
                        }
                        // No frame was completed after this flag, so the code steps back over it
                        // and the next receive parses it again with more bytes.
                        if (!isAllReaded) {
                            m_tcpBs.SetR(m_tcpBs.rCursor - 4);//回退4个字节
                            break;
                        } else {
                            // Moves the unread tail to offset 0. For example, with rCursor 24 and
                            // wCursor 30, the 6 leftover bytes are copied to 0..5 and wCursor
                            // becomes 6.
                            byte[] data = m_tcpBs.ReadBytes(m_tcpBs.readLeft);
                            m_tcpBs.SetW(0);
                            m_tcpBs.SetR(0);
                            m_tcpBs.StreamIn(data);//把剩余内容搬运到字节起点，缓冲
                            if (m_tcpBs.readLeft >= 4)//加载器所有内容，才退出；不足4字节的协议头留待下次接收
                                continue;
                            break;
                        }
                    }
                    // A full buffer is doubled so the next Receive has room; Expand keeps every
                    // byte up to wCursor.
                    if (m_tcpBs.writeLeft == 0) m_tcpBs.Expand(2f);//如果读取过多，触发扩容字节序机制
                } catch {
                    // Any exception while receiving or parsing drops the connection without
                    // sending CLIENT_DISCONNECT to the server.
                    if (OnServerDisconnected != null) OnServerDisconnected(sock.RemoteEndPoint);
                    sock.Close();
                    m_tcpSock = null;
                    m_connected = false;
                }
            }
        }
    }
}
