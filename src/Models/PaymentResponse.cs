/*
 * Reply header whose five strings the constructor sets in argument order; unlike the read-only
 * replies, each can still be changed after construction.
 */
namespace ServerManager.Models
{
    public class PaymentResponse
    {
        public PaymentResponse(string apiname, string requestid, string responsedate, string statuscode, string note)
        {
            this.apiname = apiname;
            this.requestid = requestid;
            this.responsedate = responsedate;
            this.statuscode = statuscode;
            this.note = note;
        }

        public string apiname { get; set; }
        public string requestid { get; set; }
        public string responsedate { get; set; }
        public string statuscode { get; set; }
        public string note { get; set; }
    }
}
