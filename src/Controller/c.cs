/*
 * Immutable generic record of four reply values, each typed by its own parameter and fixed once by
 * the constructor.
 */
using System;

namespace ServerManager.Controller
{
    public class c<T1, T2, T3, T4>
    {
        public c(T1 apiname, T2 responsedate, T3 errorCode, T4 errorMsg)
        {
            this.apiname = apiname;
            this.responsedate = responsedate;
            this.errorCode = errorCode;
            this.errorMsg = errorMsg;
        }

        public T1 apiname { get; }
        public T2 responsedate { get; }
        public T3 errorCode { get; }
        public T4 errorMsg { get; }
    }
}
