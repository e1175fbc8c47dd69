/*
 * Socket settings: host and port stay strings until the listener parses them at start.
 */
namespace ServerManager.Models
{
    public class ServerConfig
    {
        public string service { get; set; }
        public string host { get; set; }
        public string port { get; set; }
        public bool createTransactionYourSelf { get; set; }
    }
}
