/*
 * Records the result of a payment against a fuel transaction in the PayLog table and returns a
 * JSON reply whose statuscode is "00" on success and "01" on failure. The request becomes an
 * AmountRequest, and one batch of SQL is built for it depending on pumptrantype: "2" updates or
 * inserts by refnumber, while types accepted by PumpTranType.IsTTS delete and re-insert by txnid
 * or update in place. After the batch runs, a "02" return may create a D3 document, and cached
 * PLXID data in SocketManager is dropped. Later steps depend on whether the save succeeded: the
 * portal voucher update, background threads that send the sale to BRITETOR, and an e-receipt.
 */
using ADODB;
using BOSL;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Threading;
using VNPTAPI.Model;
using WebUtility;

namespace ServerManager.Controller
{
    /// <summary>
    /// Has no instance state; all shared data lives in SocketManager's static caches and in the log
    /// queue threadWriteToFile.
    /// </summary>
    public class CMDPaymentResult
    {
        /// <summary>
        /// Builds the whole reply in one pass and returns it; the only exceptions it lets out are
        /// those thrown while the reply for a failed conversion is being built.
        /// </summary>
        public static JObject responsePaymentResult(JObject request)
        {
            // Always assigned by the success block, the inner catch or the outer catch, so the
            // isSaved check after the database work can index it.
            JObject response = null;
            try
            {
                // A request that cannot be converted jumps straight to the outer catch, which
                // replies with a fixed apiname and no requestid.
                AmountRequest amountRequest = request.ToObject<AmountRequest>();

                // A single connection and recordset serve every query in the pumptrantype
                // branches. ADODB refuses to open a Recordset that is already open, so each Open
                // below is preceded by a Close or a State check.
                Connection conn = null;
                Recordset rs = new Recordset();

                // These are declared outside the inner try because the voucher, BRITETOR and
                // e-receipt code after the database work still reads them. If a branch never
                // assigns them they stay 0 or "".
                decimal price = 0;
                decimal retailPrice = 0;
                decimal qty = 0;
                decimal remainingQty = 0;
                // txnid can differ from amountRequest.txnid when a new one is generated. This
                // value is the one written to PayLog and returned in the reply.
                BigInteger txnid = 0;
                string prodId = "";
                string prdN = "";
                AmountRequest tranSendBRITETOR = null;
                bool isPayByPoint = false;
                string voucherId = "";
                string strBS = "";
                string sendBRITETORStatus = "";
                string strTaxType = "";
                string strTaxNumber = "";
                string strEmailAddress = "";
                string strPhone = "";
                string strName = "";

                try
                {
                    string sqlPaylog = "";
                    string returnValue = "";
                    decimal disAmt = 0;
                    long pumpId = 0;
                    // This is the default value. The pumptrantype "2" return path and the TTS
                    // lookups may overwrite it with the shift taken from the existing log rows.
                    string posWorkPeriod = amountRequest.workperiodid;
                    string egasRef = "";
                    // Dashes become slashes, so dd-MM-yyyy input reaches DateTimeParse as
                    // dd/MM/yyyy. The same string is passed by ref at every call below.
                    string strTransDate = amountRequest.transdate.Replace("-", "/");

                    // It is opened before any branch is chosen, and it stays open for the "2" path
                    // all the way to the D3 step, which reads product ids through it.
                    DBUtils.OpenDBAgas(ref conn);
                    rs.ActiveConnection = conn;

                    txnid = amountRequest.txnid;

                    ServerManager.Models.PLXIDInfo pLXIDInfo = null;
                    // Cached customer data for this plxid fills the tax columns and the e-receipt.
                    // When plxid is missing or not cached, strBS and the other strings stay "",
                    // which later keeps the optional tax update out of the "2" branch.
                    if (!string.IsNullOrEmpty(amountRequest.plxid) && SocketManager.CCD_PLXID_INFO.ContainsKey(amountRequest.plxid))
                    {
                        SocketManager.CCD_PLXID_INFO.TryGetValue(amountRequest.plxid, out pLXIDInfo);
                        strBS = pLXIDInfo.balanceStatus;
                        strTaxNumber = pLXIDInfo.taxnumber;
                        strTaxType = pLXIDInfo.plxidtype;
                        strEmailAddress = pLXIDInfo.emailAddress;
                        strPhone = pLXIDInfo.phone;
                        strName = pLXIDInfo.customerName;
                    }
                    // Builds the status text "-1" followed by strBS when strBS parses as an int.
                    // For example, "01" gives "-101", while "" or a non-numeric value gives just
                    // "-1".
                    sendBRITETORStatus = "-1" + (int.TryParse(strBS, out _) ? strBS : "");

                    // The elapsed time is stored in the ClientId column. TryRemove takes the
                    // cached start time out, so a repeated call for the same txnid writes 0.
                    long TTS_CLINENTID = 0;
                    try
                    {
                        if (SocketManager.CCD_TXNID_STARTTIME.ContainsKey(amountRequest.txnid.ToString()))
                        {
                            DateTime startTime;
                            SocketManager.CCD_TXNID_STARTTIME.TryRemove(amountRequest.txnid.ToString(), out startTime);
                            // Truncates to whole seconds: a start 42.7 s ago gives 42. Any failure
                            // is swallowed and leaves 0.
                            TTS_CLINENTID = (int)(DateTime.Now - startTime).TotalSeconds;
                        }
                    }
                    catch { }

                    if (amountRequest.pumptrantype == "2")
                    {
                        // The value already carries its SQL quotes, so it is concatenated into the
                        // TrType column directly, without valOrNull.
                        string licensePlateStatus = "'D3'";
                        string eWS = "";
                        // Looks up an earlier PayLog row with the same refnumber, joined to
                        // PumpLog through its TxnId. COALESCE prefers the PayLog value and falls
                        // back to the pump log value.
                        string sqlRs = $@"SELECT COALESCE( Pa.ProductId, Pu.ProductI) prdId, COALESCE(Pa.PumpId, Pu.PumpTDHID) pumpId, COALESCE(Pa.POSId, Pu.POS) posId, 
                                                COALESCE(Pa.WSId, Pu.WShift) wshiftId, PayPrice, BankCode, CardHolderName, sendBRITETORStatus, Pu.WSId EWSID 
                                                FROM PayLog Pa left join PumpLog Pu  on Pu.I = Pa.TxnId where PayRefNo = '{escapeSql(amountRequest.refnumber)}'";
                        rs.Open(sqlRs);
                        if (!rs.EOF)
                        {
                            // A NULL PayPrice gives price 0. Each later division by price then
                            // throws DivideByZeroException, which the surrounding catches swallow,
                            // leaving the quantity unchanged.
                            price = rs.Fields["PayPrice"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["PayPrice"].Value.ToString());
                            prodId = rs.Fields["prdId"].Value is DBNull ? "" : rs.Fields["prdId"].Value.ToString();
                            eWS = rs.Fields["EWSID"].Value is DBNull ? "" : rs.Fields["EWSID"].Value.ToString();
                            
                            // Refreshes approval, invoice, request id, shift (var5) and the
                            // elapsed-seconds ClientId on the row already matched by refnumber.
                            sqlPaylog = string.Format(@"Update Paylog set AprovalCode = {0} 
                                            , invoicenumber = {1}
                                            , PayRequestId = {2}
                                            , var5 = {3}
                                            , ClientId = {4}
                                            , ManualStatus = {5}
                                            , licenseid = {6}", amountRequest.approvalcode.valOrNull()
                                                , amountRequest.invoicenumber.valOrNull()
                                                , amountRequest.requestid.valOrNull()
                                                , eWS.valOrNull()
                                                , TTS_CLINENTID
                                                , amountRequest.manualstatus.valOrNull()
                                                , amountRequest.licenseid.valOrNull());
                            // strBS is non-empty only when cached PLXID info was found, so the
                            // BRITETOR status and tax fields are overwritten only for known
                            // customers.
                            if (!string.IsNullOrEmpty(strBS))
                            {
                                sqlPaylog += string.Format(", sendBRITETORStatus = {0}, TaxNumber = {1}, PLXIDType = {2} ", sendBRITETORStatus.valOrNull(), strTaxNumber.valOrNull(), strTaxType.valOrNull());
                            }
                            // The WHERE clause is appended last and closed with ';' so that a
                            // return row can be added to the same batch.
                            sqlPaylog += string.Format(" Where PayRefNo = '{0}';", escapeSql(amountRequest.refnumber));

                            // A non-zero return amount adds a second, negative PayLog row next to
                            // the updated one.
                            if (amountRequest.returnamount != 0)
                            {
                                pumpId = rs.Fields["pumpId"].Value is DBNull ? 0 : long.Parse(rs.Fields["pumpId"].Value.ToString());
                                // Because posWorkPeriod was already set from workperiodid, the
                                // shift from the log is used only when the request has none. A
                                // NULL shift there becomes the text "null".
                                posWorkPeriod = amountRequest.workperiodid ?? (rs.Fields["wshiftId"].Value is DBNull ? "null" : rs.Fields["wshiftId"].Value.ToString());
                                string strBankCode = rs.Fields["BankCode"].Value is DBNull ? amountRequest.bankcode : rs.Fields["BankCode"].Value.ToString();
                                string strCardNumber = amountRequest.cardno ?? (rs.Fields["CardHolderName"].Value is DBNull ? "" : rs.Fields["CardHolderName"].Value.ToString());

                                try
                                {
                                    // The returned quantity is negative. For example, returnamount
                                    // 50000 at price 20000 gives -2.5. With price 0 the exception
                                    // is swallowed and disAmt keeps its earlier value.
                                    disAmt = decimal.MinusOne * Math.Round(amountRequest.returnamount / price, 4, MidpointRounding.AwayFromZero);
                                }
                                catch { }

                                // CalAmt and PayAmt hold the negated return amount and TrType
                                // holds 'D3'. LogId must be numeric text, otherwise sqlNumber
                                // throws FormatException and the reply becomes "01".
                                sqlPaylog += string.Format(@"Insert into PayLog (LogId, productid, pumpid, TxnId, PayRequestId, PayRefNo, PayResDate, 
                                            PayQty, CalAmt, PayAmt, PayPrice, WSId, CardHolderName, T, CustCode, AprovalCode, invoicenumber, PayState, 
                                            BankCode,PumpTranType, SySD, EgasRef, licenseid, posworkperiod, terminalid, MerchantId, TrType,
                                            sendBRITETORStatus, PayType, RemainingAmount, CardNumber, ManualStatus, EntryMode, TaxNumber, PLXIDType, var5, ClientId)
                                           Values ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14}, {15}, {16}, 
                                            {17}, {18}, {19}, {20}, {21}, {22}, {23}, {24}, {25}, {26},  {27}, {28}, {29}, {30}, {31}, {32}, {33}, {34}, {35}, {36});"
                                            , sqlNumber(amountRequest.requestid)
                                            , prodId.valOrNull(), pumpId, txnid, amountRequest.requestid.valOrNull(), amountRequest.refnumber.valOrNull(), BOSL.localsetting.DateTimeParse(ref strTransDate)
                                            , disAmt, amountRequest.returnamount * decimal.MinusOne, amountRequest.returnamount * decimal.MinusOne
                                            , price, posWorkPeriod.valOrNull(), strCardNumber.valOrNull(), sqlNumber(amountRequest.trantype), amountRequest.plxid.valOrNull(), amountRequest.approvalcode.valOrNull()
                                            , amountRequest.invoicenumber.valOrNull(), amountRequest.statuscode.valOrNull(), strBankCode.valOrNull(), sqlNumber(amountRequest.pumptrantype), BOSL.localsetting.SQLgetDate(), egasRef.valOrNull()
                                            , amountRequest.licenseid.valOrNull(), amountRequest.posworkperiod.valOrNull(), amountRequest.posid.valOrNull(), amountRequest.storecode.valOrNull()
                                            , licensePlateStatus,
                                            sendBRITETORStatus.valOrNull(), amountRequest.paytype, amountRequest.remainingamount, amountRequest.cardnumber.valOrNull(), amountRequest.manualstatus.valOrNull(), amountRequest.entrymode.valOrNull()
                                            , strTaxNumber.valOrNull(), strTaxType.valOrNull(), eWS.valOrNull(), TTS_CLINENTID);
                            }
                            // The recordset must be closed here because the name lookup below
                            // reopens it.
                            if (rs.State != 0)
                                rs.Close();
                        }
                        else
                        {
                            // Runs when no earlier row has this refnumber, so the sale row is
                            // built entirely from request fields.
                            if (rs.State != 0)
                                rs.Close();
                            // A positive request txnid is used as is. Otherwise one is generated
                            // from posid, falling back to productcode when posid is null.
                            txnid = amountRequest.txnid > 0 ? amountRequest.txnid : Utils.genTxnIdByPosId(amountRequest.posid ?? amountRequest.productcode, 0, 0);
                            price = amountRequest.price;
                            prodId = amountRequest.productcode;
                            try
                            {
                                // The quantity is positive. For example, amount 100000 at price
                                // 25000 gives 4.0000. A zero price leaves disAmt at 0.
                                disAmt = Math.Round(amountRequest.amount / price, 4, MidpointRounding.AwayFromZero);
                            }
                            catch { }
                            // In this insert PumpTranType is written as the literal 2 and PayType
                            // as the literal 1, and pumpid becomes SQL null when the request has
                            // none.
                            sqlPaylog = @"Insert into PayLog (LogId, productid, pumpid, TxnId, PayRequestId, PayRefNo, PayResDate, PayQty, PayAmt, PayPrice, 
                    WSId, CardHolderName, T, CustCode, AprovalCode, invoicenumber, PayState, PumpTranType, SySD,licenseid, posworkperiod, terminalid, MerchantId, sendBRITETORStatus, PayType, CardNumber, EntryMode, TaxNumber, PLXIDType, ClientId) 
                    Values (" + sqlNumber(amountRequest.requestid) + ", " + prodId.valOrNull()
                            + ", " + (amountRequest.pumpid == null ? "null" : sqlNumber(amountRequest.pumpid)) + ", " + txnid + "," + sqlNumber(amountRequest.requestid)
                            + ", " + amountRequest.refnumber.valOrNull() + ", " + BOSL.localsetting.DateTimeParse(ref strTransDate)
                            + ", " + disAmt + ", " + amountRequest.amount + ", " + price
                            + ", " + amountRequest.workperiodid.valOrNull() + ", " + amountRequest.cardno.valOrNull() + ", "
                            + sqlNumber(amountRequest.trantype) + ", " + amountRequest.plxid.valOrNull() + "," + amountRequest.approvalcode.valOrNull() + ", "
                            + amountRequest.invoicenumber.valOrNull() + ", " + amountRequest.statuscode.valOrNull()
                            + ", 2, " + BOSL.localsetting.SQLgetDate() + "," + amountRequest.licenseid.valOrNull()
                            + ", " + amountRequest.posworkperiod.valOrNull() + ", " + amountRequest.posid.valOrNull() + ", " + amountRequest.storecode.valOrNull()
                            + ", " + sendBRITETORStatus.valOrNull() + ", 1, " + amountRequest.cardnumber.valOrNull() + ", " + amountRequest.entrymode.valOrNull() + ", "
                            + strTaxNumber.valOrNull() + ", " + strTaxType.valOrNull() + ", " + TTS_CLINENTID + ");";
                            // Adds the same negative return row as the update path, but every
                            // column comes from the request, including bankcode.
                            if (amountRequest.returnamount != 0)
                            {
                                try
                                {
                                    disAmt = decimal.MinusOne * Math.Round(amountRequest.returnamount / price, 4, MidpointRounding.AwayFromZero);
                                }
                                catch { }
                                // The return row reuses the LogId, txnid and refnumber of the sale
                                // row just inserted, so both rows stay linked.
                                sqlPaylog += @"Insert into PayLog (LogId, productid, pumpid, TxnId, PayRequestId, PayRefNo, PayResDate
                            , PayQty, CalAmt, PayAmt, PayPrice, WSId, CardHolderName, T, CustCode, AprovalCode, invoicenumber, PayState
                            , BankCode, PumpTranType, SySD,licenseid, posworkperiod, terminalid, MerchantId, TrType, sendBRITETORStatus, PayType, RemainingAmount, CardNumber, ManualStatus, EntryMode, TaxNumber, PLXIDType, ClientId) 
                            Values (" + sqlNumber(amountRequest.requestid) + ", " + prodId.valOrNull()
                                + ", " + (amountRequest.pumpid == null ? "null" : sqlNumber(amountRequest.pumpid)) + ", " + txnid + "," + sqlNumber(amountRequest.requestid)
                                + ", " + amountRequest.refnumber.valOrNull() + ", " + BOSL.localsetting.DateTimeParse(ref strTransDate)
                                + ", " + disAmt + ", " + (amountRequest.returnamount * decimal.MinusOne) + ", "
                                + (amountRequest.returnamount * decimal.MinusOne) + ", " + price
                                + ", " + amountRequest.workperiodid.valOrNull() + ", " + amountRequest.cardno.valOrNull() + ", "
                                + sqlNumber(amountRequest.trantype) + ", " + amountRequest.plxid.valOrNull() + "," + amountRequest.approvalcode.valOrNull() + ", "
                                + amountRequest.invoicenumber.valOrNull() + ", " + amountRequest.statuscode.valOrNull()
                                + "," + amountRequest.bankcode.valOrNull() + ", " + sqlNumber(amountRequest.pumptrantype) + ", " + BOSL.localsetting.SQLgetDate() + "," + amountRequest.licenseid.valOrNull()
                                + ", " + amountRequest.posworkperiod.valOrNull() + ", " + amountRequest.posid.valOrNull() + ", " + amountRequest.storecode.valOrNull()
                                + ", " + licensePlateStatus + ", " + sendBRITETORStatus.valOrNull() + ", " + amountRequest.paytype
                                + ", " + amountRequest.remainingamount + ", " + amountRequest.cardnumber.valOrNull() + ", " + amountRequest.manualstatus.valOrNull() + ", " + amountRequest.entrymode.valOrNull()
                                + ", " + strTaxNumber.valOrNull() + ", " + strTaxType.valOrNull() + ", " + TTS_CLINENTID + ");";
                            }
                        }

                        // Recomputes disAmt as the net quantity sent to BRITETOR. For example,
                        // amount 100000, returnamount 20000 and price 20000 give 4.0000. On
                        // failure it is reset to 0.
                        try
                        {
                            disAmt = Math.Round((amountRequest.amount - amountRequest.returnamount) / price, 4, MidpointRounding.AwayFromZero);
                        }
                        catch
                        {
                            disAmt = 0;
                        }

                        try
                        {
                            // Fetches column N of P for this product into prdN. Any error leaves
                            // prdN as "", and the recordset is closed in every case.
                            rs.Open("Select N from P Where P.C = '" + escapeSql(prodId) + "'");
                            prdN = rs.Fields["N"].Value is DBNull ? "" : rs.Fields["N"].Value.ToString();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (rs.State != 0)
                                rs.Close();
                        }
                        // Prepares a separate request carrying the net amount and net quantity. It
                        // is built before the SQL runs and is sent only by the pumptrantype "2"
                        // thread after the database work.
                        tranSendBRITETOR = new AmountRequest(amountRequest.requestid, amountRequest.requestdate, txnid, amountRequest.amount - amountRequest.returnamount
                                        , amountRequest.cardno, 0, amountRequest.plxid, decimal.Zero, amountRequest.storecode, ValidationUtil.getDateTimeString(BOSL.localsetting.DateTimeParse(ref strTransDate), "VI").Replace("/", "-")
                                        , amountRequest.trantype, amountRequest.licenseid, amountRequest.refnumber, amountRequest.cardnumber, prodId, prdN, disAmt);
                    }
                    else if (ServerManager.Models.PumpTranType.IsTTS(amountRequest.pumptrantype))
                    {
                        // From here the TTS path works out product, price and quantities from the
                        // pump or unit log, then either updates an existing row or replaces the
                        // txnid's rows.
                        string sqlRs = "";
                        decimal remainQtyTM = 0;
                        decimal retAmt = 0;
                        decimal tmpPrice = 0;
                        decimal tmpAmt = 0;
                        decimal discountAmount = 0;
                        decimal returnQty = 0;
                        string eWS = "";

                        price = amountRequest.price;

                        // True when no plxid was sent but a search type and value were, so the
                        // customer id must be resolved by search further down.
                        bool isBRITETORNull = string.IsNullOrEmpty(amountRequest.plxid) && !string.IsNullOrEmpty(amountRequest.plxsearchtype) && !string.IsNullOrEmpty(amountRequest.plxsearchvalue);
                        // Ends up in the CustCode column. It starts as plxid and is replaced by
                        // the searched id when isBRITETORNull holds.
                        string posId1 = amountRequest.plxid;

                        // The voucher for a points payment is cached under plxid concatenated with
                        // licenseid. For example, plxid "A" with licenseid "B" uses key "AB".
                        isPayByPoint = TransType.IsPayByPoint(amountRequest.trantype);
                        if (isPayByPoint && !string.IsNullOrEmpty(amountRequest.plxid) && SocketManager.CCDPLXID.ContainsKey(amountRequest.plxid + amountRequest.licenseid))
                        {
                            ServerManager.Models.BRITETORIdResponse britetorIdResponse;
                            SocketManager.CCDPLXID.TryGetValue(amountRequest.plxid + amountRequest.licenseid, out britetorIdResponse);
                            voucherId = britetorIdResponse.voucherid;
                        }
                        // A points payment always stores "-1", overriding the "-1" plus strBS
                        // value computed earlier.
                        if (isPayByPoint)
                        {
                            sendBRITETORStatus = "-1";
                        }

                        // These defaults hold unless the discount calculation below replaces them.
                        // They feed the CalAmt of the main row and of the remaining-amount row.
                        tmpAmt = amountRequest.amount;
                        discountAmount = amountRequest.remainingamount;

                        bool existPll = false;

                        // Checks for an unpaid row (PayState null) with the same txnid and amount.
                        // Only such a row, when the sale is discounted, is updated in place.
                        rs.Open("Select I from PayLog where txnid = " + amountRequest.txnid + " And PayState is null And PayAmt = " + amountRequest.amount);
                        if (!rs.EOF)
                        {
                            existPll = true;
                        }
                        rs.Close();

                        // Reads pump data from PumpLOG first. Its columns are aliased so that the
                        // UnitLog fallback query exposes the same field names to the code below.
                        sqlRs = "Select WShift, ProductI, PumpTDHID, SalePrice, retAmt, retQty, strDiscountStatus, P.N prdN, WSId EWSID "
                                   + " From dbo.PumpLOG Left join P On P.C = PumpLOG.ProductI Where PumpLOG.I = " + amountRequest.txnid;
                        rs.Open(sqlRs);
                        // When PumpLOG has no row, UnitLog is queried with matching aliases.
                        if (rs.EOF)
                        {
                            rs.Close();
                            sqlRs = "Select WsCode WShift, ProductCode ProductI, PumpId PumpTDHID, SalePrice, Amount retAmt, Volume retQty, discountstatus strDiscountStatus, P.N prdN, WSId EWSID "
                                   + " From dbo.UnitLog Left join P On P.C = UnitLog.ProductCode Where TxnId = " + amountRequest.txnid;
                            rs.Open(sqlRs);
                        }
                        if (!rs.EOF)
                        {
                            string isD = rs.Fields["strDiscountStatus"].Value is DBNull ? "" : rs.Fields["strDiscountStatus"].Value.ToString();
                            // Falls back to the request's productcode, or "" if that is null too.
                            prodId = rs.Fields["ProductI"].Value is DBNull ? amountRequest.productcode ?? "" : rs.Fields["ProductI"].Value.ToString();
                            prdN = rs.Fields["prdN"].Value is DBNull ? "" : rs.Fields["prdN"].Value.ToString();
                            posWorkPeriod = rs.Fields["WShift"].Value is DBNull ? posWorkPeriod : rs.Fields["WShift"].Value.ToString();
                            pumpId = rs.Fields["PumpTDHID"].Value is DBNull ? 0 : long.Parse(rs.Fields["PumpTDHID"].Value.ToString());
                            // The sale price from the log overrides the request's price for every
                            // later quantity.
                            price = rs.Fields["SalePrice"].Value is DBNull ? amountRequest.price : decimal.Parse(rs.Fields["SalePrice"].Value.ToString());
                            eWS = rs.Fields["EWSID"].Value is DBNull ? "" : rs.Fields["EWSID"].Value.ToString();
                            // For a discounted sale with an existing unpaid row, that row is
                            // updated in place. sqlPaylog is then non-empty, so the
                            // delete-and-insert block further down is skipped.
                            if (isD == "Y" && existPll)
                            {
                                // The CASE expressions keep 'TM' in CardHolderName when T = 1 and
                                // force RemainingAmount to 0 when T is 1 or 9. Every other column
                                // comes from the request.
                                sqlPaylog = $@"Update PayLog set LogId = {sqlNumber(amountRequest.requestid)}, MerchantId = {amountRequest.storecode.valOrNull()}, PayRefNo = {amountRequest.refnumber.valOrNull()}, PAYResDate = {BOSL.localsetting.DateTimeParse(ref strTransDate)},
                            WSId = {amountRequest.workperiodid.valOrNull()}, CardHolderName = (case when T = 1 then 'TM' else {amountRequest.cardno.valOrNull()} end), 
                            AprovalCode = {amountRequest.approvalcode.valOrNull()}, PAYState = {amountRequest.statuscode.valOrNull()}, SysD = {BOSL.localsetting.SQLgetDate()}, licenseid = {amountRequest.licenseid.valOrNull()},
                            terminalid = {amountRequest.posid.valOrNull()}, posworkperiod = {amountRequest.posworkperiod.valOrNull()}, BankCode = {amountRequest.bankcode.valOrNull()}, invoicenumber = {amountRequest.invoicenumber.valOrNull()}, 
                            sendBRITETORStatus = {sendBRITETORStatus.valOrNull()}, PayType = {amountRequest.paytype}, CardNumber = {amountRequest.cardnumber.valOrNull()}, RemainingAmount = case when T = 1 or T = 9 then 0 else {amountRequest.remainingamount} end,  
                            var2 = {voucherId.valOrNull()}, i2 = {ValidationUtil.valOrNull((decimal?)amountRequest.point)}, PayRequestId = {amountRequest.requestid.valOrNull()}, EntryMode = {amountRequest.entrymode.valOrNull()}, TaxNumber = {strTaxNumber.valOrNull()}, PLXIDType = {strTaxType.valOrNull()}, var5 = {eWS.valOrNull()}                              
                            Where TxnId = {amountRequest.txnid}";

                            }
                            else
                            {
                                // retQty from the log is the starting quantity. It is reduced
                                // below when points pay part of the sale.
                                returnQty = rs.Fields["retQty"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["retQty"].Value.ToString());
                                // Both prices start as the sale price and are replaced only by the
                                // discount calculation.
                                tmpPrice = retailPrice = price;

                                if (isPayByPoint)
                                {
                                    // Converts the points-paid amount into quantity and removes it
                                    // from the log quantity. For example, remainingamount 30000 at
                                    // price 20000 gives 1.5, so retQty 10 becomes 8.5. A
                                    // non-positive price gives 0.
                                    remainingQty = price > 0 ? Math.Round(amountRequest.remainingamount / price, 4, MidpointRounding.AwayFromZero) : 0;
                                    returnQty -= remainingQty;
                                }

                                // For a discounted product, Utils.calculateAmountRequest returns
                                // prices, amounts and quantities keyed priceKTM/priceTM,
                                // amtKTM/amtTM and qtyKTM/qtyTM. These replace the defaults above.
                                if (isD == "Y")
                                {
                                    long _ClientId = 0;
                                    try
                                    {
                                        // Any failure to resolve the product id leaves _ClientId
                                        // as 0 and the calculation still runs.
                                        _ClientId = long.Parse(VNPTAPI.Utilities.Utils.getIdByC("P", prodId, conn));
                                    }
                                    catch { }

                                    retAmt = rs.Fields["retAmt"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["retAmt"].Value.ToString());

                                    Hashtable result = Utils.calculateAmountRequest(amountRequest.pumptrantype
                                                                                    , amountRequest.amount
                                                                                    , amountRequest.quantity
                                                                                    , retAmt
                                                                                    , price
                                                                                    , returnQty
                                                                                    , _ClientId
                                                                                    , BOSL.localsetting.DateTimeParse(ref strTransDate)
                                                                                    , amountRequest.bankcode
                                                                                    , amountRequest.cardtype
                                                                                    , amountRequest.trantype
                                                                                    , amountRequest.plxid
                                                                                    , amountRequest.PosGrp);

                                    // These four parses are not guarded. A missing or non-numeric
                                    // key throws, and the outer handler replies "01".
                                    tmpPrice = decimal.Parse(result["priceKTM"].ToString());
                                    retailPrice = decimal.Parse(result["priceTM"].ToString());

                                    tmpAmt = decimal.Parse(result["amtKTM"].ToString());
                                    discountAmount = decimal.Parse(result["amtTM"].ToString());
                                    try
                                    {
                                        // The calculated quantities are used only when the
                                        // calculated amtKTM equals the request amount exactly, and
                                        // qtyTM only when remainingamount is positive and equals
                                        // amtTM. Otherwise qty is amount divided by priceKTM.
                                        if (amountRequest.amount == decimal.Parse(result["amtKTM"].ToString()))
                                        {
                                            qty = decimal.Parse(result["qtyKTM"].ToString());
                                            if (amountRequest.remainingamount > 0 && amountRequest.remainingamount == decimal.Parse(result["amtTM"].ToString()))
                                            {
                                                try
                                                {
                                                    remainQtyTM = decimal.Parse(result["qtyTM"].ToString());
                                                }
                                                catch { }
                                            }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                qty = Math.Round(amountRequest.amount / tmpPrice, 4, MidpointRounding.AwayFromZero);
                                            }
                                            catch { }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    // Without a discount, a positive remainingamount gives qty as
                                    // amount divided by price. Otherwise qty is the log quantity,
                                    // already reduced for points payments.
                                    if (amountRequest.remainingamount > 0)
                                    {
                                        try
                                        {
                                            qty = Math.Round(amountRequest.amount / tmpPrice, 4, MidpointRounding.AwayFromZero);
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        qty = returnQty;
                                    }
                                }
                            }

                        }
                        else
                        {
                            // When the txnid is in neither log, processing continues. prodId stays
                            // "", pumpId 0 and tmpPrice and retailPrice 0, so every division that
                            // follows fails and leaves its quantity at 0.
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDPaymentResult", "TXNID không có trong pump log! (Write để agas check!)"));
                        }

                        // A search-resolved customer is allowed only when this txnid has no PayLog
                        // row with a PayRefNo yet. Otherwise an exception aborts with "01".
                        if (isBRITETORNull)
                        {
                            // Closes whichever log query is still open before the recordset is
                            // reused.
                            rs.Close();
                            rs.Open($@"Select I from PayLog where txnid = {amountRequest.txnid} and PayRefNo is not null");
                            if (!rs.EOF)
                            {
                                throw new Exception("Txnid: " + amountRequest.txnid + " đã được maplog/tạo chứng từ/tích điểm!");
                            }
                            rs.Close();
                            // Looks for a PayLog row that already carries this refnumber, to
                            // decide whether it may be attached to this txnid.
                            rs.Open("Select EgasRef, sendBRITETORStatus, pumptrantype, Productid, PayAmt from PayLog where PayRefNo = '" + escapeSql(amountRequest.refnumber) + "'");
                            if (!rs.EOF)
                            {
                                // A row is re-attachable if it has no EgasRef, pumptrantype "3"
                                // and a NULL sendBRITETORStatus, or if it is TTS with status "-1"
                                // and no Productid. Any other existing row throws.
                                bool isTransaction = rs.Fields["EgasRef"].Value is DBNull;
                                bool isLicense = isTransaction && ((rs.Fields["pumptrantype"].Value.ToString()) == "3" && rs.Fields["sendBRITETORStatus"].Value is DBNull);
                                if (isLicense || (ServerManager.Models.PumpTranType.IsTTS(rs.Fields["pumptrantype"].Value.ToString()) && rs.Fields["sendBRITETORStatus"].Value.ToString() == "-1" && rs.Fields["Productid"].Value is DBNull))
                                {
                                    // Resolves the customer id by search type and value. Only
                                    // statuscode "00" is accepted; anything else throws.
                                    BRITETORIdResponse britetorSearch = Utils.getPLXIDNew(new BRITETORIdRequest(amountRequest.plxsearchtype, amountRequest.plxsearchvalue), "getplx");
                                    if (britetorSearch.statuscode == "00")
                                    {
                                        posId1 = britetorSearch.plxid;
                                    }
                                    else
                                    {
                                        throw new Exception("Không xác định được PLXID: searchType = " + amountRequest.plxsearchtype + ", searchValue = " + amountRequest.plxsearchvalue + "!");
                                    }
                                    retAmt = rs.Fields["PayAmt"].Value is DBNull ? 0 : decimal.Parse(rs.Fields["PayAmt"].Value.ToString());

                                    try
                                    {
                                        // The quantity comes from the stored PayAmt at the
                                        // computed price. With tmpPrice 0 the exception is
                                        // swallowed and qty keeps its earlier value.
                                        qty = Math.Round(retAmt / tmpPrice, 4, MidpointRounding.AwayFromZero);
                                    }
                                    catch { }
                                    // Moves the refnumber row onto this txnid with the resolved
                                    // CustCode. Because sqlPaylog is now set, the
                                    // delete-and-insert block is skipped.
                                    sqlPaylog = $@"Update PayLog set productid = {prodId.valOrNull()}, pumpid = {pumpId}, txnid = {amountRequest.txnid}, payqty = {qty}, calamt = {retAmt}, 
                                        payprice = {tmpPrice},CustCode = {posId1.valOrNull()}, PumpTranType = {sqlNumber(amountRequest.pumptrantype)}, sendBRITETORStatus = {-1}, paytype = {amountRequest.paytype}, T = {sqlNumber(amountRequest.trantype)}, var1 = {amountRequest.note.valOrNull()}
                                        where payrefno = {amountRequest.refnumber.valOrNull()}";
                                }
                                else
                                {
                                    throw new Exception("Refnumber: " + amountRequest.refnumber + " đã được maplog/tạo chứng từ/tích điểm!");
                                }
                            }
                            else
                            {
                                // With no row for the refnumber, only the customer id is resolved,
                                // and the normal delete-and-insert below writes it into CustCode.
                                BRITETORIdResponse britetorSearch = Utils.getPLXIDNew(new BRITETORIdRequest(amountRequest.plxsearchtype, amountRequest.plxsearchvalue), "getplx");
                                if (britetorSearch.statuscode == "00")
                                {
                                    posId1 = britetorSearch.plxid;
                                }
                                else
                                {
                                    throw new Exception("Không xác định được PLXID: searchType = " + amountRequest.plxsearchtype + ", searchValue = " + amountRequest.plxsearchvalue + "!");
                                }
                            }
                        }

                        // Closes the recordset here because the next step only builds SQL text and
                        // runs it afterwards through DatabaseUtils.
                        if (rs.State != 0)
                            rs.Close();

                        // Empty means neither in-place update was chosen. Every existing row for
                        // the txnid is then deleted and rebuilt in the same batch, so a repeated
                        // request does not leave duplicates.
                        if (sqlPaylog == "")
                        {
                            // Generation uses posid, or productcode when posid is null.
                            if (txnid == 0)
                            {
                                txnid = Utils.genTxnIdByPosId(amountRequest.posid ?? amountRequest.productcode, 0, 0);
                            }
                            sqlPaylog = "DELETE PayLog where txnId = " + txnid + ";";
                            // The main row stores qty, tmpAmt as CalAmt, the request amount as
                            // PayAmt and tmpPrice as PayPrice. It also stores the voucher id in
                            // var2 and the points in i2.
                            sqlPaylog += "Insert into PayLog (LogId, productid, pumpid, TxnId, PayRequestId, PayRefNo, PayResDate, PayQty, CalAmt, PayAmt, PayPrice, WSId, CardHolderName,"
                            + " T, CustCode, AprovalCode, invoicenumber, PayState,PumpTranType, SySD, licenseid, posworkperiod, terminalid, MerchantId, sendBRITETORStatus, PayType, RemainingAmount, BankCode, CardNumber, var2, i2, EntryMode, TaxNumber, PLXIDType, var5, ClientId) Values ("
                            + sqlNumber(amountRequest.requestid) + ", " + prodId.valOrNull() + ", " + pumpId + ", " + txnid + "," + amountRequest.requestid.valOrNull() + ", " + amountRequest.refnumber.valOrNull() + ", " + BOSL.localsetting.DateTimeParse(ref strTransDate)
                            + ", " + qty + ", " + tmpAmt + ", " + amountRequest.amount + ", " + tmpPrice + ", " + posWorkPeriod.valOrNull()
                                + ", " + amountRequest.cardno.valOrNull() + ", " + sqlNumber(amountRequest.trantype) + ", " + posId1.valOrNull() + ", "
                                + amountRequest.approvalcode.valOrNull() + ", " + amountRequest.invoicenumber.valOrNull() + ", " + amountRequest.statuscode.valOrNull()
                                + ", " + sqlNumber(amountRequest.pumptrantype) + ", " + BOSL.localsetting.SQLgetDate() + "," + amountRequest.licenseid.valOrNull() + ", " + amountRequest.posworkperiod.valOrNull() + ", " + amountRequest.posid.valOrNull()
                                + ", " + amountRequest.storecode.valOrNull() + ", " + sendBRITETORStatus.valOrNull() + ", " + amountRequest.paytype + ", " + amountRequest.remainingamount + ", "
                                + amountRequest.bankcode.valOrNull() + ", " + amountRequest.cardnumber.valOrNull() + ", " + voucherId.valOrNull() + ", " + amountRequest.point + ", " + amountRequest.entrymode.valOrNull()
                                + ", " + strTaxNumber.valOrNull() + ", " + strTaxType.valOrNull() + ", " + eWS.valOrNull() + ", " + TTS_CLINENTID + ");";

                            // For a points payment with a positive remaining amount, a second row
                            // is written with T set to "9", CalAmt 0 and PayAmt equal to the
                            // remaining amount.
                            if (isPayByPoint)
                            {
                                if (amountRequest.remainingamount > 0)
                                {
                                    // The quantity in this row is remainingamount divided by
                                    // price. For example, 30000 at 20000 gives 1.5, and a
                                    // non-positive price gives 0.
                                    sqlPaylog += string.Format(@"Insert into PayLog (LogId, productid, pumpid, TxnId, PayRequestId, PayRefNo, PayResDate, PayQty, CalAmt, PayAmt, PayPrice, WSId, 
                                            CardHolderName, T, CustCode, AprovalCode, invoicenumber, PayState,PumpTranType, SySD, licenseid, posworkperiod, terminalid, MerchantId, sendBRITETORStatus, 
                                            PayType, RemainingAmount, BankCode, CardNumber, var2, i2, EntryMode, TaxNumber, PLXIDType, var5, ClientId) 
                                            Values ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14}, {15}, {16}, 
                                            {17}, {18}, {19}, {20}, {21}, {22}, {23}, {24}, {25}, {26}, {27}, {28}, {29}, {30}, {31}, {32}, {33}, {34}, {35});"
                                                , sqlNumber(amountRequest.requestid), prodId.valOrNull(), pumpId, txnid, amountRequest.requestid.valOrNull(), amountRequest.refnumber.valOrNull(), BOSL.localsetting.DateTimeParse(ref strTransDate)
                                                , price > 0 ? Math.Round(amountRequest.remainingamount / price, 4, MidpointRounding.AwayFromZero) : 0, 0, amountRequest.remainingamount
                                                , price, posWorkPeriod.valOrNull(), amountRequest.cardno.valOrNull()
                                                , "9", posId1.valOrNull()
                                                , amountRequest.approvalcode.valOrNull(), amountRequest.invoicenumber.valOrNull(), amountRequest.statuscode.valOrNull()
                                                , sqlNumber(amountRequest.pumptrantype), BOSL.localsetting.SQLgetDate(), amountRequest.licenseid.valOrNull(), amountRequest.posworkperiod.valOrNull()
                                                , amountRequest.posid.valOrNull(), amountRequest.storecode.valOrNull()
                                                , sendBRITETORStatus.valOrNull(), amountRequest.paytype, 0, amountRequest.bankcode.valOrNull(), amountRequest.cardnumber.valOrNull(), voucherId.valOrNull(), amountRequest.point, amountRequest.entrymode.valOrNull()
                                                , strTaxNumber.valOrNull(), strTaxType.valOrNull(), eWS.valOrNull(), TTS_CLINENTID);
                                }
                            }
                            else if (amountRequest.remainingamount > 0)
                            {
                                // If the discount calculation gave no qtyTM, the quantity is
                                // derived from the retail price. For example, 19500 at 19500 gives
                                // 1.0000. With retailPrice 0 it stays 0.
                                if (remainQtyTM == 0)
                                {
                                    try
                                    {
                                        remainQtyTM = Math.Round(amountRequest.remainingamount / retailPrice, 4, MidpointRounding.AwayFromZero);
                                    }
                                    catch { }
                                }
                                // Saved here for the BRITETOR send and the e-receipt, which read
                                // remainingQty after the database block.
                                remainingQty = remainQtyTM;
                                // The row holds the remaining part with T set to "1",
                                // discountAmount as CalAmt and retailPrice as PayPrice.
                                sqlPaylog += string.Format(@"Insert into PayLog (LogId, productid, pumpid, TxnId, PayRequestId, PayRefNo, PayResDate, PayQty, CalAmt, PayAmt, PayPrice, WSId, CardHolderName,
                                            T, CustCode, AprovalCode, invoicenumber, PayState,PumpTranType, SySD, licenseid, posworkperiod, terminalid, MerchantId, sendBRITETORStatus, PayType, RemainingAmount, BankCode, CardNumber, EntryMode, TaxNumber, PLXIDType, var5, ClientId) 
                                            Values ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, {13}, {14}, {15}
                                            , {16}, {17}, {18}, {19}, {20}, {21}, {22}, {23}, {24}, {25}, {26}, {27}, {28}, {29}, {30}, {31}, {32}, {33});"
                                                , sqlNumber(amountRequest.requestid), prodId.valOrNull(), pumpId, txnid, amountRequest.requestid.valOrNull(), amountRequest.refnumber.valOrNull(), BOSL.localsetting.DateTimeParse(ref strTransDate)
                                                , remainQtyTM, discountAmount, amountRequest.remainingamount
                                                , retailPrice, posWorkPeriod.valOrNull(), amountRequest.cardno.valOrNull()
                                                , "1", posId1.valOrNull()
                                                , amountRequest.approvalcode.valOrNull(), amountRequest.invoicenumber.valOrNull(), amountRequest.statuscode.valOrNull()
                                                , sqlNumber(amountRequest.pumptrantype), BOSL.localsetting.SQLgetDate(), amountRequest.licenseid.valOrNull(), amountRequest.posworkperiod.valOrNull()
                                                , amountRequest.posid.valOrNull(), amountRequest.storecode.valOrNull()
                                                , sendBRITETORStatus.valOrNull(), amountRequest.paytype, 0, amountRequest.bankcode.valOrNull(), amountRequest.cardnumber.valOrNull(), amountRequest.entrymode.valOrNull()
                                                , strTaxNumber.valOrNull(), strTaxType.valOrNull(), eWS.valOrNull(), TTS_CLINENTID);
                            }
                        }
                        // The TTS path is done with conn here. The D3 step that reads through conn
                        // runs only for pumptrantype "2", which does not close it early.
                        DBUtils.CloseDB(ref conn);
                    }
                    // Passed by ref to executeSQL. Only the returned string, compared with
                    // "SUCCESSFUL", decides success.
                    long nRow = 1;
                    if (!string.IsNullOrEmpty(sqlPaylog))
                    {
                        // The whole batch of update, delete and insert statements is sent in one
                        // call.
                        returnValue = DatabaseUtils.executeSQL("CMDPaymentResult", sqlPaylog, "PayLog", ref nRow, "I", SocketManager.threadWriteToFile);
                    }
                    else if ((amountRequest.pumptrantype == "2" && amountRequest.returnamount == 0))
                    {
                        returnValue = "SUCCESSFUL";
                    }

                    // Any other result is turned into an exception, so the reply reports "01"
                    // together with the returned text.
                    if (returnValue == "SUCCESSFUL")
                    {
                        // A "02" status on a pumptrantype "2" payment with a positive return
                        // creates a D3 document for the returned amount, after PayLog is already
                        // written.
                        if (amountRequest.statuscode == "02" && amountRequest.pumptrantype == "2" && amountRequest.returnamount > 0)
                        {
                            // A second connection is opened for the document. The product id
                            // lookup still goes through conn, which is open on this path.
                            Connection connEgas = null;
                            DBUtils.OpenDB(ref connEgas);
                            try
                            {
                                string pumptrantype = "T2011";
                                string trantype = "D3";
                                var mqMessage = new StringBuilder();
                                string posid = "";
                                var prl = new List<PrEgas>();
                                var productid = VNPTAPI.Utilities.Utils.getIdByC("P", prodId, conn);
                                prl.Add(new PrEgas(productid, 0, amountRequest.returnamount, amountRequest.cardno, amountRequest.trantype, amountRequest.refnumber));
                                // The server configuration chooses between creating the
                                // transaction locally with EGASTT and calling Utils. Both return
                                // the same '|'-separated text.
                                if (SocketManager.serverConfig.createTransactionYourSelf)
                                {
                                    VNPTAPI.EGASTT egastt = new VNPTAPI.EGASTT(SocketManager.StationCode, posWorkPeriod, connEgas, BOSL.localsetting.DateTimeParse(ref strTransDate), decimal.Parse(amountRequest.txnid.ToString()));
                                    posid = egastt.createEgasTransaction(trantype, 3, pumptrantype, prl, amountRequest.plxid, "", "", "", "", mqMessage, amountRequest.trantype, "2");
                                }
                                else
                                {
                                    posid = Utils.CallEgasCreateTransaction(false, posWorkPeriod, BOSL.localsetting.DateTimeParse(ref strTransDate), amountRequest.txnid, trantype, 3, prl, amountRequest.plxid, "", "", "", "", amountRequest.trantype, ref mqMessage);
                                }
                                string mqLog = "";
                                mqLog = mqMessage.ToString();
                                // A result such as "OKC|R1|X" gives egasRef "R1", which is stored
                                // on the txnid's PayLog rows. A first part other than "OKC", or
                                // fewer than three parts, ends in the catch below.
                                string[] reCreateString = posid.Split('|');
                                if (reCreateString[0] == "OKC")
                                {
                                    egasRef = reCreateString[1];
                                    _ = reCreateString[2];
                                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDPaymentResult", "Create success D3: " + mqLog));
                                    Utils.UpdateVocherToPayLog(null, egasRef, amountRequest.txnid);
                                }
                                else
                                {
                                    throw new Exception("Create unsuccess D3: " + mqLog);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Every failure is logged in full and rethrown as a single
                                // message, which the inner catch turns into a "01" reply even
                                // though PayLog was saved.
                                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDPaymentResult", "Create unsuccess D3: " + ex.ToString()));
                                throw new Exception("Tạo chứng từ D3 không thành công!");
                            }
                            finally
                            {
                                // The document connection is closed on both success and failure.
                                DBUtils.CloseDB(ref connEgas);
                            }
                        }

                        try
                        {
                            // Cached customer info is removed only when it was actually found,
                            // which is what a non-empty strBS shows.
                            if (!string.IsNullOrEmpty(amountRequest.plxid) && !string.IsNullOrEmpty(strBS))
                            {
                                ServerManager.Models.PLXIDInfo pLXIDInfo2;
                                SocketManager.CCD_PLXID_INFO.TryRemove(amountRequest.plxid, out pLXIDInfo2);
                            }
                        }
                        catch { }

                        // On success the reply returns the txnid actually stored, which may be a
                        // generated one.
                        response = JObject.FromObject(new
                        {
                            apiname = amountRequest.apiname,
                            requestid = amountRequest.requestid,
                            responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                            statuscode = "00",
                            plxsearchtype = amountRequest.plxsearchtype,
                            plxsearchvalue = amountRequest.plxsearchvalue,
                            txnid = txnid,
                            note = ""
                        });
                    }
                    else
                    {
                        throw new Exception("Không lưu được PayLog! " + returnValue);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the branches, the SQL or the D3 step gives statuscode "01"
                    // with the exception message appended, and the reply has no txnid.
                    response = JObject.FromObject(new
                    {
                        apiname = amountRequest.apiname,
                        requestid = amountRequest.requestid,
                        responsedate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                        statuscode = "01",
                        plxsearchtype = amountRequest.plxsearchtype,
                        plxsearchvalue = amountRequest.plxsearchvalue,
                        note = "Cập nhật thông tin giao dịch không thành công! " + ex.Message
                    });
                    SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDPaymentResult", "Cập nhật thông tin giao dịch không thành công! " + ex.ToString()));
                }
                finally
                {
                    // The recordset and conn are closed whether the save succeeded or not.
                    if (rs.State != 0)
                        rs.Close();
                    DBUtils.CloseDB(ref conn);
                }
                // Vouchers are redeemed and sales forwarded only when PayLog was saved ("00").
                bool isSaved = (string)response["statuscode"] == "00";

                //Cập nhật Portal Voucher
                if (ServerManager.Models.PumpTranType.IsTTS(amountRequest.pumptrantype) && isPayByPoint && !string.IsNullOrEmpty(amountRequest.plxid))
                {
                    // Vouchers exist only for points payments that found a cached voucher id.
                    if (!string.IsNullOrEmpty(voucherId) && isSaved)
                    {
                        ADODB.Connection conn1 = null;
                        ADODB.Recordset rs1 = new ADODB.Recordset();
                        try
                        {
                            DBUtils.OpenDB(ref conn1);
                            rs1.ActiveConnection = conn1;
                            bool err = false;
                            string voucherAmt = "";
                            string balance = "";
                            string xmlString = "";

                            // With status "00" the voucher is updated with operation 3, the
                            // remaining amount and the txnid, and the PayLog rows get i1 = 1 when
                            // no error comes back. Any other status uses operation 1 with zero
                            // amount and txnid.
                            if (amountRequest.statuscode == "00")
                            {
                                ESC.UpdatePortalVoucherWithAuthen(ref rs1, ref err, ref voucherAmt, ref balance, 3, voucherId, amountRequest.remainingamount, amountRequest.txnid, ref xmlString, SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSC, SocketManager.dbConfig.POSID, amountRequest.plxid, amountRequest.licenseid);
                                if (!err)
                                {
                                    long nRow1 = -1;
                                    string sqlAddI1 = string.Format(@"Update Paylog set i1 = 1 where txnid = {0}", amountRequest.txnid);
                                    DatabaseUtils.executeSQL("CMDPaymentResult", sqlAddI1, "PayLog", ref nRow1, "U", SocketManager.threadWriteToFile);
                                }
                            }
                            else
                            {
                                ESC.UpdatePortalVoucherWithAuthen(ref rs1, ref err, ref voucherAmt, ref balance, 1, voucherId, 0, 0, ref xmlString, SocketManager.dbConfig.COMCODE, SocketManager.dbConfig.POSC, SocketManager.dbConfig.POSID, amountRequest.plxid, amountRequest.licenseid);
                            }
                            // The cached voucher entry for plxid plus licenseid is removed only
                            // after a call without errors, so a failed update leaves it available.
                            if (!err)
                            {
                                ServerManager.Models.BRITETORIdResponse britetorIdRemoved;
                                SocketManager.CCDPLXID.TryRemove(amountRequest.plxid + amountRequest.licenseid, out britetorIdRemoved);
                            }
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDPaymentResult", "UPDATE PORTAL VOUCHER: " + (err ? "ERR" : "OK")));
                            // The textarea tags in the returned log are replaced by line breaks so
                            // that the log file stays readable.
                            SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.EventLog("CMDPaymentResult", "UPDATE PORTAL VOUCHER LOG: " + xmlString.Replace("<textarea>", "\n\r").Replace("</textarea>", "")));
                        }
                        finally
                        {
                            // This try has no catch, so an exception from the voucher call reaches
                            // the outer handler and replaces the "00" reply with its error reply.
                            DBUtils.CloseDB(ref conn1);
                        }
                    }

                    // Both the request status and the save result must be "00" before the points
                    // sale is sent.
                    if (amountRequest.statuscode == "00" && isSaved)
                    {
                        // The thread runs after this method may have returned. It writes the
                        // stored txnid, product and quantities into the same amountRequest object
                        // before serialising it.
                        new Thread(() =>
                        {
                            var note = "";
                            amountRequest.txnid = txnid;
                            amountRequest.productcode = prodId;
                            amountRequest.productname = prdN;
                            amountRequest.quantity = qty;
                            if (!string.IsNullOrEmpty(voucherId))
                            {
                                // For voucher payments the points value is sent in place of the
                                // remaining amount.
                                amountRequest.remainingamount = amountRequest.point;
                            }
                            // The quantity already has 4 decimals and is sent with 3; for example,
                            // 1.2346 becomes 1.235.
                            amountRequest.remainingquantity = Math.Round(remainingQty, 3, MidpointRounding.AwayFromZero);
                            Utils.SendLogToBRITETOR(amountRequest.ToJObjectSendPLXPOINT(), ref note, true);
                        }).Start();
                    }
                }
                else if (ServerManager.Models.PumpTranType.IsTTS(amountRequest.pumptrantype) && amountRequest.amount > 0
                    && (!string.IsNullOrEmpty(amountRequest.plxid) || !string.IsNullOrEmpty(amountRequest.cardnumber))
                    && amountRequest.statuscode == "00" && isSaved)
                {
                    // Only these balance statuses are forwarded; an empty strBS means no cached
                    // customer info was found.
                    if (strBS == "" || strBS == "01" || strBS == "11")
                    {
                        new Thread(() =>
                        {
                            var note = "";
                            amountRequest.txnid = txnid;
                            amountRequest.productcode = prodId;
                            amountRequest.productname = prdN;
                            amountRequest.quantity = qty;
                            amountRequest.remainingquantity = Math.Round(remainingQty, 3, MidpointRounding.AwayFromZero);
                            // Same send as the points branch but with the plain BRITETOR payload
                            // and no extra flag.
                            Utils.SendLogToBRITETOR(amountRequest.ToJObjectSendBRITETOR(), ref note);
                        }).Start();
                    }
                }
                else if (amountRequest.pumptrantype == "2" && amountRequest.amount > 0 && tranSendBRITETOR != null)
                {
                    // tranSendBRITETOR is non-null only when the pumptrantype "2" branch reached
                    // its end. This branch checks the request status but does not read isSaved.
                    if (!string.IsNullOrEmpty(amountRequest.plxid) || !string.IsNullOrEmpty(amountRequest.cardnumber))
                    {
                        // Both "00" and "02" are forwarded; the payload carries the net amount
                        // after the return.
                        if (amountRequest.statuscode == "00" || amountRequest.statuscode == "02")
                        {
                            if (strBS == "" || strBS == "01" || strBS == "11")
                            {
                                new Thread(() =>
                                {
                                    var note = "";
                                    Utils.SendLogToBRITETOR(tranSendBRITETOR.ToJObjectSendBRITETOR(), ref note);
                                }).Start();
                            }
                        }
                    }
                }
                // The receipt is filled from the request and from the cached customer fields,
                // which stay "" when no PLXID info was found.
                bool isReceipt = false;
                ServerManager.Models.EReceiptTran eReTRan = new EReceiptTran();
                eReTRan.paymentProcess = amountRequest.pumptrantype;
                eReTRan.tranType = amountRequest.trantype;
                eReTRan.terminalId = amountRequest.posid;
                eReTRan.merchantId = amountRequest.storecode;
                eReTRan.txnId = amountRequest.txnid.ToString();
                eReTRan.britetorId = amountRequest.plxid;
                eReTRan.licensePlate = amountRequest.licenseid;
                eReTRan.tranDate = amountRequest.transdate;
                eReTRan.workPeriodId = amountRequest.workperiodid;
                eReTRan.product = prdN;
                eReTRan.trace = amountRequest.txnid.ToString();
                eReTRan.customerName = strName;
                eReTRan.identityId = null;
                eReTRan.emailAddress = strEmailAddress;
                eReTRan.foneNumber = strPhone;
                eReTRan.dataSignature = "";

                // A receipt for pumptrantype "1" needs status "00", a positive amount and either
                // trantype "1" or paytype 2. Trantype "1" reports the full amount and qty; the
                // other case reports the remaining amount and remainingQty.
                if (amountRequest.pumptrantype == "1" && amountRequest.statuscode == "00" && amountRequest.amount > 0
                    && (amountRequest.trantype == "1" || amountRequest.paytype == 2))
                {
                    isReceipt = true;
                    eReTRan.totalAmount = amountRequest.trantype == "1" ? amountRequest.amount : amountRequest.remainingamount;
                    eReTRan.totalQuantity = amountRequest.trantype == "1" ? qty : remainingQty;
                    eReTRan.bonusQuantity = 0;
                    eReTRan.retailUnitPrice = retailPrice;
                    eReTRan.bonusAmount = 0;
                    eReTRan.quantity = amountRequest.trantype == "1" ? qty : remainingQty;
                    eReTRan.unitPrice = price;
                    eReTRan.amount = amountRequest.trantype == "1" ? amountRequest.amount : amountRequest.remainingamount;
                    eReTRan.revertAmount = 0;
                    eReTRan.revertType = null;
                }
                else if (amountRequest.pumptrantype == "7" && amountRequest.statuscode == "00")
                {
                    // For pumptrantype "7", trantypes 9 and 19 report the amount plus the
                    // remaining amount. The comma-delimited lookup keeps "1" from matching: ",1,"
                    // is not found in ",9,19,".
                    isReceipt = true;
                    eReTRan.totalAmount = ",9,19,".Contains("," + amountRequest.trantype + ",") ? amountRequest.amount + amountRequest.remainingamount : amountRequest.remainingamount;
                    eReTRan.totalQuantity = ",9,19,".Contains("," + amountRequest.trantype + ",") ? qty + remainingQty : remainingQty;
                    eReTRan.bonusQuantity = remainingQty;
                    eReTRan.retailUnitPrice = price;
                    eReTRan.bonusAmount = amountRequest.remainingamount;
                    // Only trantype "19" reports the paid quantity and amount separately; other
                    // types report 0 for both.
                    eReTRan.quantity = amountRequest.trantype == "19" ? qty : 0;
                    eReTRan.unitPrice = price;
                    eReTRan.amount = amountRequest.trantype == "19" ? amountRequest.amount : 0;
                    eReTRan.revertAmount = 0;
                    eReTRan.revertType = null;
                }
                // Nothing is sent unless one of the two cases above matched.
                if (isReceipt)
                {
                    try
                    {
                        // The catch only covers creating and starting the thread. Errors inside
                        // SendEReceipt happen on the new thread and never reach it.
                        new Thread(() =>
                        {
                            var note = "";
                            Utils.SendEReceipt(eReTRan.ToJObjectRequest(), ref note);
                        }).Start();
                    }
                    catch
                    {

                    }
                }
            }
            catch (Exception e)
            {
                // Reached when conversion fails or when code after the database block throws. The
                // reply then uses a fixed apiname, a requestdate field and the full exception
                // text.
                response = JObject.FromObject((new
                {
                    apiname = "egas_paymentresult",
                    requestdate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    statuscode = "01",
                    note = "UNSUCCESS| Error JObject to AmountRequest! " + e.ToString(),
                }));
                SocketManager.threadWriteToFile.Enqueue(new Common.Utilities.ErrorLog("CMDPaymentResult", "Error JObject to AmountRequest " + e.ToString()));
            }
            // Never null, since every path above assigns response.
            return response;
        }

        /// <summary>
        /// Doubles each single quote so the value fits inside a quoted SQL literal; for example,
        /// a'b becomes a''b. Null becomes "".
        /// </summary>
        private static string escapeSql(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Checks that the text is a number in invariant culture and returns it unchanged for
        /// direct insertion into SQL.
        /// </summary>
        private static string sqlNumber(string value)
        {
            decimal number;
            // NumberStyles.Float accepts signs, a decimal point, exponents and surrounding spaces,
            // but not thousands separators. So "12.5" and " 7 " pass, while "1,5" fails.
            if (value == null || !decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                // Null or invalid text throws FormatException, which the inner catch turns into a
                // "01" reply.
                throw new FormatException("Invalid numeric value: " + value);
            }
            // The original text is returned, not the parsed decimal, so surrounding spaces or an
            // exponent stay in the SQL.
            return value;
        }
    }
}
