/*
 * Fixed settings of the network: default port, peer counts, default TTL, buffer size, and the
 * periods and timeouts used elsewhere.
 */
namespace Unet
{
    public class Params
    {
        public const ushort DefaultPort = 5777;
        public const int NumberOfAlternatePorts = 5;

        public const int UdpBufSize = 65536;

        public const int NumPeers = 4;
        public const int MaxNumPeers = 30;

        public const byte DefaultTTL = 7;

        public const int PingPeriod = 5;
        public const int WebRequestPeriod = 120;
        public const int RemovePeerPeriod = 240;

        public const int MessengerPingTimeOut = 10;
        /// <summary>
        /// Defined from MessengerPingTimeOut, so the two always change together.
        /// </summary>
        public const int ConnectionPause = MessengerPingTimeOut;


        public const int LastMessages = 1000;
        public const int MaxSavedAccounts = 100;
    }
}
