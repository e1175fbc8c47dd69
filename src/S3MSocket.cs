/*
 * Runs a line-based JSON server over TCP. Start binds the listener and leaves accepting to a
 * background thread, which serves each connection on a background thread of its own. Each
 * connection sits in the shared SocketManager.listClientsConnected while it lasts. Every non-blank
 * line is routed by apiname to a controller and its reply goes back as one line; unknown apinames
 * and exceptions get a "01" reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Controller;
using ServerManager.Models;

namespace ServerManager
{
    /// <summary>
    /// The terminals' socket: one JSON request a line in, one JSON reply a line out, many clients at once.
    /// </summary>
    public class S3MSocket
    {
        readonly ServerConfig serverConfig;
        TcpListener listener;

        public S3MSocket(ServerConfig serverConfig)
        {
            this.serverConfig = serverConfig;
        }

        public void Start()
        {
            // A malformed host or port throws here, before anything listens.
            listener = new TcpListener(IPAddress.Parse(serverConfig.host), int.Parse(serverConfig.port));
            listener.Start();
            SocketManager.threadWriteToFile.Enqueue(new EventLog("S3MSocket", "Listening on " + serverConfig.host + ":" + serverConfig.port));
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        void AcceptClients()
        {
            try
            {
                while (true)
                {
                    // Blocks until a client connects; once Close stops the listener it throws, and
                    // the catch below ends the loop.
                    TcpClient tcpClient = listener.AcceptTcpClient();
                    // tcpClient is declared inside the loop, so each thread's lambda captures its
                    // own connection.
                    new Thread(() => Serve(tcpClient)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e)
            {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("S3MSocket", "Stopped accepting: " + e.Message));
            }
        }

        void Serve(TcpClient tcpClient)
        {
            Client client = new Client { address = tcpClient.Client.RemoteEndPoint.ToString(), tcpClient = tcpClient };
            // Other connection threads and Close use this list too, so every add, remove and clear
            // takes its lock.
            lock (SocketManager.listClientsConnected)
                SocketManager.listClientsConnected.Add(client);
            try
            {
                // Output has no byte-order mark, and "\n" with AutoFlush sends each reply at once
                // as one LF-ended line.
                using (NetworkStream stream = tcpClient.GetStream())
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true })
                {
                    string line;
                    // Null means the client closed its side, which ends the session without error;
                    // requests on one connection are answered in order, and blank lines get no
                    // reply.
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim() != "")
                            writer.WriteLine(Dispatch(line).ToString(Formatting.None));
                    }
                }
            }
            catch (Exception e)
            {
                SocketManager.threadWriteToFile.Enqueue(new EventLog("S3MSocket", client.address + " left: " + e.Message));
            }
            finally
            {
                // Runs on a normal end and on error; Remove matches this exact Client instance.
                lock (SocketManager.listClientsConnected)
                    SocketManager.listClientsConnected.Remove(client);
                tcpClient.Close();
            }
        }

        static JObject Dispatch(string line)
        {
            // Declared outside try so the catch can still echo apiname and requestid; if parsing
            // failed it stays null and so do those reply fields.
            JObject request = null;
            try
            {
                request = JObject.Parse(line);
                switch (request["apiname"]?.ToString())
                {
                    case "egas_verifyproductrequest":
                        return CMDVerifyProductRequest.responseVerifyProductRequest(request);
                    case "egas_paymentresult":
                        return CMDPaymentResult.responsePaymentResult(request);
                    case "egas_pumpcompleterequest":
                        return CMDPumpCompleteRequest.responsePumpCompleteRequest(request);
                    case "egas_taxinforequest":
                        return CMDTaxInfoRequest.responseTaxInfoRequest(request);
                    case "egas_createinvoice":
                        return CMDCreateEInvoiceFEAP.responseCreateEinvoiceFEAP(request);
                    case "egas_closeworkperiodrequest":
                        // The handler's result isn't read: the reply is "00" whenever it returns
                        // without throwing.
                        new CMDCloseWorkPeriodRequest(request).CMDCloseWorkePeriodRequestHandl();
                        return Reply(request, "00", null);
                }
                return Reply(request, "01", "apiname không hợp lệ!");
            }
            catch (Exception e)
            {
                // The full exception goes to the log, while the terminal gets only its message.
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("S3MSocket", e.ToString()));
                return Reply(request, "01", e.Message);
            }
        }

        static JObject Reply(JObject request, string statuscode, string note)
        {
            JObject reply = new JObject
            {
                ["apiname"] = request?["apiname"]?.ToString(),
                ["requestid"] = request?["requestid"]?.ToString(),
                ["responsedate"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                ["statuscode"] = statuscode
            };
            // With no note given, the key is left out entirely rather than sent as null.
            if (note != null)
                reply["note"] = note;
            return reply;
        }

        public void Close()
        {
            // Stopping the listener ends the accept thread. Closing each client makes its Serve
            // thread's read fail, and that thread's later Remove finds nothing after Clear.
            listener.Stop();
            lock (SocketManager.listClientsConnected)
            {
                foreach (Client client in SocketManager.listClientsConnected)
                    client.tcpClient.Close();
                SocketManager.listClientsConnected.Clear();
            }
        }
    }
}
