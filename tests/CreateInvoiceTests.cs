/*
 * Tests for egas_createinvoice on automatic-payment fills. Each fact seeds a fill's UnitLog and
 * FeapLog rows under a fresh id and sends the invoice request over the socket. It then checks
 * errorCode and errorMsg and whether FeapLog.EINV was filled. A successful invoice also leaves a
 * "416" document in chxd.T2011 linked through SaleLog, plus one line in the loyalty server's
 * write-log file. A repeat of the same invoice is refused.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
    /// <summary>
    /// egas_createinvoice: the invoice for an automatic-payment (FEAP) fill.
    /// </summary>
    public class CreateInvoiceTests
    {
        /// <summary>
        /// 7 followed by the last 17 digits of Ticks keeps ids within [7·10^17, 8·10^17), inside
        /// long and away from the other test classes' ranges.
        /// </summary>
        static long seq = 700000000000000000 + DateTime.Now.Ticks % 100000000000000000;

        /// <summary>
        /// One fill of 10 litres of product 0201004 at 23000: the pump controller's UnitLog row and the
        /// automatic-payment partner's FeapLog row for it. Returns its agastransid.
        /// </summary>
        static long Fill(string plate, string custCode)
        {
            long id = ++seq;
            // Amount 230000 is 10 litres at 23000. StartTime and AyDate are Unix seconds.
            Station.Query(string.Format("INSERT INTO UnitLog (I, TxnId, Flag, ProductCode, PumpId, PumpIdEgas2, WsCode, WSId, SalePrice, Amount, Volume, StartTime, AyDate) " +
                "VALUES ({0}, {0}, 1, '0201004', 1, 1, '1', '1', 23000, 230000, 10, {1}, {1})", id, (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds));
            // A null custCode writes SQL null into BritetorId, leaving the fill with no FEAP
            // customer.
            Station.Query(string.Format("INSERT INTO FeapLog (AgasTransId, AutopayTransId, Etag, PlateNumber, BritetorId, PartnerCode, BankCode, PayType, PayHash, Price, Amount, AyDate, sendBRITETORStatus) " +
                "VALUES ({0}, 'AP{0}', 'ET{0}', '{1}', {2}, 'VETC', 'VCB', 1, 'TAG{0}', 23000, 230000, {3}, 0)", id, plate, custCode == null ? "null" : "'" + custCode + "'",
                (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds));
            return id;
        }

        static JObject Invoice(long id, string plate, decimal amount)
        {
            return Station.Send(new { apiname = "egas_createinvoice", agasTransId = id, plateNumber = plate, amount = amount });
        }

        [Fact]
        public void InvoicesAFillOnce()
        {
            long id = Fill("30A12345", "PLX0001");
            // The plate differs only in case, hyphen and space, yet is accepted, so the handler
            // matches plates in a normalised form.
            JObject reply = Invoice(id, "30a-123 45", 230000);
            Assert.Equal("00", (string)reply["errorCode"]);
            Assert.Equal(id, (long)reply["agasTransId"]);
            string invoiceId = (string)reply["invoiceId"];
            Assert.False(string.IsNullOrEmpty(invoiceId));
            Assert.Equal(invoiceId, Station.Query("SELECT EINV FROM FeapLog WHERE AgasTransId = " + id));
            // The back office's "416" document of the fill, its e-invoice issued (ET = 1).
            Assert.Equal("416", Station.Query("SELECT T.T FROM chxd.T2011 T JOIN chxd.SaleLog S ON S.EgasRefID = T.B WHERE T.ET = 1 AND S.txnid = " + id, true));
            // The loyalty stand-in recorded the write-log, with the fill's 10 litres.
            Assert.Equal("1", Station.Query("SELECT KTMResult FROM FeapLog WHERE AgasTransId = " + id));
            // Four levels up from the test binaries leads to the records folder the loyalty server
            // writes to.
            string writeLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Servers/records/writelog.jsonl");
            // Single throws unless exactly one line carries this txnid, so the invoice must log
            // the fill exactly once. trans_number is the 10 litres.
            Assert.Equal(10m, (decimal)File.ReadAllLines(writeLog).Select(JObject.Parse).Single(e => (string)e["txnid"] == id.ToString())["trans_number"]);

            // The same fill with its exact plate is now refused with "01" because it already has
            // an invoice.
            reply = Invoice(id, "30A12345", 230000);
            Assert.Equal("01", (string)reply["errorCode"]);
        }

        [Fact]
        public void PlateAndAmountMustMatchThePayment()
        {
            long id = Fill("30A12345", "PLX0001");
            JObject reply = Invoice(id, "30A12346", 230000);
            Assert.Equal("01", (string)reply["errorCode"]);
            Assert.Equal("Dữ liệu biển số xe không khớp thanh toán!", (string)reply["errorMsg"]);
            reply = Invoice(id, "", 230000);
            Assert.Equal("01", (string)reply["errorCode"]);
            Assert.Equal("Biển số xe là bắt buộc!", (string)reply["errorMsg"]);
            reply = Invoice(id, "30A12345", 230001);
            Assert.Equal("01", (string)reply["errorCode"]);
            Assert.Equal("Số tiền viết hoá đơn không khớp thanh toán!", (string)reply["errorMsg"]);
            // None of the three refusals wrote an invoice id.
            Assert.IsType<DBNull>(Station.Query("SELECT EINV FROM FeapLog WHERE AgasTransId = " + id));
        }

        [Fact]
        public void PlateOfNoFeapCustomerGetsNoInvoice()
        {
            long id = Fill("99Z99999", null);
            // The plate matches the fill, so the only cause of refusal is the missing FEAP
            // customer.
            JObject reply = Invoice(id, "99Z-999 99", 230000);
            Assert.Equal("01", (string)reply["errorCode"]);
            Assert.Equal("Thông tin khách FEAP không tồn tại (MD.FEAPCUST)!", (string)reply["errorMsg"]);
            Assert.IsType<DBNull>(Station.Query("SELECT EINV FROM FeapLog WHERE AgasTransId = " + id));
        }
    }
}
