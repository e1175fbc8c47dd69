using System;

namespace ServerManager.Models
{
    public static class PumpTranType
    {
        public static bool IsTTS(string pumpTranType)
        {
            throw new NotImplementedException();
        }
    }
}
