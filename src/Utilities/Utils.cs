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
            throw new NotImplementedException();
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
            throw new NotImplementedException();
        }

        public static JObject createChecksumBRITETOR(JObject data)
        {
            throw new NotImplementedException();
        }

        public static void UpdateFeapLog(string invoiceId, string taxCode, BigInteger agasTransId, string ktmResult, string ktmMessage)
        {
            ADODB.Connection conn = null;
            try
            {
                Common.Utilities.DBUtils.OpenDBAgas(ref conn);
                object p = new object[] { invoiceId, taxCode, ktmResult, ktmMessage, (decimal)agasTransId };
                new ADODB.Command { ActiveConnection = conn, CommandText = "UPDATE FeapLog SET EINV = ?, TaxCode = ?, KTMResult = ?, KTMMessage = ? WHERE AgasTransId = ?" }.Execute(out _, ref p);
            }
            finally
            {
                Common.Utilities.DBUtils.CloseDB(ref conn);
            }
        }
    }
}
