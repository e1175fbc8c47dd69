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
        public static bool WShiftIsOpening(string wShiftId, ADODB.Recordset rs, long requestDate, ref string wShiftS01)
        {
            throw new NotImplementedException();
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
