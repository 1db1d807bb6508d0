/*
 * Holds the server IPv4 address, TCP port and receive timeout in seconds that the socket client
 * uses.
 */
namespace TALVITRO.TransactionAPI
{
    public  class ConfigurationApiSettings
    {
        public string IPAddress { get; set; }
        public int TcpPort { get; set; }
        public int ConnectionTimeOut { get; set; }

    }
}
