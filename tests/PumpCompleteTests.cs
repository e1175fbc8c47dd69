/*
 * Tests the pump-complete request from end to end. Fill seeds the agas database, under one new
 * txnid, with a PayLog row like the one verification writes and with the PumpLog and UnitLog rows
 * the pump writes. Complete then sends egas_pumpcompleterequest for that txnid over the program's
 * socket. The assertions read the reply and then follow PayLog.EgasRef into the egas database
 * through Egas. Station.Start must run first, and Fill and Send both call it.
 */
using System;
using System.Numerics;
using BOSL;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
    public class PumpCompleteTests
    {
        /// <summary>
        /// Makes ids unique within this class: its last two digits go into each txnid, so two Fill
        /// calls in the same millisecond still get different ids.
        /// </summary>
        static int seq;

        /// <summary>
        /// The sale's PayLog row as the verification writes it, and the PumpLog and UnitLog rows the pump writes.
        /// </summary>
        static BigInteger Fill(int pumpTranType, string trType, long contract, string plxid, decimal payAmt, decimal retQty)
        {
            Station.Start();
            // Made of "5", a 15-digit millisecond timestamp and the two-digit counter, giving 18
            // digits in all.
            BigInteger txnid = BigInteger.Parse("5" + DateTime.Now.ToString("yyMMddHHmmssfff") + (++seq % 100).ToString("00"));
            // Seconds since 1970 on the program's own clock, as StartTests checks, used for every
            // time column below.
            long now = localsetting.SQLgetDate();
            // Delivered amount at the unit price of 23000: 4 units give 92000, which the refund
            // test expects as amt.
            decimal retAmt = retQty * 23000;
            // PAYQty is the paid amount over the price, and sendBRITETORStatus -1 is the unsent
            // state that TaxInfoTests also starts from.
            Station.Query($@"INSERT INTO PayLog (TxnId, PumpTranType, TrType, T, ProductId, PumpId, CustCode, var2, PayAmt, CalAmt, PAYQty, PayPrice,
                ResultType, licenseid, TerminalId, MerchantId, posworkperiod, WSId, PayResDate, sendBRITETORStatus)
                VALUES ({txnid}, {pumpTranType}, '{trType}', 1, '0201004', 1, '{plxid}', '{contract}', {payAmt}, {payAmt}, {payAmt / 23000}, 23000,
                1, '30A12345', '1', 'CH01', 'CA1-1', '1', {now}, -1)");
            // cmd* columns hold what was ordered (the payment) and ret* columns hold what was
            // delivered, and the two can differ.
            Station.Query($@"INSERT INTO PumpLog (I, ProductI, PumpTDHID, POS, WShift, WSId, SalePrice, cmdTime, cmdAmt, cmdQty, retTime, retAmt, retQty)
                VALUES ({txnid}, '0201004', 1, '1', '1', '1', 23000, {now}, {payAmt}, {payAmt / 23000}, {now}, {retAmt}, {retQty})");
            // Flag 1 marks the pump's final record, and its Amount and Volume repeat the delivered
            // values.
            Station.Query($@"INSERT INTO UnitLog (I, TxnId, Flag, ProductCode, PumpId, PumpIdEgas2, WsCode, WSId, SalePrice, Amount, Volume, StartTime, AyDate)
                VALUES ({txnid}, {txnid}, 1, '0201004', 1, 1, 'CA1', '1', 23000, {retAmt}, {retQty}, {now}, {now})");
            return txnid;
        }

        /// <summary>
        /// pumptrantype is passed as text and should match the PumpTranType given to Fill, while
        /// trantype is always "1".
        /// </summary>
        static JObject Complete(BigInteger txnid, string pumpTranType)
        {
            return Station.Send(new
            {
                apiname = "egas_pumpcompleterequest",
                requestid = "pc" + txnid,
                requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                txnid,
                pumptrantype = pumpTranType,
                trantype = "1"
            });
        }

        static object Egas(string sql, long b)
        {
            return Station.Query(sql.Replace("@B", b.ToString()), true);
        }

        [Fact]
        public void PortalContractSaleGetsDocumentInvoiceAndPortalPosting()
        {
            // Portal contract 102 is paid 46000 and pumps 2 units (2 × 23000 = 46000), so nothing
            // is refunded.
            BigInteger txnid = Fill(4, "411", 102, "PLX0002", 46000, 2);
            JObject reply = Complete(txnid, "4");
            Assert.Equal("00", (string)reply["resulttype"]);
            Assert.Equal(46000, (long)reply["amt"]);
            Assert.False(string.IsNullOrEmpty((string)reply["britetorId"]));
            // EgasRef is the key that links the agas sale to its egas rows, which use it in their
            // B column.
            long b = (long)Station.Query("SELECT EgasRef FROM PayLog WHERE TxnId = " + txnid);
            // ET is 1 here, and the refused-invoice test expects 0 on the same document.
            Assert.Equal(1, Convert.ToInt32(Egas("SELECT ET FROM T2011 WHERE B = @B AND i5 = 102 AND DispAmt = 46000", b)));
            Assert.Equal(txnid.ToString(), Egas("SELECT txnid FROM SaleLog WHERE EgasRefID = @B", b).ToString());
            Assert.NotNull(Egas("SELECT B FROM ESC_Sent WHERE B = @B", b));
            Assert.Equal(46000m, Egas("SELECT Amount FROM Portal_Posting WHERE Contract = 102 AND B = @B", b));
        }

        [Fact]
        public void PayFirstRefundsWhatWasPaidOverThePumpedAmountAboveMinRevert()
        {
            // 100000 paid and 4 units pumped give 92000, so 100000 − 92000 = 8000 is refunded.
            JObject reply = Complete(Fill(2, "411", 101, "PLX0001", 100000, 4), "2");
            Assert.Equal("00", (string)reply["resulttype"]);
            Assert.Equal(100000, (long)reply["totalamount"]);
            Assert.Equal(92000, (long)reply["amt"]);
            Assert.Equal(8000, (long)reply["refund"]);
            // 500 left over is under MinRevert (1000): nothing to refund.
            reply = Complete(Fill(2, "411", 101, "PLX0001", 92500, 4), "2");
            Assert.Equal(92000, (long)reply["amt"]);
            Assert.Equal(0, (long)reply["refund"]);
            // No payment for the txnid.
            reply = Complete(BigInteger.Parse("59" + DateTime.Now.ToString("yyMMddHHmmssfff")), "2");
            Assert.Equal("01", (string)reply["resulttype"]);
            Assert.Equal(0, (long)reply["refund"]);
        }

        [Fact]
        public void RefusedInvoiceLeavesTheDocumentWithoutInvoice()
        {
            // Inserts customer 905 into egas once, using NOT EXISTS so reruns work, with tax code
            // '0100-12'. That code fails the ten-digit format that CheckMST requires.
            Station.Query("INSERT INTO Cust (I, C, N, PLXID, TaxCode) SELECT 905, 'KH0905', 'Cong ty MST sai', 'PLX0905', '0100-12' WHERE NOT EXISTS (SELECT 1 FROM Cust WHERE I = 905)", true);
            BigInteger txnid = Fill(4, "411", 101, "PLX0905", 23000, 1);
            JObject reply = Complete(txnid, "4");
            Assert.Equal("00", (string)reply["resulttype"]);
            // The sale still completes with 00, and the refusal shows only in errorCode, which
            // quotes the bad tax code.
            Assert.Contains("0100-12", (string)reply["errorCode"]);
            Assert.Equal("", (string)reply["britetorId"]);
            long b = (long)Station.Query("SELECT EgasRef FROM PayLog WHERE TxnId = " + txnid);
            Assert.Equal(0, Convert.ToInt32(Egas("SELECT ET FROM T2011 WHERE B = @B", b)));
        }

        [Fact]
        public void InvoicedTxnIdGetsNoSecondInvoice()
        {
            BigInteger txnid = Fill(4, "411", 101, "PLX0001", 23000, 1);
            Assert.Equal("00", (string)Complete(txnid, "4")["resulttype"]);
            // A second completion of the same txnid is refused, and SaleLog still holds one row
            // for it.
            Assert.Equal("01", (string)Complete(txnid, "4")["resulttype"]);
            Assert.Equal(1L, Station.Query("SELECT COUNT(*) FROM SaleLog WHERE txnid = " + txnid, true));
        }
    }
}
