/*
 * Static helpers for the BRITETOR and Egas services and for the agas PayLog, DiscountRule and
 * FeapLog tables, reading settings from SocketManager.ktmConfig on each call. BRITETOR posts go
 * through PostBRITETOR, which applies the configured time-out and logs each reply or error.
 * SendLogToBRITETOR fetches a token, adds a checksum with createChecksumBRITETOR, posts, then
 * writes each returned status back to PayLog. getPLXIDNew fills two shared caches on
 * SocketManager, and the amount helpers split a pumped quantity into discounted and full-price
 * parts. Each database helper opens its own agas connection and closes it in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Models;

namespace ServerManager.Utilities
{
    public static class Utils
    {
        public static BigInteger BigTxnId(object txnid)
        {
            // A decimal goes straight to BigInteger, dropping any fraction. Any other value is
            // written with the invariant culture, trimmed and parsed, so " 42 " gives 42, while
            // null becomes an empty string that makes Parse throw FormatException.
            if (txnid is decimal number)
                return new BigInteger(number);
            return BigInteger.Parse(Convert.ToString(txnid, System.Globalization.CultureInfo.InvariantCulture).Trim());
        }

        public static void SendLogToBRITETOR(JObject data, ref string response, bool isPoint = false)
        {
            Common.Model.KTMConfig ktm = SocketManager.ktmConfig;
            string token = "", error = "";
            // Token as the FEAP handler gets it: only with the token URL and the account set; a failure leaves it empty.
            if (!String.IsNullOrEmpty(ktm.KTM_BRITETOR_URL_GET_TOKEN) && ktm.KTM_BRITETOR_ACCOUNT != null)
            {
                string authen = PostBRITETOR(ktm.KTM_BRITETOR_URL_GET_TOKEN, JsonConvert.SerializeObject(ktm.KTM_BRITETOR_ACCOUNT), "", ref error);
                try
                {
                    // The token is data.accessToken in the reply; a reply that is not JSON or
                    // lacks either key throws here and is swallowed, leaving token empty.
                    if (error == "") token = JObject.Parse(authen)["data"].SelectToken("accessToken").ToString();
                }
                catch { }
                // Cleared so that only the main post below decides the early return, not a failed
                // token call.
                error = "";
            }
            string url = isPoint ? ktm.KTM_BRITETOR_URL_POINT : ktm.KTM_BRITETOR_URL_WRITELOG;
            // createChecksumBRITETOR writes the checksum property into the caller's own data
            // object before it is serialized.
            string strParas = JsonConvert.SerializeObject(createChecksumBRITETOR(data));
            SocketManager.threadWriteToFile.Enqueue(new EventLog("SendLogToBRITETOR " + url, strParas));
            response = PostBRITETOR(url, strParas, token, ref error);
            if (error != "") return;
            // Each entry's status and reason go into PayLog of its txnid; a call that failed changes no row.
            ADODB.Connection conn = null;
            try
            {
                DBUtils.OpenDBAgas(ref conn);
                ADODB.Command cmd = new ADODB.Command { ActiveConnection = conn, CommandText = "UPDATE PayLog SET sendBRITETORStatus = ?, sendBRITETORMsg = ? WHERE TxnId = ?" };
                // Each entry of the reply's data array needs status and txnId; a missing or
                // unparsable one throws, is logged below, and leaves the rows already updated as
                // they are.
                foreach (JToken entry in JObject.Parse(response)["data"])
                {
                    string reason = entry["reason"] == null ? "" : entry["reason"].ToString();
                    // Values follow the ? order: status as int, reason cut to its first 250
                    // characters (a 300-character reason keeps 250), then txnId parsed as decimal.
                    object p = new object[] { int.Parse(entry["status"].ToString()), reason.Length > 250 ? reason.Substring(0, 250) : reason, decimal.Parse(entry["txnId"].ToString()) };
                    cmd.Execute(out _, ref p);
                }
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("SendLogToBRITETOR", "Lỗi trong quá trình xử lý dữ liệu trả về! " + ex.ToString()));
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }

        public static string EncryptRSASHA(string clearText, string key)
        {
            // SHA-256 over the UTF-8 bytes of clearText, written as 64 lowercase hex digits once
            // BitConverter's dashes are removed.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(clearText))).Replace("-", "").ToLower();
        }

        public static BRITETORIdResponse getPLXIDNew(BRITETORIdRequest request, string apiType)
        {
            string error = "";
            string reply = PostBRITETOR(SocketManager.ktmConfig.KTM_BRITETOR_URL_SEARCH + "/" + apiType, JsonConvert.SerializeObject(request), "", ref error);
            if (error != "")
                return new BRITETORIdResponse { statuscode = "01", note = error };
            BRITETORIdResponse response = JsonConvert.DeserializeObject<BRITETORIdResponse>(reply);
            // The verify, payment and pump-complete handlers look the customer up here; the payment handler its voucher.
            if (apiType == "getplx" && response.statuscode == "00")
            {
                // Keyed by plxid alone, so a later lookup of the same plxid replaces the entry.
                SocketManager.CCD_PLXID_INFO[response.plxid] = new PLXIDInfo { taxnumber = response.taxnumber, plxidtype = response.plxidtype, balanceStatus = response.balanceStatus,
                    emailAddress = response.emailAddress, phone = response.phone, customerName = response.name };
                // The key joins plxid and licenseid with no separator: plxid "A1" with licenseid
                // "B2" gives "A1B2".
                SocketManager.CCDPLXID[response.plxid + response.licenseid] = response;
            }
            return response;
        }

        /// <summary>
        /// actualamount is retAmt when payPrice is 0, else retQty × payPrice rounded to a whole
        /// amount away from zero. For example, retQty 10.5 at 23,450 gives 246,225, so payAmt
        /// 300,000 refunds 53,775, while payAmt 200,000 refunds 0 because the refund never goes
        /// below zero.
        /// </summary>
        public static Hashtable calculateAmountRequestHasDiscount(string pumpTranType, decimal payAmt, decimal quantity, decimal cmdAmt,
            decimal retAmt, decimal retQty, decimal salePrice, decimal payPrice, long productId)
        {
            // Trả trước (quy trình "2"): hoàn lại phần đã trả vượt tiền bơm thực tế
            decimal actualAmount = payPrice == 0 ? retAmt : Math.Round(retQty * payPrice, MidpointRounding.AwayFromZero);
            Hashtable result = new Hashtable();
            result["amtKTM"] = payAmt;
            result["actualamount"] = actualAmount;
            result["refund"] = Math.Max(payAmt - actualAmount, 0);
            return result;
        }

        public static Hashtable calculateAmountRequest(string pumpTranType, decimal amount, decimal quantity, decimal retAmt, decimal price,
            decimal returnQty, long productId, long transDate, string bankCode, string cardType, string tranType, string plxid, string posGrp)
        {
            // The largest discount per unit of the rules matching at transDate; a null rule column matches any.
            decimal discount = 0;
            ADODB.Connection conn = null;
            try
            {
                DBUtils.OpenDBAgas(ref conn);
                var command = new ADODB.Command
                {
                    ActiveConnection = conn,
                    CommandText = @"SELECT MAX(Discount) FROM DiscountRule WHERE ProductId = ? AND FromDate <= ? AND ToDate >= ?
                        AND (BankCode IS NULL OR BankCode = ?) AND (CardType IS NULL OR CardType = ?) AND (TranType IS NULL OR TranType = ?)
                        AND (PLXID IS NULL OR PLXID = ?) AND (PosGrp IS NULL OR PosGrp = ?)"
                };
                object p = new object[] { productId, transDate, transDate, bankCode, cardType, tranType, plxid, posGrp };
                ADODB.Recordset rs = command.Execute(out _, ref p);
                // MAX over no matching rule gives one NULL row, which leaves discount at 0; a
                // database error is not caught here and reaches the caller after the connection is
                // closed.
                if (!rs.EOF && !(rs.Fields[0].Value is DBNull))
                    discount = Convert.ToDecimal(rs.Fields[0].Value);
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }

            decimal priceKTM = price - discount;
            // With price 20,000 and discount 500, priceKTM is 19,500 and amount 200,000 buys
            // 10.2564 units at 4 places; a discount equal to the price makes priceKTM 0 and this
            // division throws DivideByZeroException.
            decimal qtyKTM = Math.Round(amount / priceKTM, 4, MidpointRounding.AwayFromZero);
            decimal amtKTM = amount;
            // When less was pumped than was paid for, the discounted part is capped at returnQty
            // and its amount recomputed: returnQty 8 gives qtyKTM 8 and amtKTM 156,000.
            if (qtyKTM > returnQty)
            {
                qtyKTM = returnQty;
                amtKTM = Math.Round(returnQty * priceKTM, 0, MidpointRounding.AwayFromZero);
            }
            // The rest of the pumped quantity is at full price: returnQty 12 against 10.2564
            // leaves 1.7436 units, worth 34,872 at 20,000.
            decimal qtyTM = returnQty - qtyKTM;
            Hashtable result = new Hashtable();
            result["priceTM"] = price;
            result["priceKTM"] = priceKTM;
            result["qtyKTM"] = qtyKTM;
            result["amtKTM"] = amtKTM;
            result["qtyTM"] = qtyTM;
            result["amtTM"] = Math.Round(qtyTM * price, 0, MidpointRounding.AwayFromZero);
            return result;
        }

        public static string CallEgasCreateTransaction(bool isInvoice, string wsId, long tranDate, BigInteger txnid, string trType, int qtyType,
            List<VNPTAPI.Model.PrEgas> products, string plxid, string taxCode, string name, string address, string email, string tranType,
            ref StringBuilder log)
        {
            // The anonymous object's member names become the JSON keys, so renaming a parameter
            // changes the request; stationCode is added from SocketManager.
            string request = JObject.FromObject(new
            {
                isInvoice, wsId, tranDate, txnid, trType, qtyType, products, plxid, taxCode, name, address, email, tranType,
                stationCode = SocketManager.StationCode
            }).ToString(Formatting.None);
            string error = "";
            string response = AjaxCall.webRequest(SocketManager.ktmConfig.KTM_EGAS_URL, request, null, "POST", "application/json", 30000, ref error);
            log.AppendLine("EGAS request: " + request).AppendLine("EGAS response: " + response + error);
            // A failure answers "ERRC|" plus the error text instead of the reply, so callers tell
            // the two apart by that prefix; the log gets the request and the reply either way.
            return string.IsNullOrEmpty(error) ? response : "ERRC|" + error;
        }

        public static void UpdateVocherToPayLog(string britetorId, string voucherNo, BigInteger txnid, List<VNPTAPI.Model.PrEgas> products = null,
            long tranDate = 0, bool flag1 = false, bool flag2 = false, string sendBritetorStatus = null)
        {
            // Chỉ các dòng PayLog của phiếu khi có danh sách dòng
            string sql = "UPDATE PayLog SET EgasRef = ?";
            // voucherNo is parsed before any connection opens, so a non-numeric voucher throws
            // FormatException with nothing changed.
            List<object> values = new List<object> { long.Parse(voucherNo) };
            if (sendBritetorStatus != null)
            {
                sql += ", sendBRITETORStatus = ?";
                values.Add(int.Parse(sendBritetorStatus));
            }
            sql += " WHERE TxnId = ?";
            values.Add((decimal)txnid);
            if (products != null && products.Count > 0)
            {
                // Values are added in the order of the ? markers: with a status and two lines the
                // text ends "WHERE TxnId = ? AND I IN (?, ?)" and the values are voucher, status,
                // txnid, then the two PayLogIds; with no lines every row of that TxnId changes.
                sql += " AND I IN (" + string.Join(", ", products.ConvertAll(p => "?")) + ")";
                values.AddRange(products.ConvertAll(p => (object)p.PayLogId));
            }
            ADODB.Connection conn = null;
            DBUtils.OpenDBAgas(ref conn);
            try
            {
                object parameters = values.ToArray();
                new ADODB.Command { ActiveConnection = conn, CommandText = sql }.Execute(out _, ref parameters);
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }

        public static void SendEReceipt(JObject data, ref string response)
        {
            // The error text is not passed back; it reaches only the log PostBRITETOR writes.
            string error = "";
            response = PostBRITETOR(SocketManager.ktmConfig.KTM_ERECEIPT_URL, JsonConvert.SerializeObject(data), "", ref error);
        }

        public static BigInteger genTxnIdByPosId(string posId, int a, int b)
        {
            // The lock is held until the clock has passed the millisecond used, so no later call in
            // this run can build the same id.
            lock (typeof(Utils))
            {
                // now is read before the wait and is the time put into the id, so the wait lets
                // that millisecond pass before the lock is released.
                DateTime now = DateTime.Now;
                while (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond == now.Ticks / TimeSpan.TicksPerMillisecond)
                {
                    System.Threading.Thread.Sleep(0);
                }
                // The id is posId's digits (none for null), the 17-digit local time to the
                // millisecond, then a and b as decimal text: posId "P-12" with a 3 and b 0 gives
                // "12", the time digits, then "30".
                return BigInteger.Parse(System.Text.RegularExpressions.Regex.Replace(posId ?? "", @"\D", "") + now.ToString("yyyyMMddHHmmssfff") + a + b);
            }
        }

        public static JObject createChecksumBRITETOR(JObject data)
        {
            var key = SocketManager.ktmConfig.KTM_BRITETOR_SCKEY_GEN;
            key = BosBase.BUtils.AyDeCompress(ref key);
            StringBuilder clearText = new StringBuilder();
            // Each property value is followed by '|', with plain values as their text and objects
            // or arrays as compact JSON, in property order, so {"a":"x","b":5} with key K hashes
            // "x|5|K". A checksum property already present is hashed too and then overwritten.
            foreach (JProperty property in data.Properties())
                clearText.Append(property.Value is JValue ? property.Value.ToString() : property.Value.ToString(Formatting.None)).Append('|');
            data["checksum"] = EncryptRSASHA(clearText + key, "");
            return data;
        }

        /// <summary>
        /// POSTs JSON to an outside server (loyalty, e-receipt) with the loyalty time-out; logs the answer or the error.
        /// </summary>
        private static string PostBRITETOR(string url, string body, string token, ref string error)
        {
            // A configured time-out of 0 means 3000 ms.
            string response = AjaxCall.webRequest(url, body, token, "POST", "application/json", SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT == 0 ? 3000 : SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT, ref error);
            if (error == "")
                SocketManager.threadWriteToFile.Enqueue(new EventLog("Response " + url, response));
            else
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Response " + url, "API response error: " + error));
            return response;
        }

        public static void UpdateFeapLog(string invoiceId, string taxCode, BigInteger agasTransId, string ktmResult, string ktmMessage)
        {
            ADODB.Connection conn = null;
            try
            {
                DBUtils.OpenDBAgas(ref conn);
                // Values follow the ? markers with the id last; converting agasTransId to decimal
                // throws OverflowException beyond decimal's range, and nothing is caught here.
                object p = new object[] { invoiceId, taxCode, ktmResult, ktmMessage, (decimal)agasTransId };
                new ADODB.Command { ActiveConnection = conn, CommandText = "UPDATE FeapLog SET EINV = ?, TaxCode = ?, KTMResult = ?, KTMMessage = ? WHERE AgasTransId = ?" }.Execute(out _, ref p);
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }
    }
}
