// Stand-in for the outside library VNPTAPI (the back office and e-invoice service): writes the sales
// documents in egas and issues e-invoices from a numbering of its own.
using System;
using System.Collections.Generic;
using System.Text;
using VNPTAPI.Model;
using VNPTAPI.Utilities;

namespace VNPTAPI
{
    public static class ServiceEINVVNPT
    {
        /// <summary>
        /// True when the shift is open (Status 1) and requestDate lies within its FromTime and ToTime
        /// (ToTime null while it runs); else false with wShiftS01 = "code|from|to", or "" when there is
        /// no such shift.
        /// </summary>
        public static bool WShiftIsOpening(string wShiftId, ADODB.Recordset rs, long requestDate, ref string wShiftS01)
        {
            long.TryParse(wShiftId, out long id);
            var command = new ADODB.Command { ActiveConnection = (ADODB.Connection)rs.ActiveConnection, CommandText = "SELECT C, FromTime, ToTime, Status FROM CHXD.WShift WHERE I = ?" };
            object parameters = new object[] { id };
            ADODB.Recordset shift = command.Execute(out _, ref parameters);
            wShiftS01 = "";
            if (shift.EOF)
                return false;
            long from = Utilities.Utils.CLngNull(shift.Fields["FromTime"].Value);
            object to = shift.Fields["ToTime"].Value;
            if (Utilities.Utils.CIntNull(shift.Fields["Status"].Value) == 1 && from <= requestDate && (to is DBNull || requestDate <= (long)to))
                return true;
            wShiftS01 = Utilities.Utils.StrNull(shift.Fields["C"].Value) + "|" + Common.Utilities.ValidationUtil.getDateTimeString(from, "VI") + "|"
                + (to is DBNull ? "" : Common.Utilities.ValidationUtil.getDateTimeString((long)to, "VI"));
            return false;
        }

        /// <summary>
        /// The sales document (CreateDocument), then its e-invoice for the buyer's tax number (the one given, else
        /// the customer's of that plxid), numbered from the station's row of VNPT_Numbering: OK|docNo|docSerial|
        /// invPattern|invSerial|invNo|invId|buyerTaxCode|amount|message|docState; ERRH|... when the tax number fails
        /// CheckMST or the station has no numbering (the document stays); ERRC|message when no document was made.
        /// </summary>
        public static string createAllVNPT(string trType, string salesCode, List<PrEgas> products, string plxid,
            string buyerOrTaxCode, string taxCodeOrName, string address, string accountOrEmail, string stationCode, string wsId,
            ADODB.Connection conn, ref StringBuilder log, decimal txnid, long tranDate, string tranType, string s16, long n17)
        {
            string[] doc = CreateDocument(conn, trType, salesCode, products, plxid, wsId, tranDate, txnid, 1, log).Split('|');
            if (doc[0] != "OKC")
                return String.Join("|", doc);
            decimal amount = 0;
            foreach (PrEgas product in products)
                amount += product.dispamt;
            string taxCode = buyerOrTaxCode;
            if (String.IsNullOrEmpty(taxCode))
            {
                ADODB.Recordset cust = Exec(conn, "SELECT TaxCode FROM chxd.Cust WHERE PLXID = ?", plxid);
                taxCode = cust.EOF ? "" : Utils.StrNull(cust.Fields["TaxCode"].Value);
            }
            ADODB.Recordset numbering = Exec(conn, "SELECT Pattern, Serial FROM chxd.VNPT_Numbering WHERE C = ?", stationCode);
            string pattern = numbering.EOF ? "" : Utils.StrNull(numbering.Fields["Pattern"].Value);
            string serial = numbering.EOF ? "" : Utils.StrNull(numbering.Fields["Serial"].Value);
            string refused = numbering.EOF ? "Chưa có dải số hóa đơn cho " + stationCode
                : !String.IsNullOrEmpty(taxCode) && !Utils.CheckMST(taxCode) ? "Mã số thuế người mua không hợp lệ: " + taxCode : null;
            if (refused != null)
            {
                log.AppendLine("Hóa đơn: " + refused);
                return String.Join("|", "ERRH", doc[1], doc[2], pattern, serial, "", taxCode, amount, refused, doc[3]);
            }
            string invNo;
            using (var transaction = conn.npgsql.BeginTransaction())
            {
                Exec(conn, "UPDATE chxd.VNPT_Numbering SET LastNo = LastNo + 1 WHERE C = ?", stationCode);
                invNo = Exec(conn, "SELECT LastNo FROM chxd.VNPT_Numbering WHERE C = ?", stationCode).Fields[0].Value.ToString().PadLeft(7, '0');
                Exec(conn, "UPDATE chxd.T2011 SET ET = 1 WHERE B = ?", long.Parse(doc[1]));
                transaction.Commit();
            }
            log.AppendLine("Hóa đơn " + pattern + " " + serial + " " + invNo + " cho chứng từ " + doc[1]);
            return String.Join("|", "OK", doc[1], doc[2], pattern, serial, invNo, serial + invNo, taxCode, amount, "Phát hành hóa đơn thành công", "1");
        }

