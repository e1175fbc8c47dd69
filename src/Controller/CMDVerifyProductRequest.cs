/*
 * Verifies a product request received as JSON: it converts it to an AmountRequest, opens a
 * database connection, resolves product and store ids, and checks that the shift named in
 * workperiodid is open at the request date. If the shift is open, it tries up to three credit
 * checks in turn and stops at the first success: checkCreditLimit412ESC (only when a customer is
 * found for the plxid), then checkCreditLimit412, then checkCreditE422 for requests with a
 * quantity. A success stores the start time under the transaction id in
 * SocketManager.CCD_TXNID_STARTTIME, and the outcome is returned as a JObject with code "00" or
 * "02". Exceptions produce an error JObject and an entry on the error log queue, and the recordset
 * and connection are closed in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Web.UI;
using System.Numerics;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Helper;
using ServerManager.Models;
using VNPTAPI;
using VNPTAPI.Models;
namespace ServerManager.Controller
{
    public partial class CMDVerifyProductRequest
    {

        public static JObject responseVerifyProductRequest(JObject request)
        {
            // Captured before any work, so the time stored for a successful transaction is when
            // handling of the request began.
            DateTime startTime = DateTime.Now; 
            AmountRequest response = request.ToObject<AmountRequest>();
            JObject result = null;
            ADODB.Connection conn = null;
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                DBUtils.OpenDB(ref conn);
                rs.ActiveConnection = conn;
                try
                {
                    // A failed lookup or parse is ignored, so productid keeps the value that came
                    // from the request.
                    response.productid = long.Parse(VNPTAPI.Utilities.Utils.getIdByC("v_P", response.productcode, conn));
                }
                catch
                {

                }
                string errorDesc = "";
                // Defaults to failure; only the successful branches below set "00".
                string errorCode = "02";
                // Dashes become slashes before DateTimeParse reads the request date.
                string end = response.requestdate.Replace("-", "/");
                long requestdate = BOSL.localsetting.DateTimeParse(ref end);

                long storeid = 0;
                try
                {
                    // Any failure to resolve this station's POS id leaves storeid at 0.
                    storeid = long.Parse(VNPTAPI.Utilities.Utils.getIdByC("POS", SocketManager.StationCode, conn));
                }
                catch
                {
                    storeid = 0;
                }
                string timeref = "";
                timeref = response.workperiodid;
                decimal amt = 0, qtt = 0, vatValue = 0, vatProdCode = 0, vatProdPrice = 0;
                BigInteger trxid = 0;
                #region Get buyer information
                string invoicebuyertaxcode = "";
                string customertype = "";
                // Buyer tax number and type are filled only when the plxid is in the cache;
                // otherwise both stay empty strings.
                if (!string.IsNullOrEmpty(response.plxid) && SocketManager.CCD_PLXID_INFO.ContainsKey(response.plxid))
                {
                    PLXIDInfo value;
                    SocketManager.CCD_PLXID_INFO.TryGetValue(response.plxid, out value);
                    invoicebuyertaxcode = value.taxnumber;
                    customertype = value.plxidtype;
                }
                #endregion
                #region Check Opening Shift

                string wshiftref = "";
                if (!string.IsNullOrEmpty(timeref))
                {
                    // The shift reference is the part of workperiodid before the first dash, e.g.
                    // "A-B" gives "A"; with no dash the whole string is used.
                    wshiftref = timeref.Split('-')[0];
                }
                string wShiftS01 = "";
                string wShiftID = VNPTAPI.Utilities.Utils.getIdByC("WShift", wshiftref, conn);
                // When the shift is not open, the description becomes "67|" plus the text
                // WShiftIsOpening wrote into wShiftS01, and no credit check runs.
                if (!VNPTAPI.ServiceEINVVNPT.WShiftIsOpening(wShiftID, rs, requestdate, ref wShiftS01))
                {
                    errorCode = "02";
                    errorDesc = "67|" + wShiftS01;
                }
                #endregion
                else
                {
                    bool verified = false;
                    // The ESC check runs only when a customer id greater than zero is found for
                    // the plxid.
                    if (VNPTAPI.Utilities.Utils.getCustIdFromPlxIdOrTax(response.plxid, rs, false, true, false) > 0)
                    {
                        #region Lấy theo số Credit -> Số lượng theo Credit
                        verified = checkCreditLimit412ESC(requestdate, "411", "T2011", storeid, timeref, response.plxid, response.pumpid, response.productid,
                            response.productcode, ref rs, response.amount, response.quantity, ref trxid, ref amt, ref errorDesc, ref qtt,
                            ref vatProdCode, ref vatValue, ref vatProdPrice,
                            response.resulttype, response.licenseid, response.cardnumber, response.requestid,
                            response.posid, response.storecode, SocketManager.dbConfig.POSC, SocketManager.dbConfig.COMCODE, invoicebuyertaxcode, customertype, wShiftID);
                        #endregion
                    }
                    if (verified)
                    {
                        errorCode = "00";
                    }
                    else if (!errorDesc.Contains("PortalErrCode=02-002-04"))
                    {
                        // Skipped when the earlier description contains PortalErrCode=02-002-04,
                        // so that error is returned unchanged; otherwise errorDesc from the first
                        // check is passed on into this call.
                        verified = checkCreditLimit412(requestdate, "411", "T2011", storeid, timeref, response.plxid, response.pumpid, response.productid,
                            response.productcode, ref rs, response.amount, response.quantity, ref trxid, ref amt, ref errorDesc, ref qtt,
                            ref vatProdCode, ref vatValue, ref vatProdPrice,
                            response.resulttype, response.licenseid, response.cardnumber, response.requestid,
                            response.posid, response.storecode, invoicebuyertaxcode, customertype, wShiftID);
                        #region Lấy theo số lượng
                        if (verified)
                        {
                            errorCode = "00";
                        }
                        else if (response.quantity > 0)
                        {
                            // amt takes the requested quantity here and is not passed to
                            // checkCreditE422, so the response reports the quantity as its amount
                            // field.
                            amt = response.quantity;
                            if (checkCreditE422(requestdate, storeid, timeref, response.plxid, response.pumpid,
                                    response.productid, response.productcode, ref rs, response.quantity, ref trxid, ref errorDesc, ref qtt, ref vatProdCode,
                                    ref vatValue, ref vatProdPrice,
                                    response.resulttype, response.licenseid, response.cardnumber, response.requestid, response.posid, response.storecode, invoicebuyertaxcode, customertype, wShiftID))
                            {
                                // Clears descriptions left by the earlier failed checks.
                                errorDesc = "";
                                errorCode = "00";
                            }
                            else
                            {
                                errorCode = "02";
                            }
                        }
                        else
                        {
                            errorCode = "02";
                        }
                        #endregion
                    }
                }
                if (errorCode == "00")
                {
                    // Keyed by the transaction id text; an existing entry is overwritten with this
                    // request's start time.
                    SocketManager.CCD_TXNID_STARTTIME.AddOrUpdate(trxid.ToString(), (key) => startTime, (key, value) => startTime);
                }
                // The reported money amount is the request's own amount when its price equals the
                // product price from the check and the amount is positive; otherwise amt times the
                // request price. With price 20 and product price 20, an amount of 100 gives 100;
                // with product price 21 and amt 5, it gives 5 × 20 = 100. Prices and codes are
                // truncated to long, and VAT is rounded to 3 places away from zero, so 1.2345
                // becomes 1.235.
                result = JObject.FromObject(new AmounPumptRequestDTO(response.apiname, response.requestid, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), errorCode, errorDesc,
                    trxid.ToString(), amt, response.price == vatProdPrice && response.amount > 0 ? response.amount : amt * response.price, response.pumpid, (long)vatProdPrice, (long)vatProdCode,
                    Math.Round(vatValue, 3, MidpointRounding.AwayFromZero)));
            }
            catch (Exception ex)
            {
                // The description carries the full exception text, and the transaction id is left
                // empty.
                result = JObject.FromObject(new AmounPumptRequestDTOError(response.apiname, response.requestid, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "02", "Loi khi xac thuc || " + ex.ToString(), ""));
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDVerifyProductRequest", "Lỗi trong quá trình xác thực: " + ex.ToString()));
            }
            finally
            {
                // The recordset is closed only if it is still open.
                if (rs.State != ADODB.ObjectStateEnum.adStateClosed)
                {
                    rs.Close();
                }
                try
                {
                    // Failures while closing are swallowed, so the result built above is still
                    // returned.
                    DBUtils.CloseDB(ref conn);
                }
                catch { }
            }
            return result;
        }
    }
}
