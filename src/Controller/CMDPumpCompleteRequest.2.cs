/*
 * Builds the product lines for one pump transaction by reading its payment rows, with their pump
 * and unit log data, in one query. Header values (egas reference, license, card, product, start
 * time and whether sending is blocked) come from the first row. Lines are built only when the egas
 * reference is empty or "-1". With result type 1, each payment row becomes a line at its full paid
 * amount. With result type 2, the pump's returned quantity and amount are spread over the rows in
 * order, and the row that is only partly covered gets a reduced amount; totals go back through ref
 * parameters and the recordset is closed before returning.
 */
using ADODB;
using ServerManager.Controller;
using Common.LogProcess;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.API;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Numerics;
using VNPTAPI.Model;
using VNPTAPI.Utilities;

namespace ServerManager.Controller {
    public partial class CMDPumpCompleteRequest {

        /// <summary>
        /// Danh sách sp cần tạo phiếu xuất bán
        /// </summary>
        /// <param name="trType">input/output</param>
        /// <param name="orderAmount">Khong tra ve (Đổi sang nhận tham số orderamount),Dùng để tính toán</param>
        /// <param name="actualamount">Tra ve</param>
        /// <param name="actualquantity">Tra ve</param>
        /// <returns>List product</returns>
        public static List<PrEgas> getListPrEgasToCreateVoucher(BigInteger txnid, Recordset RS, Connection conn, ref string trType,
            ref string wsId, ref string britetorId, ref decimal orderAmount, ref decimal actualamount, ref decimal actualquantity,
            out string egasId, ref string licenseid, ref string cardNumber, ref string tranType, ref string prdC,
            ref string prdN, out bool isNotSendBRITETOR, out long pumpLogStartTime, ref string plxidOfPointCust)
        {
            // Holds the retAmt column of the current row in the result type 2 loop. It is re-read
            // on every row, unlike the local retAmt, which is a running remainder.
            decimal rowAmount = 0;
            decimal paymentRemainner;
            decimal pumpRemainner;
            // Comes back empty when the query finds no rows, when an egas reference is already
            // set, when the result type is neither "1" nor "2", or when an exception occurs.
            List<PrEgas> listPrEgas = new List<PrEgas>();
            egasId = "";
            isNotSendBRITETOR = false;//mac dinh cho phep gui den britetor
            pumpLogStartTime = 0;
            try
            {
                // Yields one row per PayLog line of this transaction, joined to its PumpLog and to
                // UnitLog rows with Flag 1, for pump transaction type 4 only. COALESCE takes the
                // PayLog product, pump, POS and shift before the PumpLog ones. Rows are ordered by
                // PayLog id, which sets the order in which result type 2 uses up the returned
                // quantity.
                String query = string.Format(@"SELECT COALESCE(Pa.ProductId, Pu.ProductI) prdId, P.I prodIdStr, P.N prdN, COALESCE(Pa.PumpId, Pu.PumpTDHID) pumpId, 
                            COALESCE(Pa.POSId, Pu.POS) posId, COALESCE(Pa.WSId, Pu.WShift) wshiftId, PayPrice, PAYQty, PAYAmt, Pu.retQty, 
                            Pu.SalePrice, Pu.cmdAmt, Pu.retAmt, Pa.TrType, Pa.SysU, Pa.CustCode, Pa.ResultType, Pa.EgasRef, Pa.licenseid, 
                            Pa.CardNumber, Pa.T, Pa.I PaylogId, Pa.var2 ContractNo, Pa.var3 quotaId, COALESCE(Pa.sendBRITETORStatus, -1) sendBRITETORStatus,
                            Uni.I LogID, Uni.PumpIdEgas2 PumpIdEgas, Pu.cmdTime, Pu.cmdQty, Pu.retTime,COALESCE(Uni.StartTime, Uni.AyDate) StartTime, Pa.PumpTranType, Pa.MerchantId, Pa.TerminalId,
                            Pa.CalAmt SendBRITETORAmt, Pa.posworkperiod, Pa.sendBRITETORMsg, Pa.ClientId, CreditCust, IVCust, PointCust, PLXIDOfPointCust, ToCust, CustQuotaId, COALESCE(Pa.i3, -1) vehicleType
                            FROM PumpLog Pu inner join PayLog Pa on Pu.I = Pa.TxnId  
                            Inner join UnitLog Uni on Uni.txnid = Pu.I And Uni.Flag = 1
                            Left join P On P.C = COALESCE(Pa.ProductId, Pu.ProductI)
                            Where Pa.PumpTranType = {0} And Pa.TxnID = {1}
                            ORDER BY Pa.I", "4", txnid);
                RS.Open(query);
                if (!RS.EOF)
                {
                    // The query maps a null status to -1, so a null status also blocks sending.
                    // Commas on both sides make the match exact: a status of -11 gives ",-11,",
                    // which is not in the list, so the result is false.
                    isNotSendBRITETOR = ",-1,-101,-111,".Contains("," + RS.Fields["sendBRITETORStatus"].Value.ToString() + ",");
                    Console.WriteLine(isNotSendBRITETOR);
                    egasId = RS.Fields["EgasRef"].Value.ToString();
                    licenseid = RS.Fields["licenseid"].Value.ToString();
                    cardNumber = RS.Fields["CardNumber"].Value.ToString();
                    tranType = RS.Fields["T"].Value.ToString();
                    prdC = RS.Fields["prdId"].Value is DBNull ? "" : RS.Fields["prdId"].Value.ToString();
                    prdN = RS.Fields["prdN"].Value is DBNull ? "" : RS.Fields["prdN"].Value.ToString();
                    pumpLogStartTime = Utils.CLngNull(RS.Fields["startTime"].Value);
                    // When a reference is already set, the method returns an empty list with only
                    // the header values filled, and trType, wsId and britetorId keep the caller's
                    // values.
                    if (egasId == "" || egasId == "-1") //cac lan sau
                    {
                        trType = RS.Fields["TrType"].Value.ToString();
                        // These come from the first row and act as the budget that result type 2
                        // spends row by row. A null value makes decimal.Parse throw, which sends
                        // control to the catch block.
                        decimal retQty = decimal.Parse(RS.Fields["retQty"].Value.ToString());
                        decimal retAmt = decimal.Parse(RS.Fields["retAmt"].Value.ToString());

                        decimal price, volume;//sl, so tien, gia cua 1 hang
                        price = 0;
                        decimal itemprice, itemamount;//sl, so tien, gia cua 1 lit
                        long logId;

                        // The flag sticks: once any row has PayPrice different from SalePrice, it
                        // stays true for all later rows.
                        bool _isReadingPrice = false;

                        wsId = RS.Fields["wshiftId"].Value.ToString();
                        britetorId = RS.Fields["CustCode"].Value.ToString();
                        string resultType = RS.Fields["ResultType"].Value.ToString();//da cham bao nhieu %
                        PrEgas tempPrEgas;

                        if (resultType == "1")
                        {
                            while (!RS.EOF)
                            {
                                // A null PAYAmt counts as 0, but PAYQty and PayPrice are parsed
                                // strictly, so a null in either one throws.
                                paymentRemainner = decimal.Parse(RS.Fields["PAYAmt"].Value is DBNull ? "0" : RS.Fields["PAYAmt"].Value.ToString());
                                // orderAmount, actualamount and actualquantity are added onto
                                // whatever the caller passed in.
                                orderAmount = orderAmount + paymentRemainner;
                                pumpRemainner = decimal.Parse(RS.Fields["PAYQty"].Value.ToString());
                                price = decimal.Parse(RS.Fields["PayPrice"].Value.ToString());//gia
                                logId = RS.Fields["SysU"].Value is DBNull ? 0 : long.Parse(RS.Fields["SysU"].Value.ToString());
                                long paylogId = RS.Fields["PaylogId"].Value is DBNull ? 0 : long.Parse(RS.Fields["PaylogId"].Value.ToString());

                                string prdId = RS.Fields["prodIdStr"].Value is DBNull ? "" : RS.Fields["prodIdStr"].Value.ToString();

                                string contractNo = RS.Fields["ContractNo"].Value is DBNull ? "" : RS.Fields["ContractNo"].Value.ToString();
                                string quotaId = RS.Fields["quotaId"].Value is DBNull ? "0" : RS.Fields["quotaId"].Value.ToString();

                                // This is overwritten on every row, so the ref value ends up
                                // holding the last row's value.
                                plxidOfPointCust = Utils.StrNull(RS.Fields["PLXIDOfPointCust"].Value);

                                tempPrEgas = new PrEgas(prdId, prdC, prdN, price, paymentRemainner, logId, licenseid, paylogId, contractNo, quotaId,
                                    Utils.StrNull(RS.Fields["LogID"].Value), Utils.CLngNull(RS.Fields["PumpIdEgas"].Value), 0,
                                    Utils.CLngNull(RS.Fields["cmdTime"].Value), Utils.DecimNull(RS.Fields["cmdAmt"].Value), Utils.DecimNull(RS.Fields["cmdQty"].Value),
                                    Utils.CLngNull(RS.Fields["retTime"].Value), Utils.DecimNull(RS.Fields["retAmt"].Value),
                                    Utils.DecimNull(RS.Fields["retQty"].Value), Utils.CLngNull(RS.Fields["startTime"].Value),
                                    Utils.CLngNull(RS.Fields["PumpTranType"].Value), Utils.StrNull(RS.Fields["MerchantId"].Value), Utils.StrNull(RS.Fields["TerminalId"].Value),
                                    Utils.DecimNull(RS.Fields["SendBRITETORAmt"].Value), Utils.CLngNull(RS.Fields["ResultType"].Value),
                                    Utils.StrNull(RS.Fields["posworkperiod"].Value), Utils.CLngNull(RS.Fields["sendBRITETORStatus"].Value),
                                    Utils.StrNull(RS.Fields["sendBRITETORMsg"].Value), Utils.DecimNull(RS.Fields["SalePrice"].Value), 5,
                                    Utils.CIntNull(RS.Fields["ClientId"].Value));

                                //Dung cho autocheckout
                                tempPrEgas.creditCustId = Utils.CLngNull(RS.Fields["CreditCust"].Value);
                                tempPrEgas.ivCustId = Utils.CLngNull(RS.Fields["IVCust"].Value);
                                tempPrEgas.pointCustId = Utils.CLngNull(RS.Fields["PointCust"].Value);
                                tempPrEgas.plxidOfPointCust = plxidOfPointCust;
                                tempPrEgas.toCustId = Utils.CLngNull(RS.Fields["ToCust"].Value);
                                tempPrEgas.custQuotaId = Utils.CLngNull(RS.Fields["CustQuotaId"].Value);
                                tempPrEgas.vehicleType = Utils.CLngNull(RS.Fields["vehicleType"].Value);

                                listPrEgas.Add(tempPrEgas);
                                actualamount = actualamount + paymentRemainner;
                                actualquantity = actualquantity + pumpRemainner;
                                RS.MoveNext();
                            }
                        }
                        else if (resultType == "2")
                        {
                            // The loop stops once retQty reaches 0, so rows after that are
                            // skipped. Example: PAYQty 10 and 10, retQty 15: row 1 takes 10 and
                            // row 2 takes 5.
                            while (!RS.EOF && retQty > 0)
                            {
                                paymentRemainner = decimal.Parse(RS.Fields["PAYAmt"].Value is DBNull ? "0" : RS.Fields["PAYAmt"].Value.ToString());
                                orderAmount = orderAmount + paymentRemainner;

                                pumpRemainner = decimal.Parse(RS.Fields["PAYQty"].Value.ToString());
                                volume = Math.Min(pumpRemainner, retQty);
                                // TryParse leaves 0 on a null or unparsable value, so missing
                                // prices or amounts do not throw here, unlike PAYQty.
                                decimal.TryParse(RS.Fields["PayPrice"].Value.ToString(), out price);
                                decimal.TryParse(RS.Fields["SalePrice"].Value.ToString(), out itemprice);
                                decimal.TryParse(RS.Fields["cmdAmt"].Value.ToString(), out itemamount);
                                decimal.TryParse(RS.Fields["retAmt"].Value.ToString(), out rowAmount);
                                logId = RS.Fields["SysU"].Value is DBNull ? 0 : long.Parse(RS.Fields["SysU"].Value.ToString());
                                long paylogId = RS.Fields["PaylogId"].Value is DBNull ? 0 : long.Parse(RS.Fields["PaylogId"].Value.ToString());

                                if (itemprice != price)
                                    _isReadingPrice = true;
                                // This applies when the remaining quantity covers only part of
                                // this row and the pump returned less than it was commanded. Then
                                // the line amount is either what is left of retAmt or price times
                                // volume, rounded half away from zero. Example: price 19000 with
                                // volume 5 gives 95000.
                                if (volume < pumpRemainner && rowAmount < itemamount)
                                {
                                    // The leftover retAmt is used only while every row so far has
                                    // had PayPrice equal to SalePrice.
                                    if (price == itemprice && _isReadingPrice == false)
                                        paymentRemainner = Math.Round(retAmt, MidpointRounding.AwayFromZero);
                                    else
                                        paymentRemainner = Math.Round(price * volume, MidpointRounding.AwayFromZero);
                                }

                                string prdId = RS.Fields["prodIdStr"].Value is DBNull ? "" : RS.Fields["prodIdStr"].Value.ToString();

                                string contractNo = RS.Fields["ContractNo"].Value is DBNull ? "" : RS.Fields["ContractNo"].Value.ToString();
                                string quotaId = RS.Fields["quotaId"].Value is DBNull ? "0" : RS.Fields["quotaId"].Value.ToString();
                                plxidOfPointCust = Utils.StrNull(RS.Fields["PLXIDOfPointCust"].Value);

                                tempPrEgas = new PrEgas(prdId, prdC, prdN, price, paymentRemainner, logId, licenseid, paylogId, contractNo, quotaId,
                                    Utils.StrNull(RS.Fields["LogID"].Value), Utils.CLngNull(RS.Fields["PumpIdEgas"].Value), 0,
                                    Utils.CLngNull(RS.Fields["cmdTime"].Value), Utils.DecimNull(RS.Fields["cmdAmt"].Value), Utils.DecimNull(RS.Fields["cmdQty"].Value),
                                    Utils.CLngNull(RS.Fields["retTime"].Value), Utils.DecimNull(RS.Fields["retAmt"].Value),
                                    Utils.DecimNull(RS.Fields["retQty"].Value), Utils.CLngNull(RS.Fields["startTime"].Value),
                                    Utils.CLngNull(RS.Fields["PumpTranType"].Value), Utils.StrNull(RS.Fields["MerchantId"].Value), Utils.StrNull(RS.Fields["TerminalId"].Value),
                                    Utils.DecimNull(RS.Fields["SendBRITETORAmt"].Value), Utils.CLngNull(RS.Fields["ResultType"].Value),
                                    Utils.StrNull(RS.Fields["posworkperiod"].Value), Utils.CLngNull(RS.Fields["sendBRITETORStatus"].Value),
                                    Utils.StrNull(RS.Fields["sendBRITETORMsg"].Value), Utils.DecimNull(RS.Fields["SalePrice"].Value), 5,
                                    Utils.CIntNull(RS.Fields["ClientId"].Value));

                                //Dung cho autocheckout
                                tempPrEgas.creditCustId = Utils.CLngNull(RS.Fields["CreditCust"].Value);
                                tempPrEgas.ivCustId = Utils.CLngNull(RS.Fields["IVCust"].Value);
                                tempPrEgas.pointCustId = Utils.CLngNull(RS.Fields["PointCust"].Value);
                                tempPrEgas.plxidOfPointCust = plxidOfPointCust;
                                tempPrEgas.toCustId = Utils.CLngNull(RS.Fields["ToCust"].Value);
                                tempPrEgas.custQuotaId = Utils.CLngNull(RS.Fields["CustQuotaId"].Value);
                                tempPrEgas.vehicleType = Utils.CLngNull(RS.Fields["vehicleType"].Value);

                                listPrEgas.Add(tempPrEgas);
                                // If the pump returned at least the commanded amount, the line
                                // amount is added. Otherwise, with equal prices, the total is set
                                // (not added) to the pump's retAmt, so it ends equal to that
                                // figure whatever earlier rows added. Example: rows of 200000
                                // each, cmdAmt 400000, retAmt 300000: the total is 300000 after
                                // row 1 and again after row 2.
                                if (itemamount <= rowAmount)
                                {
                                    actualamount = actualamount + paymentRemainner;
                                }
                                else{
                                    if (price == itemprice)
                                    {
                                        actualamount = rowAmount;
                                    }
                                    else
                                    {
                                        // With unequal prices, the total grows by the priced
                                        // volume. Example: price 19000, volumes 10 then 5 give
                                        // 190000 + 95000 = 285000.
                                        actualamount = actualamount + Math.Round(price * volume, MidpointRounding.AwayFromZero);
                                    }
                                }
                                actualquantity = actualquantity + volume;
                                // retAmt is reduced by the line amount, which may already have
                                // been replaced above, so a partial row later on receives exactly
                                // what remains. Example: 300000 minus 200000 leaves 100000 for row
                                // 2.
                                retQty -= volume;
                                retAmt -= paymentRemainner;
                                RS.MoveNext();
                            }
                        }
                    }
                }
                // This closes the recordset on the normal path. If an exception occurs before this
                // line, the finally block closes it instead.
                RS.Close();
            }
            catch (Exception ex)
            {
                // On any failure the error is queued to the log and no lines are returned, so no
                // invoice is made from a partial read. Ref totals may be partly accumulated.
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("CMDPumpCompleteRequest", "Lỗi khi lấy dữ liệu bơm: " + ex.ToString()));
                listPrEgas.Clear();
            }
            finally
            {
                if (RS.State != (int)ObjectStateEnum.adStateClosed)
                    RS.Close();
            }

            return listPrEgas;
        }
    }
}
