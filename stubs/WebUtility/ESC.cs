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
                ProductCode = productCode;
                Quantity = quantity;
                Amount = amount;
            }

            public string ProductCode { get; }
            public object Quantity { get; }
            public object Amount { get; }
        }

        public static void UpdatePortalVoucherWithAuthen(ref ADODB.Recordset rs, ref bool isError, ref string voucherAmt, ref string balance,
            int mode, string voucherId, decimal amount, BigInteger txnid, ref string xmlLog,
            string comCode, string posCode, string posId, string plxid, string licenseId, bool flag = false)
        {
            // Mode 3 redeems the amount from the customer's voucher for the txnid (once per txnid), mode 1
            // frees the voucher without redeeming; voucherAmt and balance answer the amount and the balance.
            ADODB.Connection conn = (ADODB.Connection)rs.ActiveConnection;
            object p = new object[] { voucherId };
            ADODB.Recordset voucher = new ADODB.Command { ActiveConnection = conn, CommandText = "SELECT PLXID, Balance FROM Portal_Voucher WHERE VoucherId = ?" }.Execute(out _, ref p);
            string log;
            isError = true;
            if (voucher.EOF)
                log = "Voucher " + voucherId + " không tồn tại!";
            else if (voucher.Fields["PLXID"].Value.ToString() != plxid)
                log = "Voucher " + voucherId + " không thuộc PLXID " + plxid + "!";
            else
            {
                decimal left = Convert.ToDecimal(voucher.Fields["Balance"].Value);
                p = new object[] { (decimal)txnid };
                ADODB.Recordset redeemed = new ADODB.Command { ActiveConnection = conn, CommandText = "SELECT Amount FROM Portal_VoucherRedeem WHERE TxnId = ?" }.Execute(out _, ref p);
                isError = mode == 3 && redeemed.EOF && left < amount;
                if (mode != 3)
                {
                    amount = 0;
                    log = "Giải phóng voucher " + voucherId + "!";
                }
                else if (!redeemed.EOF)
                {
                    amount = Convert.ToDecimal(redeemed.Fields["Amount"].Value);
                    log = "Txnid " + txnid + " đã trừ voucher " + voucherId + ": " + amount;
                }
                else if (isError)
                    log = "Voucher " + voucherId + " không đủ số dư: " + left + " < " + amount;
                else
                {
                    left -= amount;
                    p = new object[] { (decimal)txnid, voucherId, amount };
                    new ADODB.Command { ActiveConnection = conn, CommandText = "INSERT INTO Portal_VoucherRedeem (TxnId, VoucherId, Amount) VALUES (?, ?, ?)" }.Execute(out _, ref p);
                    log = "Trừ voucher " + voucherId + " (txnid " + txnid + "): " + amount;
                }
                if (!isError)
                {
                    p = new object[] { left, voucherId };
                    new ADODB.Command { ActiveConnection = conn, CommandText = "UPDATE Portal_Voucher SET Balance = ?, Held = 0 WHERE VoucherId = ?" }.Execute(out _, ref p);
                    voucherAmt = amount.ToString();
                }
                balance = left.ToString();
            }
            xmlLog = "<textarea>" + log + "</textarea>";
        }

        /// <summary>
        /// Records the document B (voucherNo) as sent to the contract system, once; a B that chxd.T2011 lacks is refused.
        /// </summary>
        public static void PutESC(ref ADODB.Recordset rs, string posId, string comCode, ref bool isError, ref string otherInfo, ref string errorLog,
            bool priceList, string trTypeOrSerial, long voucherNo, bool flag)
        {
            var conn = (ADODB.Connection)rs.ActiveConnection;
            isError = VNPTAPI.ServiceEINVVNPT.Exec(conn, "SELECT B FROM chxd.T2011 WHERE B = ?", voucherNo).EOF;
            if (isError)
            {
                errorLog = "Không tìm thấy chứng từ " + voucherNo;
                return;
            }
            VNPTAPI.ServiceEINVVNPT.Exec(conn, "INSERT INTO chxd.ESC_Sent (B, POSId, ComCode, TrType) SELECT ?, ?, ?, ? WHERE NOT EXISTS (SELECT 1 FROM chxd.ESC_Sent WHERE B = ?)",
                voucherNo, posId, comCode, trTypeOrSerial, voucherNo);
        }

        /// <summary>
        /// One chxd.Portal_Posting per document (contract, B, txnid, the products' amount, plxid, station), its I as
        /// tranIdQlpp; a document posted again keeps its first posting. An unknown contract is refused.
        /// </summary>
        public static void PutPortalWithAuthen(ref ADODB.Recordset rs, ref bool isError, ref string tranIdQlpp, ref string errorMessage,
            string contractNo, string voucherSerial, long voucherNo, BigInteger txnid, bool flag1, ref long tranDate,
            ref List<PProduct> products, ref string log, string plxid, string comCode, string posCode, string posName,
            string sysUserOrErrorCode, string licenseId, string extra, bool flag2)
        {
            var conn = (ADODB.Connection)rs.ActiveConnection;
            isError = !long.TryParse(contractNo, out long contract) || VNPTAPI.ServiceEINVVNPT.Exec(conn, "SELECT I FROM chxd.v_Cust2POS WHERE I = ?", contract).EOF;
            if (isError)
            {
                errorMessage = "Hợp đồng không tồn tại: " + contractNo;
                log = "<textarea>" + errorMessage + "</textarea>";
                return;
            }
            decimal amount = 0;
            string lines = "";
            foreach (PProduct product in products)
            {
                amount += Convert.ToDecimal(product.Amount);
                lines += " " + product.ProductCode + " x " + product.Quantity + " = " + product.Amount + ";";
            }
            VNPTAPI.ServiceEINVVNPT.Exec(conn, "INSERT INTO chxd.Portal_Posting (Contract, B, TxnId, Amount, PLXID, POSC) SELECT ?, ?, ?, ?, ?, ? WHERE NOT EXISTS (SELECT 1 FROM chxd.Portal_Posting WHERE B = ?)",
                contract, voucherNo, (decimal)txnid, amount, plxid, posCode, voucherNo);
            tranIdQlpp = VNPTAPI.ServiceEINVVNPT.Exec(conn, "SELECT I FROM chxd.Portal_Posting WHERE B = ?", voucherNo).Fields[0].Value.ToString();
            log = "<textarea>Hợp đồng " + contract + ", chứng từ " + voucherSerial + " (B = " + voucherNo + "), txnid " + txnid + ", " + posCode
                + ":" + lines + " tổng " + amount + ", mã giao dịch " + tranIdQlpp + "</textarea>";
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
