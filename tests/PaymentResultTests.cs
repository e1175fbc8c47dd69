/*
 * Tests for egas_paymentresult and the Utils.calculateAmountRequest split it relies on. Facts seed
 * PumpLog, PayLog or Portal_Voucher rows under a fresh txnid and send a request built by Result
 * over the socket. They then read back PayLog, SaleLog and voucher balances. The cases cover
 * discounted and cash splits, a pay-first return and its document, connection release, and
 * redemption of a voucher cached in SocketManager.CCDPLXID. They also cover customer mapping and
 * refusal of a non-numeric requestid.
 */
using System;
using System.Collections;
using System.Threading;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using Xunit;

namespace ServerManager.Tests
{
    /// <summary>
    /// egas_paymentresult (issue 6) on the stand-in station CH01: product '0201004' at 23000, a discount rule of 500.
    /// </summary>
    public class PaymentResultTests
    {
        /// <summary>
        /// Interlocked.Increment on a ticks-based start keeps ids unique even when facts run in
        /// parallel.
        /// </summary>
        static long next = DateTime.UtcNow.Ticks;

        static long NewId()
        {
            return Interlocked.Increment(ref next);
        }

        /// <summary>
        /// Converting to decimal lets numeric, int and bigint results compare with decimal
        /// literals. A DBNull result makes Convert.ToDecimal throw, so Num is only used where a row
        /// is expected.
        /// </summary>
        static decimal Num(string sql, bool egas = false)
        {
            return Convert.ToDecimal(Station.Query(sql, egas));
        }

        /// <summary>A fill as the pump controller logs it: 10 litres for 230000, discounted or not.</summary>
        static void Fill(long txn, string discounted)
        {
            // discounted is written to strDiscountStatus, "Y" for a discounted fill and "N"
            // otherwise.
            Station.Query($"INSERT INTO PumpLog (I, ProductI, PumpTDHID, POS, WShift, WSId, SalePrice, retAmt, retQty, strDiscountStatus) VALUES ({txn}, '0201004', 1, 'CH01', '1', '1', 23000, 230000, 10, '{discounted}')");
        }

        /// <summary>
        /// licenseid is "51A" plus the last five digits of txn. That is why cache keys below are
        /// built as plxid + "51A" + txn % 100000.
        /// </summary>
        static JObject Result(long txn, string pumptrantype, string trantype, decimal amount, decimal remaining)
        {
            return JObject.FromObject(new
            {
                apiname = "egas_paymentresult", requestid = txn.ToString(), txnid = txn, pumptrantype, trantype, statuscode = "00",
                amount, remainingamount = remaining, price = 23000, paytype = 2, refnumber = "R" + txn, approvalcode = "A" + txn,
                transdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), posid = "1", storecode = "CH01", workperiodid = "1", posworkperiod = "CA1-1",
                cardno = "970400******1234", licenseid = "51A" + txn % 100000
            });
        }

        [Fact]
        public void PayAfterDiscountedFillWritesCashlessRowAtDiscountPriceAndCashRemainder()
        {
            long txn = NewId();
            Fill(txn, "Y");
            // The card pays 112500 and 115000 remains for cash, together covering the 230000 fill.
            JObject request = Result(txn, "1", "2", 112500, 115000);
            request["plxid"] = "PLX0002";
            JObject reply = Station.Send(request);
            Assert.Equal("00", (string)reply["statuscode"]);
            // The write-log reaches the loyalty stand-in, whose answer "1" (recorded) lands on the rows.
            for (int i = 0; i < 50 && !1.Equals(Station.Query($"SELECT min(sendBRITETORStatus) FROM PayLog WHERE TxnId = {txn}")); i++)
                Thread.Sleep(100);
            Assert.Equal(1, Station.Query($"SELECT min(sendBRITETORStatus) FROM PayLog WHERE TxnId = {txn}"));
            // 112500 at 22500 is 5 litres; the other 5 litres are cash at 23000.
            Assert.Equal(22500m, Num($"SELECT PayPrice FROM PayLog WHERE TxnId = {txn} AND T = 2"));
            Assert.Equal(5m, Num($"SELECT PayQty FROM PayLog WHERE TxnId = {txn} AND T = 2"));
            Assert.Equal(23000m, Num($"SELECT PayPrice FROM PayLog WHERE TxnId = {txn} AND T = 1"));
            Assert.Equal(5m, Num($"SELECT PayQty FROM PayLog WHERE TxnId = {txn} AND T = 1"));
            Assert.Equal(115000m, Num($"SELECT CalAmt FROM PayLog WHERE TxnId = {txn} AND T = 1"));
        }

