using System;

namespace ServerManager.Controller
{
    public class b<T1, T2, T3, T4, T5, T6, T7>
    {
        public b(T1 apiname, T2 agasTransId, T3 responsedate, T4 errorCode, T5 note, T6 invoiceId, T7 errorMsg)
        {
            throw new NotImplementedException();
        }
    }
}
