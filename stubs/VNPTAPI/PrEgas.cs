// Stand-in for the outside library VNPTAPI (VNPTAPI.Model.PrEgas): one line of a sales document.
namespace VNPTAPI.Model
{
    public class PrEgas
    {
        public PrEgas(string productId, decimal price, decimal amount, string cardNo, string tranType, string refNo, string licensePlate)
            : this(productId, price, amount, cardNo, tranType, refNo)
        {
            LicenseId = licensePlate;
        }

        public PrEgas(string productId, decimal price, decimal amount, string cardNo, string tranType, string refNo)
        {
            ProductId = productId;
            donGia = price;
            dispamt = amount;
            CustCardNo = cardNo;
            TranType = tranType;
            PayRefNo = refNo;
        }

        public PrEgas(string productId, string productC, string productN, decimal donGia, decimal dispamt, long sysU, string licenseId,
            long payLogId, string contractNo, string quotaId, string logId, long pumpId, int logType, long cmdTime, decimal cmdAmt,
            decimal cmdQty, long retTime, decimal retAmt, decimal retQty, long startTime, long pumpTranType, string merchantId,
            string terminalId, decimal sendBritetorAmt, long resultType, string posWorkPeriod, long sendBritetorStatus,
            string sendBritetorMsg, decimal salePrice, int n30, int timeTran)
        {
            ProductId = productId;
            this.productC = productC;
            this.productN = productN;
            this.donGia = donGia;
            this.dispamt = dispamt;
            SysU = sysU;
            LicenseId = licenseId;
            PayLogId = payLogId;
            ContractNo = contractNo;
            QuotaId = quotaId;
            LogID = logId;
            PumpId = pumpId;
            LogType = logType;
            CmdTime = cmdTime;
            CmdAmt = cmdAmt;
            CmdQty = cmdQty;
            RetTime = retTime;
            RetAmt = retAmt;
            RetQty = retQty;
            StartTime = startTime;
            PumpTranType = pumpTranType;
            MerchantID = merchantId;
            TerminalID = terminalId;
            SendBRITETORAmt = sendBritetorAmt;
            ResultType = resultType;
            PosWorkPeriod = posWorkPeriod;
            SendBritetorStatus = sendBritetorStatus;
            SendBritetorMsg = sendBritetorMsg;
            SalePrice = salePrice;
            N30 = n30;
            TimeTran = timeTran;
        }

        public string ProductId { get; set; }
        public string productC { get; set; }
        public string productN { get; set; }
        public decimal donGia { get; set; }
        public decimal dispamt { get; set; }
        public long SysU { get; set; }
        public string LicenseId { get; set; }
        public long PayLogId { get; set; }
        public string ContractNo { get; set; }
        public string QuotaId { get; set; }
        public string TranType { get; set; }
        public long ResultType { get; set; }
        public string SendBritetorMsg { get; set; }
        public int N30 { get; set; }
        public long creditCustId { get; set; }
        public long ivCustId { get; set; }
        public long pointCustId { get; set; }
        public string plxidOfPointCust { get; set; }
        public long toCustId { get; set; }
        public long custQuotaId { get; set; }
        public long vehicleType { get; set; }
        public string LogID { get; set; }
        public decimal SalePrice { get; set; }
        public long RetTime { get; set; }
        public decimal CmdAmt { get; set; }
        public decimal CmdQty { get; set; }
        public long CmdTime { get; set; }
        public decimal RetAmt { get; set; }
        public decimal RetQty { get; set; }
        public long LogTime { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public int LogType { get; set; }
        public long PumpTranType { get; set; }
        public string MerchantID { get; set; }
        public string TerminalID { get; set; }
        public string PayReqID { get; set; }
        public long PayResTime { get; set; }
        public string PayRefNo { get; set; }
        public decimal SendBRITETORAmt { get; set; }
        public long PayMethod { get; set; }
        public string CustCardNo { get; set; }
        public string AprovalCode { get; set; }
        public string PayState { get; set; }
        public string PayInfo { get; set; }
        public string BankCode { get; set; }
        public decimal RemainingAmt { get; set; }
        public long PayType { get; set; }
        public string CustCardHash { get; set; }
        public string PosEntryMode { get; set; }
        public string PosWorkPeriod { get; set; }
        public string InvNo { get; set; }
        public long SendBritetorStatus { get; set; }
        public long VoucherState { get; set; }
        public decimal VoucherPoint { get; set; }
        public long VoucherID { get; set; }
        public long PumpId { get; set; }
        public string ManualStatus { get; set; }
        public int TimeTran { get; set; }
    }
}
