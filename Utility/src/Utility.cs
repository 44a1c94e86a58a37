/*
 * Offers two static helpers: one lists the local machine's IPv4 addresses by resolving its own
 * host name through DNS, and one converts marshalable structs to and from byte arrays through
 * unmanaged memory. Each conversion allocates a temporary unmanaged buffer, copies through it and
 * frees it in a finally block. Any failure is rethrown as a plain Exception carrying only the
 * inner message.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;

namespace Utility
{
    public class NetHelper
    {
        public static void GetIpv4Address(out string[] addr_str)
        {
            IPAddress[] addr = Dns.GetHostAddresses(Dns.GetHostName());
            System.Collections.Generic.List<string> strs = new System.Collections.Generic.List<string>();
            foreach (IPAddress ip in addr)
            {
                // IPv6 and other address families are skipped, so the result may be an empty
                // array.
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    strs.Add(ip.ToString());
                }
            }
            addr_str = strs.ToArray();
        }
        /// <summary>
        /// Return-value wrapper over the out-parameter form.
        /// </summary>
        public static string[] GetIpv4Addresses()
        {
            string[] result = null;
            GetIpv4Address(out result);
            return result;
        }
    }
    public class StructByteFunction
    {
        public static byte[] StructToByte(object structObject, int size)
        {
            IntPtr buf = Marshal.AllocHGlobal(size);
            try
            {
                // False is passed because the buffer is freshly allocated, so there is no old
                // content to release.
                Marshal.StructureToPtr(structObject, buf, false);
                Byte[] returnBytes = new Byte[size];
                Marshal.Copy(buf, returnBytes, 0, size);
                return returnBytes;
            }
            catch (Exception ex)
            {
                throw new Exception("StructToByte Fail: " + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        public static T BytesToStruct<T>(byte[] bytes, int startIndex, int length)
        {
            
            // A null or empty array yields default(T) instead of throwing.
            if (bytes == null)
            {
                return default(T);
            }
            else if (bytes.Length <= 0)
            {
                return default(T);
            }
            IntPtr structBuf = Marshal.AllocHGlobal(length);
            try
            {
                // Copies length bytes starting at startIndex, so that range must lie within bytes
                // or the copy throws.
                Marshal.Copy(bytes, startIndex, structBuf, length);
                return (T)Marshal.PtrToStructure(structBuf, typeof(T));
            }
            catch (Exception ex){
                throw new Exception("BytesToStruct Fail: " + ex.Message);
            }
            finally{
                Marshal.FreeHGlobal(structBuf);
            }
        }
    }
}
