using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using Newtonsoft.Json.Linq;
using ServerManager.Models;

namespace ServerManager.Utilities
{
    public static class Utils
    {
        public static BigInteger BigTxnId(object txnid)
        {
            throw new NotImplementedException();
        }

        public static void SendLogToBRITETOR(JObject data, ref string response, bool isPoint = false)
        {
            throw new NotImplementedException();
        }

        public static string EncryptRSASHA(string clearText, string key)
        {
            throw new NotImplementedException();
        }

        public static BRITETORIdResponse getPLXIDNew(BRITETORIdRequest request, string apiType)
        {
            throw new NotImplementedException();
        }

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
            throw new NotImplementedException();
        }

        public static string CallEgasCreateTransaction(bool isInvoice, string wsId, long tranDate, BigInteger txnid, string trType, int qtyType,
            List<VNPTAPI.Model.PrEgas> products, string plxid, string taxCode, string name, string address, string email, string tranType,
            ref StringBuilder log)
        {
            string request = JObject.FromObject(new
            {
                isInvoice, wsId, tranDate, txnid, trType, qtyType, products, plxid, taxCode, name, address, email, tranType,
                stationCode = SocketManager.StationCode
            }).ToString(Newtonsoft.Json.Formatting.None);
            string error = "";
            string response = Common.Utilities.AjaxCall.webRequest(SocketManager.ktmConfig.KTM_EGAS_URL, request, null, "POST", "application/json", 30000, ref error);
            log.AppendLine("EGAS request: " + request).AppendLine("EGAS response: " + response + error);
            return string.IsNullOrEmpty(error) ? response : "ERRC|" + error;
        }

        public static void UpdateVocherToPayLog(string britetorId, string voucherNo, BigInteger txnid, List<VNPTAPI.Model.PrEgas> products = null,
            long tranDate = 0, bool flag1 = false, bool flag2 = false, string sendBritetorStatus = null)
        {
            // Chỉ các dòng PayLog của phiếu khi có danh sách dòng
            string sql = "UPDATE PayLog SET EgasRef = ?";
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
                sql += " AND I IN (" + string.Join(", ", products.ConvertAll(p => "?")) + ")";
                values.AddRange(products.ConvertAll(p => (object)p.PayLogId));
            }
            ADODB.Connection conn = null;
            Common.Utilities.DBUtils.OpenDBAgas(ref conn);
            try
            {
                object parameters = values.ToArray();
                new ADODB.Command { ActiveConnection = conn, CommandText = sql }.Execute(out _, ref parameters);
            }
            finally
            {
                Common.Utilities.DBUtils.CloseDB(ref conn);
            }
        }

        public static void SendEReceipt(JObject data, ref string response)
        {
            throw new NotImplementedException();
        }

        public static BigInteger genTxnIdByPosId(string posId, int a, int b)
        {
            // The lock is held until the clock has passed the millisecond used, so no later call in
            // this run can build the same id.
            lock (typeof(Utils))
            {
                DateTime now = DateTime.Now;
                while (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond == now.Ticks / TimeSpan.TicksPerMillisecond)
                {
                    System.Threading.Thread.Sleep(0);
                }
                return BigInteger.Parse(System.Text.RegularExpressions.Regex.Replace(posId ?? "", @"\D", "") + now.ToString("yyyyMMddHHmmssfff") + a + b);
            }
        }

        public static JObject createChecksumBRITETOR(JObject data)
        {
            throw new NotImplementedException();
        }

        public static void UpdateFeapLog(string invoiceId, string taxCode, BigInteger agasTransId, string ktmResult, string ktmMessage)
        {
            throw new NotImplementedException();
        }
    }
}
