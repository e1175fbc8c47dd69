/*
 * Integration tests for the close-work-period request, built around one shared run. The Run
 * fixture seeds pending PayLog rows for two terminals, a back-office document, loyalty log entries
 * and old and new S3M log rows. It then sends one egas_closeworkperiodrequest for the first
 * terminal and copies the resulting column values into Seen. Most facts only assert on that
 * snapshot, so the request goes out once per class. The last fact seeds a third terminal and waits
 * for KTMProcessing to resend on its own. Every key is derived from Stamp, so repeated runs
 * against the same database do not collide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BOSL;
using Newtonsoft.Json.Linq;
using ServerManager.Synchronize;
using ServerManager.Utilities;
using Xunit;

namespace ServerManager.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit build a single Run for all facts of this class and hand it to the
    /// constructor, so the request and its seeding happen once.
    /// </summary>
    public class CloseWorkPeriodTests : IClassFixture<CloseWorkPeriodTests.Run>
    {
        /// <summary>
        /// PayLog rows one pump-and-payment session leaves for a terminal: sales not yet sent to loyalty
        /// (card, points), voucher payments not yet marked (one the portal refuses), credit sales "411" of the portal-managed contract
        /// 102, with and without a back-office document.
        /// </summary>
        static void Pending(string terminal, string workperiod, long stamp, bool all)
        {
            // TxnIds are the stamp with one digit appended, so stamp 800000000000123 gives
            // 8000000000001231 for row 1. Rows start at sendBRITETORStatus -1 (rows 1 and 2) or 1
            // (rows 3 and 6), and the credit rows leave it null. That lets a row that was sent be
            // told apart from one that was not.
            string rows = "INSERT INTO PayLog (TxnId, TerminalId, posworkperiod, ProductId, PumpTranType, T, TrType, PayType, PAYState, PAYRefNo, PAYResDate, PAYAmt, PayPrice, RemainingAmount, CardHolderName, CustCode, licenseid, sendBRITETORStatus, var2) VALUES "
                + string.Format("({0}1, '{1}', '{2}', '0201004', 2, 2, '2', 1, '00', 'R{0}1', {3}, 46000, 23000, 0, 'Nguyen Van A', 'PLX0001', '29A12345', -1, null)", stamp, terminal, workperiod, localsetting.SQLgetDate());
            // With all set, the batch adds rows 2 to 6 and PumpLog and UnitLog rows for the two
            // credit sales 4 and 5. Without it, only the card sale, row 1, is written.
            if (all)
                rows += string.Format(@", ({0}2, '{1}', '{2}', '0201004', 2, 9, '2', 1, '00', 'R{0}2', {3}, 0, 23000, 23000, 'Nguyen Van A', 'PLX0001', '29A12345', -1, null)
                    , ({0}3, '{1}', '{2}', '0201004', 7, 9, '2', 1, '00', 'R{0}3', {3}, 0, 23000, 1000, 'Nguyen Van A', 'PLX0001', '29A12345', 1, 'V0001')
                    , ({0}6, '{1}', '{2}', '0201004', 7, 9, '2', 1, '00', 'R{0}6', {3}, 0, 23000, 1000, 'Nguyen Van A', 'PLX0001', '29A12345', 1, 'VNOSUCH')
                    , ({0}4, '{1}', '{2}', '0201004', 4, 2, '411', 1, '00', 'R{0}4', {3}, 46000, 23000, 0, 'Cong ty CP Logistics B', 'PLX0002', '29B67890', null, '102')
                    , ({0}5, '{1}', '{2}', '0201004', 4, 2, '411', 1, '00', 'R{0}5', {3}, 46000, 23000, 0, 'Cong ty CP Logistics B', 'PLX0002', '29B67890', null, '102');
                    INSERT INTO PumpLog (I) VALUES ({0}4), ({0}5);
                    INSERT INTO UnitLog (I, TxnId, Flag) VALUES ({0}4, {0}4, 1), ({0}5, {0}5, 1)", stamp, terminal, workperiod, localsetting.SQLgetDate());
            Station.Query(rows);
        }

        /// <summary>
        /// One close-work-period request over the socket for a terminal with work pending, and what it left,
        /// read at once (KTMProcessing may resend the other terminal's row later).
        /// </summary>
        public class Run
        {
            /// <summary>
            /// Ticks modulo 10^14 keeps Stamp within [8·10^14, 9·10^14), so Stamp*10+k and the
            /// offsets Stamp+1 and Stamp+2 stay well inside long. The other terminals' txnids, such
            /// as (Stamp+1)*10+1 = Stamp*10+11, never equal rows 1 to 6.
            /// </summary>
            public readonly long Stamp = 800000000000000L + DateTime.Now.Ticks % 100000000000000L;
            public readonly JObject Reply;
            /// <summary>
            /// Keys are a column name plus the row digit, so "i13" is column i1 of txnid Stamp3.
            /// Values are whatever Station.Query returns, DBNull included.
            /// </summary>
            public readonly Dictionary<string, object> Seen = new Dictionary<string, object>();

            /// <summary>
            /// Order matters here. The loyalty logs must hold txnids 1 and 2 before the rows exist,
            /// and the document and SaleLog link must exist before the request. Everything must be
            /// read back before the log rows are deleted.
            /// </summary>
            public Run()
            {
                Station.Start();
                long now = localsetting.SQLgetDate();
                // The card sale's txnid already in the loyalty stand-in's point log, the points sale's in its
                // write-log: each is recorded again ("1", not "-4") only if sent to the other one.
                string answer = "";
                Utils.SendLogToBRITETOR(JObject.FromObject(new { key_id = "8", datas = new[] { new { txnid = Stamp * 10 + 1, plxid = "PLX0001" } } }), ref answer, true);
                Utils.SendLogToBRITETOR(JObject.FromObject(new { key_id = "8", data = new[] { new { txnid = Stamp * 10 + 2, plxid = "PLX0001" } } }), ref answer);
                Pending("T8" + Stamp, "WP8", Stamp, true);
                // The second terminal shares work period WP8, so posid alone must keep its row
                // (Stamp+1)*10+1 out of the close.
                Pending("U8" + Stamp, "WP8", Stamp + 1, false);
                // The flag is set as for every chxd table in these tests. The document's B is
                // Stamp, and SaleLog links only txnid Stamp4 to it, so row 5 is left with no
                // document.
                Station.Query(string.Format(@"INSERT INTO chxd.T2011 (B, D, N, T, M, ET, i5, i6, i7, i11, i12, waterid, DispAmt, SysU)
                    VALUES ({0}, {1}, 'AA/24E', '411', 2, 1, 102, 2, 23000, '29B67890', 'PLX0002', 1, 46000, '1');
                    INSERT INTO chxd.SaleLog (txnid, EgasRefID) VALUES ({0}4, {0})", Stamp, now), true);
                // AyDate is in seconds (86400 per day). Each table gets one row 8 days old and one
                // 6 days old, so only the 8-day rows fall outside a seven-day window.
                foreach (string log in new[] { "S3MEventLog", "S3MErrorLog" })
                    Station.Query(string.Format("INSERT INTO {0} (AyDate, LogName, LogText) VALUES ({1}, 'CWP{2}', 'old'), ({3}, 'CWP{2}', 'new')", log, now - 8 * 86400, Stamp, now - 6 * 86400));
                Reply = Station.Send(new { apiname = "egas_closeworkperiodrequest", requestid = "8", posid = "T8" + Stamp, workperiodid = "WP8", responseid = "8" + Stamp });
                // This reads 18 values: sendBRITETORStatus, i1 and EgasRef for txnids Stamp1 to
                // Stamp6.
                foreach (string c in new[] { "sendBRITETORStatus", "i1", "EgasRef" })
                    for (int k = 1; k <= 6; k++)
                        Seen[c + k] = Station.Query(string.Format("SELECT {0} FROM PayLog WHERE TxnId = {1}{2}", c, Stamp, k));
                Seen["other"] = Station.Query(string.Format("SELECT sendBRITETORStatus FROM PayLog WHERE TxnId = {0}1", Stamp + 1));
                // Ordering the aggregate makes the result independent of which table a row came
                // from, so two surviving rows read "new,new".
                Seen["logs"] = Station.Query(string.Format("SELECT string_agg(LogText, ',' ORDER BY LogText) FROM (SELECT LogText FROM S3MEventLog WHERE LogName = 'CWP{0}' UNION ALL SELECT LogText FROM S3MErrorLog WHERE LogName = 'CWP{0}') l", Stamp));
                Seen["esc"] = Station.Query("SELECT count(*) FROM chxd.ESC_Sent WHERE B = " + Stamp, true);
                Seen["portal"] = Station.Query("SELECT count(*) FROM chxd.Portal_Posting WHERE B = " + Stamp, true);
                Seen["redeemed"] = Station.Query(string.Format("SELECT amount FROM chxd.Portal_VoucherRedeem WHERE txnid = {0}3 AND voucherid = 'V0001'", Stamp), true);
                // The S3M log rows for this stamp are removed only after Seen has captured them.
                foreach (string log in new[] { "S3MEventLog", "S3MErrorLog" })
                    Station.Query(string.Format("DELETE FROM {0} WHERE LogName = 'CWP{1}'", log, Stamp));
            }
        }

        readonly Run run;

        public CloseWorkPeriodTests(Run run)
        {
            this.run = run;
        }

        [Fact]
        public void CloseWorkPeriodResendsWhatIsPending()
        {
            Assert.Equal("00", (string)run.Reply["statuscode"]);
            Assert.Equal("8", (string)run.Reply["requestid"]);
            // Row 3's voucher payment is marked (i1 = 1) once its remaining 1000 is redeemed from
            // V0001, which matches the redeemed amount checked next.
            Assert.Equal(1, run.Seen["i13"]);
            Assert.Equal(1000m, run.Seen["redeemed"]);
            // The voucher the portal refuses stays unmarked, to be resent.
            Assert.Equal(DBNull.Value, run.Seen["i16"]);
            // Row 4 takes the B of the document SaleLog links it to, which was seeded as Stamp.
            Assert.Equal(run.Stamp, run.Seen["EgasRef4"]);
            // count(*) comes back as a long, hence 1L.
            Assert.Equal(1L, run.Seen["esc"]);
            Assert.Equal(1L, run.Seen["portal"]);
        }

        [Fact]
        public void PointsRowsGoToThePointLogAndTheOthersToTheWriteLog()
        {
            Assert.Equal(1, run.Seen["sendBRITETORStatus1"]);
            Assert.Equal(1, run.Seen["sendBRITETORStatus2"]);
        }

        [Fact]
        public void OnlyTheGivenTerminalsRowsAreSent()
        {
            Assert.Equal(-1, run.Seen["other"]);
        }

        [Fact]
        public void TxnIdWithNoDocumentGetsMinusOne()
        {
            // EgasRef reads back as a long, unlike the int sendBRITETORStatus, so -1L is needed
            // for Equal to match.
            Assert.Equal(-1L, run.Seen["EgasRef5"]);
        }

        [Fact]
        public void OnlyLogRowsOlderThanSevenDaysAreDeleted()
        {
            Assert.Equal("new,new", run.Seen["logs"]);
        }

        [Fact]
        public void KTMProcessingResendsOnItsOwn()
        {
            long stamp = run.Stamp + 2;
            // The terminal and row use Stamp+2, so its txnid (Stamp*10+21) is new to the shared
            // run.
            Pending("K8" + stamp, "WP8", stamp, false);
            using (new KTMProcessing(1))
            {
                Stopwatch waited = Stopwatch.StartNew();
                // This polls every 2 seconds for up to 150 seconds. Leaving the using block
                // disposes KTMProcessing before the final query.
                while (!Equals(Station.Query(string.Format("SELECT sendBRITETORStatus FROM PayLog WHERE TxnId = {0}1", stamp)), 1) && waited.Elapsed.TotalSeconds < 150)
                    Thread.Sleep(2000);
            }
            // The query is run again after the loop, so a timeout fails showing the actual value.
            Assert.Equal(1, Station.Query(string.Format("SELECT sendBRITETORStatus FROM PayLog WHERE TxnId = {0}1", stamp)));
        }
    }
}
