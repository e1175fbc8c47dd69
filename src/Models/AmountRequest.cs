/*
 * Carries one sale's details and turns them into two JSON messages. Fields come from property
 * setters, from the long constructor, or from both. Both builders read the same fields, truncate
 * money to whole numbers with (long) and round quantities to three decimals. The points message
 * also carries a key_id computed from a pipe-joined string of the sale, the request id, the send
 * time and a configured key.
 */
using System;
using System.Numerics;
using Newtonsoft.Json.Linq;

namespace ServerManager.Models
{
    public class AmountRequest
    {
        /// <summary>
        /// Lets Newtonsoft deserialize JSON into the class, since with a public parameterless
        /// constructor it sets the properties by name.
        /// </summary>
        public AmountRequest()
        {
        }

        /// <summary>
        /// Sets seventeen fields, while apiname, price, productid, pumpid, remainingquantity, note
        /// and the rest stay null or 0. Unless they are set afterwards, the builders send
        /// not_paid_amount 0 and voucher_Id null.
        /// </summary>
        public AmountRequest(string requestid, string requestdate, BigInteger txnid, decimal amount, string cardno, int paytype,
            string plxid, decimal remainingamount, string storecode, string transdate, string trantype, string licenseid,
            string refnumber, string cardnumber, string productcode, string productname, decimal quantity)
        {
            this.requestid = requestid;
            this.requestdate = requestdate;
            this.txnid = txnid;
            this.amount = amount;
            this.cardno = cardno;
            this.paytype = paytype;
            this.plxid = plxid;
            this.remainingamount = remainingamount;
            this.storecode = storecode;
            this.transdate = transdate;
            this.trantype = trantype;
            this.licenseid = licenseid;
            this.refnumber = refnumber;
            this.cardnumber = cardnumber;
            this.productcode = productcode;
            this.productname = productname;
            this.quantity = quantity;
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

        /// <summary>
        /// The write-log message: one entry shaped like the close-work-period handler's.
        /// </summary>
        public JObject ToJObjectSendBRITETOR()
        {
            // time_response is the local time of the call as dd-MM-yyyy HH:mm:ss, and data is an
            // array holding one entry.
            return JObject.FromObject(new
            {
                key_id = requestid,
                time_response = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                data = new[]
                {
                    new
                    {
                        // The (long) casts drop any fraction toward zero, so 469,000.6 becomes
                        // 469000, and a value beyond the long range throws OverflowException.
                        // card_prefix is "5" whenever cardnumber is not null, even when it is
                        // empty, and trans_number rounds away from zero, so 21.3215 becomes
                        // 21.322.
                        txnid,
                        amount = (long)amount,
                        service_type = 101,
                        customer_name = cardno,
                        pay_type = paytype,
                        plxid,
                        remaining_amount = (long)remainingamount,
                        shop_code = storecode,
                        created_date = transdate,
                        trans_type = trantype,
                        licenseid,
                        internal_id = refnumber,
                        orders = "",
                        shop_name = SocketManager.dbConfig.POSNAME,
                        card_prefix = cardnumber != null ? "5" : null,
                        card_serial = cardnumber,
                        product_code = productcode,
                        product_name = productname,
                        trans_number = Math.Round(quantity, 3, MidpointRounding.AwayFromZero),
                        not_paid_amount = Math.Round(remainingquantity, 3, MidpointRounding.AwayFromZero),
                        voucher_Id = note
                    }
                }
            });
        }

        /// <summary>
        /// The points message: one entry shaped like the close-work-period handler's, key_id hashed
        /// the way that handler hashes it.
        /// </summary>
        public JObject ToJObjectSendPLXPOINT()
        {
            // One timestamp serves both the key_id input and time_send, so the two match.
            string now = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            var key = SocketManager.ktmConfig.KTM_BRITETOR_SCKEY_GEN;
            // The configured key goes through BUtils.AyDeCompress before it is appended to the
            // key_id input.
            key = BosBase.BUtils.AyDeCompress(ref key);
            // Every field, the last included, is followed by '|', a null cardno is written as the
            // text null, and money is truncated to long. Example: P1, no card, txnid 77, store S1,
            // trantype 1, paytype 2, amount 500000.5 and remaining 0 give
            // "P1|null|77|S1|1|2|500000|0|".
            string hash = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|", plxid, cardno ?? "null", txnid, storecode, trantype, paytype, (long)amount, (long)remainingamount);
            return JObject.FromObject(new
            {
                key_id = ServerManager.Utilities.Utils.EncryptRSASHA(string.Format("{0}|{1}|{2}{3}", requestid, now, hash, key), ""),
                datas = new[]
                {
                    new
                    {
                        // Holds the same values as the write-log entry, with paid_time in place of
                        // created_date and without service_type and orders.
                        plxid,
                        trans_type = trantype,
                        pay_type = paytype,
                        amount = (long)amount,
                        remaining_amount = (long)remainingamount,
                        paid_time = transdate,
                        shop_code = storecode,
                        shop_name = SocketManager.dbConfig.POSNAME,
                        customer_name = cardno,
                        licenseid,
                        txnid,
                        voucher_Id = note,
                        card_prefix = cardnumber != null ? "5" : null,
                        card_serial = cardnumber,
                        product_name = productname,
                        product_code = productcode,
                        trans_number = Math.Round(quantity, 3, MidpointRounding.AwayFromZero),
                        not_paid_amount = Math.Round(remainingquantity, 3, MidpointRounding.AwayFromZero),
                        internal_id = refnumber
                    }
                },
                time_send = now,
                response_id = requestid
            });
        }
    }
}
