using System;

namespace ServerManager.Models
{
    public class AmounPumptRequestDTOError
    {
        public AmounPumptRequestDTOError(string apiname, string requestid, string responsedate, string errorCode, string errorDesc, string txnid)
        {
            throw new NotImplementedException();
        }
    }
}
