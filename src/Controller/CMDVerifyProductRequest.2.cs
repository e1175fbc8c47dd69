using System;
using System.Numerics;

namespace ServerManager.Controller
{
    public partial class CMDVerifyProductRequest
    {
        static bool checkCreditLimit412ESC(long requestDate, string trType, string salesCode, long storeId, string timeRef, string plxid,
            string pumpId, long productId, string productCode, ref ADODB.Recordset rs, decimal amount, decimal quantity,
            ref BigInteger trxId, ref decimal amt, ref string errorDesc, ref decimal qtt, ref decimal vatProdCode, ref decimal vatValue,
            ref decimal vatProdPrice, string resultType, string licenseId, string cardNumber, string requestId, string posId,
            string storeCode, string posCode, string comCode, string buyerTaxCode, string customerType, string wShiftId)
        {
            throw new NotImplementedException();
        }

        static bool checkCreditLimit412(long requestDate, string trType, string salesCode, long storeId, string timeRef, string plxid,
            string pumpId, long productId, string productCode, ref ADODB.Recordset rs, decimal amount, decimal quantity,
            ref BigInteger trxId, ref decimal amt, ref string errorDesc, ref decimal qtt, ref decimal vatProdCode, ref decimal vatValue,
            ref decimal vatProdPrice, string resultType, string licenseId, string cardNumber, string requestId, string posId,
            string storeCode, string buyerTaxCode, string customerType, string wShiftId)
        {
            throw new NotImplementedException();
        }

        static bool checkCreditE422(long requestDate, long storeId, string timeRef, string plxid, string pumpId, long productId,
            string productCode, ref ADODB.Recordset rs, decimal quantity, ref BigInteger trxId, ref string errorDesc, ref decimal qtt,
            ref decimal vatProdCode, ref decimal vatValue, ref decimal vatProdPrice, string resultType, string licenseId,
            string cardNumber, string requestId, string posId, string storeCode, string buyerTaxCode, string customerType,
            string wShiftId)
        {
            throw new NotImplementedException();
        }
    }
}
