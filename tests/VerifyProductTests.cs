/*
 * Checks the credit rules of egas_verifyproductrequest. Verify sends a request for product 0201004
 * at 23000 on a chosen shift. Customer writes an egas customer and its contracts in one batch, and
 * Remove deletes these again along with their documents, postings and agas PayLog rows. Each
 * credit test takes a fresh id from NewId, uses id+1 and id+2 as contract ids, and calls Remove in
 * finally. Verified sales are read back from PayLog to see which contract and transaction type
 * were recorded.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
    /// <summary>
    /// egas_verifyproductrequest (issue 4): the credit checks. Customers made here have ids of their own
    /// and are removed afterwards.
    /// </summary>
    public class VerifyProductTests
    {
        /// <summary>
        /// The shift becomes workperiodid as shift + "-T4". CA1 is open, while CA0 and unknown
        /// names are refused.
        /// </summary>
        static JObject Verify(string plxid, decimal amount, decimal quantity, string shift = "CA1")
        {
            return Station.Send(new
            {
                apiname = "egas_verifyproductrequest", requestid = "t4", requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                productcode = "0201004", price = 23000, amount, quantity, plxid, pumpid = "3", posid = "9", storecode = "CH01",
                workperiodid = shift + "-T4", resulttype = "1", licenseid = "29C00004", cardnumber = "4444"
            });
        }

        /// <summary>A customer of its own (PLXID "T4-id") with the contracts given as v_Cust2POS values (I, Role, CreditLimit, QuotaQty, P).</summary>
        static string Customer(long id, params string[] contracts)
        {
            // All statements go into one batch, so customer and contracts are written by a single
            // Query call.
            string sql = $"INSERT INTO chxd.Cust (I, C, N, PLXID) VALUES ({id}, 'T4', 'T4', 'T4-{id}');";
            // "CUST" becomes "id, 1" (Cust and POS): for id 40, "41, CUST, 1, 1000000, NULL, NULL"
            // gives I 41, Cust 40, POS 1, Role 1, CreditLimit 1000000, with no quota and no
            // product.
            foreach (string c in contracts)
                sql += $"INSERT INTO chxd.v_Cust2POS (I, Cust, POS, Role, CreditLimit, QuotaQty, P) VALUES ({c.Replace("CUST", id + ", 1")});";
            Station.Query(sql, true);
            return "T4-" + id;
        }

        static void Remove(long id)
        {
            // T2011 goes first because its subquery needs the v_Cust2POS rows that are deleted
            // afterwards.
            Station.Query($"DELETE FROM chxd.T2011 WHERE i5 IN (SELECT I FROM chxd.v_Cust2POS WHERE Cust = {id}); " +
                $"DELETE FROM chxd.Portal_Posting WHERE PLXID = 'T4-{id}'; DELETE FROM chxd.v_Cust2POS WHERE Cust = {id}; DELETE FROM chxd.Cust WHERE I = {id};", true);
            Station.Query($"DELETE FROM PayLog WHERE CustCode = 'T4-{id}';");
        }

        static long NewId()
        {
            // A multiple of ten above four billion, so id+1 and id+2 never reach another id's
            // base. It is too large for int.
            return 4000000000 + DateTime.Now.Ticks % 1000000000 * 10;
        }

        [Fact]
        public void KnownCustomerWithOpenShiftIsVerifiedAndTheSaleRecorded()
        {
            // 46000 with quantity 0 is converted to 2 units (46000 / 23000).
            JObject reply = Verify("PLX0001", 46000, 0);
            // The PayLog row is deleted before any assertion, so a failing assertion leaves no row
            // behind.
            Station.Query("DELETE FROM PayLog WHERE TxnId = " + (string)reply["txnid"]);
            Assert.Equal("00", (string)reply["statuscode"]);
            Assert.Equal("", (string)reply["note"]);
            Assert.StartsWith("9" + DateTime.Now.ToString("yyyyMMdd"), (string)reply["txnid"]);
            Assert.Equal(2m, (decimal)reply["amt"]);
            Assert.Equal(23000, (long)reply["price"]);
            Assert.Equal(10, (long)reply["vatcode"]);
        }

        [Fact]
        public void StationCreditIsTheLimitLessDocumentsAndPendingSales()
        {
            long id = NewId();
            string plxid = Customer(id, $"{id + 1}, CUST, 1, 1000000, NULL, NULL");
            try
            {
                // An existing 500000 document against the contract counts toward its limit.
                Station.Query($"INSERT INTO chxd.T2011 (i5, DispAmt) VALUES ({id + 1}, 500000)", true);
                // 460000 / 23000 = 20 units. The row is recorded as 411 against contract id+1,
                // with CreditCust set to id.
                JObject first = Verify(plxid, 460000, 0);
                Assert.Equal("00", (string)first["statuscode"]);
                Assert.Equal(20m, (decimal)first["amt"]);
                Assert.Equal("411", Station.Query($"SELECT TrType FROM PayLog WHERE TxnId = {first["txnid"]} AND var2 = '{id + 1}' AND PayAmt = 460000 AND PAYQty = 20 AND CreditCust = {id}"));
                // What remains is 1000000 − 500000 − 460000 = 40000, so 46000 is refused and
                // exactly 40000 passes.
                JObject over = Verify(plxid, 46000, 0);
                Assert.Equal("02", (string)over["statuscode"]);
                Assert.Contains("còn lại 40000, yêu cầu 46000", (string)over["note"]);
                Assert.Equal("00", (string)Verify(plxid, 40000, 0)["statuscode"]);
            }
            finally
            {
                Remove(id);
            }
        }

        [Fact]
        public void PortalRefusalIsFinalAndThePortalCountsItsPostings()
        {
            long id = NewId();
            // Besides the portal contract, a station contract whose credit and quota would both allow the sale.
            string plxid = Customer(id, $"{id + 1}, CUST, 2, 1000000, NULL, NULL", $"{id + 2}, CUST, 1, 10000000, 100, NULL");
            try
            {
                // Postings of 900000 leave 100000 on the portal contract, so 230000 is refused
                // even though the other contract could cover it, and no PayLog row is written.
                Station.Query($"INSERT INTO chxd.Portal_Posting (Contract, Amount, PLXID) VALUES ({id + 1}, 900000, '{plxid}')", true);
                JObject refused = Verify(plxid, 230000, 10);
                Assert.Equal("02", (string)refused["statuscode"]);
                Assert.StartsWith("PortalErrCode=02-002-04", (string)refused["note"]);
                Assert.Contains("còn lại 100000", (string)refused["note"]);
                Assert.Null(Station.Query($"SELECT I FROM PayLog WHERE CustCode = '{plxid}'"));
                // 92000 fits in the 100000 left, and the sale is recorded against the portal
                // contract id+1.
                JObject approved = Verify(plxid, 92000, 0);
                Assert.Equal("00", (string)approved["statuscode"]);
                Assert.Equal(id + 1 + "", Station.Query($"SELECT var2 FROM PayLog WHERE TxnId = {approved["txnid"]}"));
            }
            finally
            {
                Remove(id);
            }
        }

        [Fact]
        public void QuantityQuotaIsTheFallbackOnceCreditFails()
        {
            long id = NewId();
            // No credit (limit 0), a quota of 30 for product 1 and an unusable one for product 2.
            string plxid = Customer(id, $"{id + 1}, CUST, 1, 0, 1000, 2", $"{id + 2}, CUST, 1, 0, 30, 1");
            try
            {
                // A 10-unit document already uses part of id+2's quota.
                Station.Query($"INSERT INTO chxd.T2011 (i5, DispAmt, i6) VALUES ({id + 2}, 230000, 10)", true);
                JObject ok = Verify(plxid, 230000, 10);
                Assert.Equal("00", (string)ok["statuscode"]);
                Assert.Equal("", (string)ok["note"]);
                Assert.Equal(10m, (decimal)ok["amt"]);
                // A quota sale is recorded as 422, with id+2 in both var3 and CustQuotaId.
                Assert.Equal("422", Station.Query($"SELECT TrType FROM PayLog WHERE TxnId = {ok["txnid"]} AND var3 = '{id + 2}' AND CustQuotaId = {id + 2} AND PAYQty = 10"));
                // 30 − 10 (document) − 10 (sale just verified) leaves 10, so 11 is refused.
                JObject over = Verify(plxid, 0, 11);
                Assert.Equal("02", (string)over["statuscode"]);
                Assert.Contains("còn lại 10, yêu cầu 11", (string)over["note"]);
            }
            finally
            {
                Remove(id);
            }
        }

        [Fact]
        public void ClosedOrUnknownShiftRefusesWith67()
        {
            JObject closed = Verify("PLX0001", 46000, 2, "CA0");
            Assert.Equal("02", (string)closed["statuscode"]);
            // For a closed shift the note is 67 followed by the shift and its start and end times.
            // For an unknown shift the note is only "67|".
            Assert.Equal("67|CA0|31/12/2019 00:00:00|31/12/2019 23:59:59", (string)closed["note"]);
            Assert.Equal("67|", (string)Verify("PLX0001", 46000, 2, "NOSUCH")["note"]);
        }
    }
}
