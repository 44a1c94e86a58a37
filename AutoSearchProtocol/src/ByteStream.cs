/*
 * A byte buffer with separate read and write cursors, used both to build outgoing messages and to
 * hold received bytes. Writes append at wCursor and throw rather than grow when space runs out,
 * and reads advance rCursor toward wCursor. The socket code moves the cursors by hand with SetR
 * and SetW and receives straight into data, so callers must keep 0 <= rCursor <= wCursor <= size
 * themselves. Integers and floats go through BitConverter and use the machine's byte order.
 */
using System;
using System.Text;

namespace AutoSearchProtocol {
    /// <summary>
    /// 字节流
    /// </summary>
    class ByteStream {
        /// <summary>
        /// Returns the live array, which Expand and Resize replace, so a saved reference goes stale
        /// after those calls.
        /// </summary>
        public byte[] data { get { return m_data; } }
        public int size { get { return m_size; } }
        public int readLeft { get { return m_wCur - m_rCur; } }
        public int writeLeft { get { return m_size - m_wCur; } }
        public int wCursor { get { return m_wCur; } set { m_wCur = value; } }
        public int rCursor { get { return m_rCur; } set { m_rCur = value; } }
        public bool good { get { return true; } }
        private byte[] m_data;
        private int m_size;
        private int m_wCur;
        private int m_rCur;
        public enum StreamLoc { Begin, End }
        public ByteStream(int size) {
            m_data = new byte[size];
            m_size = size;
            m_wCur = 0;
            m_rCur = 0;
        }
        public ByteStream(byte[] buf) {
            m_data = buf;
            m_size = buf.Length;
            m_wCur = 0;
            m_rCur = 0;
        }
        /// <summary>
        /// Wraps buf without copying it; size and both cursors are taken as given, with no checks.
        /// </summary>
        public ByteStream(byte[] buf, int size, int writed, int readed) {
            m_data = buf;
            m_size = size;
            m_wCur = writed;
            m_rCur = readed;
        }
        #region ---内 存 管 理---
        /// <summary>
        /// A coefficient of zero or less is ignored. Only bytes up to wCursor are copied; with size
        /// 4096 and a coefficient of 2, the new size is 8192.
        /// </summary>
        public void Expand(float coefficient = 1.5f) {
            if (coefficient <= 0) return;
            int newSize = (int)(m_size * coefficient);
            byte[] new_data = new byte[newSize];
            Array.Copy(m_data, new_data, m_wCur);
            m_data = new_data;
            m_size = newSize;
        }
        public void SetW(int loc) { m_wCur = loc; }
        public void SetR(int loc) { m_rCur = loc; }
        /// <summary>
        /// 重置字节流大小
        /// </summary>
        /// <param name="size">新的字节流大小</param>
        /// <param name="keep_old">保存在缓冲区的数据</param>
        public void Resize(int size, bool keep_old = false) {
            byte[] newData = new byte[size];
            if (keep_old && wCursor != 0) {//keep_old==true且缓冲区数据不为0
                int copyLen = Math.Min(wCursor, size);
                Array.Copy(m_data, newData, copyLen);
                wCursor = copyLen;
                rCursor = Math.Min(rCursor, wCursor);
            } else {//不保存旧数据
                wCursor = rCursor = 0;
            }
            m_size = size;
            m_data = newData;
        }
        #endregion
        #region --- 写 入 ---
        public ByteStream StreamIn(int i) {//注意，一定要进行类型转换，否则的话会找不到合适的构造函数
            // Always writes exactly 4 bytes.
            StreamIn(BitConverter.GetBytes(i), 0, 4);
            return this;
        }
        public ByteStream StreamIn(float f) {
            StreamIn(BitConverter.GetBytes(f), 0, 4);
            return this;
        }
        public ByteStream StreamIn(byte[] data) {
            StreamIn(data, 0, data.Length);
            return this;
        }
        public ByteStream StreamIn(byte[] data, int offset, int len) {
            if (!TryStreamIn(data, offset, len)) throw new ArgumentException("数据越界或缓冲区不足，写入失败");
            return this;
        }
        /// <summary>
        /// No terminating zero is written, so a reader needs the length, as with ReadString(len).
        /// </summary>
        public ByteStream StreamIn(string str) {
            byte[] data = Encoding.ASCII.GetBytes(str);
            return StreamIn(data);
        }
        //转入字节流
        public bool TryStreamIn(byte[] data, int offset, int len) {
            // The source slice must lie within data and the write must end at or before m_size; on
            // failure nothing is written and the cursor does not move.
            if (offset + len <= data.Length && m_wCur + len <= m_size) {
                Array.Copy(data, offset, m_data, m_wCur, len);
                m_wCur += len;//增加字节写入量
                return true;
            }
            return false;
        }
        #endregion
        #region --- 读 出 ---
        /// <summary>
        /// Throws if fewer than 4 bytes remain, because StreamOut(4) then returns null.
        /// </summary>
        public int ReadInt32() {
            int temp = -1;
            StreamOut(ref temp);
            return temp;
        }
        public string ReadString() {
            string temp = "";
            StreamOut(ref temp);
            return temp;
        }
        public string ReadString(int len) {
            string temp = "";
            // If fewer than len bytes remain, it returns an empty string and leaves the cursor
            // where it was.
            if (m_rCur + len <= m_wCur) {
                temp = Encoding.ASCII.GetString(m_data, m_rCur, len);
                m_rCur += len;
            }
            return temp;
        }
        public byte[] ReadBytes(int len) {
            byte[] data = new byte[len];
            Array.Copy(m_data, m_rCur, data, 0, len);
            m_rCur += len;
            return data;
        }
        public ByteStream StreamOut(ref int i) {
            byte[] data = StreamOut(4);
            i = BitConverter.ToInt32(data, 0);
            return this;
        }
        public ByteStream StreamOut(ref float f) {
            byte[] data = StreamOut(4);
            f = BitConverter.ToSingle(data, 0);
            return this;
        }
        //读出字符串，以'\0'截止
        public ByteStream StreamOut(ref string str) {
            // Reads up to the first zero byte or up to wCursor; the zero is consumed, so the bytes
            // "AB", 0, "C" yield "AB" and leave rCursor on C.
            int writeLen = 0;//读出的数据量
            for (int i = rCursor; i < m_wCur; i++) {
                if (m_data[i] != 0)
                    writeLen++;
                else
                    break;
            }
            str = Encoding.ASCII.GetString(m_data, m_rCur, writeLen);
            m_rCur += writeLen;//读出的数据转入字符串，读取缓冲区增加
            if (m_rCur < m_wCur) m_rCur++;//跳过'\0'
            return this;
        }
        public byte[] StreamOut(int len) {
            byte[] temp = null;
            TryStreamOut(out temp, len);
            return temp;
        }
        //写出字节流
        public bool TryStreamOut(out byte[] data, int len) {
            // When data is short, it returns false with data set to null and the cursor unchanged.
            if (len <= readLeft) {
                data = new byte[len];
                Array.Copy(m_data, m_rCur, data, 0, len);
                m_rCur += len;
                return true;
            }
            data = null;
            return false;
        }
        #endregion
    }
}
