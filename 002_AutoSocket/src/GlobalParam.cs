namespace AutoSocket
{
    class GlobalParam
    {
        public const int BROADCAST_PORT = 25567;
        
        public enum AutoSocketProtocol
        {
            TCP_DISCONNECT = 0x1010,
            TCP_DATA = 0x1011
        }
    }
}
