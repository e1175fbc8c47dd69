// Stand-in for the outside library BOSL (localsetting): dates as seconds since 1970-01-01 00:00:00
// of the local wall clock, and their Vietnamese text forms.
using System;
using System.Globalization;
using Common.Utilities;

namespace BOSL
{
    public static class localsetting
    {
        static readonly DateTime epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// The egas database's CURRENT_TIMESTAMP, in seconds.
        /// </summary>
        public static long SQLgetDate()
        {
            ADODB.Connection conn = null;
            try
            {
                DBUtils.OpenDB(ref conn);
                var rs = new ADODB.Recordset { ActiveConnection = conn };
                rs.Open("SELECT CURRENT_TIMESTAMP");
                return Seconds(((DateTime)rs.Fields[0].Value).ToLocalTime());
            }
            finally
            {
                DBUtils.CloseDB(ref conn);
            }
        }

        public static string DateStrVN(long date)
        {
            return epoch.AddSeconds(date).ToString("d/M/yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "d/M/yyyy" to the seconds of that day's midnight.
        /// </summary>
        public static long DateParse(ref string date)
        {
            return Seconds(DateTime.ParseExact(date, "d/M/yyyy", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// "dd/MM/yyyy HH:mm:ss" to seconds.
        /// </summary>
        public static long DateTimeParse(ref string dateTime)
        {
            return Seconds(DateTime.ParseExact(dateTime, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
        }

        static long Seconds(DateTime dateTime)
        {
            return (long)(dateTime - epoch).TotalSeconds;
        }
    }
}

namespace BosBase
{
    // Stand-in for the outside library BosBase. The program hides a stored key behind AyDeCompress;
    // the stand-in hands the value back unchanged and decodes nothing.
    public static class BUtils
    {
        public static string AyDeCompress(ref string value)
        {
            return value;
        }
    }
}