        [Fact]
        public void DiscountTakesTheLargestMatchingRuleAndCapsAtTheFilledQuantity()
        {
            Station.Start();
            long now = BOSL.localsetting.SQLgetDate();
            string bank = "TB" + NewId();
            // A bank-specific rule of 800 is valid from a minute ago to an hour ahead. The bank
            // code is unique per run, so only this call matches it.
            Station.Query($"INSERT INTO DiscountRule (ProductId, FromDate, ToDate, BankCode, Discount) VALUES (1, {now - 60}, {now + 3600}, '{bank}', 800)");

            // 23000 − 800 = 22200, and 111000 / 22200 = 5 litres. The remaining 5 litres are cash
            // at 23000, which is 115000.
            Hashtable split = Utils.calculateAmountRequest("1", 111000, 0, 230000, 23000, 10, 1, now, bank, null, "2", "PLX0001", null);
            Assert.Equal(22200m, (decimal)split["priceKTM"]);
            Assert.Equal(5m, (decimal)split["qtyKTM"]);
            Assert.Equal(111000m, (decimal)split["amtKTM"]);
            Assert.Equal(5m, (decimal)split["qtyTM"]);
            Assert.Equal(115000m, (decimal)split["amtTM"]);

            // Another bank only matches the station's rule (500); paying for more than was filled caps at 10 litres.
            split = Utils.calculateAmountRequest("1", 250000, 0, 230000, 23000, 10, 1, now, "OTHER", null, "2", "PLX0001", null);
            Assert.Equal(10m, (decimal)split["qtyKTM"]);
            Assert.Equal(225000m, (decimal)split["amtKTM"]);
            Assert.Equal(0m, (decimal)split["amtTM"]);

            // Before any rule is valid there is no discount.
            split = Utils.calculateAmountRequest("1", 115000, 0, 230000, 23000, 10, 1, 0, bank, null, "2", "PLX0001", null);
            Assert.Equal(23000m, (decimal)split["priceKTM"]);
            Assert.Equal(5m, (decimal)split["qtyKTM"]);
        }

        [Fact]
        public void PayFirstReturnUpdatesTheRowWritesTheReturnAndItsD3Document()
        {
            long txn = NewId();
            // This is the original pay-first row for 230000 that the return updates.
            Station.Query($"INSERT INTO PayLog (TxnId, PayRefNo, ProductId, PumpId, PayPrice, PayAmt, PumpTranType, WSId) VALUES ({txn}, 'R{txn}', '0201004', 1, 23000, 230000, 2, '1')");
            JObject request = Result(txn, "2", "2", 230000, 0);
            request["statuscode"] = "02";
            // Status "02" with a return of 46000 should add a negative row of −46000, which is −2
            // litres at 23000.
            request["returnamount"] = 46000;
            JObject reply = Station.Send(request);
            Assert.Equal("00", (string)reply["statuscode"]);
            Assert.Equal("A" + txn, Station.Query($"SELECT AprovalCode FROM PayLog WHERE TxnId = {txn} AND PayAmt > 0"));
            Assert.Equal(-2m, Num($"SELECT PayQty FROM PayLog WHERE TxnId = {txn} AND PayAmt = -46000"));
            // The return row's EgasRef must be the document SaleLog records for the txnid, and its
            // TrType D3.
            long doc = (long)Station.Query($"SELECT EgasRef FROM PayLog WHERE TxnId = {txn} AND PayAmt = -46000");
            Assert.Equal(doc, (long)Station.Query($"SELECT EgasRefID FROM SaleLog WHERE txnid = {txn}", true));
            Assert.Equal("D3", Station.Query($"SELECT TrType FROM PayLog WHERE TxnId = {txn} AND PayAmt = -46000"));
        }

