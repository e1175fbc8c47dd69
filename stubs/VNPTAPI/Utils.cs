// Stand-in for the outside library VNPTAPI (VNPTAPI.Utilities.Utils): value conversions and small
// look-ups on the connection or recordset the caller hands in.
using System;

namespace VNPTAPI.Utilities
{
    public static class Utils
    {
        public static string StrNull(object value)
        {
            return value == null || value is DBNull ? "" : value.ToString();
        }

        public static decimal DecimNull(object value)
        {
            return value == null || value is DBNull || value.ToString() == "" ? 0 : Convert.ToDecimal(value);
        }

        public static long CLngNull(object value)
        {
            return value == null || value is DBNull || value.ToString() == "" ? 0 : Convert.ToInt64(value);
        }

        public static int CIntNull(object value)
        {
            return value == null || value is DBNull || value.ToString() == "" ? 0 : Convert.ToInt32(value);
        }

        public static double CDblNull(object value)
        {
            return value == null || value is DBNull || value.ToString() == "" ? 0 : Convert.ToDouble(value);
        }

        /// <summary>
        /// The I of the row of that table whose C is the code; "" when there is none.
        /// </summary>
        public static string getIdByC(string table, string code, ADODB.Connection conn)
        {
            var command = new ADODB.Command { ActiveConnection = conn, CommandText = "SELECT I FROM " + table + " WHERE C = ?" };
            object parameters = new object[] { code };
            ADODB.Recordset rs = command.Execute(out _, ref parameters);
            return rs.EOF ? "" : StrNull(rs.Fields[0].Value);
        }

        /// <summary>
        /// The I of the chxd.Cust row whose PLXID (or else TaxCode) is the value; 0 when there is none.
        /// </summary>
        public static long getCustIdFromPlxIdOrTax(string plxidOrTax, ADODB.Recordset rs, bool b1, bool b2, bool b3)
        {
            var command = new ADODB.Command { ActiveConnection = (ADODB.Connection)rs.ActiveConnection,
                CommandText = "SELECT TOP 1 I FROM CHXD.Cust WHERE PLXID = ? OR TaxCode = ? ORDER BY CASE WHEN PLXID = ? THEN 0 ELSE 1 END, I" };
            object parameters = new object[] { plxidOrTax, plxidOrTax, plxidOrTax };
            ADODB.Recordset cust = command.Execute(out _, ref parameters);
            return cust.EOF ? 0 : CLngNull(cust.Fields[0].Value);
        }

        /// <summary>
        /// The first column of the first row as text, "" when there is none.
        /// </summary>
        public static string getSQLVal(ADODB.Recordset rs, string sql)
        {
            var read = new ADODB.Recordset { ActiveConnection = rs.ActiveConnection };
            read.Open(sql);
            return read.EOF ? "" : StrNull(read.Fields[0].Value);
        }

        public static string getSQLValDefault(ADODB.Recordset rs, string sql)
        {
            return getSQLVal(rs, sql);
        }

        /// <summary>
        /// A tax number is 10 digits, or 10 digits, "-" and 3 digits (a branch).
        /// </summary>
        public static bool CheckMST(string taxNumber)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(taxNumber, "^[0-9]{10}(-[0-9]{3})?$");
        }
    }
}
