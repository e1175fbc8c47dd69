using System;

namespace ServerManager.Controller
{
    public class c<T1, T2, T3, T4>
    {
        public c(T1 apiname, T2 responsedate, T3 errorCode, T4 errorMsg)
        {
            throw new NotImplementedException();
        }
    }
}
