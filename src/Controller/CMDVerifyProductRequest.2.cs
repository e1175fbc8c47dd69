/*
 * Decides whether a customer's contract at this station can cover a sale and, when it can, records
 * the approval. Three entry points (portal credit, station credit and quantity quota) differ only
 * in the contract query and the two mode flags they hand to approveOnContract. That routine finds
 * the contract and takes what is left, either from the portal or from the query less pending
 * PayLog rows. It prices the request from the product view, then either refuses, mostly with a
 * reason in errorDesc, or fills the ref outputs and inserts a PayLog row that later calls count as
 * pending.
 */
using System;
using System.Globalization;
using System.Numerics;
using Common.Utilities;

namespace ServerManager.Controller
{
    public partial class CMDVerifyProductRequest
    {
        /// <summary>
        /// Credit of the customer's contract at this station in an area the contract portal manages
        /// (AreaScope 1); the portal answers what is available.
        /// </summary>
        static bool checkCreditLimit412ESC(long requestDate, string trType, string salesCode, long storeId, string timeRef, string plxid,
            string pumpId, long productId, string productCode, ref ADODB.Recordset rs, decimal amount, decimal quantity,
            ref BigInteger trxId, ref decimal amt, ref string errorDesc, ref decimal qtt, ref decimal vatProdCode, ref decimal vatValue,
            ref decimal vatProdPrice, string resultType, string licenseId, string cardNumber, string requestId, string posId,
            string storeCode, string posCode, string comCode, string buyerTaxCode, string customerType, string wShiftId)
        {
            return approveOnContract(@"SELECT TOP 1 k.I, 0 LeftValue FROM CHXD.v_Cust2POS k INNER JOIN MD.CreditArea a ON a.I = k.Role
                    WHERE k.Cust = ? AND k.POS = ? AND a.AreaScope = 1 ORDER BY k.I", true, false, trType, requestDate, storeId, timeRef, plxid,
                pumpId, productId, productCode, ref rs, amount, quantity, ref trxId, ref amt, ref errorDesc, ref qtt, ref vatProdCode, ref vatValue,
                ref vatProdPrice, resultType, licenseId, cardNumber, posId, storeCode, posCode, comCode, buyerTaxCode, customerType, wShiftId);
        }

        /// <summary>
        /// Credit of the customer's contract at this station in an area the station manages itself: its
        /// limit less its documents (T2011.DispAmt) and its approved sales not yet invoiced.
        /// </summary>
        static bool checkCreditLimit412(long requestDate, string trType, string salesCode, long storeId, string timeRef, string plxid,
            string pumpId, long productId, string productCode, ref ADODB.Recordset rs, decimal amount, decimal quantity,
            ref BigInteger trxId, ref decimal amt, ref string errorDesc, ref decimal qtt, ref decimal vatProdCode, ref decimal vatValue,
            ref decimal vatProdPrice, string resultType, string licenseId, string cardNumber, string requestId, string posId,
            string storeCode, string buyerTaxCode, string customerType, string wShiftId)
        {
            // A contract whose area has scope 1 goes to the portal check; any other, including one
            // with no credit area at all through the LEFT JOIN and COALESCE, comes here. posCode
            // and comCode are passed empty because only the portal call reads them.
            return approveOnContract(@"SELECT TOP 1 k.I, k.CreditLimit - COALESCE((SELECT SUM(DispAmt) FROM CHXD.T2011 WHERE i5 = k.I), 0) LeftValue
                    FROM CHXD.v_Cust2POS k LEFT JOIN MD.CreditArea a ON a.I = k.Role
                    WHERE k.Cust = ? AND k.POS = ? AND COALESCE(a.AreaScope, 0) <> 1 ORDER BY k.I", false, false, trType, requestDate, storeId, timeRef, plxid,
                pumpId, productId, productCode, ref rs, amount, quantity, ref trxId, ref amt, ref errorDesc, ref qtt, ref vatProdCode, ref vatValue,
                ref vatProdPrice, resultType, licenseId, cardNumber, posId, storeCode, "", "", buyerTaxCode, customerType, wShiftId);
        }