        [Fact]
        public void PayFirstResultReleasesItsConnectionAndIsForwardedUnderTheTxnIdItGets()
        {
            // Connections opened from now on that the handler's last statement (the product name) left open.
            string connections = $"SELECT count(*) FROM pg_stat_activity WHERE datname = 'agas' AND query LIKE 'Select N from P %' AND backend_start >= '{Station.Query("SELECT now()::text")}'";
            JObject request = Result(NewId(), "2", "2", 230000, 0);
            Assert.Equal("00", (string)Station.Send(request)["statuscode"]);
            Assert.Equal(0L, Station.Query(connections));

            request = Result(NewId(), "2", "2", 230000, 0);
            // With txnid 0 there is no PumpLog row, so product and customer come with the request,
            // and the handler must assign a txnid and return it in the reply.
            request["txnid"] = 0;
            request["productcode"] = "0201004";
            request["plxid"] = "PLX0001";
            JObject reply = Station.Send(request);
            Assert.Equal("00", (string)reply["statuscode"]);
            string txnid = (string)reply["txnid"];
            Assert.NotEqual("0", txnid);
            // The loyalty stand-in's answer "1" for that txnid lands on its row.
            for (int i = 0; i < 50 && !1.Equals(Station.Query($"SELECT sendBRITETORStatus FROM PayLog WHERE TxnId = {txnid}")); i++)
                Thread.Sleep(100);
            Assert.Equal(1, Station.Query($"SELECT sendBRITETORStatus FROM PayLog WHERE TxnId = {txnid}"));
        }

