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
    }
}
