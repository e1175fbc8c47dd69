// Stand-in for the outside library VNPTAPI (the back office and e-invoice service): writes the sales
// documents in egas and issues e-invoices from a numbering of its own.
using System;
using System.Collections.Generic;
using System.Text;
using VNPTAPI.Model;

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

        public static string createAllVNPT(string trType, string salesCode, List<PrEgas> products, string plxid,
            string buyerOrTaxCode, string taxCodeOrName, string address, string accountOrEmail, string stationCode, string wsId,
            ADODB.Connection conn, ref StringBuilder log, decimal txnid, long tranDate, string tranType, string s16, long n17)
        {
            throw new NotImplementedException();
        }
    }

    public class EGASTT
    {
        public EGASTT(string stationCode, string wsId, ADODB.Connection conn, long tranDate, decimal txnid)
        {
        }

        public string createEgasTransaction(string trType, int qtyType, string salesCode, List<PrEgas> products, string plxid,
            string s6, string s7, string s8, string s9, StringBuilder log, string tranType, string s12, long n13 = 0)
        {
            throw new NotImplementedException();
        }
    }
}
