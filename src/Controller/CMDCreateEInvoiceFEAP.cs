/*
 * Handles one e-invoice request for a fuel transaction. It loads the grouped payment and pump-log
 * rows for the requested transaction id from the Agas database, checks the request's plate number
 * and amount against them, and turns each row into a PrEgas. It then looks up the buyer's tax and
 * contact details by plate in MD.FEAPCUST on a second connection and creates the invoice by one of
 * two routes, chosen by serverConfig.createTransactionYourSelf. If the payment row had a customer
 * code, the amount is also reported to the BRITETOR endpoint. The invoice id, tax code and
 * BRITETOR result are then written back through UpdateFeapLog, and a JObject response is built
 * whether the call succeeds or fails.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Common.Utilities;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Text;
using System.Numerics;
using ServerManager.Models;
using VNPTAPI.Model;
using ADODB;
using Utils = VNPTAPI.Utilities.Utils;
namespace ServerManager.Controller
{
    public partial class CMDCreateEInvoiceFEAP
    {
        /// <summary>
        /// Reads agasTransId, plateNumber, amount and apiname from the request and may overwrite
        /// its taxCode, name, address, email, buyer and britetorId with the customer record. Errors
        /// are turned into a response object and never thrown to the caller.
        /// </summary>
        public static JObject responseCreateEinvoiceFEAP(JObject request)
        {
            JObject jObject = null;
            try
            {
                // If deserialization or OpenDBAgas fails, the outer catch at the bottom builds the
                // reply. It uses a fixed api name because FEAPReq may not exist yet.
                FEAPReq FEAPReq = request.ToObject<FEAPReq>();
                Connection DBConnAgas = null;
                // This recordset stays bound to the Agas connection, which the inner finally
                // closes after the BRITETOR and update steps.
                Recordset recordSet = new Recordset();
                DBUtils.OpenDBAgas(ref DBConnAgas);
                recordSet.ActiveConnection = DBConnAgas;
                // txnid is assigned only in the block below that runs when the payment row has a
                // customer code. The BRITETOR report further down is gated on txnid > 0.
                AmountRequest amountRequest = new AmountRequest();
                try
                {
                    List<PrEgas> prs = new List<PrEgas>();
                    String plxid = "";
                    Int64 transDate = 0;
                    String agasTransId = "";
                    String useSysNo = "";
                    String timeTran = "";
                    String payType = "";
                    // errorCode starts as "00" and ktmResult as "-1". If no BRITETOR status is
                    // parsed, "-1" is the value passed to UpdateFeapLog. idNumber and idType go
                    // unchanged into both invoice-creation calls.
                    String errorMsg = "", errorCode = "00", idNumber = "T2011", idType = "416", plateNumber = "", taxCode = "", note = "", invoiceId = "", errorResult = "", errorNote = "", ktmResult = "-1", ktmMesg = "";
                    // Sums Amount over FeapLog rows of this transaction that have no EINV yet,
                    // joined to the UnitLog entry with Flag = 1. The constant and null columns let
                    // the mapping loop read one fixed set of field names. A transaction already
                    // invoiced returns no rows and ends in the "no data" exception.
                    String query = string.Format(@"
                        SELECT P.I prdId, Uni.ProductCode prdC, P.N prdN, null posId, Uni.WsCode wshiftId, Fe.Price PayPrice, Uni.SalePrice, sum(Fe.Amount) amount, Fe.PayHash CardHolderName, 
                        Min(Fe.AyDate) PayResDate, 34 T, 0 cmdAmt, 0 cmdQty, 0 cmdTime, Uni.Amount retAmt, Uni.Volume retQty, 34 PumpTranType, Fe.Etag PAYRefNo, Fe.BritetorId CustCode, 
                        Fe.PlateNumber licenseid, 0 Point, 0 RemainingAmount, Fe.autopaytransid PAYRequestId, Min(Fe.AyDate) PAYReqDate, sum(Fe.Amount) CalAmt, Fe.sendBRITETORStatus, 
                        null AprovalCode, '00' PAYState, null PAYInfo, Fe.BankCode, Fe.PartnerCode EntryMode, null posworkperiod, null invoicenumber, null VoucherState, null VoucherPoint, 
                        null VoucherID, null MerchantId, null TerminalId, 1 PayType, null CardNumber, Uni.AYDate, COALESCE(Uni.StartTime, Uni.AyDate) StartTime, COALESCE(Uni.WsCode, '') WsCode, 
                        Uni.PumpIdEgas2, Uni.I LogId, null ManualStatus, null PLXIDType, null TaxNumber, null ClientId
                            FROM  FeapLog Fe 
                            Inner Join UnitLog Uni On Uni.I = Fe.agastransid And Uni.Flag = 1
                            Left Join P On P.C = Uni.ProductCode
                            Where Fe.agastransid =  {0} and Fe.EINV is null
	                        GROUP BY P.I, Uni.ProductCode, P.N, Uni.WsCode, Fe.Price, Uni.SalePrice, Fe.PayHash, Uni.Amount, Uni.Volume, Fe.Etag, Fe.BritetorId, Fe.PlateNumber, Fe.autopaytransid, 
	                        Fe.sendBRITETORStatus, Fe.BankCode, Fe.PartnerCode, Fe.PayType, Uni.AYDate, COALESCE(Uni.StartTime, Uni.AyDate), COALESCE(Uni.WsCode, ''), Uni.PumpIdEgas2, Uni.I", FEAPReq.agasTransId);
                    recordSet.Open(query);
                    // The header values (shift, start time, reference, customer code, plate) and
                    // the checks below use the first row only.
                    if (!recordSet.EOF)
                    {
                        if (recordSet.Fields["wshiftId"].Value.ToString() != "") useSysNo = recordSet.Fields["wshiftId"].Value.ToString();
                        // StartTime is COALESCE(StartTime, AyDate), so it is DBNull only when both
                        // are null; the value is parsed as a numeric timestamp.
                        transDate = recordSet.Fields["StartTime"].Value is DBNull ? 0 : Int64.Parse(recordSet.Fields["StartTime"].Value.ToString());
                        if (recordSet.Fields["PAYRefNo"].Value.ToString() != "") agasTransId = recordSet.Fields["PAYRefNo"].Value.ToString();
                        if (recordSet.Fields["CustCode"].Value != DBNull.Value) plxid = recordSet.Fields["CustCode"].Value.ToString();
                        if (recordSet.Fields["licenseid"].Value != DBNull.Value) plateNumber = recordSet.Fields["licenseid"].Value.ToString();
                        // The date string is formatted in the "VI" style, with every "/" replaced
                        // by "-". It becomes transdate in the BRITETOR payload.
                        timeTran = ValidationUtil.getDateTimeString(transDate, "VI").Replace("/", "-");
                        // The request must carry a plate even when the payment row has one,
                        // because the comparison below needs both.
                        if (String.IsNullOrEmpty(FEAPReq.plateNumber)) throw new Exception("Biển số xe là bắt buộc!");
                        // Spaces, commas and hyphens are removed and case is ignored. For example,
                        // "30a-12345" and "30A 12345" both become "30A12345" and match.
                        if (Regex.Replace(plateNumber, @"[ ,\-]", "").ToUpper() != (Regex.Replace(FEAPReq.plateNumber, @"[ ,\-]", "").ToUpper()))
                            throw new Exception("Dữ liệu biển số xe không khớp thanh toán!");
                        // The requested amount must equal the summed payment amount exactly as a
                        // decimal; a null sum counts as 0.
                        if (FEAPReq.amount != (recordSet.Fields["amount"].Value is DBNull ? 0 : Decimal.Parse(recordSet.Fields["amount"].Value.ToString())))
                            throw new Exception("Số tiền viết hoá đơn không khớp thanh toán!");
                        // The BRITETOR report is prepared only when the payment row has a customer
                        // code.
                        if (!String.IsNullOrEmpty(plxid))
                        {
                            amountRequest = new AmountRequest()
                            {
                                txnid = FEAPReq.agasTransId,
                                amount = FEAPReq.amount,
                                cardno = Utils.StrNull(recordSet.Fields["CardHolderName"].Value),
                                paytype = 1,
                                plxid = plxid,
                                remainingamount = 0,
                                transdate = timeTran,
                                trantype = Utils.StrNull(recordSet.Fields["T"].Value),
                                licenseid = plateNumber,
                                refnumber = agasTransId,
                                productcode = Utils.StrNull(recordSet.Fields["prdC"].Value),
                                productname = Utils.StrNull(recordSet.Fields["prdN"].Value),
                                quantity = Math.Round(Utils.DecimNull(recordSet.Fields["retQty"].Value), 3, MidpointRounding.AwayFromZero)
                            };
                        }
                        // The loop starts again at the first row, which the header code already
                        // read, so every grouped row, including the first, becomes one PrEgas.
                        while (!recordSet.EOF)
                        {
                            String prdID = Utils.StrNull(recordSet.Fields["prdId"].Value);
                            Decimal prdPrice = recordSet.Fields["PayPrice"].Value is DBNull ? 0 : Decimal.Parse(recordSet.Fields["PayPrice"].Value.ToString());
                            // The quantity argument is filled from the summed payment amount, not
                            // from the volume column.
                            Decimal quantity = recordSet.Fields["amount"].Value is DBNull ? 0 : Decimal.Parse(recordSet.Fields["amount"].Value.ToString());
                            String cardName = recordSet.Fields["CardHolderName"].Value is DBNull ? "" : recordSet.Fields["CardHolderName"].Value.ToString();
                            // payType is overwritten on each row, so the last row's T value is
                            // what the invoice calls receive.
                            payType = recordSet.Fields["T"].Value is DBNull ? "" : recordSet.Fields["T"].Value.ToString();
                            PrEgas prEgas = new PrEgas(prdID, prdPrice, quantity, cardName, payType, "", plateNumber);
                            prEgas.LogID = Utils.StrNull(recordSet.Fields["LogId"].Value);
                            prEgas.SalePrice = Utils.DecimNull(recordSet.Fields["SalePrice"].Value);
                            prEgas.RetTime =  Utils.CLngNull(recordSet.Fields["AYDate"].Value);
                            prEgas.CmdAmt =  Utils.DecimNull(recordSet.Fields["cmdAmt"].Value);
                            prEgas.CmdQty =  Utils.DecimNull(recordSet.Fields["cmdQty"].Value);
                            prEgas.CmdTime = Utils.CLngNull(recordSet.Fields["cmdTime"].Value);
                            prEgas.RetAmt =  Utils.DecimNull(recordSet.Fields["retAmt"].Value);
                            prEgas.RetQty =  Utils.DecimNull(recordSet.Fields["retQty"].Value);
                            prEgas.LogTime = Utils.CLngNull(recordSet.Fields["AYDate"].Value);
                            prEgas.StartTime = Utils.CLngNull(recordSet.Fields["StartTime"].Value);
                            prEgas.EndTime =  Utils.CLngNull(recordSet.Fields["AYDate"].Value);
                            prEgas.LogType = 0;
                            prEgas.PumpTranType = Utils.CLngNull(recordSet.Fields["PumpTranType"].Value);
                            // MerchantId, TerminalId, AprovalCode, PAYInfo, CardNumber,
                            // posworkperiod, invoicenumber, the voucher columns, ManualStatus and
                            // ClientId are selected as null constants. These properties therefore
                            // get whatever the Utils converters return for null.
                            prEgas.MerchantID =  Utils.StrNull(recordSet.Fields["MerchantId"].Value);
                            prEgas.TerminalID =  Utils.StrNull(recordSet.Fields["TerminalId"].Value);
                            prEgas.PayReqID =  Utils.StrNull(recordSet.Fields["PAYRequestId"].Value);
                            prEgas.PayResTime =  Utils.CLngNull(recordSet.Fields["PayResDate"].Value);
                            prEgas.PayRefNo =  Utils.StrNull(recordSet.Fields["PAYRefNo"].Value);
                            prEgas.SendBRITETORAmt = Utils.DecimNull(recordSet.Fields["amount"].Value);
                            prEgas.PayMethod =  Utils.CLngNull(recordSet.Fields["T"].Value);
                            prEgas.CustCardNo = Utils.StrNull(recordSet.Fields["CardHolderName"].Value);
                            prEgas.AprovalCode =  Utils.StrNull(recordSet.Fields["AprovalCode"].Value);
                            prEgas.PayState =  Utils.StrNull(recordSet.Fields["PAYState"].Value);
                            prEgas.PayInfo =  Utils.StrNull(recordSet.Fields["PAYInfo"].Value);
                            prEgas.BankCode =  Utils.StrNull(recordSet.Fields["BankCode"].Value);
                            prEgas.RemainingAmt =  Utils.DecimNull(recordSet.Fields["RemainingAmount"].Value);
                            prEgas.PayType =  Utils.CLngNull(recordSet.Fields["PayType"].Value);
                            prEgas.CustCardHash =  Utils.StrNull(recordSet.Fields["CardNumber"].Value);
                            prEgas.PosEntryMode =  Utils.StrNull(recordSet.Fields["EntryMode"].Value);
                            prEgas.PosWorkPeriod =  Utils.StrNull(recordSet.Fields["posworkperiod"].Value);
                            prEgas.InvNo =  Utils.StrNull(recordSet.Fields["invoicenumber"].Value);
                            prEgas.SendBritetorStatus =  Utils.CLngNull(recordSet.Fields["sendBRITETORStatus"].Value);
                            prEgas.VoucherState =  Utils.CLngNull(recordSet.Fields["VoucherState"].Value);
                            prEgas.VoucherPoint =  Utils.DecimNull(recordSet.Fields["VoucherPoint"].Value);
                            prEgas.VoucherID =  Utils.CLngNull(recordSet.Fields["VoucherID"].Value);
                            prEgas.PumpId =  Utils.CLngNull(recordSet.Fields["PumpIdEgas2"].Value);
                            prEgas.ManualStatus =  Utils.StrNull(recordSet.Fields["ManualStatus"].Value);
                            prEgas.TimeTran =  Utils.CIntNull(recordSet.Fields["ClientId"].Value);
                            prs.Add(prEgas);
                            recordSet.MoveNext();
                        }
                    }
                    // The Agas recordset is closed before the second database is opened. The Agas
                    // connection itself stays open until the finally block.
                    if (recordSet.State != (int)ObjectStateEnum.adStateClosed) recordSet.Close();
                    // With no rows, the exception in the else branch goes to the catch near the
                    // end. The response then carries code "01", and UpdateFeapLog is not reached.
                    if (prs.Count > 0)
                    {
                        Connection DBConn = null;
                        Recordset recordSet1 = new Recordset();
                        DBUtils.OpenDB(ref DBConn);
                        recordSet1.ActiveConnection = DBConn;
                        // Writes a lookup query to the console for diagnostics. The query actually
                        // run below selects named columns, and only its first row is read.
                        Console.WriteLine(string.Format("SELECT Top 1 * FROM [MD].[FEAPCUST] where CHARINDEX(',{0},', ',' +  REPLACE(REPLACE(BSX, ' ', ''), '-', '') + ',') > 0", Regex.Replace(plateNumber, @"[ ,\-]", "")));
                        try
                        {
                            // BSX holds comma-separated plates, so both sides are wrapped in
                            // commas and stripped of spaces and hyphens. Plate "30A12345" then
                            // matches BSX "29B111, 30A-12345" as ",30A12345," but not a longer
                            // plate that contains it. If Open fails, the connection is closed and
                            // the error is rethrown to the outer handler.
                            recordSet1.Open(string.Format("SELECT MST, NAME, ADDRESS, EMAIL, BSX, BUYER, PLXID FROM [MD].[FEAPCUST] where CHARINDEX(',{0},', ',' +  REPLACE(REPLACE(BSX, ' ', ''), '-', '') + ',') > 0", Regex.Replace(plateNumber, @"[ ,\-]", "").Replace("'", "''")));
                        }
                        catch
                        {
                            DBUtils.CloseDB(ref DBConn);
                            throw;
                        }
                        // The first matching customer supplies the buyer fields, which replace
                        // whatever the request sent.
                        if (!recordSet1.EOF)
                        {
                            FEAPReq.taxCode = Utils.StrNull(recordSet1.Fields["MST"].Value);
                            FEAPReq.name = Utils.StrNull(recordSet1.Fields["NAME"].Value);
                            FEAPReq.address = Utils.StrNull(recordSet1.Fields["ADDRESS"].Value);
                            FEAPReq.email = Utils.StrNull(recordSet1.Fields["EMAIL"].Value);
                            FEAPReq.buyer = Utils.StrNull(recordSet1.Fields["BUYER"].Value);
                            // PLXID from the customer table replaces the request's britetorId only
                            // when it is non-empty; otherwise the value from the request stays.
                            if (!String.IsNullOrEmpty(Utils.StrNull(recordSet1.Fields["PLXID"].Value))) FEAPReq.britetorId = Utils.StrNull(recordSet1.Fields["PLXID"].Value);
                        } else
                        {
                            // When there is no customer record, both objects are closed before
                            // throwing. The outer handler then returns code "01" with no invoice
                            // created and no FeapLog update.
                            recordSet1.Close();
                            DBUtils.CloseDB(ref DBConn);
                            throw new Exception("Thông tin khách FEAP không tồn tại (MD.FEAPCUST)!");
                        }
                        recordSet1.Close();
                        try
                        {
                            if (prs.Count > 0)
                            {
                                StringBuilder errorMsg1 = new StringBuilder();
                                String result = "";
                                // The direct route receives the open DBConn, the station code,
                                // FEAPReq.britetorId and the transaction id parsed as a decimal.
                                // The other route receives the plxid read from the payment row.
                                // Both report details through errorMsg1.
                                if (SocketManager.serverConfig.createTransactionYourSelf){
                                    result = VNPTAPI.ServiceEINVVNPT.createAllVNPT(idType, idNumber, prs, FEAPReq.britetorId, FEAPReq.taxCode, FEAPReq.name, FEAPReq.address, FEAPReq.email, SocketManager.StationCode, useSysNo, DBConn, ref errorMsg1, Decimal.Parse(FEAPReq.agasTransId.ToString()), transDate, payType, "2", 0);
                                    errorMsg = errorMsg1.ToString();
                                } else
                                {   
                                    result = ServerManager.Utilities.Utils.CallEgasCreateTransaction(true, useSysNo, transDate, FEAPReq.agasTransId, idType, 1, prs, plxid, FEAPReq.taxCode, FEAPReq.name, FEAPReq.address, FEAPReq.email, payType, ref errorMsg1);
                                    errorMsg = errorMsg1.ToString();
                                }
                                // The result is a pipe-delimited string whose first field is the
                                // status. For "OK", the tax code is at 1, the invoice id at 6 and
                                // the note at 9. For "ERRH", the invoice id and note sit one
                                // position earlier and the call is still answered with "00". A
                                // shorter string throws here and is handled by the catch below.
                                string[] detailres = result.Split('|');
                                if (detailres[0] == "OK")
                                {
                                    taxCode = detailres[1];
                                    note = detailres[9];
                                    invoiceId = detailres[6];
                                    errorCode = "00";
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice: ", "Tạo thành công 416 và EINV" + errorMsg));
                                }
                                else if (detailres[0] == "ERRH")
                                {
                                    note = detailres[8];
                                    invoiceId = detailres[5];
                                    taxCode = detailres[1];
                                    errorCode = "00";
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice: ", "Tạo thành công 416" + errorMsg));
                                }
                                else if (detailres[0] == "ERRC")
                                {
                                    // "ERRC" and any other status set invoiceId to "N/A" and
                                    // errorCode to "01", and fill errorResult. The throw after the
                                    // branches then turns errorResult into the response's error
                                    // message.
                                    taxCode = "";
                                    invoiceId = "N/A";
                                    errorCode = "01";
                                    errorResult += errorCode + "|" + "Lỗi tạo chứng từ 416: " + result + "";
                                    errorNote += errorMsg;
                                }
                                else
                                {
                                    taxCode = "";
                                    invoiceId = "N/A";
                                    errorCode = "01";
                                    errorResult += errorCode + "|" + "Lỗi khác (416): " + result + "";
                                    errorNote += errorMsg;
                                }
                            }
                            if(!String.IsNullOrEmpty(errorResult)) throw new Exception(errorResult);
                            // On success the reply carries the api name, the transaction id, the
                            // current time, errorCode, note, invoice id and an empty error field.
                            jObject = JObject.FromObject(new b<String, BigInteger, String, String, String, String, String>(FEAPReq.apiname, FEAPReq.agasTransId, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), errorCode, note, invoiceId, ""));
                        }
                        catch (Exception ex)
                        {
                            // The reply keeps the code, note and invoice id set before the
                            // failure. Execution then continues to the BRITETOR report and
                            // UpdateFeapLog, so "N/A" and an empty tax code are still recorded.
                            jObject = JObject.FromObject(new b<String, BigInteger, String, String, String, String, String>(FEAPReq.apiname, FEAPReq.agasTransId, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), errorCode, note, invoiceId, ex.Message));
                            SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDCreateInvoice", "Create unsuccess: " + ex.ToString() + errorNote));
                        }
                        finally {
                            // DBConn is closed whatever the invoice outcome; recordSet1 was
                            // already closed above.
                            DBUtils.CloseDB(ref DBConn);
                        }
                    }
                    else
                        throw new Exception("Không lấy được/ không có dữ liệu viết hóa đơn/ hoặc log bơm không hợp lệ!");
                    // This runs after the invoice step regardless of whether the invoice
                    // succeeded, as long as the header block set txnid.
                    if(amountRequest.txnid > 0){
                        try
                        {
                            String tokenBRITETOR = "";
                            String urlBRITETOR = ""; 
                            String strParas = "";
                            String responseBRITETOR = "";
                            String errorBRITETOR = "";
                            // The timeout falls back to 3000 when the configured value is 0.
                            int timeOut = (SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT == 0 ? 3000 : SocketManager.ktmConfig.KTM_BRITETOR_TIMEOUT);
                            // A token is requested only when both the token URL and the account
                            // are configured. Otherwise the write-log call is sent with an empty
                            // token.
                            if (!String.IsNullOrEmpty(SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN) && SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT != null)
                            {
                                urlBRITETOR = SocketManager.ktmConfig.KTM_BRITETOR_URL_GET_TOKEN;
                                SocketManager.threadWriteToFile.Enqueue(new EventLog("FEAP call BRITETOR Authen " + urlBRITETOR, "***"));
                                responseBRITETOR = AjaxCall.webRequest(urlBRITETOR, JsonConvert.SerializeObject(SocketManager.ktmConfig.KTM_BRITETOR_ACCOUNT), "", "POST", "application/json", timeOut, ref errorBRITETOR);
                                SocketManager.threadWriteToFile.Enqueue(new EventLog("Response FEAP BRITETOR Authen result: " + urlBRITETOR, responseBRITETOR));
                                if (errorBRITETOR == "")
                                {
                                    try
                                    {
                                        // If the token cannot be read from data.accessToken, the
                                        // empty token is kept and the write-log call still goes
                                        // out.
                                        tokenBRITETOR = JObject.Parse(responseBRITETOR)["data"].SelectToken("accessToken").ToString();
                                    }
                                    catch { }
                                }
                                else
                                {
                                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("Response BRITETOR Authen szErrMsg: " + urlBRITETOR, "API response error: " + errorBRITETOR));
                                    // The error text is cleared so that the check after the
                                    // write-log call reflects only that call, not the failed
                                    // authentication.
                                    errorBRITETOR = "";
                                }
                            }

                            urlBRITETOR = SocketManager.ktmConfig.KTM_BRITETOR_URL_WRITELOG;
                            // The payload is the AmountRequest converted for BRITETOR and passed
                            // through createChecksumBRITETOR before serialization.
                            strParas = JsonConvert.SerializeObject(ServerManager.Utilities.Utils.createChecksumBRITETOR(amountRequest.ToJObjectSendBRITETOR()));
                            SocketManager.threadWriteToFile.Enqueue(new EventLog("FEAP SendLogToBRITETOR " + urlBRITETOR, strParas));
                            responseBRITETOR = AjaxCall.webRequest(urlBRITETOR, strParas, tokenBRITETOR, "POST", "application/json", timeOut, ref errorBRITETOR);
                            SocketManager.threadWriteToFile.Enqueue(new EventLog("Response SendLogToBRITETOR result: " + urlBRITETOR, responseBRITETOR));
                            if (errorBRITETOR == "")
                            {
                                try
                                {
                                    // data is read as an array. Entries with an empty or "0" txnId
                                    // are skipped. Status "1" sets ktmResult to "1", and "-2" or
                                    // "-4" store the status plus a reason cut to 250 characters.
                                    // Later entries overwrite earlier ones: statuses [1, -2] end
                                    // as "-2" with that entry's reason. Other statuses leave
                                    // ktmResult as it was.
                                    foreach (JObject obj in JsonConvert.DeserializeObject<List<JObject>>(JObject.Parse(responseBRITETOR)["data"].ToString()))
                                    {
                                        if (!String.IsNullOrEmpty(obj["txnId"].ToString()) && obj["txnId"].ToString() != "0")
                                        {
                                            switch (obj["status"].ToString())
                                            {
                                                case "1":
                                                    {
                                                        ktmResult = "1";
                                                        break;
                                                    }
                                                case "-2":
                                                case "-4":
                                                    {
                                                        ktmResult = obj["status"].ToString();
                                                        if (obj.ContainsKey("reason")) ktmMesg = (obj["reason"].ToString().Length > 250 ? obj["reason"].ToString().Substring(0, 250) : obj["reason"].ToString());
                                                        break;
                                                    }
                                            }
                                        }
                                    }
                                    
                                }
                                catch (Exception exx)
                                {
                                    // A response that cannot be parsed is only logged; ktmResult
                                    // keeps any value already set.
                                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("SendLogToBRITETOR", "Lỗi trong quá trình xử lý dữ liệu trả về! " + exx.ToString()));
                                }
                            }
                            else
                            {
                                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("SendLogToBRITETOR", "API response error: " + errorBRITETOR));
                            }
                        }
                        catch
                        {
                           
                        }
                    }
                    try
                    {
                        // Writes the invoice id, tax code and BRITETOR result back to the payment
                        // log for this transaction. Any failure here is ignored, so the response
                        // built above is returned unchanged.
                        ServerManager.Utilities.Utils.UpdateFeapLog(invoiceId, taxCode, FEAPReq.agasTransId, ktmResult, ktmMesg);
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception ex)
                {
                    // Validation failures, a missing data row or a missing customer reach this
                    // point. They are answered with code "01" and an empty note and invoice id.
                    jObject = JObject.FromObject(new b<String, BigInteger, String, String, String, String, String>(FEAPReq.apiname, FEAPReq.agasTransId, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "01", "", "", ex.Message));
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCreateInvoice", ex.ToString()));
                }
                finally
                {
                    // The Agas connection is closed only after the BRITETOR report and the log
                    // update, or after any failure in between.
                    DBUtils.CloseDB(ref DBConnAgas);
                }

            }
            catch (Exception ex)
            {
                // This reply uses a different shape from the others, because a failed conversion
                // leaves no request fields to echo back.
                jObject = JObject.FromObject(new c<String, String, String, String>("egas_createinvoice", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), "01", "UNSUCCESS| Error JObject to AmountRequest or OpenDBAgas! " + ex.ToString()));
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDCreateInvoice", "Error JObject to AmountRequest or OpenDBAgas " + ex.ToString()));
            }
            return jObject;
        }
    }
}
