using System.Net.Sockets;

namespace ServerManager.Models
{
    /// <summary>
    /// A terminal connected to the socket server.
    /// </summary>
    public class Client
    {
        public string address { get; set; }
        public TcpClient tcpClient { get; set; }
    }
}
