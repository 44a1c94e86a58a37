/*
 * Announces a server to clients by UDP broadcast and serves them over TCP, all by polling
 * Mainloop. Setting Active binds a UDP socket on a system-chosen port and a TCP listener on the
 * fixed connect port, both on m_serverIp. Each Mainloop call may broadcast SERVER_FIND_CLIENT. It
 * answers CLIENT_REQUIRE_CONNECT_TCP with the TCP endpoint when the client shares the server's
 * first three octets, accepts pending connections, and reads each client into its own buffer,
 * raising OnRecvData per complete frame. m_bs is rebuilt for every UDP send and receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AutoSearchProtocol {
    public class AutoSearchServer {
        public event EpDelegate OnClientConnected;
        public event EpDelegate OnClientDisconnected;
        public event EpDelegate OnClientRequire;//客户端请求连入时的回调
        public event DataDelegate OnRecvData;//收到数据的回调
        /// <summary>
        /// Valid only after activation, because before that the group's client list is null.
        /// </summary>
        public int ClientCount { get { return m_tcpServer.clientSockList.Count; } }
        public bool Active {
            get { return m_active; }
            set {
                if (value != m_active) {
                    if (value) {
                        //开服
                        create_udp_server();
                        create_tcp_server();
                    } else {
                        //关服
                        destroy_tcp_socks();
                        // Turning off sends SERVER_DISCONNECT to every client through
                        // destroy_tcp_socks before the listener and the UDP socket are closed.
                        m_broadcastGroup.serverSock.Close();
                    }
                    m_active = value;
                }
            }
        }
        /// <summary>
        /// Taken from the address the UDP socket was bound to, so it equals m_serverIp once the
        /// server is active.
        /// </summary>
        public string ServerIp { get { return (m_broadcastGroup.thisEp as IPEndPoint).Address.ToString(); } }
        /// <summary>
        /// When true, handle_udp_recv replies to connect requests itself; otherwise only
        /// OnClientRequire fires, and the host can answer through ConnectClientManually.
        /// </summary>
        public bool autoRespondClient = true;
        /// <summary>
        /// When true, Mainloop sends a search broadcast at most once per searchForClientInterval
        /// milliseconds.
        /// </summary>
        public bool autoSearchForClient = true;
        public int searchForClientInterval = 1000;
        private const int BUFFER_SIZE = 4096;
        private TcpServerGroup m_tcpServer;
        private UdpBroadcastGroup m_broadcastGroup;
        private ByteStream m_bs = null;
        /// <summary>
        /// Holds a receive buffer per client socket. ConditionalWeakTable lets an entry go once its
        /// socket is no longer referenced, so removing a client needs no cleanup here.
        /// </summary>
        private ConditionalWeakTable<Socket, ByteStream> m_clientBs = new ConditionalWeakTable<Socket, ByteStream>();//各客户端的接收缓冲
        private string m_serverIp;
        private bool m_active = false;
        /// <summary>
        /// Set at construction, so the first broadcast goes out on the first active Mainloop call
        /// that comes at least one interval after construction.
        /// </summary>
        private DateTime m_lastSearchClientTime = DateTime.Now;
        public AutoSearchServer(string ip) {
            m_bs = new ByteStream(BUFFER_SIZE);
            m_serverIp = ip;
        }
        public AutoSearchServer() {
            m_bs = new ByteStream(BUFFER_SIZE);
            // Uses the host's first IPv4 address; indexing throws if the host has none.
            m_serverIp = Global.GetAllIp()[0];
        }
        ~AutoSearchServer() {
            //进程结束后，自动清除所有socket数据
            destroy_udp_and_tcp();//如果直接点击Unity的结束按钮，终结者不会调用这个函数
        }
        //主循环
        public void Mainloop() {
            if (!Active) return;//没有激活的话，直接返回
            //是否自动在网络中寻找客户端
            if (autoSearchForClient) {
                DateTime now = DateTime.Now;
                // With an interval of 1000 and the last broadcast at time t, the calls at t+400
                // and t+999 send nothing, while the call at t+1000 sends and resets the timer.
                if ((now - m_lastSearchClientTime).TotalMilliseconds >= searchForClientInterval) {
                    send_search_broadcast();//广播协议，让客户端发现自己
                    m_lastSearchClientTime = now;
                }
            }
            //接受客户端的广播，用tcp按需加入
            handle_udp_recv();
            //处理新到来的Tcp链接
            handle_tcp_connect();
            //处理客户端的Tcp信息
            handle_tcp_client();
        }
        /// <summary>
        /// 手动执行一次寻找任务。
        /// 当开启了自动寻找后，没有必要执行这个函数。
        /// </summary>
        public void SearchForClient() {
            send_search_broadcast();
        }
        //关闭所有客户端的连接
        public void CloseAllClient() {
            clear_tcp();
        }
        /// <summary>
        /// Builds one frame (flag, marker, length, payload) and sends the same bytes to every
        /// connected client. offset and len select the payload slice, and StreamIn throws
        /// ArgumentException if the slice runs past the end of data.
        /// </summary>
        public void BroadcastData(byte[] data, int offset, int len) {
            Console.WriteLine("发送" + len);
            ByteStream bs = new ByteStream(len + 64);
            bs.StreamIn((int)Protocol.TCP_DATA);
            Global.WriteVerifiedTcpData(bs, data, offset, len);
            foreach (Socket s in m_tcpServer.clientSockList)
                s.Send(bs.data, bs.wCursor, SocketFlags.None);//尝试发送，tcp可靠
        }
        public void BroadcastData(byte[] data) {
            BroadcastData(data, 0, data.Length);
        }
        /// <summary>
        /// 让服务器使用tcp连接客户端
        /// </summary>
        public void ConnectClientManually(EndPoint ep) {
            // Only sends the UDP reply to ep; the TCP connection is opened by the client after it
            // reads SERVER_READY_TCP.
            connect_client_manually(m_broadcastGroup.serverSock, ep);
        }
        #region ---功 能 性---
        /// <summary>
        /// Works on dotted text, so it expects an IPv4 string.
        /// </summary>
        private static string get_ipv4_segment(string ip) {
            //      192.168.03.123  去掉最后的主机部分  192.168.03
            return ip.Substring(0, ip.LastIndexOf('.'));
        }
        /// <summary>
        /// Returns the length of the common prefix: "192.168.1" against "192.168.2" gives 8, and
        /// equal strings give their own length.
        /// </summary>
        private static int compare_string(string str1, string str2) {
            int minLen = Math.Min(str1.Length, str2.Length);
            for (int i = 0; i < minLen; i++) {
                if (str1[i] != str2[i])
                    return i;
            }
            return minLen;
        }
        #endregion
        #region ---方 法---
        /// <summary>
        /// The reply is SERVER_READY_TCP followed by the endpoint text in ASCII without a
        /// terminator, or a bare SERVER_NOT_TCP when the client is on another subnet.
        /// </summary>
        private void connect_client_manually(Socket sock, EndPoint ep) {
            string clientIp = (ep as IPEndPoint).Address.ToString();
            IPEndPoint tcpIp = find_suit_tcp_ep(clientIp);
            // Resetting only the write cursor is enough, because the bytes are sent from index 0
            // up to wCursor.
            m_bs.SetW(0);
            if (tcpIp != null) {//存在合适的tcp服务器，发送给client端
                                //设置客户端连接tcp的协议
                m_bs.StreamIn((int)Protocol.SERVER_READY_TCP)
                    .StreamIn(tcpIp.ToString());
            } else//不存在tcp连接，告诉客户端
                m_bs.StreamIn((int)Protocol.SERVER_NOT_TCP);
            sock.SendTo(m_bs.data, m_bs.wCursor, SocketFlags.None, ep);//发送一次就好了
        }
        /// <summary>
        /// 销毁服务端，一定要在这之前关闭tcp连接
        /// </summary>
        private void destroy_udp_and_tcp() {
            //结束连接之前先让所有客户端断开连接
            if (Active)//已经连接的情况下，清除所有的tcp信息
                clear_tcp();
            //清除udp
            try {
                // Errors are swallowed here, including the case where no UDP socket was ever
                // created.
                m_broadcastGroup.serverSock.Shutdown(SocketShutdown.Both);
                m_broadcastGroup.serverSock.Close();
            } catch { }
            m_broadcastGroup.serverSock = null;
        }
        //清楚所有tcp客户端socket
        private void clear_tcp() {
            Console.WriteLine("Close Tcp Server");
            // Returns early before activation, or after destroy_tcp_socks has nulled the listener.
            if (m_tcpServer.serverSock == null) return;//不存在服务端时，忽略
            foreach (Socket sock in m_tcpServer.clientSockList) {
                try {//客户端已断开时通知会失败，照样关闭
                    // The same bare 4-byte notice the client sends, here SERVER_DISCONNECT; the
                    // client checks for it before parsing frames.
                    sock.Send(BitConverter.GetBytes((int)Protocol.SERVER_DISCONNECT));
                    sock.Shutdown(SocketShutdown.Both);
                } catch (SocketException) { }
                sock.Close();
            }
            // The listener stays open, so new clients can still connect after CloseAllClient.
            m_tcpServer.clientSockList.Clear();
        }
        //清除tcp所有socket，包括serversocket
        private void destroy_tcp_socks() {
            clear_tcp();
            m_tcpServer.serverSock.Close();
            m_tcpServer.serverSock = null;//断开连接后，socket无法使用了，用新的覆盖
        }
        //创建新的Udp主机
        private void create_udp_server() {
            //创建一个网路套接字，报式网络套接字
            Socket udp_sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            //创建并绑定端口地址
            IPEndPoint udp_ep = new IPEndPoint(IPAddress.Parse(m_serverIp), 0);
            // Port 0 lets the system pick a free port; clients learn it from the source address of
            // each broadcast and send their replies there.
            udp_sock.Bind(udp_ep);
            //创建广播属性
            udp_sock.EnableBroadcast = true;
            //使socket不会导致reset的错误信息，客户端如果关闭的话，这可能引发udp的连接错误，所以我们要屏蔽异常（该控制码仅Windows支持）
            if (OperatingSystem.IsWindows())
                udp_sock.IOControl(unchecked((int)Global.SIO_UDP_CONNRESET), new byte[] { Convert.ToByte(false) }, null);
            //成功连接，记录信息
            m_broadcastGroup = new UdpBroadcastGroup(udp_sock, udp_ep);
        }
        //创建新的Tcp主机
        private void create_tcp_server() {
            //创建一个网路套接字，流式网络套接字
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            //创建并绑定端口地址
            socket.Bind(new IPEndPoint(IPAddress.Parse(m_serverIp), Global.ASP_TCP_SERVER_PORT));
            //监听Client端的连接，五人同时连接
            socket.Listen(5);
            // The endpoint later advertised to clients is this socket's LocalEndPoint, that is,
            // m_serverIp and the fixed connect port.
            Console.WriteLine("Open Tcp Server At " + m_serverIp + " : " + Global.ASP_TCP_SERVER_PORT);
            //服务器连接成功
            m_tcpServer = new TcpServerGroup(socket);
        }
        //广播type0型协议，告诉用户该服务端存在
        private void broadcast_message_udp(byte[] data, int offset, int size) {
            //广播的IP终结点
            IPEndPoint ep = new IPEndPoint(Global.ASP_BROADCAST_IP, Global.ASP_UDP_PORT);
            //发送当前广播信息
            m_broadcastGroup.serverSock.SendTo(data, offset, size, SocketFlags.None, ep);
        }
        /// <summary>
        /// The payload is just the 4-byte SERVER_FIND_CLIENT flag, sent to the broadcast address on
        /// the search port where clients listen.
        /// </summary>
        private void send_search_broadcast() {
            //发送协议,让客户端找到服务器
            m_bs.SetW(0);
            m_bs.StreamIn((int)Protocol.SERVER_FIND_CLIENT);
            broadcast_message_udp(m_bs.data, 0, m_bs.wCursor);
        }
        //监听UDP广播,添加tcp客户端信息
        private void handle_udp_recv() {
            EndPoint tempClientEp = new IPEndPoint(IPAddress.Any, 0);//临时变量，主要是接受来的ep
            ArrayList sockList = new ArrayList() { m_broadcastGroup.serverSock };
            Socket.Select(sockList, null, null, 0);//不阻塞的查询，因为要循环的操作
            foreach (Socket sock in sockList) {
                // Client replies arrive on this socket because clients answer to the broadcast's
                // source address; tempClientEp receives the client's address.
                int size = sock.ReceiveFrom(m_bs.data, ref tempClientEp);//得到的是接受的数量
                //size==0,说明是broadcast端对自己发送协议，本身没有别的返回信息
                if (size > 0) {
                    //检验一下报文的头层次
                    //因为是引用类型，指向同一对象，注意，初始化时，只设定了w=0，修改设定
                    m_bs.SetW(size);
                    m_bs.SetR(0);
                    Protocol flag = (Protocol)m_bs.ReadInt32();
                    if (flag == Protocol.CLIENT_REQUIRE_CONNECT_TCP) {
                        // The event fires whether or not autoRespondClient is set; datagrams with
                        // any other flag are ignored.
                        if (OnClientRequire != null) OnClientRequire(tempClientEp);
                        if (autoRespondClient)//如果自动回应，则在这里执行
                            connect_client_manually(sock, tempClientEp);
                    }
                }
            }
        }
        //监听Tcp socke的获取连接的信息
        private void handle_tcp_connect() {
            ArrayList sockList = new ArrayList() { m_tcpServer.serverSock };
            Socket.Select(sockList, null, null, 0);//不阻塞的查询，因为要循环的操作
            foreach (Socket socket in sockList) {
                // Select reported the listener readable, so Accept returns a pending connection
                // without waiting.
                Socket new_client = socket.Accept();//tcp连接
                //把同ip的tcp客户端删掉，留最新的客户端
                Socket old_sock = m_tcpServer.clientSockList.Find((_sock) => {
                    // Matches by address only and ignores the port, so a client reconnecting from
                    // the same host replaces its old socket.
                    return (_sock.RemoteEndPoint as IPEndPoint).Address.Equals((new_client.RemoteEndPoint as IPEndPoint).Address);
                });
                // A replacement closes the old socket without sending SERVER_DISCONNECT or raising
                // OnClientDisconnected, and OnClientConnected is not raised for the new socket.
                if (old_sock != null) {
                    m_tcpServer.clientSockList.Remove(old_sock);//把旧的socket删掉
                    old_sock.Close();
                } else {
                    if (OnClientConnected != null) OnClientConnected(new_client.RemoteEndPoint);
                }
                m_tcpServer.clientSockList.Add(new_client);//加入新的tcp客户端

            }
        }
        //监听Tcp client的客户端链接的信息
        private void handle_tcp_client() {
            ArrayList sockList = new ArrayList();
            EndPoint tempClientEp = new IPEndPoint(IPAddress.Any, 0);
            if (m_tcpServer.clientSockList.Count > 0) {
                sockList.AddRange(m_tcpServer.clientSockList);//添加要阻塞的客户端socket
                Socket.Select(sockList, null, null, 0);//不阻塞的查询，因为要循环的操作
                foreach (Socket sock in sockList) {
                    // GetValue creates the buffer on a socket's first read and returns the same
                    // buffer afterwards, so partial frames survive between calls.
                    ByteStream bs = m_clientBs.GetValue(sock, _sock => new ByteStream(BUFFER_SIZE));//每个客户端自己的缓冲，留住未收全的信息
                    try {//尝试连接tcp
                        int readLen = sock.ReceiveFrom(bs.data, bs.wCursor, bs.writeLeft, SocketFlags.None, ref tempClientEp);
                        // A zero-length read means the peer has closed; throwing sends this case
                        // to the catch below, which removes the client.
                        if (readLen == 0) throw new SocketException((int)SocketError.ConnectionReset);//客户端已关闭连接
                        bs.SetR(0);
                        bs.SetW(bs.wCursor + readLen);
                        // Parses flag-and-frame pairs while at least a flag's worth remains. For
                        // example, 24 buffered bytes holding one whole frame (4 flag, 6 marker, 4
                        // length, 10 payload) are consumed in one pass, and the loop ends at 0
                        // bytes left.
                        while (bs.readLeft >= 4) {
                            Protocol flag = (Protocol)bs.ReadInt32();
                            //客户端通知服务端他要离开本服务了
                            if (flag == Protocol.CLIENT_DISCONNECT) {
                                if (OnClientDisconnected != null) OnClientDisconnected(sock.RemoteEndPoint);
                                m_tcpServer.clientSockList.Remove(sock);
                                sock.Close();//关闭不用的socket
                                // Returning here leaves any other sockets selected in this call
                                // unread until the next Mainloop.
                                return;
                            } else {//处理信息
                                int datalen = Global.VerifyTcpData(bs);
                                if (datalen < 0) {//信息未收全，回退4个字节，等下次接收
                                    bs.SetR(bs.rCursor - 4);
                                    break;
                                }
                                byte[] data = bs.ReadBytes(datalen);
                                if (OnRecvData != null) OnRecvData(data);
                            }
                        }
                        // Compacts the unread bytes to offset 0. For example, with rCursor 20 and
                        // wCursor 27, the 7 leftover bytes end up at 0..6 and wCursor becomes 7.
                        byte[] rest = bs.ReadBytes(bs.readLeft);
                        bs.SetW(0);
                        bs.StreamIn(rest);//把剩余内容搬运到字节起点
                        if (bs.writeLeft == 0) bs.Expand(2f);//缓冲区满时扩容
                    } catch//连接失败，相当于关闭了客户端，删除tcp服务器对应的客户端
                    {
                        // A failed or closed client is removed without SERVER_DISCONNECT being
                        // sent; its buffer is left to the weak table.
                        if (OnClientDisconnected != null) OnClientDisconnected(sock.RemoteEndPoint);
                        m_tcpServer.clientSockList.Remove(sock);
                        sock.Close();
                    }
                }
            }
        }
        //根据IP段找到合适的服务器
        //使用ipv4的ip段，去掉最后的主机部分，找到匹配的服务器，192.168.49.65 -> 192.168.49 -> 192.168.49.66
        private IPEndPoint find_suit_tcp_ep(string remoteIp) {
            if (get_ipv4_segment((m_tcpServer.serverSock.LocalEndPoint as IPEndPoint).Address.ToString()).
                Equals(get_ipv4_segment(remoteIp))) {
                // Calls Listen again on the existing listener, with a backlog of 10, before
                // handing out its endpoint.
                m_tcpServer.serverSock.Listen(10);
                return m_tcpServer.serverSock.LocalEndPoint as IPEndPoint;
            }
            return null;
        }
        #endregion
    }
    /// <summary>
    /// A mutable struct held in a field: members assign through m_tcpServer directly, so changes
    /// such as nulling serverSock persist, whereas a local copy would not see them.
    /// </summary>
    struct TcpServerGroup {
        public Socket serverSock;
        public List<Socket> clientSockList;
        public TcpServerGroup(Socket server) {
            serverSock = server;
            clientSockList = new List<Socket>();
        }
    }
    struct UdpBroadcastGroup {
        public Socket serverSock;
        /// <summary>
        /// The endpoint passed to Bind, so its port is 0 rather than the port the system assigned;
        /// ServerIp reads only its address.
        /// </summary>
        public EndPoint thisEp;
        public UdpBroadcastGroup(Socket server, EndPoint ep) {
            serverSock = server;
            thisEp = ep;
        }
    }
}
