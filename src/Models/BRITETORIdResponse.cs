namespace ServerManager.Models
{
    /// <summary>
    /// The loyalty server's answer to a customer search (getplx, gettax).
    /// </summary>
    public class BRITETORIdResponse
    {
        public string apiname { get; set; }
        public string requestid { get; set; }
        public string responsedate { get; set; }
        public string statuscode { get; set; }
        public string note { get; set; }
        public string plxid { get; set; }
        public string taxnumber { get; set; }
        public string name { get; set; }
        public string orgname { get; set; }
        public string address { get; set; }
        public string plxidtype { get; set; }
        public string balanceStatus { get; set; }
        public string emailAddress { get; set; }
        public string phone { get; set; }
        public string licenseid { get; set; }
        public string cardnumber { get; set; }
        public string voucherid { get; set; }

        /// <summary>
        /// Name or orgname, tax number and address are all present.
        /// </summary>
        public bool isValid()
        {
            return (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(orgname)) && !string.IsNullOrEmpty(taxnumber) && !string.IsNullOrEmpty(address);
        }
    }
}
