// Stand-in for the outside library WebUtility (ESC, the contract portal): keeps its state in egas
// tables of its own.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace WebUtility
{
    public static class ESC
    {
        public class PProduct
        {
            public PProduct(string productCode, string productName, object quantity, object price, object amount, long quotaId, long custQuotaId)
            {
            }
        }

        public static void UpdatePortalVoucherWithAuthen(ref ADODB.Recordset rs, ref bool isError, ref string voucherAmt, ref string balance,
            int mode, string voucherId, decimal amount, BigInteger txnid, ref string xmlLog,
            string comCode, string posCode, string posId, string plxid, string licenseId, bool flag = false)
        {
            throw new NotImplementedException();
        }

        public static void PutESC(ref ADODB.Recordset rs, string posId, string comCode, ref bool isError, ref string otherInfo, ref string errorLog,
            bool priceList, string trTypeOrSerial, long voucherNo, bool flag)
        {
            throw new NotImplementedException();
        }

        public static void PutPortalWithAuthen(ref ADODB.Recordset rs, ref bool isError, ref string tranIdQlpp, ref string errorMessage,
            string contractNo, string voucherSerial, long voucherNo, BigInteger txnid, bool flag1, ref long tranDate,
            ref List<PProduct> products, ref string log, string plxid, string comCode, string posCode, string posName,
            string sysUserOrErrorCode, string licenseId, string extra, bool flag2)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The portal's available credit on a contract of a station of the company: its credit limit
        /// less the amounts posted to the portal (chxd.Portal_Posting). isError with a message when the
        /// portal knows no such contract there.
        /// </summary>
        public static void GetCreditAvailableWithAuthen(ref ADODB.Recordset rs, ref bool isError, ref decimal available, ref string errorMessage,
            string contractNo, string comCode, string posCode)
        {
            var command = new ADODB.Command { ActiveConnection = (ADODB.Connection)rs.ActiveConnection,
                CommandText = @"SELECT k.CreditLimit - COALESCE((SELECT SUM(Amount) FROM CHXD.Portal_Posting WHERE Contract = k.I), 0)
                    FROM CHXD.v_Cust2POS k INNER JOIN CHXD.POS s ON s.I = k.POS WHERE k.I = ? AND s.C = ? AND s.ComCode = ?" };
            object parameters = new object[] { long.Parse(contractNo), posCode, comCode };
            ADODB.Recordset credit = command.Execute(out _, ref parameters);
            isError = credit.EOF;
            if (isError)
                errorMessage = "Portal: không tìm thấy hợp đồng " + contractNo + " tại cửa hàng " + posCode;
            else
                available = VNPTAPI.Utilities.Utils.DecimNull(credit.Fields[0].Value);
        }
    }
}
