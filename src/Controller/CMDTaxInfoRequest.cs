/*
 * Looks up tax details for the tax number in the incoming JSON request and returns them as JSON.
 * Any failure is turned into a "01" PaymentResponse and also queued to the shared file-log writer.
 */
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Core;
using ServerManager.Models;
using ServerManager.Utilities;
using System;

namespace ServerManager.Controller
{
    public partial class CMDTaxInfoRequest
    {
        public static JObject responseTaxInfoRequest(JObject request)
        {
            JObject jOut = new JObject();
            try
            {
                BRITETORIdRequest idRequest = request.ToObject<BRITETORIdRequest>();
                idRequest.type = "1"; // Tra cứu MST
                // A missing "taxnumber" key makes this line throw, which the outer catch answers
                // with a "N/A" request id.
                idRequest.value = request["taxnumber"].ToString();

                // The inner try exists so that failures after idRequest is built can echo its
                // apiname and requestid.
                try
                {
                    BRITETORIdResponse tax = ServerManager.Utilities.Utils.getPLXIDNew(idRequest, "gettax");
                    // Non-"00" lookup results are returned as they are, with no checks.
                    jOut = JObject.FromObject(tax);

                    if (tax.statuscode == "00")
                    {
                        // On a "00" result, incomplete data or a badly formed tax number throws,
                        // so the caller gets an error response instead of the lookup result.
                        if (!tax.isValid())
                        {
                            throw new Exception("Thông tin thuế chưa đủ (name + orgname, taxnumber, address)!");
                        }
                        if (!VNPTAPI.Utilities.Utils.CheckMST(tax.taxnumber))
                        {
                            throw new Exception(string.Format("MST {0} không đúng định dạng!", tax.taxnumber));
                        }
                    }
                }
                catch (Exception x)
                {
                    jOut = JObject.FromObject(new PaymentResponse(idRequest.apiname, idRequest.requestid, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"), "01", String.Format("Lỗi CMDTaxInfoRequest: {0}", x.ToString())));
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDTaxInfoRequest", String.Format("Lỗi trong quá trình xử lý {0}", x.ToString())));
                }
            }
            catch (Exception x)
            {
                jOut = JObject.FromObject(new PaymentResponse("egas_taxinforequest", "N/A", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff"), "01", String.Format("Lỗi CMDTaxInfoRequest: {0}", x.ToString())));
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDTaxInfoRequest", String.Format("Lỗi trong quá trình xử lý {0}", x.ToString())));
            }
            return jOut;
        }

    }
}
