using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager;
using ServerManager.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerManager.Tests
{
    /// <summary>
    /// The program as it starts against the stand-ins (bash stubs/start.sh), served on a free port.
    /// </summary>
    public static class Station
    {
        static S3MSocket socket;
        static int port;

        public static void Start()
        {
            lock (typeof(Station))
            {
                if (socket != null)
                    return;
                SocketManager.InitSocketServer();
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                socket = new S3MSocket(new ServerConfig { host = "127.0.0.1", port = port.ToString() });
                socket.Start();
            }
        }

        /// <summary>
        /// One request line to the program's socket, its reply line back.
        /// </summary>
        public static JObject Send(object request)
        {
            Start();
            return Send(port, JObject.FromObject(request));
        }

        public static JObject Send(int toPort, JObject request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", toPort))
            using (NetworkStream stream = client.GetStream())
            {
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                writer.WriteLine(request.ToString(Formatting.None));
                return JObject.Parse(new StreamReader(stream, Encoding.UTF8).ReadLine());
            }
        }

        /// <summary>
        /// The first column of the first row of a query on agas (or egas), null when there is none.
        /// </summary>
        public static object Query(string sql, bool egas = false)
        {
            Start();
            ADODB.Connection conn = null;
            try
            {
                if (egas)
                    DBUtils.OpenDB(ref conn);
                else
                    DBUtils.OpenDBAgas(ref conn);
                ADODB.Recordset rs = new ADODB.Recordset { ActiveConnection = conn };
                rs.Open(sql);
                return rs.State == ADODB.ObjectStateEnum.adStateClosed || rs.EOF ? null : rs.Fields[0].Value;
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }
    }
}
