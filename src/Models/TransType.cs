using System;

namespace ServerManager.Models
{
    public static class TransType
    {
        public static bool IsPayByPoint(string tranType)
        {
            throw new NotImplementedException();
        }
    }
}
