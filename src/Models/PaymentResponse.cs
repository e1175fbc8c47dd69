using System;

namespace ServerManager.Models
{
    public class PaymentResponse
    {
        public PaymentResponse(string apiname, string requestid, string responsedate, string statuscode, string note)
        {
            throw new NotImplementedException();
        }
    }
}