        /// <summary>
        /// Quantity quota of the customer's contract at this station for this product (or for any
        /// product when P is null): QuotaQty less the quantities of its documents and of its approved
        /// sales not yet invoiced.
        /// </summary>
        static bool checkCreditE422(long requestDate, long storeId, string timeRef, string plxid, string pumpId, long productId,
            string productCode, ref ADODB.Recordset rs, decimal quantity, ref BigInteger trxId, ref string errorDesc, ref decimal qtt,
            ref decimal vatProdCode, ref decimal vatValue, ref decimal vatProdPrice, string resultType, string licenseId,
            string cardNumber, string requestId, string posId, string storeCode, string buyerTaxCode, string customerType,
            string wShiftId)
        {
            // Receives the ref amt output, so the approved quantity stays here; the caller still
            // gets trxId, qtt, the price and the VAT figures.
            decimal amt = 0;
            // Quota mode binds productId as the third ?, so a contract for this product and one
            // with P null can both match, and ORDER BY k.I takes the lowest.
            return approveOnContract(@"SELECT TOP 1 k.I, k.QuotaQty - COALESCE((SELECT SUM(i6) FROM CHXD.T2011 WHERE i5 = k.I), 0) LeftValue
                    FROM CHXD.v_Cust2POS k WHERE k.Cust = ? AND k.POS = ? AND k.QuotaQty IS NOT NULL AND (k.P = ? OR k.P IS NULL) ORDER BY k.I",
                false, true, "422", requestDate, storeId, timeRef, plxid, pumpId, productId, productCode, ref rs, 0, quantity, ref trxId, ref amt,
                ref errorDesc, ref qtt, ref vatProdCode, ref vatValue, ref vatProdPrice, resultType, licenseId, cardNumber, posId, storeCode, "", "",
                buyerTaxCode, customerType, wShiftId);
        }

