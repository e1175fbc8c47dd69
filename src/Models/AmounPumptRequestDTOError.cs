/*
 * Read-only error reply holding only the header fields and a transaction id. As in the success
 * reply, errorCode becomes statuscode and errorDesc becomes note, and no amounts or prices are
 * carried.
 */
namespace ServerManager.Models
{
    /// <summary>
    /// Reply to egas_verifyproductrequest when the verification failed with an exception.
    /// </summary>
    public class AmounPumptRequestDTOError
    {
        public AmounPumptRequestDTOError(string apiname, string requestid, string responsedate, string errorCode, string errorDesc, string txnid)
        {
            this.apiname = apiname;
            this.requestid = requestid;
            this.responsedate = responsedate;
            statuscode = errorCode;
            note = errorDesc;
            this.txnid = txnid;
        }

        public string apiname { get; }
        public string requestid { get; }
        public string responsedate { get; }
        public string statuscode { get; }
        public string note { get; }
        public string txnid { get; }
    }
}
