// Stand-in for the back office's create-transaction service: runs the VNPTAPI stand-in on egas.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VNPTAPI;
using VNPTAPI.Model;

namespace Servers
{
    static class Egas
    {
        static Egas()
        {
            DBUtils.connectionString = "Data Source=127.0.0.1,55432;Initial Catalog=egas;User ID=postgres";
        }

        /// <summary>
        /// The request of ServerManager's CallEgasCreateTransaction: createAllVNPT when isInvoice, else EGASTT; its result text.
        /// </summary>
        internal static string CreateTransaction(JObject request)
        {
            var lines = new List<PrEgas>();
            foreach (JObject item in request["products"])
            {
                var line = (PrEgas)FormatterServices.GetUninitializedObject(typeof(PrEgas));
                JsonConvert.PopulateObject(item.ToString(), line);
                lines.Add(line);
            }
            string station = (string)request["stationCode"], wsId = (string)request["wsId"], trType = (string)request["trType"], plxid = (string)request["plxid"];
            string taxCode = (string)request["taxCode"], name = (string)request["name"], address = (string)request["address"], email = (string)request["email"];
            long tranDate = (long)request["tranDate"];
            decimal txnid = (decimal)request["txnid"];
            var log = new StringBuilder();
            ADODB.Connection conn = null;
            DBUtils.OpenDB(ref conn);
            try
            {
                return (bool)request["isInvoice"]
                    ? ServiceEINVVNPT.createAllVNPT(trType, "T2011", lines, plxid, taxCode, name, address, email, station, wsId, conn, ref log, txnid, tranDate, (string)request["tranType"], "2", 0)
                    : new EGASTT(station, wsId, conn, tranDate, txnid).createEgasTransaction(trType, (int)request["qtyType"], "T2011", lines, plxid, taxCode, name, address, email, log, (string)request["tranType"], "2");
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }
    }
}
