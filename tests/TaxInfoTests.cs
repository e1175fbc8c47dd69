/*
 * Sends tax-number lookups over the socket. A number the server knows comes back as 00 with its
 * details, and every failing lookup comes back as 01 with a note and no address.
 * BRITETORIdResponse.isValid and CheckMST are checked directly. The last test calls
 * SendLogToBRITETOR with sales for PayLog rows that it inserts itself, and reads back the status
 * and message that each call writes to that txnid's row.
 */
using System;
using System.Numerics;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using Xunit;

namespace ServerManager.Tests
{
    /// <summary>
    /// Issue 3: the tax-number lookup against the loyalty server's stand-in (bash stubs/start.sh), and
    /// the loyalty write-log/point calls.
    /// </summary>
    public class TaxInfoTests
    {
        [Fact]
        public void TaxNumberTheServerKnowsComesBackWithItsDetails()
        {
            JObject reply = Station.Send(new { apiname = "egas_taxinforequest", requestid = "t3-tax", taxnumber = "0100100079" });
            Assert.Equal("00", (string)reply["statuscode"]);
            Assert.Equal("0100100079", (string)reply["taxnumber"]);
            Assert.Equal("Nguyen Van A", (string)reply["name"]);
            Assert.Equal("12 Ly Thuong Kiet, Ha Noi", (string)reply["address"]);
        }

        /// <summary>
        /// The notes are matched with Contains, so the reply may carry more text around them.
        /// </summary>
        [Theory]
        [InlineData("0999999999", "Không tìm thấy")]          // unknown to the server
        [InlineData("0102030405", "Thông tin thuế chưa đủ")]  // known, address empty
        [InlineData("01234ABC", "không đúng định dạng")]      // known, malformed tax number
        public void TaxNumberLookupsThatFailComeBack01(string taxNumber, string note)
        {
            JObject reply = Station.Send(new { apiname = "egas_taxinforequest", requestid = "t3-bad", taxnumber = taxNumber });
            Assert.Equal("01", (string)reply["statuscode"]);
            Assert.Contains(note, (string)reply["note"]);
            Assert.Null((string)reply["address"]);
        }

        /// <summary>
        /// A response is valid with a name or a non-empty orgname, together with a non-empty tax
        /// number and address. An empty orgname with a null name fails.
        /// </summary>
        [Theory]
        [InlineData("A", null, "0100100079", "Ha Noi", true)]
        [InlineData(null, "Cong ty A", "0100100079", "Ha Noi", true)]
        [InlineData(null, "", "0100100079", "Ha Noi", false)]
        [InlineData("A", null, "", "Ha Noi", false)]
        [InlineData("A", "Cong ty A", "0100100079", "", false)]
        public void TaxInfoIsValidWithANameTaxNumberAndAddress(string name, string orgname, string taxnumber, string address, bool valid)
        {
            Assert.Equal(valid, new BRITETORIdResponse { name = name, orgname = orgname, taxnumber = taxnumber, address = address }.isValid());
        }

        /// <summary>
        /// Ten digits, optionally followed by a dash and exactly three branch digits. Nine, eleven
        /// or thirteen unbroken digits, or a two-digit branch, all fail.
        /// </summary>
        [Theory]
        [InlineData("0100100079", true)]
        [InlineData("0100100079-001", true)]
        [InlineData("01234ABC", false)]
        [InlineData("010010007", false)]
        [InlineData("01001000790", false)]
        [InlineData("0100100079-01", false)]
        [InlineData("0100100079001", false)]
        public void TaxNumberIsTenDigitsWithAnOptionalBranch(string taxNumber, bool valid)
        {
            Assert.Equal(valid, VNPTAPI.Utilities.Utils.CheckMST(taxNumber));
        }

        [Fact]
        public void LoyaltyAnswersGoIntoPayLogPerEntry()
        {
            Station.Start();
            string stamp = DateTime.Now.Ticks.ToString();
            // Prefixes 31, 32 and 33 on the same tick count give three distinct txnids on each
            // run.
            BigInteger known = BigInteger.Parse("31" + stamp), unknown = BigInteger.Parse("32" + stamp), unsent = BigInteger.Parse("33" + stamp);
            foreach (var (txnid, plxid) in new[] { (known, "PLX0001"), (unknown, "PLX9999"), (unsent, "PLX0002") })
                Station.Query(string.Format("INSERT INTO PayLog (TxnId, CustCode, sendBRITETORStatus, TerminalId) VALUES ({0}, '{1}', -1, 'T3TEST')", txnid, plxid));
            // Builds one sale for any txnid and plxid, with every other argument fixed.
            Func<BigInteger, string, AmountRequest> sale = (txnid, plxid) => new AmountRequest("t3-" + txnid, "", txnid, 230000, "Nguyen Van A", 1, plxid, 0,
                "CH01", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "1", "30A12345", "REF" + txnid, null, "0201004", "Xang RON 95-III", 10.0005m);
            // Joins the status and the message with a space, using COALESCE so a row with no
            // message reads like "-1 ".
            Func<BigInteger, string> status = txnid => Station.Query("SELECT sendBRITETORStatus || ' ' || COALESCE(sendBRITETORMsg, '') FROM PayLog WHERE TxnId = " + txnid).ToString();

            string response = "";
            // The first send marks the row 1, and resending the same sale marks it -4.
            ServerManager.Utilities.Utils.SendLogToBRITETOR(sale(known, "PLX0001").ToJObjectSendBRITETOR(), ref response);
            Assert.StartsWith("1 ", status(known));
            ServerManager.Utilities.Utils.SendLogToBRITETOR(sale(known, "PLX0001").ToJObjectSendBRITETOR(), ref response);
            Assert.StartsWith("-4 ", status(known));
            // The point call for an unknown plxid marks the row -2 and writes a message that names
            // the plxid.
            ServerManager.Utilities.Utils.SendLogToBRITETOR(sale(unknown, "PLX9999").ToJObjectSendPLXPOINT(), ref response, true);
            Assert.Contains("PLX9999", status(unknown));
            Assert.StartsWith("-2 ", status(unknown));

            // A call that fails (here: refused, HTTP 404) leaves the row for the close-work-period resend.
            string url = SocketManager.ktmConfig.KTM_BRITETOR_URL_WRITELOG;
            // ktmConfig is static, so the URL is restored in finally to keep later sends working.
            SocketManager.ktmConfig.KTM_BRITETOR_URL_WRITELOG = url + "-nosuch";
            try
            {
                ServerManager.Utilities.Utils.SendLogToBRITETOR(sale(unsent, "PLX0002").ToJObjectSendBRITETOR(), ref response);
            }
            finally
            {
                SocketManager.ktmConfig.KTM_BRITETOR_URL_WRITELOG = url;
            }
            // The failed send leaves the status at -1 with an empty message.
            Assert.Equal("-1 ", status(unsent));
        }
    }
}
