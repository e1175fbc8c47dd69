using System;

namespace ServerManager.Models
{
    public class AmounPumptRequestDTO
    {
        public AmounPumptRequestDTO(string apiname, string requestid, string responsedate, string errorCode, string errorDesc,
            string txnid, decimal amt, decimal amount, string pumpid, long price, long productCode, decimal vat)
        {
            throw new NotImplementedException();
        }
    }
}
