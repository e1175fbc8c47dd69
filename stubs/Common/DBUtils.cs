// Stand-in for the outside library Common (Common.Utilities.DBUtils): database settings and
// connections, over the ADODB stand-in.
using System;
using Common.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Common.Utilities
{
    public static class DBUtils
    {
        public static string connectionString;
        public static string connectionStringAgas;
        public static string connectionStringAgasCmd;

        /// <summary>
        /// DbConfig from the config file (an empty SERVER means host), then the station's POS row and
        /// KTMConfig from egas. E_PROVIDER stays empty while egas can't be read.
        /// </summary>
        public static DbConfig createDbConfig(string configJson, string host)
        {
            DbConfig dbConfig = JsonConvert.DeserializeObject<DbConfig>(ReadJson.getValueDataByKeyName(configJson, "DbConfig"));
            if (String.IsNullOrEmpty(dbConfig.SERVER))
                dbConfig.SERVER = host;
            string provider = dbConfig.E_PROVIDER;
            dbConfig.E_PROVIDER = "";
            createConnectionString(dbConfig);
            ADODB.Connection conn = null;
            try
            {
                OpenDB(ref conn);
                var command = new ADODB.Command { ActiveConnection = conn, CommandText = "SELECT I, N, ComCode FROM POS WHERE C = ?" };
                object parameters = new object[] { dbConfig.POSC };
                ADODB.Recordset rs = command.Execute(out _, ref parameters);
                if (!rs.EOF)
                {
                    dbConfig.POSID = rs.Fields["I"].Value.ToString();
                    dbConfig.POSNAME = rs.Fields["N"].Value.ToString();
                    dbConfig.COMCODE = rs.Fields["ComCode"].Value.ToString();
                }
                var ktm = new JObject();
                rs = new ADODB.Recordset { ActiveConnection = conn };
                rs.Open("SELECT C, sysvalue FROM MD.sysparams");
                for (; !rs.EOF; rs.MoveNext())
                {
                    string name = rs.Fields["C"].Value.ToString();
                    string value = rs.Fields["sysvalue"].Value.ToString();
                    if (typeof(KTMConfig).GetProperty(name) != null)
                        ktm[name] = name == "KTM_BRITETOR_ACCOUNT" ? JToken.Parse(value) : value;
                }
                dbConfig.KTMConfig = ktm.ToObject<KTMConfig>();
                dbConfig.E_PROVIDER = provider;
            }
            catch (Exception e)
            {
                WriteLog.WriteErrorLog("createDbConfig: " + e.Message);
            }
            finally
            {
                CloseDB(ref conn);
            }
            return dbConfig;
        }

        public static void createConnectionString(DbConfig dbConfig)
        {
            string common = String.Format("Provider={0};Data Source={1};User ID={2};Password={3};", dbConfig.E_PROVIDER, dbConfig.SERVER, dbConfig.USER, dbConfig.PASSWORD);
            connectionString = common + "Initial Catalog=" + dbConfig.DB_EGAS;
            connectionStringAgas = common + "Initial Catalog=" + dbConfig.DB_AGAS;
            connectionStringAgasCmd = common + "Initial Catalog=" + dbConfig.DB_AGAS_CMD;
        }

        public static void OpenDB(ref ADODB.Connection conn)
        {
            conn = new ADODB.Connection();
            conn.Open(connectionString);
        }

        public static void OpenDBAgas(ref ADODB.Connection conn)
        {
            conn = new ADODB.Connection();
            conn.Open(connectionStringAgas);
        }

        public static void CloseDB(ref ADODB.Connection conn)
        {
            if (conn != null && conn.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                conn.Close();
        }
    }

    public static class ConfigUtil
    {
        /// <summary>
        /// The file's text, the path taken from the program's folder.
        /// </summary>
        public static string readConfigFile(string path)
        {
            return System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('/', '\\')));
        }
    }

    public static class ReadJson
    {
        public static string getValueDataByKeyName(string json, string keyName)
        {
            JToken value = JObject.Parse(json)[keyName];
            return value == null ? null : value.ToString();
        }
    }

    public static class DatabaseUtils
    {
        /// <summary>
        /// Runs the batch on agas in one transaction; nRow gets the rows affected. Answers
        /// "SUCCESSFUL", or the error's text after logging it.
        /// </summary>
        public static string executeSQL(string function, string sql, string tableName, ref long nRow, string action, ThreadWriteToFile logger)
        {
            ADODB.Connection conn = null;
            try
            {
                DBUtils.OpenDBAgas(ref conn);
                using (var transaction = conn.npgsql.BeginTransaction())
                {
                    nRow = new ADODB.Recordset().Fill(conn, sql, null);
                    transaction.Commit();
                }
                return "SUCCESSFUL";
            }
            catch (Exception e)
            {
                logger.Enqueue(new ErrorLog(function, String.Format("executeSQL {0} {1}: {2} {3}", action, tableName, e.Message, sql)));
                return e.Message;
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }
    }
}
