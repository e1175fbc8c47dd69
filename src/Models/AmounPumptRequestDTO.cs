/*
 * Read-only success or refusal reply: the constructor stores errorCode as statuscode and errorDesc
 * as note and keeps the other arguments under lower-case names; nothing can change after
 * construction.
 */
namespace ServerManager.Models
{
    /// <summary>
    /// Reply to egas_verifyproductrequest: statuscode "00" verified, "02" refused with the reason in note.
    /// </summary>
    public class AmounPumptRequestDTO
    {
        /// <summary>
        /// Argument order matters: txnid follows errorDesc, amt comes before amount, and price and
        /// vatCode are whole numbers (long) while vat stays decimal.
        /// </summary>
        public AmounPumptRequestDTO(string apiname, string requestid, string responsedate, string errorCode, string errorDesc,
            string txnid, decimal amt, decimal amount, string pumpid, long price, long vatCode, decimal vat)
        {
            this.apiname = apiname;
            this.requestid = requestid;
            this.responsedate = responsedate;
            statuscode = errorCode;
            note = errorDesc;
            this.txnid = txnid;
            this.amt = amt;
            this.amount = amount;
            this.pumpid = pumpid;
            this.price = price;
            vatcode = vatCode;
            this.vat = vat;
        }

        public string apiname { get; }
        public string requestid { get; }
        public string responsedate { get; }
        public string statuscode { get; }
        public string note { get; }
        public string txnid { get; }
        public decimal amt { get; }
        public decimal amount { get; }
        public string pumpid { get; }
        public long price { get; }
        public long vatcode { get; }
        public decimal vat { get; }
    }
}
