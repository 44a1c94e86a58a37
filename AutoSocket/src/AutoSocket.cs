/*
 * Carries framed messages over a connected TCP socket in both directions. Each frame starts with a
 * 4-byte protocol code. A data frame adds a 4-byte payload length and then the payload; a
 * disconnect frame is the code alone. Receiving is a chain of asynchronous reads: each callback
 * appends to one buffer, raises OnDataRecv for every complete frame, moves leftover bytes to the
 * front and starts the next read after them.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace AutoSocket
{
    /// <summary>
    /// [byte:4][byte:length][byte:...]
    /// 실제 사용하는 소켓
    /// </summary>
    public class AutoSocket : IDisposable
    {
        /// <summary>
        /// Set to null once the connection is closed; Dispose and the receive callback both check
        /// this.
        /// </summary>
        private Socket m_sock;
        private byte[] m_recvBuf;

        public Socket InnerSocket
        {
            get { return m_sock; }
        }

        public delegate void DataDel(byte[] buffer);
        /// <summary>
        /// Raised on the receive callback thread, once per complete data frame, with a new array
        /// that holds only that frame's payload.
        /// </summary>
        public event DataDel OnDataRecv;

        public delegate void EmptyDel();
        public event EmptyDel OnDisconnected;

        /// <summary>
        /// Holds received bytes that are not yet parsed, starting at index 0. A frame must fit here
        /// whole, so a payload can be at most 10232 bytes.
        /// </summary>
        private byte[] m_buf = new byte[10240];
        private int m_bufLen = 0; // m_buf에 받아 둔 바이트 수

        /// <summary>
        /// The first read starts here, so the socket must already be connected. Frames that arrive
        /// before handlers are attached are parsed with no subscriber.
        /// </summary>
        public AutoSocket(Socket sock)
        {
            m_sock = sock;
            m_sock.BeginReceive(m_buf, 0, m_buf.Length,
                SocketFlags.None, process_recv, null);
        }

        ~AutoSocket()
        {
            Dispose();
        }

        /// <summary>
        /// Writes the 8-byte header in the machine's byte order, then the payload. A 3-byte payload
        /// goes out as 11 bytes, and the return value counts the header too.
        /// </summary>
        public int Send(byte[] data)
        {
            byte[] buf = new byte[data.Length + 8];
            Array.Copy(BitConverter.GetBytes((int)GlobalParam.AutoSocketProtocol.TCP_DATA), buf, 4);
            Array.Copy(BitConverter.GetBytes(data.Length), 0, buf, 4, 4);
            Array.Copy(data, 0, buf, 8, data.Length);

            return m_sock.Send(buf);
        }

        /// <summary>
        /// 소켓을 닫고 Client에 해제를 알림
        /// </summary>
        public void Dispose()
        {
            if (m_sock != null)
            {
                try
                {
                    // The disconnect frame is the bare 4-byte code, which the peer's receive loop
                    // handles without waiting for a length.
                    m_sock.Send(BitConverter.GetBytes((int)GlobalParam.AutoSocketProtocol.TCP_DISCONNECT));
                }
                catch (SocketException)
                {
                    // 상대가 이미 끊음: 알릴 곳이 없음
                }
                m_sock.Close();
                // Clearing the field makes later calls, such as the one from the finalizer, do
                // nothing.
                m_sock = null;
            }
        }

        private void process_recv(IAsyncResult ar)
        {
            int recv = -1;
            try
            {
                recv = m_sock.EndReceive(ar);
                if (recv > 0)
                {
                    m_bufLen += recv;
                    int used = -1;
                    // used is 0 only when a data frame is still incomplete, which stops the loop
                    // until more bytes arrive. Three or fewer buffered bytes always wait.
                    while (m_bufLen >= 4 && used != 0)
                    {
                        used = m_bufLen; // 모르는 프로토콜: 받아 둔 것을 버림
                        switch ((GlobalParam.AutoSocketProtocol)BitConverter.ToInt32(m_buf, 0))
                        {
                            case GlobalParam.AutoSocketProtocol.TCP_DISCONNECT:
                                {
                                    Console.WriteLine("Client " + m_sock.RemoteEndPoint.ToString() + " is Disconnected");
                                    if (OnDisconnected != null)
                                        OnDisconnected();
                                    m_sock.Close();
                                    m_sock = null;
                                    return;
                                }
                            case GlobalParam.AutoSocketProtocol.TCP_DATA:
                                {
                                    // Until all 8 header bytes are in, length is taken as 0, so
                                    // the check below still waits for more.
                                    int length = m_bufLen < 8 ? 0 : BitConverter.ToInt32(m_buf, 4);
                                    // A length the buffer could never hold throws, and the catch
                                    // below treats it as a broken connection.
                                    if (length < 0 || length > m_buf.Length - 8)
                                        throw new ArgumentOutOfRangeException("length");
                                    if (m_bufLen < 8 + length)
                                    {
                                        used = 0; // 아직 다 받지 못함: 다음 수신을 기다림
                                        break;
                                    }
                                    m_recvBuf = new byte[length];
                                    Array.Copy(m_buf, 8, m_recvBuf, 0, length);
                                    if (OnDataRecv != null)
                                        OnDataRecv(m_recvBuf);
                                    used = 8 + length;
                                    break;
                                }
                        }
                        // With 20 bytes buffered and a 5-byte payload, used is 13 and the
                        // remaining 7 bytes move to index 0 for the next pass.
                        m_bufLen -= used;
                        Array.Copy(m_buf, used, m_buf, 0, m_bufLen);
                    }

                    // The next read fills only the free space after the bytes that were kept.
                    m_sock.BeginReceive(m_buf, m_bufLen, m_buf.Length - m_bufLen,
                        SocketFlags.None, process_recv, null);
                }
                else
                {
                    // A zero-byte read means the peer closed the connection without sending the
                    // disconnect code.
                    if (OnDisconnected != null)
                        OnDisconnected();
                    m_sock.Close();
                    m_sock = null;
                }
            }
            catch
            {
                Socket sock = m_sock; // Dispose가 다른 스레드에서 m_sock을 비울 수 있음
                if (sock == null)
                    return;
                try
                {
                    Console.WriteLine("Client " + sock.RemoteEndPoint + " is Disconnected");
                }
                catch (ObjectDisposedException)
                {
                    // 이쪽의 Dispose가 소켓을 닫음: 조용히 끝냄
                    m_sock = null;
                    return;
                }
                // Any other failure, including an oversized length, reports a disconnect and
                // closes the socket.
                if (OnDisconnected != null)
                    OnDisconnected();
                sock.Close();
                m_sock = null;
            }
        }
    }
}