        /// <summary>
        /// What the checks share. contractSql picks the customer's contract at this station (I, and
        /// LeftValue = what it has left before its pending sales); the portal answers instead for a
        /// portal-managed one. The request (the amount, or quantity times price when it is 0; the
        /// quantity for a quota) must fit in what is left. On approval: a new txnid, the reply's
        /// figures and the PayLog row the pump-complete handler reads.
        /// </summary>
        static bool approveOnContract(string contractSql, bool portal, bool quota, string trType, long requestDate, long storeId, string timeRef,
            string plxid, string pumpId, long productId, string productCode, ref ADODB.Recordset rs, decimal amount, decimal quantity,
            ref BigInteger trxId, ref decimal amt, ref string errorDesc, ref decimal qtt, ref decimal vatProdCode, ref decimal vatValue,
            ref decimal vatProdPrice, string resultType, string licenseId, string cardNumber, string posId, string storeCode, string posCode,
            string comCode, string buyerTaxCode, string customerType, string wShiftId)
        {
            // Contract and product queries run on the caller's recordset connection; PayLog reads
            // and writes use the separate connection opened below.
            ADODB.Connection conn = (ADODB.Connection)rs.ActiveConnection;
            long custId = VNPTAPI.Utilities.Utils.getCustIdFromPlxIdOrTax(plxid, rs, false, true, false);
            // Credit SQL has two placeholders (Cust, POS) and quota SQL adds P; ADODB binds them
            // in array order, so this order must follow the SQL text.
            object parameters = quota ? new object[] { custId, storeId, productId } : new object[] { custId, storeId };
            ADODB.Recordset contract = new ADODB.Command { ActiveConnection = conn, CommandText = contractSql }.Execute(out _, ref parameters);
            if (contract.EOF)
            {
                // A quota is only the last fallback: without one, the credit check's reason stands.
                if (!quota)
                    errorDesc = portal ? "PortalErrCode=02-002-01: Khách hàng " + plxid + " không có hợp đồng do Portal quản lý tại cửa hàng"
                        : "Khách hàng " + plxid + " không có hợp đồng tín dụng tại cửa hàng";
                return false;
            }
            long contractId = (long)contract.Fields["I"].Value;
            decimal left = VNPTAPI.Utilities.Utils.DecimNull(contract.Fields["LeftValue"].Value);
            ADODB.Connection connAgas = null;
            try
            {
                // Opened inside try so the finally closes it on every exit, including the refusals
                // below.
                DBUtils.OpenDBAgas(ref connAgas);
                if (portal)
                {
                    bool isError = false;
                    string message = "";
                    // Replaces left through ref with the portal's available credit for the
                    // contract id; on error the portal's message becomes the reason unchanged.
                    WebUtility.ESC.GetCreditAvailableWithAuthen(ref rs, ref isError, ref left, ref message, contractId.ToString(), comCode, posCode);
                    if (isError)
                    {
                        errorDesc = message;
                        return false;
                    }
                }
                else
                {
                    parameters = new object[] { contractId.ToString() };
                    // Pending use is summed over type-4 PayLog rows for this contract id whose
                    // EgasRef is null or -1: PAYQty for a quota, PayAmt for credit. The rows
                    // inserted below meet this filter, so each approval lowers what the next
                    // request sees while its EgasRef stays null or -1.
                    ADODB.Recordset pending = new ADODB.Command { ActiveConnection = connAgas, CommandText = "SELECT SUM(" + (quota ? "PAYQty" : "PayAmt")
                        + ") FROM PayLog WHERE var2 = ? AND PumpTranType = 4 AND (EgasRef IS NULL OR EgasRef = -1)" }.Execute(out _, ref parameters);
                    // Example: limit 10,000,000 less documents of 2,000,000 gives LeftValue
                    // 8,000,000, and pending use of 3,000,000 leaves 5,000,000.
                    left -= VNPTAPI.Utilities.Utils.DecimNull(pending.Fields[0].Value);
                }
                parameters = new object[] { productId };
                ADODB.Recordset product = new ADODB.Command { ActiveConnection = conn, CommandText = "SELECT Price, VATCode, VAT FROM CHXD.v_P WHERE I = ?" }
                    .Execute(out _, ref parameters);
                decimal price = VNPTAPI.Utilities.Utils.DecimNull(product.Fields["Price"].Value);
                // For a quota, or when amount is 0, money is quantity × price, otherwise the
                // requested amount; 20 litres at 23,450 gives 469,000.
                decimal money = quota || amount == 0 ? quantity * price : amount;
                // Credit turns money into quantity at 3 decimals: 500,000 / 23,450 = 21.3219…
                // gives 21.322. A price of 0 throws DivideByZeroException here and at qtt.
                decimal qty = quota ? quantity : Math.Round(money / price, 3, MidpointRounding.AwayFromZero);
                // A request equal to what is left passes; only a strictly greater one is refused.
                if ((quota ? qty : money) > left)
                {
                    // InvariantCulture keeps '.' as the decimal separator, and 0.### prints at
                    // most three decimals. The portal prefix appears only on credit refusals.
                    errorDesc = string.Format(CultureInfo.InvariantCulture, quota ? "Vượt định mức số lượng của hợp đồng {0}: còn lại {1:0.###}, yêu cầu {2:0.###}"
                        : (portal ? "PortalErrCode=02-002-04: " : "") + "Vượt hạn mức tín dụng của hợp đồng {0}: còn lại {1:0.###}, yêu cầu {2:0.###}",
                        contractId, left, quota ? qty : money);
                    return false;
                }
                errorDesc = "";
                trxId = ServerManager.Utilities.Utils.genTxnIdByPosId(posId, 0, 0);
                amt = qty;
                // qtt is what remains after this sale, as a quantity; for credit, left 1,000,000
                // less 500,000 at 23,450 gives 21.322.
                qtt = quota ? left - qty : Math.Round((left - money) / price, 3, MidpointRounding.AwayFromZero);
                vatProdPrice = price;
                vatProdCode = VNPTAPI.Utilities.Utils.DecimNull(product.Fields["VATCode"].Value);
                vatValue = VNPTAPI.Utilities.Utils.DecimNull(product.Fields["VAT"].Value);
                // The BigInteger id reaches decimal through its string form. var3 and CustQuotaId
                // are null for credit and hold the contract id for a quota, and PayAmt and CalAmt
                // both get money.
                parameters = new object[] { decimal.Parse(trxId.ToString()), trType, productCode, pumpId, plxid, custId, contractId.ToString(),
                    quota ? contractId.ToString() : null, quota ? (object)contractId : null, money, money, qty, price, resultType, licenseId, cardNumber,
                    posId, storeCode, timeRef, wShiftId, buyerTaxCode, customerType, requestDate };
                // PumpTranType 4 is the literal the pending query filters on, and
                // sendBRITETORStatus starts at -1; the 23 values bind in order to the ? marks.
                new ADODB.Command { ActiveConnection = connAgas, CommandText = @"INSERT INTO PayLog (TxnId, PumpTranType, TrType, ProductId, PumpId, CustCode,
                    CreditCust, var2, var3, CustQuotaId, PayAmt, CalAmt, PAYQty, PayPrice, ResultType, licenseid, CardNumber, TerminalId, MerchantId,
                    posworkperiod, WSId, TaxNumber, PLXIDType, PAYResDate, sendBRITETORStatus)
                    VALUES (?, 4, ?, ?, CAST(? AS bigint), ?, ?, ?, ?, ?, ?, ?, ?, ?, CAST(? AS int), ?, ?, ?, ?, ?, ?, ?, ?, ?, -1)" }.Execute(out _, ref parameters);
                return true;
            }
            finally
            {
                // Runs on every exit, whether approved, refused or thrown.
                DBUtils.CloseDB(ref connAgas);
            }
        }
    }
}
