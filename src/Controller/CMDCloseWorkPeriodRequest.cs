/*
 * Runs the end-of-work-period steps for one terminal in four stages. Each stage sits in its own
 * try block, so a failure in one stage is logged and the next stage still runs. The first stage
 * reads pending PayLog payment groups and sends them through SendLogToBRITETOR, split into
 * ordinary and pay-by-point batches. The second resends portal voucher updates and the third
 * pushes matching sales to ESC and the portal, writing EgasRef back to PayLog. The last stage
 * deletes old event and error log rows. Connection cn and recordset rs are shared by every stage,
 * so rs has to be closed before each later Open.
 */
using Common.Utilities;
using Common.VWS;
using ServerManager.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace ServerManager.Controller
{
    partial class CMDCloseWorkPeriodRequest
    {
        /// <summary>
        /// Takes its input from the class's request, posId, workperiodId, lstVoucher and
        /// lstTxnUpdateVoucher members. It returns nothing; results show only as outbound sends,
        /// PayLog updates and queued log entries.
        /// </summary>
        internal void CMDCloseWorkePeriodRequestHandl()
        {
            // cn is opened once through OpenDBAgas and is used by rs in every stage. It is closed
            // only in the final log-deletion stage, in both its try and its catch.
            ADODB.Connection cn = null;
            // This one recordset is reused for each stage's select and for the UPDATE and DELETE
            // commands on cn. A command that returns no rows leaves an ADODB recordset closed,
            // which is why every Close is guarded by a State check.
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                Common.Utilities.DBUtils.OpenDBAgas(ref cn);
                rs.ActiveConnection = cn;
                posId = request["posid"].ToString();
                workperiodId = request["workperiodid"].ToString();
                // Both ids must be non-empty for the first stage to run, and workperiodId is used
                // only in this check. If either id is empty, nothing is sent, but the later stages
                // still run with posId.
                if (!string.IsNullOrEmpty(posId) && !string.IsNullOrEmpty(workperiodId))
                {
                    // The inner query filters PayLog rows for this terminal and computes per-row
                    // quantities as ROUND(amount / PayPrice, 4), giving 0 when PayPrice is not
                    // positive. The outer query groups by transaction and customer fields, so each
                    // result row is one aggregated transaction. Only the first 50 groups are
                    // returned per call. RemainingAmount takes i2 when both var2 and i2 are set,
                    // and otherwise the summed remaining amount.
                    rs.Open(string.Format(@"
                            Select Top 50 TxnId, Sum(PAYAmt) PayAmt, Sum(qty) qty, Sum(remainingQty) remainingQty, CardHolderName, PayType, CustCode, CardNumber, case when (var2 is not null and i2 is not null) then i2 else SUM(Coalesce(RemainingAmount,0)) end RemainingAmount, 
                            MerchantId, Min(PayResDate) PayResDate, T, licenseid, PAYRefNo, prdC, prdN, var1, var2, i2 FROM (	
                                Select TxnId, COALESCE(CalAmt, PAYAmt) PAYAmt, Case When PayPrice > 0 Then ROUND(COALESCE(CalAmt, PAYAmt)/PayPrice, 4) Else 0 End qty, Case When PayPrice > 0 Then ROUND(COALESCE(RemainingAmount, 0)/PayPrice, 4) Else 0 End remainingQty, CardHolderName, PayType, CustCode, CardNumber, 
                                COALESCE(RemainingAmount,0) RemainingAmount, MerchantId, PayResDate, T, licenseid, PAYRefNo, PayLog.ProductId prdC, P.N prdN, var1, var2, i2 from PayLog 
                                Left join P On P.C = PayLog.ProductId
                                Where PumpTranType <> 3 And sendBRITETORStatus In (-1, -101, -111) And COALESCE(CustCode, CardNumber) is not null and txnid is not null
                                And productid is not null 
                                And (PayType = 1 Or (PayType <> 1 And T <> 1) Or (PumpTranType = 4 and PayType is null)) 
                                And (paystate in ('00','02','04') Or (PumpTranType = 4 and PAYState is null)) 
								And ((T<>9 And Coalesce(PayAmt,0) <> 0) OR (T=9 And PAYAmt = 0 And RemainingAmount > 0))
                                And TerminalId = {0}
                                ) Sub 
                            Where (PayAmt + RemainingAmount) >  0 
                            Group by TxnId, CardHolderName, PayType,CustCode, CardNumber, MerchantId, T,licenseid, PAYRefNo, prdC, prdN, var1, var2, i2", ValidationUtil.valOrNull(posId)));
                    if (!rs.EOF)
                    {
                        List<dynamic> listJson = new List<dynamic>();
                        List<dynamic> listJsonBRITETOR = new List<dynamic>();
                        // hashBRITETOR collects one pipe-separated segment per pay-by-point row,
                        // and each segment ends with '|'. It feeds the signature built later for
                        // the point batch.
                        string hashBRITETOR = "";
                        while (!rs.EOF)
                        {
                            long transDateTemp;
                            // If PayResDate is not numeric, TryParse leaves transDateTemp at 0.
                            // transDate is a class member that is overwritten on every row.
                            long.TryParse(rs.Fields["PayResDate"].Value.ToString(), out transDateTemp);
                            transDate = ValidationUtil.getDateTimeString(transDateTemp, "VI").Replace("/", "-");
                            // If the formatted date comes back empty, the current local time is
                            // used in the same dd-MM-yyyy HH:mm:ss layout.
                            if (string.IsNullOrEmpty(transDate))
                            {
                                transDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                            }
                            // A row goes to listJson only if it is not pay-by-point and its summed
                            // PAYAmt is above zero. Pay-by-point rows go to the second list.
                            // Non-point rows with zero or negative PAYAmt are skipped.
                            if (!ServerManager.Models.TransType.IsPayByPoint(rs.Fields["T"].Value.ToString()) && double.Parse(rs.Fields["PAYAmt"].Value.ToString()) > 0)
                            {
                                // Money fields are truncated to long by casting the parsed double,
                                // so "1500.75" becomes 1500. Quantities are rounded to 3 places
                                // with MidpointRounding.AwayFromZero, so 1.2345 becomes 1.235
                                // rather than the banker's 1.234. A DBNull CardNumber gives null
                                // for both card_prefix and card_serial.
                                var item = new
                                {
                                    txnid = ServerManager.Utilities.Utils.BigTxnId(rs.Fields["TxnId"].Value),
                                    amount = (long)double.Parse(rs.Fields["PAYAmt"].Value.ToString()),
                                    service_type = 101,
                                    customer_name = rs.Fields["CardHolderName"].Value.ToString(),
                                    pay_type = rs.Fields["PayType"].Value,
                                    plxid = rs.Fields["CustCode"].Value.ToString(),
                                    remaining_amount = rs.Fields["RemainingAmount"].Value is DBNull ? 0L : (long)double.Parse(rs.Fields["RemainingAmount"].Value.ToString()),
                                    shop_code = SocketManager.dbConfig.POSC,
                                    created_date = transDate,
                                    trans_type = rs.Fields["T"].Value,
                                    licenseid = rs.Fields["licenseid"].Value.ToString(),
                                    internal_id = rs.Fields["PAYRefNo"].Value.ToString(),
                                    orders = "",
                                    shop_name = SocketManager.dbConfig.POSNAME,
                                    card_prefix = !(rs.Fields["CardNumber"].Value is DBNull) ? "5" : null,
                                    card_serial = rs.Fields["CardNumber"].Value is DBNull ? null : rs.Fields["CardNumber"].Value.ToString(),
                                    product_code = rs.Fields["prdC"].Value is DBNull ? null : rs.Fields["prdC"].Value.ToString(),
                                    product_name = rs.Fields["prdN"].Value is DBNull ? null : rs.Fields["prdN"].Value.ToString(),
                                    trans_number = rs.Fields["qty"].Value is DBNull ? 0 : Math.Round(decimal.Parse(rs.Fields["qty"].Value.ToString()), 3, MidpointRounding.AwayFromZero),
                                    not_paid_amount = rs.Fields["remainingQty"].Value is DBNull ? 0 : Math.Round(decimal.Parse(rs.Fields["remainingQty"].Value.ToString()), 3, MidpointRounding.AwayFromZero),
                                    voucher_Id = rs.Fields["var1"].Value is DBNull ? null : rs.Fields["var1"].Value.ToString()
                                };
                                listJson.Add(item);
                            }
                            else if (ServerManager.Models.TransType.IsPayByPoint(rs.Fields["T"].Value.ToString()))
                            {
                                // The point payload carries the same transaction, customer,
                                // product and quantity fields as the ordinary one. It uses
                                // paid_time instead of created_date and has no orders or
                                // service_type fields.
                                listJsonBRITETOR.Add(new
                                {
                                    plxid = rs.Fields["CustCode"].Value.ToString(),
                                    trans_type = rs.Fields["T"].Value,
                                    pay_type = rs.Fields["PayType"].Value,
                                    amount = rs.Fields["PAYAmt"].Value is DBNull ? 0L : (long)double.Parse(rs.Fields["PAYAmt"].Value.ToString()),
                                    remaining_amount = rs.Fields["RemainingAmount"].Value is DBNull ? 0L : (long)decimal.Parse(rs.Fields["RemainingAmount"].Value.ToString()),
                                    paid_time = transDate,
                                    shop_code = SocketManager.dbConfig.POSC,
                                    shop_name = SocketManager.dbConfig.POSNAME,
                                    customer_name = rs.Fields["CardHolderName"].Value is DBNull ? null : rs.Fields["CardHolderName"].Value.ToString(),
                                    licenseid = rs.Fields["licenseid"].Value.ToString(),
                                    txnid = ServerManager.Utilities.Utils.BigTxnId(rs.Fields["TxnId"].Value),
                                    voucher_Id = rs.Fields["var1"].Value is DBNull ? null : rs.Fields["var1"].Value.ToString(),
                                    card_prefix = !(rs.Fields["CardNumber"].Value is DBNull) ? "5" : null,
                                    card_serial = rs.Fields["CardNumber"].Value is DBNull ? null : rs.Fields["CardNumber"].Value.ToString(),
                                    product_name = rs.Fields["prdN"].Value is DBNull ? null : rs.Fields["prdN"].Value.ToString(),
                                    product_code = rs.Fields["prdC"].Value is DBNull ? null : rs.Fields["prdC"].Value.ToString(),
                                    trans_number = rs.Fields["qty"].Value is DBNull ? 0 : Math.Round(decimal.Parse(rs.Fields["qty"].Value.ToString()), 3, MidpointRounding.AwayFromZero),
                                    not_paid_amount = rs.Fields["remainingQty"].Value is DBNull ? 0 : Math.Round(decimal.Parse(rs.Fields["remainingQty"].Value.ToString()), 3, MidpointRounding.AwayFromZero),
                                    internal_id = rs.Fields["PAYRefNo"].Value.ToString()
                                });
                                // Appends CustCode, CardHolderName (or the text "null"), txnid,
                                // POSC, T, PayType, PAYAmt and RemainingAmount for this row. The
                                // amounts are truncated to long the same way as in the payload, so
                                // the hash input matches the values that are sent.
                                hashBRITETOR += string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|", rs.Fields["CustCode"].Value.ToString(),
                                            rs.Fields["CardHolderName"].Value is DBNull ? "null" : rs.Fields["CardHolderName"].Value.ToString(),
                                            ServerManager.Utilities.Utils.BigTxnId(rs.Fields["TxnId"].Value),
                                            SocketManager.dbConfig.POSC, rs.Fields["T"].Value, rs.Fields["PayType"].Value,
                                            rs.Fields["PAYAmt"].Value is DBNull ? 0L : (long)double.Parse(rs.Fields["PAYAmt"].Value.ToString()),
                                            rs.Fields["RemainingAmount"].Value is DBNull ? 0L : (long)decimal.Parse(rs.Fields["RemainingAmount"].Value.ToString()));
                            }
                            // Without MoveNext the loop would never reach EOF.
                            rs.MoveNext();
                        }

                        // Nothing is sent when no ordinary rows qualified, so an empty batch never
                        // goes out.
                        if (listJson.Count > 0)
                        {
                            string requestId = request["responseid"].ToString();
                            // key_id is the caller's responseid. The status code written into
                            // statusCodeVWS is not used afterwards.
                            var objData = Newtonsoft.Json.Linq.JObject.FromObject(new
                            {
                                key_id = requestId,
                                time_response = (DateTime.Now).ToString("dd-MM-yyyy HH:mm:ss"),
                                data = listJson
                            });
                            string statusCodeVWS = "";
                            ServerManager.Utilities.Utils.SendLogToBRITETOR(objData, ref statusCodeVWS, false);
                        }

                        // The point batch is sent on its own call to SendLogToBRITETOR, with the
                        // last argument true, unlike the ordinary batch.
                        if (listJsonBRITETOR.Count > 0)
                        {
                            var key = SocketManager.ktmConfig.KTM_BRITETOR_SCKEY_GEN;
                            // The configured key goes through AyDeCompress before it is used. The
                            // restored value is what gets appended to the hash input.
                            key = BosBase.BUtils.AyDeCompress(ref key);
                            // hashBRITETOR already ends with '|', so the key follows the last
                            // segment directly. For one row the text reads
                            // "responseid|time|C1|name|123|POS|T|P|1000|0|" followed by the key.
                            string clearText = string.Format("{0}|{1}|{2}{3}", request["responseid"].ToString(), DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), hashBRITETOR, key);
                            // The resulting hash is sent as key_id, while the plain responseid
                            // travels separately as response_id.
                            var hashCode = ServerManager.Utilities.Utils.EncryptRSASHA(clearText, "");
                            var jsonObj = Newtonsoft.Json.Linq.JObject.FromObject(new
                            {
                                key_id = hashCode,
                                datas = listJsonBRITETOR,
                                time_send = (DateTime.Now).ToString("dd-MM-yyyy HH:mm:ss"),
                                response_id = request["responseid"].ToString()
                            });
                            var statusCodeBRITETOR = "";
                            ServerManager.Utilities.Utils.SendLogToBRITETOR(jsonObj, ref statusCodeBRITETOR, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from stage one, including a failed parse or a send, is logged
                // here. The remaining rows of stage one are abandoned, but the later stages still
                // run.
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDCloseWorkPeriodRequest", "Sendlog không thành công: " + ex.ToString()));
            }
            finally
            {
                // The recordset may still be open if the loop threw partway through. It must be
                // closed here because the next stage calls Open on it again.
                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                {
                    rs.Close();
                }
            }
            try
            {
                // Picks up voucher rows (PumpTranType 7 with var2 set) that have not yet been
                // flagged with i1 = 1. Once a row is flagged by the update further down, this
                // query no longer returns it.
                rs.Open(string.Format(@"SELECT txnid, CustCode plxid, licenseid, var2 voucherid, COALESCE ( RemainingAmount, 0 ) remainQty 
                                FROM PayLog 
                                WHERE
	                                PumpTranType = 7 
	                                AND PAYState = '00' 
	                                AND var2 IS NOT NULL 
	                                AND COALESCE ( i1, 0 ) <> 1 
	                                AND ( ( T <> 9 AND PAYAmt > 0 ) OR ( T = 9 AND COALESCE ( PAYAmt, 0 ) = 0 ) ) 
	                                AND TerminalId = {0} ", ValidationUtil.valOrNull(posId)));
                if (!rs.EOF)
                {
                    while (!rs.EOF)
                    {
                        // Each voucher row is added as a JObject to the class's lstVoucher list.
                        // Nulls are turned into values through StrNull and CDblNull before the
                        // object is built.
                        lstVoucher.Add(Newtonsoft.Json.Linq.JObject.FromObject(new
                        {
                            plxid = VNPTAPI.Utilities.Utils.StrNull(rs.Fields["plxid"].Value),
                            licenseid = VNPTAPI.Utilities.Utils.StrNull(rs.Fields["licenseid"].Value),
                            voucher_Id = VNPTAPI.Utilities.Utils.StrNull(rs.Fields["voucherid"].Value),
                            remaining_amount = VNPTAPI.Utilities.Utils.CDblNull(rs.Fields["remainQty"].Value),
                            txnid = ServerManager.Utilities.Utils.BigTxnId(rs.Fields["txnid"].Value)
                        }));
                        rs.MoveNext();
                    }
                }
                // The recordset is closed before the update further down reuses it.
                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                {
                    rs.Close();
                }
                // The portal update runs on a second connection opened with OpenDB, not on cn.
                if (lstVoucher.Count > 0)
                {
                    bool result = false;
                    string urlBRITETOR = "";
                    string logs = "";
                    string strTxnId = "";
                    ADODB.Connection conn = null;
                    ADODB.Recordset recordset = new ADODB.Recordset();
                    try
                    {
                        Common.Utilities.DBUtils.OpenDB(ref conn);
                        recordset.ActiveConnection = conn;
                        foreach (Newtonsoft.Json.Linq.JObject item in lstVoucher)
                        {
                            // result is reset on each item so that an earlier item's outcome does
                            // not carry over to this one.
                            result = false;
                            try
                            {
                                // Sends one voucher update to the portal. The item's
                                // remaining_amount becomes a decimal and its txnid a BigInteger,
                                // so a txnid that is not numeric throws into the per-item catch.
                                // result, urlBRITETOR, logs and strTxnId are filled in by the
                                // call.
                                WebUtility.ESC.UpdatePortalVoucherWithAuthen(ref recordset, ref result, ref urlBRITETOR, ref logs, 3, item["voucher_Id"].ToString(), Convert.ToDecimal(item["remaining_amount"].ToString()), System.Numerics.BigInteger.Parse(item["txnid"].ToString()), ref strTxnId, SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSC, SocketManager.dbConfig.POSID, item["plxid"].ToString(), item["licenseid"].ToString(), false);
                                if (!result)
                                {
                                    // The CCDPLXID cache key is plxid and licenseid joined with no
                                    // separator, so plxid "A1" with licenseid "9" gives "A19".
                                    SocketManager.CCDPLXID.TryRemove(item["plxid"].ToString() + item["licenseid"].ToString(), out ServerManager.Models.BRITETORIdResponse britetorValue);
                                }
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("GetTransaction", string.Format("UPDATE PORTAL VOUCHER (TXNID {0}): {1}", item["txnid"].ToString(), result ? "ERR" : "OK")));
                                // strTxnId is logged in preference to logs when it is non-empty.
                                // Textarea tags are turned into line breaks before logging.
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDUpdateStatusTransaction", "UPDATE PORTAL VOUCHER LOG: " + (!string.IsNullOrEmpty(strTxnId) ? strTxnId.Replace("<textarea>", "\n\r").Replace("</textarea>", "") : logs)));
                                // Only items whose result is false are added to the list, each
                                // followed by a trailing comma, for example "12,34,".
                                lstTxnUpdateVoucher += result ? "" : item["txnid"].ToString() + ',';
                            }
                            catch (Exception ex)
                            {
                                // The catch is per item, so one failing voucher is logged and the
                                // loop moves on to the next one.
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDCloseWorkPeriodRequest", "Resend voucher portal not success (TXNID " + item["txnid"].ToString() + "): " + ex.ToString()));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDCloseWorkPeriodRequest", "Resend voucher portal not success.: " + ex.ToString()));
                    }
                    finally
                    {
                        // Closes the second connection whether or not the loop threw. cn stays
                        // open.
                        Common.Utilities.DBUtils.CloseDB(ref conn);
                    }
                    if (!string.IsNullOrEmpty(lstTxnUpdateVoucher))
                    {
                        // Substring drops the trailing comma, so "12,34," becomes "12,34".
                        // Flagging these rows with i1 = 1 keeps them out of the voucher query
                        // above on later calls.
                        rs.Open(string.Format(@"Update PayLog set i1 = 1 where txnid in ({0})", lstTxnUpdateVoucher.Substring(0, lstTxnUpdateVoucher.Length - 1)));
                        if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                        {
                            rs.Close();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Logs any failure in the voucher stage, such as the select or the i1 update. The
                // following stages still run.
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDCloseWorkPeriodRequest", "Resend voucher portal not success.: " + ex.ToString()));
            }
            finally
            {
                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                {
                    rs.Close();
                }
            }
            try
            {
                var listTxn = "";
                // FOR XML PATH joins the ids as ",12,34". STUFF with length 0 removes nothing, so
                // the text keeps its leading comma. The query selects type-4 payments with var2
                // set and no EgasRef yet, which have a UnitLog row with Flag 1.
                rs.Open(string.Format(@"Select STUFF ((SELECT ',' + CAST(Pa.txnid as varchar) 
                                FROM PumpLog Pu
			                        Inner join PayLog Pa on Pu.I = Pa.TxnId  
                                    Inner join UnitLog Uni on Uni.txnid = Pu.I And Uni.Flag = 1
			                        Where Pa.PumpTranType = 4 and Pa.EgasRef is null and Pa.var2 is not null And Pa.TrType = '411' And TerminalId = {0}
                                FOR XML PATH ('')), 1,0,'')", ValidationUtil.valOrNull(posId)));
                if (!rs.EOF)
                {
                    // With no matching rows the aggregate comes back as DBNull, which is treated
                    // as an empty list.
                    listTxn = rs.Fields[0].Value is DBNull ? "" : rs.Fields[0].Value.ToString();
                }
                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                {
                    rs.Close();
                }
                if (!string.IsNullOrEmpty(listTxn))
                {
                    // Adding a comma to the end makes every id enclosed in commas, as in
                    // ",12,34,". The per-id removal below depends on this.
                    listTxn += ",";
                    ADODB.Connection conn = null;
                    ADODB.Recordset rsBRITETOR = new ADODB.Recordset();
                    ADODB.Recordset rsGetTxn = new ADODB.Recordset();
                    try
                    {
                        Common.Utilities.DBUtils.OpenDB(ref conn);
                        rsBRITETOR.ActiveConnection = conn;
                        rsGetTxn.ActiveConnection = conn;
                        // Trim removes the outer commas for the IN list. Ids with no matching
                        // SaleLog and T2011 record (M = 2, T '411', ET = 1, area scope 1) produce
                        // no row here.
                        rsBRITETOR.Open(string.Format(@"Select distinct SL.txnid, B, T2011.D, T2011.N, T2011.i12 plxid, P.C prdC, P.N prdN, i6, i7, DispAmt, i5 contractNo, COALESCE(u5,0) quotaid, T2011.SysU, T2011.i11 licenseid, COALESCE(SL.N3, 0) custQuotaId from CHXD.T2011 
                                    Inner join CHXD.v_Cust2POS C2P on C2P.I = T2011.i5
                                    Inner join MD.CreditArea CA on CA.I = C2P.Role And CA.AreaScope = 1 
                                    Inner join CHXD.v_P P on P.I = T2011.waterid
                                    Inner join CHXD.SaleLog SL On T2011.B = SL.EgasRefID
                                    Where  M = 2 And T = '411' And ET = 1
                                    And SL.txnid in ({0})", listTxn.Trim(',')));
                        bool err = false;
                        string msg = "";
                        string logWSDL = "";
                        bool errPortal = false;
                        string urlBRITETOR = "";
                        string msgPortal = "";
                        string logs = "";
                        while (!rsBRITETOR.EOF)
                        {
                            // The output flags and messages are reset on each row so that the logs
                            // do not show the previous sale's result.
                            err = false;
                            msg = "";
                            logWSDL = "";
                            errPortal = false;
                            urlBRITETOR = "";
                            msgPortal = "";
                            logs = "";
                            // The direct (long) casts here and below need these columns to come
                            // back as 64-bit integers. Otherwise the cast throws, and the catch
                            // further down ends the whole loop.
                            long dateTemp = (long)rsBRITETOR.Fields["D"].Value;
                            List<WebUtility.ESC.PProduct> lstProduct = new List<WebUtility.ESC.PProduct>();
                            lstProduct.Add(new WebUtility.ESC.PProduct(rsBRITETOR.Fields["prdC"].Value.ToString(), rsBRITETOR.Fields["prdN"].Value.ToString(), rsBRITETOR.Fields["i6"].Value, rsBRITETOR.Fields["i7"].Value, rsBRITETOR.Fields["DispAmt"].Value, (long)rsBRITETOR.Fields["quotaid"].Value, (long)rsBRITETOR.Fields["custQuotaId"].Value));
                            string compCode = SocketManager.dbConfig.POSID;
                            string comcode = SocketManager.dbConfig.COMCODE;
                            bool pricelist = false;
                            string trtype = "411";
                            // rsGetTxn is passed by reference into both PutESC and
                            // PutPortalWithAuthen. The ESC error flag is only logged and does not
                            // stop the portal call that follows.
                            WebUtility.ESC.PutESC(ref rsGetTxn, compCode, comcode, ref err, ref msg, ref logWSDL, pricelist, trtype, (long)rsBRITETOR.Fields["B"].Value, false);
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDGetTransaction", "PUT ESC: " + (err ? "ERR - " + logWSDL : "OK")));
                            // contractNo is converted to Int64 and then to text. dateTemp and
                            // lstProduct are passed by reference, so the call may change them.
                            WebUtility.ESC.PutPortalWithAuthen(ref rsGetTxn, ref errPortal, ref urlBRITETOR, ref msgPortal, System.Convert.ToInt64(rsBRITETOR.Fields["contractNo"].Value).ToString(), rsBRITETOR.Fields["N"].Value.ToString(), (long)rsBRITETOR.Fields["B"].Value, ServerManager.Utilities.Utils.BigTxnId(rsBRITETOR.Fields["txnid"].Value), false, ref dateTemp, ref lstProduct, ref logs, rsBRITETOR.Fields["plxid"].Value.ToString(), SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSC, SocketManager.dbConfig.POSNAME, rsBRITETOR.Fields["SysU"].Value.ToString(), rsBRITETOR.Fields["licenseid"].Value.ToString(), "", false);
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDGetTransaction", "PUT PORTAL: " + (errPortal ? "ERR" : "OK")));
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDGetTransaction", "PUT PORTAL LOG: " + logs.Replace("<textarea>", "\n\r").Replace("</textarea>", "")));
                            if (errPortal)
                            {
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDGetTransaction", "PUT PORTAL MSG: " + msgPortal));
                            }
                            try
                            {
                                // EgasRef is set to B whatever errPortal or err returned, so the
                                // sale leaves the candidate query above either way. The finally
                                // has no catch, so a failed update stops the loop and skips the -1
                                // update below.
                                rs.Open(string.Format("Update Paylog set Egasref = {0} Where txnid = {1}", rsBRITETOR.Fields["B"].Value, ServerManager.Utilities.Utils.BigTxnId(rsBRITETOR.Fields["txnid"].Value)));
                            }
                            finally
                            {
                                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                                {
                                    rs.Close();
                                }
                            }
                            // Removes the handled id, so ",12,34," becomes ",34,". When every id
                            // has been handled, only "," is left.
                            listTxn = listTxn.Replace("," + rsBRITETOR.Fields["txnid"].Value.ToString() + ",", ",");
                            rsBRITETOR.MoveNext();
                        }
                        if (listTxn != ",")
                        {
                            try
                            {
                                // Ids left over had no matching sale record. Setting their EgasRef
                                // to -1 keeps them out of the candidate query on later calls.
                                rs.Open(string.Format("Update Paylog set Egasref = -1 Where txnid in ({0})", listTxn.Trim(',')));
                            }
                            finally
                            {
                                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                                {
                                    rs.Close();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Function 'CMDCloseWorkePeriodRequest' Exception ResendPortalBHTQ: " + ex.ToString()));
                    }
                    finally
                    {
                        // Both recordsets are closed and dropped before the second connection is
                        // closed.
                        if (rsBRITETOR.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                        {
                            rsBRITETOR.Close();
                        }
                        rsBRITETOR = null;
                        if (rsGetTxn.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                        {
                            rsGetTxn.Close();
                        }
                        rsGetTxn = null;
                        Common.Utilities.DBUtils.CloseDB(ref conn);
                    }
                }
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("Function 'CMDCloseWorkePeriodRequest' Exception ResendPortalBHTQ General: " + ex.ToString()));
            }
            //Delete Log
            try
            {
                // Deletes event and error log rows whose AyDate is below the value SQLgetDate
                // returns minus 604800. The command is sent on cn through rs.
                rs.Open(string.Format(@"Delete From S3MEventLog where AyDate < {0}; Delete From S3MErrorLog where AyDate < {0}", BOSL.localsetting.SQLgetDate() - 604800));
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDCloseWorkPeriodRequest", "Xóa log DB thành công!"));
                // cn is closed in both the try and the catch. The return still lets the finally
                // below run.
                Common.Utilities.DBUtils.CloseDB(ref cn);
                return;
            }
            catch (Exception ex)
            {
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDCloseWorkPeriodRequest", "Xóa log DB không thành công: " + ex.ToString()));
                Common.Utilities.DBUtils.CloseDB(ref cn);
                return;
            }
            finally
            {
                // Runs after either return, so rs is closed if the delete left it open, then
                // released.
                if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                {
                    rs.Close();
                }
                rs = null;
            }
        }
    }
}
