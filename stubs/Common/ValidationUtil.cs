// Stand-in for the outside library Common (Common.Utilities.ValidationUtil): SQL literals and dates.
using System;
using System.Globalization;

namespace Common.Utilities
{
    public static class ValidationUtil
    {
        /// <summary>
        /// null for null or "", else the text as a quoted SQL literal with its quotes doubled.
        /// </summary>
        public static string valOrNull(this string value)
        {
            return string.IsNullOrEmpty(value) ? "null" : "'" + value.Replace("'", "''") + "'";
        }

        public static string valOrNull(decimal? value)
        {
            return value == null ? "null" : value.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Seconds since 1970 (local wall clock) as dd/MM/yyyy HH:mm:ss.
        /// </summary>
        public static string getDateTimeString(long dateTime, string lang)
        {
            return new DateTime(1970, 1, 1).AddSeconds(dateTime).ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
