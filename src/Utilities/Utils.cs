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
            throw new NotImplementedException();
        }

        public static Hashtable calculateAmountRequest(string pumpTranType, decimal amount, decimal quantity, decimal retAmt, decimal price,
            decimal returnQty, long productId, long transDate, string bankCode, string cardType, string tranType, string plxid, string posGrp)
        {
            // The largest discount per unit of the rules matching at transDate; a null rule column matches any.
            decimal discount = 0;
            ADODB.Connection conn = null;
            try
            {
                Common.Utilities.DBUtils.OpenDBAgas(ref conn);
                var command = new ADODB.Command
                {
                    ActiveConnection = conn,
                    CommandText = @"SELECT MAX(Discount) FROM DiscountRule WHERE ProductId = ? AND FromDate <= ? AND ToDate >= ?
                        AND (BankCode IS NULL OR BankCode = ?) AND (CardType IS NULL OR CardType = ?) AND (TranType IS NULL OR TranType = ?)
                        AND (PLXID IS NULL OR PLXID = ?) AND (PosGrp IS NULL OR PosGrp = ?)"
                };
                object p = new object[] { productId, transDate, transDate, bankCode, cardType, tranType, plxid, posGrp };
                ADODB.Recordset rs = command.Execute(out _, ref p);
                if (!rs.EOF && !(rs.Fields[0].Value is DBNull))
                    discount = Convert.ToDecimal(rs.Fields[0].Value);
            }
            finally
            {
                Common.Utilities.DBUtils.CloseDB(ref conn);
            }

            decimal priceKTM = price - discount;
            decimal qtyKTM = Math.Round(amount / priceKTM, 4, MidpointRounding.AwayFromZero);
            decimal amtKTM = amount;
            if (qtyKTM > returnQty)
            {
                qtyKTM = returnQty;
                amtKTM = Math.Round(returnQty * priceKTM, 0, MidpointRounding.AwayFromZero);
            }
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
            throw new NotImplementedException();
        }

        public static void UpdateVocherToPayLog(string britetorId, string voucherNo, BigInteger txnid, List<VNPTAPI.Model.PrEgas> products = null,
            long tranDate = 0, bool flag1 = false, bool flag2 = false, string sendBritetorStatus = null)
        {
            throw new NotImplementedException();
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