        [Fact]
        public void PointsPaymentRedeemsTheCachedVoucherOnceAndRefusesWrongOnes()
        {
            string voucher = "VT" + NewId();
            // The voucher starts with a balance of 50000 and is held for PLX0002.
            Station.Query($"INSERT INTO Portal_Voucher (VoucherId, PLXID, Balance, Held) VALUES ('{voucher}', 'PLX0002', 50000, 1)", true);
            Func<long, string, decimal, JObject> pay = (txn, voucherId, points) =>
            {
                JObject request = Result(txn, "7", "9", 230000 - points, points);
                request["plxid"] = "PLX0002";
                // point is the points in thousands, so 20000 gives 20. The cache entry keyed by
                // plxid + licenseid tells the handler which voucher to redeem.
                request["point"] = points / 1000;
                SocketManager.CCDPLXID[(string)request["plxid"] + (string)request["licenseid"]] = new BRITETORIdResponse { plxid = "PLX0002", voucherid = voucherId };
                return Station.Send(request);
            };
            string balance = $"SELECT Balance FROM Portal_Voucher WHERE VoucherId = '{voucher}'";

            long paid = NewId();
            Fill(paid, "N");
            Assert.Equal("00", (string)pay(paid, voucher, 20000)["statuscode"]);
            Assert.Equal(1m, Num($"SELECT min(i1) FROM PayLog WHERE TxnId = {paid}"));
            // Paying 20000 takes the balance from 50000 to 30000, marks the rows i1 = 1 and
            // removes the cache entry.
            Assert.Equal(30000m, Num(balance, true));
            Assert.False(SocketManager.CCDPLXID.ContainsKey("PLX000251A" + paid % 100000));
            // The same txnid again is not redeemed twice.
            pay(paid, voucher, 20000);
            Assert.Equal(30000m, Num(balance, true));

            // Unknown voucher, another customer's voucher, a balance too small: not redeemed, not marked.
            foreach (var refused in new[] { Tuple.Create("VNOSUCH", 1000m), Tuple.Create("V0001", 1000m), Tuple.Create(voucher, 40000m) })
            {
                long txn = NewId();
                Fill(txn, "N");
                Assert.Equal("00", (string)pay(txn, refused.Item1, refused.Item2)["statuscode"]);
                Assert.Equal(DBNull.Value, Station.Query($"SELECT max(i1) FROM PayLog WHERE TxnId = {txn}"));
                // A refused voucher leaves its cache entry in place. TryRemove both proves that
                // and cleans it up.
                Assert.True(SocketManager.CCDPLXID.TryRemove("PLX000251A" + txn % 100000, out _));
            }
            Assert.Equal(30000m, Num(balance, true));

            // A result whose PayLog is not saved ("01") redeems nothing; its retry redeems the cached voucher.
            long unsaved = NewId();
            Fill(unsaved, "N");
            JObject request = Result(unsaved, "7", "9", 220000, 10000);
            request["plxid"] = "PLX0002";
            request["point"] = 10;
            // A non-numeric requestid makes the result fail with "01" before PayLog is saved. The
            // cache entry therefore survives for the retry, which redeems 10000 (30000 to 20000).
            request["requestid"] = "abc";
            SocketManager.CCDPLXID["PLX000251A" + unsaved % 100000] = new BRITETORIdResponse { plxid = "PLX0002", voucherid = voucher };
            Assert.Equal("01", (string)Station.Send(request)["statuscode"]);
            Assert.Equal(30000m, Num(balance, true));
            request["requestid"] = unsaved.ToString();
            Assert.Equal("00", (string)Station.Send(request)["statuscode"]);
            Assert.Equal(20000m, Num(balance, true));
            Assert.Equal(1m, Num($"SELECT min(i1) FROM PayLog WHERE TxnId = {unsaved}"));
        }

        [Fact]
        public void SearchedCustomerIsMappedOnceAndABadRequestIdIsRefused()
        {
            long txn = NewId();
            Fill(txn, "N");
            JObject request = Result(txn, "1", "2", 230000, 0);
            request["plxsearchtype"] = "1";
            // Search type 1 with the value 0100100079 must resolve to customer PLX0001 and write
            // it to CustCode.
            request["plxsearchvalue"] = "0100100079";
            Assert.Equal("00", (string)Station.Send(request)["statuscode"]);
            Assert.Equal("PLX0001", Station.Query($"SELECT CustCode FROM PayLog WHERE TxnId = {txn}"));

            // A new refnumber on the same txnid is refused because the row is already mapped.
            request["refnumber"] = "R" + NewId();
            JObject again = Station.Send(request);
            Assert.Equal("01", (string)again["statuscode"]);
            Assert.Contains("đã được maplog", (string)again["note"]);

            request = Result(NewId(), "1", "2", 230000, 0);
            request["requestid"] = "abc";
            Assert.Equal("01", (string)Station.Send(request)["statuscode"]);
            // A pay-first result refused so carries no sale to the loyalty server, and nothing is left to crash the program.
            request["pumptrantype"] = "2";
            request["plxid"] = "PLX0001";
            Exception crash = null;
            // Any unhandled exception on another thread during the next second is caught here, and
            // the fact fails if one appears.
            UnhandledExceptionEventHandler onCrash = (sender, e) => crash = (Exception)e.ExceptionObject;
            AppDomain.CurrentDomain.UnhandledException += onCrash;
            Assert.Equal("01", (string)Station.Send(request)["statuscode"]);
            Thread.Sleep(1000);
            AppDomain.CurrentDomain.UnhandledException -= onCrash;
            Assert.Null(crash);
        }
    }
}
