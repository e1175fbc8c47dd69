/*
 * Handles a pump-complete request by converting the incoming JSON into an AmountRequest, opening a
 * database connection and building a JSON reply whose content depends on pumptrantype. For type
 * "2" it reads the joined pump and payment rows for the txnid and derives the amounts through
 * Utils.calculateAmountRequestHasDiscount. For types "3" and "4" it records how long the txnid
 * ran, gathers invoice lines from getListPrEgasToCreateVoucher and creates an invoice through one
 * of two services. It then pushes that invoice onward when the contract's area scope is "1" and
 * starts background threads that send the pump log and an e-receipt. Exceptions from the body
 * become JSON replies, and the static SocketManager dictionaries and log queue are the state
 * shared with the rest of the program.
 */
using ADODB;
using BOSL;
using Common;
using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using WebUtility;
using System.Threading;
namespace ServerManager.Controller
{
    /// <summary>
    /// GUI egas_pumpcompleterequest
    /// </summary>
    public partial class CMDPumpCompleteRequest
    {
        //nhận request pumpcompleterequest khi hoàn tất bơm
        public static JObject responsePumpCompleteRequest(JObject request, bool sendEReceiptNow = true)
        {
            // Stays null when pumptrantype is anything other than "2", "3" or "4" (null included),
            // so the caller receives null in that case.
            JObject result = null;
            try
            {
                // If this conversion throws, no request fields are known yet, so the outer catch
                // answers with a fixed apiname and requestid.
                AmountRequest amountRequestInfo = request.ToObject<AmountRequest>();
                Connection cnn = null;
                Recordset rs = new Recordset();
                // The first connection is opened before the inner try, so a failure here goes
                // straight to the outer catch and the inner finally never runs.
                DBUtils.OpenDBAgas(ref cnn);
                rs.ActiveConnection = cnn;
                // Declared out here so the inner finally can still close the second connection
                // when something throws after it was opened.
                Connection cnnTTDL = null;
                Recordset rsTTDL = null;
                // Holds the elapsed seconds since the txnid's recorded start; 0 means no start
                // time was found.
                long timeCCDStart = 0;
                try
                {
                    {
                        if (amountRequestInfo.pumptrantype != "" && amountRequestInfo.pumptrantype == "2")
                        {
                            // The product code comes from PayLog when it is not null and from
                            // PumpLOG otherwise, and the left join means the product name may be
                            // null while the row still exists.
                            string sSQL = "Select PayAmt, PayPrice, T, cmdAmt, cmdQty, retAmt, retQty, SalePrice, CardHolderName, PayType, CustCode, RemainingAmount, "
                              + " MerchantId, PAYResDate, licenseid, PAYRefNo, CardNumber, COALESCE(PayLog.ProductId, PumpLOG.ProductI) prdC, P.N prdN "
                              + " From PumpLOG inner join PayLog on pumpLog.I = PayLog.TxnId "
                              + " Left join P On P.C = COALESCE(PayLog.ProductId, PumpLOG.ProductI) "
                              + " Where TxnID = " + amountRequestInfo.txnid.ToString();
                            rs.Open(sSQL);
                            // EOF means no PumpLOG row is joined to a PayLog row for this txnid,
                            // which is answered with resulttype "01" and zero amounts.
                            if (!rs.EOF)
                            {
                                // Each column goes through ToString and then decimal.Parse, so a
                                // NULL column yields an empty string, Parse throws, and the inner
                                // catch answers with "02".
                                Hashtable discountResult = Utils.calculateAmountRequestHasDiscount(amountRequestInfo.pumptrantype, decimal.Parse(rs.Fields["PayAmt"].Value.ToString()), 0,
                                    decimal.Parse(rs.Fields["cmdAmt"].Value.ToString()), decimal.Parse(rs.Fields["retAmt"].Value.ToString()), decimal.Parse(rs.Fields["retQty"].Value.ToString()),
                                    decimal.Parse(rs.Fields["SalePrice"].Value.ToString()), decimal.Parse(rs.Fields["PayPrice"].Value.ToString()), 0);
                                // The long casts truncate, so an actualamount of 12345.67 becomes
                                // 12345. amtKTM is retQty rounded to 3 places away from zero, e.g.
                                // 1.2345 becomes 1.235. refund is sent only when strictly above
                                // MinRevert: with MinRevert 50, a refund of 50 sends 0 and 50.9
                                // sends 50.
                                result = JObject.FromObject(new
                                {
                                    apiname = amountRequestInfo.apiname,
                                    requestid = amountRequestInfo.requestid,
                                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                    resulttype = "00",
                                    txnid = amountRequestInfo.txnid,
                                    totalamount = (long)decimal.Parse(discountResult["amtKTM"].ToString()),
                                    amt = (long)decimal.Parse(discountResult["actualamount"].ToString()),
                                    amtKTM = Math.Round(decimal.Parse(rs.Fields["retQty"].Value.ToString()), 3, MidpointRounding.AwayFromZero),
                                    refund = decimal.Parse(discountResult["refund"].ToString()) > SocketManager.ktmConfig.MinRevert ?  //Nếu refund > min Revert
                                    (long)decimal.Parse(discountResult["refund"].ToString()) : 0 //Giá trị bơm Kg - Nếu < 50
                                });
                            }
                            else
                            {
                                // No joined row: same reply shape as success, but every amount is
                                // 0 and resulttype is "01".
                                result = JObject.FromObject(new
                                {
                                    apiname = amountRequestInfo.apiname,
                                    requestid = amountRequestInfo.requestid,
                                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                    resulttype = "01",
                                    txnid = amountRequestInfo.txnid,
                                    totalamount = 0,
                                    amt = 0,
                                    amtKTM = 0,
                                    refund = 0
                                });
                            }
                            // The state check makes this close and the one in the finally block
                            // harmless to run together.
                            if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed) rs.Close();
                        }
                        else if (amountRequestInfo.pumptrantype != "" && (amountRequestInfo.pumptrantype == "3" || amountRequestInfo.pumptrantype == "4"))
                        {
                            // salesCode is a fixed value handed to the in-process invoice
                            // creators. workPeriodId is only a starting value, since the helper
                            // below can overwrite it by ref before it is compared with "411".
                            string salesCode = "T2011";
                            string workPeriodId = "412";
                            decimal amt = decimal.Zero;
                            decimal totalAmount = decimal.Zero, totalKgTran = decimal.Zero;
                            string samID = "";
                            string britetorId = "";
                            string licensePlate = "";
                            string cardNo = "";
                            string trantype = "";
                            string tranWorkPeriodId = "";
                            string productCode = "";
                            string britetorCardNo = "";
                            string voucherSalesCode;

                            // Dashes in the request date are turned into slashes so that
                            // localsetting.DateTimeParse can read it when the helper finds no
                            // transaction date.
                            string requestDateSql = amountRequestInfo.requestdate.Replace("-", "/");
                            long tranDate = 0;
                            // The empty catch keeps a failure in the timing bookkeeping from
                            // stopping the invoice work that follows.
                            try
                            {
                                // TryRemove consumes the start time, so a repeated request for the
                                // same txnid finds nothing and timeCCDStart stays 0.
                                if (SocketManager.CCD_TXNID_STARTTIME.ContainsKey(amountRequestInfo.txnid.ToString()))
                                {
                                    //Cộng log bơm xong
                                    SocketManager.CCD_TXNID_STARTTIME.TryRemove(amountRequestInfo.txnid.ToString(), out DateTime timeCCDS);
                                    // The int cast truncates, e.g. 12.8 seconds is stored as 12,
                                    // so a run shorter than one second is not written at all.
                                    timeCCDStart = (int)(DateTime.Now - timeCCDS).TotalSeconds;//Số giây CCD chạy
                                }

                                if (timeCCDStart > 0)
                                {
                                    // The elapsed seconds are written into PayLog.ClientId through
                                    // rs.Open, which runs the update on the shared recordset.
                                    rs.Open($@"Update Paylog Set ClientId = {timeCCDStart} Where txnid = {amountRequestInfo.txnid};");
                                    if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed) rs.Close();
                                }
                            }
                            catch { }

                            // Set by the helper; it decides whether the pump log is sent further
                            // down.
                            bool checkIsAddCarNo;
                            // The helper reads the transaction through rs and cnn and fills the
                            // ref and out values that the rest of this branch relies on. It
                            // returns the invoice lines, and an empty list is answered with "01".
                            List<VNPTAPI.Model.PrEgas> listPrEgas = getListPrEgasToCreateVoucher(amountRequestInfo.txnid, rs, cnn, ref workPeriodId
                                , ref samID, ref britetorId, ref totalAmount, ref amt, ref totalKgTran, out voucherSalesCode, ref licensePlate, ref cardNo
                                , ref trantype, ref tranWorkPeriodId, ref productCode, out checkIsAddCarNo, out tranDate, ref britetorCardNo);
                            // A non-positive tranDate means the helper found no date, so the
                            // request date is parsed instead.
                            if (tranDate <= 0)
                            {
                                //txnid không có trên Pumplog => lấy hiện tại
                                tranDate = localsetting.DateTimeParse(ref requestDateSql);//Nếu không parse được
                            }

                            if (listPrEgas.Count > 0)
                            {
                                // Besides the checks further down, balanceStatus feeds the value
                                // stored with the voucher: "-1" followed by balanceStatus when it
                                // parses as an int. For example, "01" gives "-101", while an empty
                                // or non-numeric status gives just "-1".
                                string balanceStatus = "";
                                string britetorEmail = "", britetorPhone = "", britetorCustomerName = "";
                                // Customer details come only from the cached CCD_PLXID_INFO entry.
                                // When there is no entry they stay empty, and an empty
                                // balanceStatus still qualifies the pump log to be sent below.
                                if (!string.IsNullOrEmpty(britetorId))
                                {
                                    if (SocketManager.CCD_PLXID_INFO.ContainsKey(britetorId))
                                    {
                                        SocketManager.CCD_PLXID_INFO.TryGetValue(britetorId, out PLXIDInfo britetorIdInfo);

                                        balanceStatus = britetorIdInfo.balanceStatus;
                                        britetorEmail = britetorIdInfo.emailAddress;
                                        britetorPhone = britetorIdInfo.phone;
                                        britetorCustomerName = britetorIdInfo.customerName;
                                    }
                                }

                                //Lên hóa đơn Egas
                                string balanceStatusToDatabase = $@"-1{(int.TryParse(balanceStatus, out int val) ? balanceStatus : "")}"; //Lúc thanh toán BRITETOR không đủ tiền
                                // This second connection must be closed on every path: in the
                                // finally block below on success, in the else branch on failure,
                                // or in the outer finally when invoice creation throws.
                                Common.Utilities.DBUtils.OpenDB(ref cnnTTDL);//Mở kết nối database TTDL
                                // This recordset is bound to the second connection and is used by
                                // the in-process creators (which also receive cnnTTDL) and by the
                                // area-scope lookup.
                                rsTTDL = new Recordset();
                                rsTTDL.ActiveConnection = cnnTTDL;

                                // The creators fill this with the content of their request, and it
                                // is logged on both success and failure.
                                StringBuilder sbRequestContent = new StringBuilder();
                                string serialQr = "";
                                bool isCreateEgasOk = false;
                                #region Create Egas By Transaction
                                string[] responseDataEgas;
                                string voucherNo = "";
                                string voucherSerial = "";
                                string errorCodeV = "";
                                string egasErrorCode = "";
                                string egasBritetorId = "";
                                // A workPeriodId of "411" selects one invoice service and its
                                // response layout, and every other value selects the other. In
                                // both branches createTransactionYourSelf chooses between building
                                // the transaction in process and calling the external API, with
                                // the first argument of CallEgasCreateTransaction marking which
                                // service is meant.
                                if (workPeriodId == "411")
                                {
                                    string buyername = "", tax_code = "", address = "", account_num = "";
                                    if (SocketManager.serverConfig.createTransactionYourSelf)
                                    {
                                        serialQr = VNPTAPI.ServiceEINVVNPT.createAllVNPT(workPeriodId, salesCode, listPrEgas,
                                        britetorId, buyername, tax_code, address, account_num,
                                        SocketManager.StationCode, samID, cnnTTDL, ref sbRequestContent, decimal.Parse(amountRequestInfo.txnid.ToString()), tranDate, trantype, "2", 0L);
                                    }
                                    else
                                    {
                                        //Mở kết nối đến API chạy bên ngoài
                                        serialQr = Utils.CallEgasCreateTransaction(true, samID, tranDate, amountRequestInfo.txnid, workPeriodId, 1, listPrEgas,
                                        britetorId, buyername, tax_code, address, account_num, trantype, ref sbRequestContent);
                                    }

                                    // The reply is pipe-separated with a status first. "OK" and
                                    // "ERRH" carry the same fields with the later ones shifted by
                                    // one: the britetorId is at index 6 or 5, the error code at 9
                                    // or 8 and errorCodeV at 10 or 9. A reply shorter than these
                                    // indexes throws, and the inner catch then answers with "02".
                                    responseDataEgas = serialQr.Split('|');
                                    if (responseDataEgas[0] == "OK")
                                    {
                                        isCreateEgasOk = true;
                                        voucherNo = responseDataEgas[1];
                                        voucherSerial = responseDataEgas[2];
                                        egasErrorCode = responseDataEgas[9];
                                        egasBritetorId = responseDataEgas[6];
                                        errorCodeV = responseDataEgas[10];
                                        Utils.UpdateVocherToPayLog(egasBritetorId, voucherNo, amountRequestInfo.txnid, listPrEgas, tranDate, false, true, balanceStatusToDatabase);
                                    }
                                    else if (responseDataEgas[0] == "ERRH")
                                    {
                                        // "ERRH" still counts as created: the voucher is written
                                        // to PayLog and the onward push below runs.
                                        isCreateEgasOk = true;
                                        voucherNo = responseDataEgas[1];
                                        voucherSerial = responseDataEgas[2];
                                        egasErrorCode = responseDataEgas[8];
                                        egasBritetorId = responseDataEgas[5];
                                        errorCodeV = responseDataEgas[9];
                                        Utils.UpdateVocherToPayLog(egasBritetorId, voucherNo, amountRequestInfo.txnid, listPrEgas, tranDate, false, true, balanceStatusToDatabase);
                                    }
                                   
                                }
                                else
                                {
                                    //VNPT
                                    if (SocketManager.serverConfig.createTransactionYourSelf)
                                    {
                                        // This path parses no error code or britetorId, so both
                                        // stay empty in the reply and PayLog is updated with a
                                        // null britetorId.
                                        serialQr = new VNPTAPI.EGASTT(SocketManager.StationCode, samID, cnnTTDL, tranDate, decimal.Parse(amountRequestInfo.txnid.ToString()))
                                            .createEgasTransaction(workPeriodId, 1, salesCode, listPrEgas, britetorId, "", "", "", "", sbRequestContent, amountRequestInfo.trantype, "2", 0L);
                                    }
                                    else
                                    {
                                        //Mở kết nối đến API chạy bên ngoài
                                        serialQr = Utils.CallEgasCreateTransaction(false, samID, tranDate, amountRequestInfo.txnid, workPeriodId, 1, listPrEgas,
                                            britetorId, britetorId, "", "", "", amountRequestInfo.trantype, ref sbRequestContent);
                                    }
                                    responseDataEgas = serialQr.Split('|');
                                    // Here only "OKC" counts as success, with errorCodeV at index
                                    // 3; any other status leaves isCreateEgasOk false.
                                    if (responseDataEgas[0] == "OKC")
                                    {
                                        isCreateEgasOk = true;
                                        voucherNo = responseDataEgas[1];
                                        voucherSerial = responseDataEgas[2];
                                        errorCodeV = responseDataEgas[3];
                                        Utils.UpdateVocherToPayLog(null, voucherNo, amountRequestInfo.txnid, listPrEgas, tranDate, false, true, balanceStatusToDatabase);
                                    }
                                }
                                // The raw service reply is echoed to the console whatever its
                                // status.
                                Console.WriteLine(serialQr);
                                #endregion

                                // The response is "00" whether or not the invoice was created. The
                                // outcome is shown only through errorCode and britetorId, which
                                // are empty when it failed.
                                result = JObject.FromObject(new
                                {
                                    apiname = amountRequestInfo.apiname,
                                    requestid = amountRequestInfo.requestid,
                                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                    resulttype = "00",
                                    txnid = amountRequestInfo.txnid,
                                    totalamount = (long)totalAmount,
                                    amt = (long)amt,
                                    amtKTM = Math.Round(totalKgTran, 3, MidpointRounding.AwayFromZero),
                                    refund = 0,
                                    errorCode = egasErrorCode,
                                    britetorId = egasBritetorId
                                });
                                // The success and failure branches both close the second
                                // connection themselves, so it is not left open until the outer
                                // finally.
                                if (isCreateEgasOk)
                                {
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", $@"Create success: {sbRequestContent.ToString()}"));
                                    // Sau khi tạo EGAS xong mới PUT ESC lên Portal + Lập hóa đơn từ Portal lên Egas
                                    try
                                    {
                                        #region TTDL
                                        // contractNo ends up holding the ContractNo of the last
                                        // invoice line, and only that value is used for the area
                                        // lookup.
                                        string contractNo = "";
                                        List<WebUtility.ESC.PProduct> pProducts = new List<WebUtility.ESC.PProduct>();
                                        foreach (VNPTAPI.Model.PrEgas prEgas in listPrEgas)
                                        {
                                            contractNo = prEgas.ContractNo;
                                            // Quantity is recomputed as amount over unit price,
                                            // rounded to 3 places, e.g. 100000 / 23456 = 4.2633…
                                            // gives 4.263. A zero donGia or a non-numeric QuotaId
                                            // throws, and the catch below only logs it.
                                            pProducts.Add(new WebUtility.ESC.PProduct(prEgas.productC, prEgas.productN, Math.Round((prEgas.dispamt / prEgas.donGia), 3, MidpointRounding.AwayFromZero),
                                                prEgas.donGia, prEgas.dispamt, long.Parse(prEgas.QuotaId), prEgas.custQuotaId));
                                        }

                                        // The push runs only for a numeric contract whose credit
                                        // area has AreaScope "1"; otherwise nothing further is
                                        // sent.
                                        if (!string.IsNullOrEmpty(contractNo) && long.TryParse(contractNo, out long contractId))
                                        {
                                            if (VNPTAPI.Utilities.Utils.getSQLVal(rsTTDL, $@"SELECT CA.AreaScope FROM MD.CreditArea CA INNER JOIN V_CUST2POS C2P On CA.I = C2P.ROLE WHERE C2P.I = {contractId}") == "1")
                                            {
                                                //Portal (ESC/CashBank)
                                                bool isErrorEsc = false;
                                                string otherInfoEsc = "";
                                                string invoiceNoEsc = "";
                                                bool isError = false;
                                                string tranIdQlpp = "", portalErrorMessage = "";
                                                string otherInfo = "";
                                                // Only the part of voucherSerial before the first
                                                // dot is passed, and voucherNo must parse as a long.
                                                // The ESC result is only logged, and the portal call
                                                // below runs whether or not ESC reported an error.
                                                WebUtility.ESC.PutESC(ref rsTTDL, SocketManager.dbConfig.POSID, SocketManager.dbConfig.COMCODE//POS
                                                    , ref isErrorEsc, ref otherInfoEsc, ref invoiceNoEsc, false, voucherSerial.Split('.')[0], long.Parse(voucherNo), false);
                                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", $@"PUT ESC: {(isErrorEsc ? $@"ERR - {invoiceNoEsc}" : "OK")}"));

                                                WebUtility.ESC.PutPortalWithAuthen(ref rsTTDL, ref isError, ref tranIdQlpp, ref portalErrorMessage,
                                                    contractNo, voucherSerial, long.Parse(voucherNo), amountRequestInfo.txnid, false, ref tranDate, ref pProducts, ref otherInfo, britetorId, SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSC, SocketManager.dbConfig.POSNAME,
                                                    errorCodeV, licensePlate, "", false);
                                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", $@"PUT PORTAL: {(isError ? $@"ERR" : $@"OK")}"));
                                                // The portal's log text has its textarea tags turned
                                                // into line breaks before it is queued for the log
                                                // file.
                                                SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", $@"PUT PORTAL LOG: {otherInfo.Replace("<textarea>", "\n\r").Replace("</textarea>", "")}"));
                                                if (isError) SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", $@"PUT PORTAL MSG: {portalErrorMessage}"));
                                            }
                                        }
                                    }
                                    catch (Exception ioEx)
                                    {
                                        // A failure here is only logged; the reply was already
                                        // built, so the caller still gets "00".
                                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest - TTDL", $@"Lỗi xử lý ESC hoặc Portal: {ioEx.ToString()}"));
                                    }
                                    finally
                                    {
                                        if (rsTTDL.State != (int)ADODB.ObjectStateEnum.adStateClosed) rsTTDL.Close();
                                        Common.Utilities.DBUtils.CloseDB(ref cnnTTDL);//Đóng kết nối database TTDL
                                    }
                                    #endregion
                                }
                                else
                                {
                                    // Failure path: the request content is logged and the second
                                    // connection is closed, while rsTTDL is left for the inner
                                    // finally, which checks its state first.
                                    SocketManager.threadWriteToFile.Enqueue(new EventLog("CMDPumpCompleteRequest - TTDL", $@"Create unsuccess: {sbRequestContent.ToString()}"));
                                    Common.Utilities.DBUtils.CloseDB(ref cnnTTDL);//Đóng kết nối database TTDL
                                }

                                // The pump log needs checkIsAddCarNo and at least one of
                                // britetorId or cardNo. Without a separate card id (empty, or
                                // equal to britetorId) it is sent under britetorId only when
                                // balanceStatus is "", "01" or "11". With a separate card id it is
                                // sent under britetorCardNo whatever the balance status.
                                if (checkIsAddCarNo)
                                {
                                    if (!string.IsNullOrEmpty(britetorId) || !string.IsNullOrEmpty(cardNo))
                                    {
                                        //Gửi log bơm lên Server tiêu dùng
                                        if (string.IsNullOrEmpty(britetorCardNo) || britetorId == britetorCardNo)//ko có Card BRITETOR
                                        {
                                            if (balanceStatus == "" || balanceStatus == "01" || balanceStatus == "11")//S - T hoặc balance null
                                            {
                                                // Built from the amounts the helper filled, with 1
                                                // as the dispenser value and totalKgTran as the
                                                // quantity.
                                                AmountRequest tranSendBRITETOR = new AmountRequest(amountRequestInfo.requestid, amountRequestInfo.requestdate, amountRequestInfo.txnid, amt, "", 1/*dispenser*/, britetorId, decimal.Zero, "", "", trantype, licensePlate, null, cardNo, tranWorkPeriodId, productCode, totalKgTran);
                                                // Runs on its own thread, so the reply does not wait
                                                // for the send, and the response text is discarded.
                                                new Thread(() =>
                                                {
                                                    string responseData = "";
                                                    Utils.SendLogToBRITETOR(tranSendBRITETOR.ToJObjectSendBRITETOR(), ref responseData, false);
                                                }).Start();
                                            }
                                        }
                                        else
                                        {
                                            AmountRequest tranSendBRITETOR = new AmountRequest(amountRequestInfo.requestid, amountRequestInfo.requestdate, amountRequestInfo.txnid, amt, "", 1/*dispenser*/, britetorCardNo, decimal.Zero, "", "", trantype, licensePlate, null, cardNo, tranWorkPeriodId, productCode, totalKgTran);
                                            new Thread(() =>
                                            {
                                                string responseData = "";
                                                Utils.SendLogToBRITETOR(tranSendBRITETOR.ToJObjectSendBRITETOR(), ref responseData, false);
                                            }).Start();
                                        }
                                    }
                                }

                                // Callers pass false when the e-receipt is sent elsewhere; the
                                // default of true sends it here.
                                if (sendEReceiptNow)//Nếu chưa send Ereceipt
                                {
                                    // Terminal, merchant and unit price are taken from the first
                                    // invoice line only, which is safe to index because this
                                    // branch requires a non-empty list. tranDate is the current
                                    // time rather than the transaction date, and the workPeriodId
                                    // field carries samID.
                                    var eReTRan = new EReceiptTran()
                                    {
                                        paymentProcess = amountRequestInfo.pumptrantype,
                                        tranType = trantype,
                                        terminalId = listPrEgas[0].TerminalID,
                                        merchantId = listPrEgas[0].MerchantID,
                                        txnId = amountRequestInfo.txnid.ToString(),
                                        britetorId = britetorId,
                                        licensePlate = licensePlate,
                                        tranDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                        workPeriodId = samID,
                                        product = productCode,
                                        trace = amountRequestInfo.txnid.ToString(),
                                        customerName = britetorCustomerName,
                                        identityId = null,
                                        emailAddress = britetorEmail,
                                        foneNumber = britetorPhone,
                                        dataSignature = "",
                                        totalAmount = amt,
                                        totalQuantity = totalKgTran,
                                        bonusQuantity = 0,
                                        retailUnitPrice = listPrEgas[0].SalePrice,
                                        bonusAmount = 0,
                                        quantity = totalKgTran,
                                        unitPrice = listPrEgas[0].SalePrice,
                                        amount = amt,
                                        revertAmount = 0.0M,
                                        revertType = null
                                    };
                                    // The try covers only starting the thread; errors raised
                                    // inside the thread are not caught here.
                                    try
                                    {
                                        new Thread(() =>
                                        {
                                            var sendResult = "";
                                            Utils.SendEReceipt(eReTRan.ToJObjectRequest(), ref sendResult);
                                        }).Start();
                                    }
                                    catch { }

                                }
                            }
                            else
                            {
                                // An empty invoice list means no pump log exists for the txnid.
                                // Unlike the other replies this one has no refund field, and the
                                // case is logged as an error.
                                result = JObject.FromObject(new
                                {
                                    apiname = amountRequestInfo.apiname,
                                    requestid = amountRequestInfo.requestid,
                                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                                    resulttype = "01",
                                    txnid = amountRequestInfo.txnid,
                                    totalamount = 0,
                                    amt = 0,
                                    amtKTM = 0
                                });
                                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest - TTDL", $@"Chưa có log bơm txnid = {amountRequestInfo.txnid.ToString()} (Trường hợp có rồi thì check resulttype)"));
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any exception inside the main body lands here: resulttype is "02" and the
                    // exception text is placed in the txnid field. The finally below still closes
                    // both connections.
                    result = JObject.FromObject(new
                    {
                        apiname = amountRequestInfo.apiname,
                        requestid = amountRequestInfo.requestid,
                        responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        resulttype = "02",
                        txnid = "Xay ra loi khi tinh toan! " + ex.ToString()
                    });
                    SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest", $@"Lỗi chung: {ex.ToString()}"));
                }
                finally
                {
                    // rsTTDL is checked for null because the second recordset is created only when
                    // invoice lines exist.
                    if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed) rs.Close();
                    DBUtils.CloseDB(ref cnn);
                    if (rsTTDL != null && rsTTDL.State != (int)ADODB.ObjectStateEnum.adStateClosed) rsTTDL.Close();
                    DBUtils.CloseDB(ref cnnTTDL);
                }
            }
            catch (Exception ex)
            {
                // Reached when the request cannot be converted or the first connection fails to
                // open. The apiname and requestid are fixed values, and the exception text is
                // returned in resulttype.
                result = JObject.FromObject(new
                {
                    apiname = "egas_pumpcompleterequest",
                    requestid = "31",
                    responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    resulttype = ex.ToString()
                });
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest", $@"JObject to AmountRequest {ex.ToString()}"));
            }

            // Returns whichever reply was built last, or null when no branch set one.
            return result;

        }
    }
}
