using System;
using System.Numerics;
using Newtonsoft.Json.Linq;

namespace ServerManager.Models
{
    public class AmountRequest
    {
        public AmountRequest()
        {
        }

        public AmountRequest(string requestid, string requestdate, BigInteger txnid, decimal amount, string cardno, int paytype,
            string plxid, decimal remainingamount, string storecode, string transdate, string trantype, string licenseid,
            string refnumber, string cardnumber, string productcode, string productname, decimal quantity)
        {
            throw new NotImplementedException();
        }

        public string apiname { get; set; }
        public string requestid { get; set; }
        public string requestdate { get; set; }
        public BigInteger txnid { get; set; }
        public decimal amount { get; set; }
        public decimal price { get; set; }
        public decimal quantity { get; set; }
        public long productid { get; set; }
        public string productcode { get; set; }
        public string productname { get; set; }
        public string plxid { get; set; }
        public string pumpid { get; set; }
        public string workperiodid { get; set; }
        public string posworkperiod { get; set; }
        public string posid { get; set; }
        public string storecode { get; set; }
        public string licenseid { get; set; }
        public string cardnumber { get; set; }
        public string cardno { get; set; }
        public string cardtype { get; set; }
        public string resulttype { get; set; }
        public string pumptrantype { get; set; }
        public string trantype { get; set; }
        public string transdate { get; set; }
        public string refnumber { get; set; }
        public string approvalcode { get; set; }
        public string invoicenumber { get; set; }
        public string manualstatus { get; set; }
        public string statuscode { get; set; }
        public string bankcode { get; set; }
        public string entrymode { get; set; }
        public int paytype { get; set; }
        public decimal remainingamount { get; set; }
        public decimal remainingquantity { get; set; }
        public decimal returnamount { get; set; }
        public decimal point { get; set; }
        public string plxsearchtype { get; set; }
        public string plxsearchvalue { get; set; }
        public string note { get; set; }
        public string PosGrp { get; set; }

        public JObject ToJObjectSendBRITETOR()
        {
            throw new NotImplementedException();
        }

        public JObject ToJObjectSendPLXPOINT()
        {
            throw new NotImplementedException();
        }
    }
}
