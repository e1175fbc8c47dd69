/*
 * Checks what startup gives the tests. Station.Start loads the station's settings, and the
 * config-port server answers an unknown apiname with 01 and echoes the requestid. The date helpers
 * round-trip one instant through epoch seconds, a day string and a "VI" timestamp. SQL Server
 * style statements (DELETE without FROM, TOP, bracketed names, FOR XML PATH inside STUFF) run
 * through Station.Query and return the values shown.
 */
using System;
using BOSL;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartReadsTheStationAndServesItsPort()
        {
            Station.Start();
            Assert.Equal("CH01", SocketManager.StationCode);
            Assert.Equal("8088", SocketManager.serverConfig.port);
            Assert.False(string.IsNullOrEmpty(SocketManager.dbConfig.POSID));
            // This server runs on the configured port 8088, separate from the free port that
            // Station.Start serves.
            SocketManager.StartSocketServer();
            try
            {
                // Uses the port overload to reach 8088 instead of Station's own port.
                JObject reply = Station.Send(8088, JObject.Parse("{\"apiname\":\"egas_nosuch\",\"requestid\":\"1\"}"));
                Assert.Equal("01", (string)reply["statuscode"]);
                Assert.Equal("1", (string)reply["requestid"]);
            }
            finally
            {
                // Stopped in finally so that a failed assertion does not leave port 8088 bound for
                // later tests.
                SocketManager.StopSocketServer();
            }
        }

        [Fact]
        public void DateLinePartsAgree()
        {
            Station.Start();
            long now = localsetting.SQLgetDate();
            // Compared with local time since 1970 with no UTC conversion, allowing ±5 seconds.
            Assert.InRange(now - (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds, -5, 5);
            string day = localsetting.DateStrVN(now);
            // Parsing the day string alone gives that day's midnight, so the difference falls
            // within 0..86399 seconds.
            long midnight = localsetting.DateParse(ref day);
            Assert.InRange(now - midnight, 0, 86399);
            string text = ValidationUtil.getDateTimeString(now, "VI");
            // The "VI" text parses back to exactly the same second and begins with the day as
            // dd/MM/yyyy.
            Assert.Equal(now, localsetting.DateTimeParse(ref text));
            Assert.StartsWith(DateTime.Now.ToString("dd/MM/yyyy"), text);
        }

        [Fact]
        public void RewrittenStatementsRunOnTheStandIn()
        {
            Station.Start();
            // DELETE without FROM (CMDPaymentResult) and TOP (CMDCloseWorkPeriodRequest).
            Assert.Null(Station.Query("DELETE PayLog where txnId = 1;"));
            Assert.Null(Station.Query(@"Select Top 50 TxnId, Sum(PAYAmt) PayAmt From PayLog Where TerminalId = 'x' Group by TxnId"));
            // [name] (CMDCreateEInvoiceFEAP).
            Assert.Null(Station.Query("SELECT MST, NAME, ADDRESS, EMAIL, BSX, BUYER, PLXID FROM [MD].[FEAPCUST] where CHARINDEX(',X,', ',' +  REPLACE(REPLACE(BSX, ' ', ''), '-', '') + ',') > 0", true));
            // FOR XML PATH ('') inside STUFF (CMDCloseWorkPeriodRequest).
            Assert.Equal(DBNull.Value, Station.Query(@"Select STUFF ((SELECT ',' + CAST(Pa.txnid as varchar) 
                                FROM PumpLog Pu
			                        Inner join PayLog Pa on Pu.I = Pa.TxnId  
                                    Inner join UnitLog Uni on Uni.txnid = Pu.I And Uni.Flag = 1
			                        Where Pa.PumpTranType = 4 and Pa.EgasRef is null and Pa.var2 is not null And Pa.TrType = '411' And TerminalId = 'x'
                                FOR XML PATH ('')), 1,0,'')"));
        }
    }
}
