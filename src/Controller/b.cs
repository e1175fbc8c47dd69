/*
 * Immutable generic record: the constructor stores seven values, each typed by its own type
 * parameter, into get-only properties, so a reply can be built with any field types and read back
 * by property name.
 */
using System;

namespace ServerManager.Controller
{
    public class b<T1, T2, T3, T4, T5, T6, T7>
    {
        public b(T1 apiname, T2 agasTransId, T3 responsedate, T4 errorCode, T5 note, T6 invoiceId, T7 errorMsg)
        {
            this.apiname = apiname;
            this.agasTransId = agasTransId;
            this.responsedate = responsedate;
            this.errorCode = errorCode;
            this.note = note;
            this.invoiceId = invoiceId;
            this.errorMsg = errorMsg;
        }

        public T1 apiname { get; }
        public T2 agasTransId { get; }
        public T3 responsedate { get; }
        public T4 errorCode { get; }
        public T5 note { get; }
        public T6 invoiceId { get; }
        public T7 errorMsg { get; }
    }
}
