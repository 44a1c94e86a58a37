/*
 * Callback signatures: an endpoint for connect, disconnect and request events, and bytes for
 * received payloads.
 */
using System.Net;

namespace AutoSearchProtocol {
    public delegate void EpDelegate(EndPoint ep);
    public delegate void DataDelegate(byte[] data);
}
