/*
 * Sets up and controls a single socket server whose settings and shared state live in static
 * fields. InitSocketServer reads a JSON config file, works out the host's IP, waits until a usable
 * database configuration is built, takes the KTM settings from it, and then creates the socket and
 * the repeat-processing worker. StartSocketServer and StopSocketServer only act on the socket that
 * InitSocketServer created, so InitSocketServer must run first. Every method logs its exceptions
 * through threadWriteToFile instead of throwing them, so a failed step does not stop the caller.
 */
using Common.Model;
using Common.Utilities;
using Newtonsoft.Json;
using BOSL;
using ServerManager.Models;
using ServerManager.Synchronize;
using ServerManager.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using VNPTAPI.Utilities;
using ADODB;

namespace ServerManager
{
    public class SocketManager
    {
        /// <summary>
        /// Created at load time so the host and port checks below still have an object to work on
        /// when the config file is missing or cannot be parsed.
        /// </summary>
        public static ServerConfig serverConfig = new ServerConfig();
        public static S3MSocket KS;
        public static DbConfig dbConfig;
        public static List<Client> listClientsConnected;
        public static ThreadWriteToFile threadWriteToFile;
        public static KTMSyncError ktmSyncError;
        public static string listClientsConnectedStr = "";
        public static string StationCode = "";
        public static KTMConfig ktmConfig = new KTMConfig();
        public static bool ReadyGetTransaction = true;
        public static string ktmsVersion = "";
        public static string agasVersion = "";
        public static ConcurrentDictionary<String, ServerManager.Models.BRITETORIdResponse> CCDPLXID = null;//ConcurrentDictionary : biến ghi dữ liệu bất đồng bộ. lực dữ liệu ra và nếu chưa có thì thêm mới rồi mới lưu lại.
        public static ConcurrentDictionary<String, ServerManager.Models.PLXIDInfo> CCD_PLXID_INFO = null;//ConcurrentDictionary : biến ghi dữ liệu bất đồng bộ. lực dữ liệu ra và nếu chưa có thì thêm mới rồi mới lưu lại.
        public static ConcurrentDictionary<String, DateTime> CCD_TXNID_STARTTIME = null;
        public static ConcurrentDictionary<String, ConcurrentStack<ServerManager.Models.KTMLog>> CCD_LOG = null;//ConcurrentDictionary : biến ghi dữ liệu bất đồng bộ. lực dữ liệu ra và nếu chưa có thì thêm mới rồi mới lưu lại.
        public static KTMProcessing kTMProcessing;
        public static void InitSocketServer()
        {
            threadWriteToFile = new ThreadWriteToFile();
            CCDPLXID = new ConcurrentDictionary<string, ServerManager.Models.BRITETORIdResponse>();
            CCD_PLXID_INFO = new ConcurrentDictionary<string, ServerManager.Models.PLXIDInfo>();
            CCD_TXNID_STARTTIME = new ConcurrentDictionary<string, DateTime>();
            try
            {
                string valueConfigFile = "";
                try
                {
                    valueConfigFile = ConfigUtil.readConfigFile("/Config/config.json");

                    if (valueConfigFile != null && valueConfigFile != "")
                    {
                        string posConfigStr = ReadJson.getValueDataByKeyName(valueConfigFile, "ServerConfig");
                        if (String.IsNullOrEmpty(posConfigStr) == false)
                        {
                            serverConfig = JsonConvert.DeserializeObject<ServerConfig>(posConfigStr);
                        }
                    }
                }
                catch { }

                // Fixed in code, so it replaces any service name read from the file.
                serverConfig.service = "KTMSocket";

                if (serverConfig.host == null || serverConfig.host == String.Empty)
                {
                    // Connecting a UDP socket sends no packet, but it makes the OS pick the
                    // outgoing interface, so LocalEndPoint then holds this machine's LAN address.
                    using (var socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                    {
                        // Tries again every 2 seconds until an address is found, so startup waits
                        // here for as long as there is no route out.
                        while (String.IsNullOrEmpty(serverConfig.host))
                        {
                            try
                            {
                                socket.Connect("8.8.8.8", 65530);
                                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                                serverConfig.host = endPoint.Address.ToString();

                                Common.Utilities.WriteLog.WriteEventLog("InitSocketServer", "IP: " + serverConfig.host);
                                System.Console.WriteLine("InitSocketServer IP: " + serverConfig.host);
                            }
                            catch
                            {
                                Common.Utilities.WriteLog.WriteErrorLog("InitSocketServer: Chưa lấy được IP!");
                                System.Console.WriteLine("InitSocketServer: Chưa lấy được IP!");
                                System.Threading.Thread.Sleep(2000);
                            }
                        }
                    }
                }

                dbConfig = new DbConfig();

                // Rebuilds the config every 3 seconds until it has a non-empty E_PROVIDER; there
                // is no other exit, so startup stalls while the database settings cannot be
                // resolved.
                while (true)
                {
                    dbConfig = DBUtils.createDbConfig(valueConfigFile, serverConfig.host);
                    DBUtils.createConnectionString(dbConfig);

                    if (dbConfig.E_PROVIDER != null && dbConfig.E_PROVIDER != String.Empty)
                        break;

                    System.Threading.Thread.Sleep(3000);
                }

                // The serialized config may hold credentials, so it is masked before it is written
                // to the log.
                threadWriteToFile.Enqueue(new EventLog("InitSocketServer: ", "createDbConfig..." + MaskSecrets(JsonConvert.SerializeObject(dbConfig))));



                // When the database config has no KTM section, the default KTMConfig created at
                // field initialization is kept.
                if (dbConfig.KTMConfig != null)
                {
                    ktmConfig = dbConfig.KTMConfig;
                }

                StationCode = dbConfig.POSC;

                // The port comes from the KTM config when set, for example "9000"; when it is null
                // or empty the server uses "8088".
                serverConfig.port = (!String.IsNullOrEmpty(ktmConfig.port)) ? ktmConfig.port : "8088";

                // This exception goes to the outer catch, so KS and kTMProcessing are never
                // created when the KTM settings are incomplete.
                if (!ktmConfig.checkFull())
                    throw new Exception("Cấu hình KTM Config chưa đầy đủ! Liên hệ Admin cấu hình lại!");

                threadWriteToFile.Enqueue(new EventLog("StationCode : ", StationCode));
                threadWriteToFile.Enqueue(new EventLog("InitSocketServer - createDbConfigEgas: ", MaskSecrets(DBUtils.connectionString)));
                threadWriteToFile.Enqueue(new EventLog("InitSocketServer - createDbConfigAgas: ", MaskSecrets(DBUtils.connectionStringAgas)));
                threadWriteToFile.Enqueue(new EventLog("InitSocketServer - createDbConfigAgasCmd: ", MaskSecrets(DBUtils.connectionStringAgasCmd)));


                listClientsConnected = new List<Client>();

                KS = new S3MSocket(serverConfig);
                
                try
                {
                    ADODB.Connection cn = null;
                    ADODB.Recordset rs = new ADODB.Recordset();
                    DBUtils.OpenDB(ref cn);
                    rs.ActiveConnection = cn;
                    long tphut;
                    try
                    {
                        // The stored minutes value has a lower limit of 5: a value of 3 becomes 5
                        // and 30 stays 30. A value that cannot be read or converted falls to the
                        // catch and uses 120.
                        tphut= Math.Max(System.Convert.ToInt32(VNPTAPI.Utilities.Utils.getSQLValDefault(rs, "select sysvalue from MD.sysparams where C='KTM_MINUTES_REPEAT_PROCESSING'")),5);
                    }
                    catch { tphut= 120; }
                    finally
                    {
                        // Runs whether or not the query succeeds, so the connection is closed
                        // before KTMProcessing is built.
                        DBUtils.CloseDB(ref cn);
                    }
                    kTMProcessing = new KTMProcessing(tphut);
                }
                catch (Exception e)
                {
                    // A failure here is logged on its own, so the socket created above stays
                    // usable even without the processing worker.
                    threadWriteToFile.Enqueue(new ErrorLog("Exception in InitSocketServer (KTMProcessing) " + e.ToString()));
                }

            }
            catch (Exception e)
            {
                threadWriteToFile.Enqueue(new ErrorLog("Exception in InitSocketServer " + e.Message + e.StackTrace + e.ToString()));
            }
        }

        /// <summary>
        /// Hides credentials in two passes. The first handles connection-string pairs:
        /// "Server=x;Password=abc;" becomes "Server=x;Password=***;", keeping the key's original
        /// case. The second handles JSON keys that contain pass or pwd: "\"DbPassword\":\"abc\""
        /// becomes "\"DbPassword\":\"***\"". Null or empty text is returned unchanged.
        /// </summary>
        private static string MaskSecrets(string text)
        {
            if (String.IsNullOrEmpty(text))
                return text;
            text = Regex.Replace(text, @"\b(password|pwd)\s*=\s*[^;]*", "$1=***", RegexOptions.IgnoreCase);
            return Regex.Replace(text, "\"(\\w*(?:pass|pwd)\\w*)\"\\s*:\\s*\"[^\"]*\"", "\"$1\":\"***\"", RegexOptions.IgnoreCase);
        }

        public static void StartSocketServer()
        {
            try
            {
                // Any error, including one from a socket that InitSocketServer never created, is
                // logged and not rethrown, so Main continues to its key wait.
                KS.Start();
            }
            catch (Exception e)
            {
                threadWriteToFile.Enqueue(new ErrorLog("Exception in StartSocketServer " + e.Message + e.StackTrace));
            }
        }

        public static void StopSocketServer()
        {
            try
            {
                // The stop event is logged only after Close returns without error; otherwise the
                // catch logs the stack trace instead.
                KS.Close();

                threadWriteToFile.Enqueue(new EventLog("Socket Stop", "Socket is stoped"));
            }
            catch (Exception e)
            {
                threadWriteToFile.Enqueue(new ErrorLog("Exception in SopSocketServer " + e.StackTrace));
            }
        }
    }
}
