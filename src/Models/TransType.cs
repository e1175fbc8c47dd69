namespace ServerManager.Models
{
    public static class TransType
    {
        /// <summary>
        /// Paid with loyalty points: trantypes "9" and "19".
        /// </summary>
        public static bool IsPayByPoint(string tranType)
        {
            return tranType == "9" || tranType == "19";
        }
    }
}
