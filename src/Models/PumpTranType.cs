namespace ServerManager.Models
{
    public static class PumpTranType
    {
        /// <summary>
        /// Pay-after processes (fill first, pay after): "1" and "7".
        /// </summary>
        public static bool IsTTS(string pumpTranType)
        {
            return pumpTranType == "1" || pumpTranType == "7";
        }
    }
}