        /// <summary>
        /// One chxd.T2011 row per line under a new B from VNPT_Numbering (quantities and amounts times sign) and its
        /// chxd.SaleLog rows: OKC|docNo|docSerial|docState, or ERRC|message (no lines, a product not in v_P, a closed shift).
        /// </summary>
        internal static string CreateDocument(ADODB.Connection conn, string trType, string salesCode, List<PrEgas> products, string plxid,
            string wsId, long tranDate, decimal txnid, int sign, StringBuilder log)
        {
            if (products == null || products.Count == 0)
                return "ERRC|Không có dòng hàng";
            string shift = "";
            // The shift comes as its I, or as a terminal's work period (the shift's code before the first '-').
            if (!long.TryParse(wsId, out _))
                wsId = Utilities.Utils.getIdByC("WShift", (wsId ?? "").Split('-')[0], conn);
            if (!WShiftIsOpening(wsId, new ADODB.Recordset { ActiveConnection = conn }, tranDate, ref shift))
                return "ERRC|Ca làm việc không mở: " + wsId + " " + shift;
            foreach (PrEgas product in products)
                if (!long.TryParse(product.ProductId, out long productId) || Exec(conn, "SELECT I FROM chxd.v_P WHERE I = ?", productId).EOF)
                    return "ERRC|Sản phẩm không có trong danh mục: " + product.ProductId;
            long b;
            string serial;
            using (var transaction = conn.npgsql.BeginTransaction())
            {
                Exec(conn, "UPDATE chxd.VNPT_Numbering SET LastNo = LastNo + 1 WHERE C = ?", salesCode);
                b = (long)Exec(conn, "SELECT LastNo FROM chxd.VNPT_Numbering WHERE C = ?", salesCode).Fields[0].Value;
                serial = trType + "." + b.ToString("0000000");
                foreach (PrEgas p in products)
                {
                    Exec(conn, "INSERT INTO chxd.T2011 (B, D, N, T, M, ET, i5, i6, i7, i11, i12, waterid, DispAmt, u5, SysU) VALUES (?, ?, ?, ?, 2, 0, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        b, tranDate, serial, trType, long.TryParse(p.ContractNo, out long contract) ? contract : (object)null,
                        sign * (p.donGia == 0 ? 0 : Math.Round(p.dispamt / p.donGia, 3, MidpointRounding.AwayFromZero)), p.donGia, p.LicenseId, plxid,
                        long.Parse(p.ProductId), sign * p.dispamt, long.TryParse(p.QuotaId, out long quota) ? quota : (object)null, p.SysU.ToString());
                    Exec(conn, "INSERT INTO chxd.SaleLog (txnid, EgasRefID, N3) VALUES (?, ?, ?)", txnid, b, p.custQuotaId);
                }
                transaction.Commit();
            }
            log.AppendLine("Chứng từ " + salesCode + " " + serial + " (B = " + b + ", txnid " + txnid + "): " + products.Count + " dòng");
            return "OKC|" + b + "|" + serial + "|0";
        }

        internal static ADODB.Recordset Exec(ADODB.Connection conn, string sql, params object[] values)
        {
            object parameters = values;
            return new ADODB.Command { ActiveConnection = conn, CommandText = sql }.Execute(out _, ref parameters);
        }
    }

    public class EGASTT
    {
        readonly string wsId;
        readonly ADODB.Connection conn;
        readonly long tranDate;
        readonly decimal txnid;

        public EGASTT(string stationCode, string wsId, ADODB.Connection conn, long tranDate, decimal txnid)
        {
            this.wsId = wsId;
            this.conn = conn;
            this.tranDate = tranDate;
            this.txnid = txnid;
        }

        /// <summary>
        /// The document without an invoice (qtyType 3, a return: quantities and amounts negative): OKC|docNo|docSerial|docState or ERRC|message.
        /// </summary>
        public string createEgasTransaction(string trType, int qtyType, string salesCode, List<PrEgas> products, string plxid,
            string s6, string s7, string s8, string s9, StringBuilder log, string tranType, string s12, long n13 = 0)
        {
            return ServiceEINVVNPT.CreateDocument(conn, trType, salesCode, products, plxid, wsId, tranDate, txnid, qtyType == 3 ? -1 : 1, log);
        }
    }
}
