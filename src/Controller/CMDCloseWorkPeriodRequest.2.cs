/*
 * Keeps the JSON request and starts the voucher list empty and the update string as "", so neither
 * is null; the ID and date fields stay null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ServerManager.Controller
{
    partial class CMDCloseWorkPeriodRequest
    {
        JObject request;
        string posId;
        string workperiodId;
        string transDate;
        List<JObject> lstVoucher;
        string lstTxnUpdateVoucher;

        public CMDCloseWorkPeriodRequest(JObject request)
        {
            this.request = request;
            lstVoucher = new List<JObject>();
            lstTxnUpdateVoucher = "";
        }
    }
}
