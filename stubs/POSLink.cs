// Stand-in for PAX's POSLink SDK and its terminal, which are not served here. It holds only the
// members Gateway.Pax reads and writes, and is a small in-memory terminal: it answers from what it
// was sent and keeps its payments, and so its open batch, in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace POSLink
{
    public class CommSetting
    {
        public string TimeOut { get; set; }
        public string CommType { get; set; }
        public string DestIP { get; set; }
        public string DestPort { get; set; }
        public string SerialPort { get; set; }
    }

    public class LogManagement
    {
        public string LogFilePath { get; set; }
    }

    public enum ProcessTransResultCode { OK, ERROR }

    public class ProcessTransResult
    {
        public ProcessTransResultCode Code { get; set; }
    }

    public abstract class Request
    {
        internal static readonly string[] Tenders = { "CREDIT", "DEBIT", "GIFT" };
        internal static readonly string[] Payments = { "SALE", "RETURN", "ISSUE", "ADJUST", "VOID" };

        internal abstract string[] TransTypes { get; }
        public int TransType { get; set; } = -1;

        public int ParseTransType(string name) { return Array.IndexOf(TransTypes, name); }
    }

    public class ManageRequest : Request
    {
        internal override string[] TransTypes { get { return new[] { "INIT" }; } }
    }

    public class ManageResponse
    {
        public string SN { get; set; }
    }

    public class PaymentRequest : Request
    {
        internal override string[] TransTypes { get { return Payments; } }
        public int TenderType { get; set; } = -1;
        public string ECRRefNum { get; set; }
        public string OrigRefNum { get; set; }
        public string Amount { get; set; }
        public string TipAmt { get; set; }
        public string TaxAmt { get; set; }
        public string CashBackAmt { get; set; }
        public string SurchargeAmt { get; set; }
        public string SigSavePath { get; set; }
        public string ExtData { get; set; }

        public int ParseTenderType(string name) { return Array.IndexOf(Tenders, name); }
    }

    public class PaymentResponse
    {
        public string ResultCode { get; set; }
        public string ResultTxt { get; set; }
        public string Timestamp { get; set; }
        public string RefNum { get; set; }
        public string ApprovedAmount { get; set; }
        public string BogusAccountNum { get; set; }
        public string CardType { get; set; }
        public string AuthCode { get; set; }
        public string SigFileName { get; set; }
        public string SignData { get; set; }
        public string RemainingBalance { get; set; }
        public string ExtData { get; set; }
    }

    public class ReportRequest : Request
    {
        internal override string[] TransTypes { get { return new[] { "LOCALTOTALREPORT", "LOCALDETAILREPORT" }; } }
        public int EDCType { get; set; } = -1;
        public int PaymentType { get; set; } = -1;
        public string RefNum { get; set; }
        public string ECRRefNum { get; set; }

        public int ParseEDCType(string name) { return Array.IndexOf(Tenders, name); }
        public int ParsePaymentType(string name) { return Array.IndexOf(Payments, name); }
    }

    public class Totals
    {
        public string ResultCode { get; set; }
        public string ResultTxt { get; set; }
        public string BatchNum { get; set; }
        public string CreditCount { get; set; }
        public string CreditAmount { get; set; }
        public string DebitCount { get; set; }
        public string DebitAmount { get; set; }
        public string GiftCount { get; set; }
        public string GiftAmount { get; set; }
    }

    public class ReportResponse : Totals
    {
        public string PaymentType { get; set; }
        public string Timestamp { get; set; }
        public string RefNum { get; set; }
        public string ECRRefNum { get; set; }
        public string ApprovedAmount { get; set; }
        public string BogusAccountNum { get; set; }
        public string CardType { get; set; }
        public string AuthCode { get; set; }
        public string ExtData { get; set; }
    }

    public class BatchRequest : Request
    {
        internal override string[] TransTypes { get { return new[] { "BATCHCLOSE" }; } }
    }

    public class BatchResponse : Totals
    {
    }

    public class PosLink
    {
        private const string Approved = "000000", Declined = "000100";

        private class Payment
        {
            public int Batch, Type, Tender;
            public long Amount;
            public bool Voided;
            public string RefNum, ECRRefNum, AuthCode, Timestamp;
        }

        // The terminal: every payment it approved, the open batch's number and the last RefNum.
        private static readonly List<Payment> payments = new List<Payment>();
        private static int batchNum = 1, lastRefNum = 0;
        private static readonly Random random = new Random();

        public CommSetting CommSetting { get; set; }
        public LogManagement LogManageMent { get; set; }
        public ManageRequest ManageRequest { get; set; }
        public ManageResponse ManageResponse { get; private set; }
        public PaymentRequest PaymentRequest { get; set; }
        public PaymentResponse PaymentResponse { get; private set; }
        public ReportRequest ReportRequest { get; set; }
        public ReportResponse ReportResponse { get; private set; }
        public BatchRequest BatchRequest { get; set; }
        public BatchResponse BatchResponse { get; private set; }

        /// <summary>
        /// Handles the request set on this link. With no CommSetting the terminal cannot be
        /// reached, and the result is ERROR.
        /// </summary>
        public ProcessTransResult ProcessTrans()
        {
            if (CommSetting == null) return new ProcessTransResult { Code = ProcessTransResultCode.ERROR };
            lock (payments)
            {
                // The serial number is fixed here, whereas a real terminal reports its own serial
                // number on INIT.
                if (ManageRequest != null) ManageResponse = new ManageResponse { SN = "STANDIN00001" };
                else if (PaymentRequest != null) PaymentResponse = Pay(PaymentRequest);
                else if (ReportRequest != null) ReportResponse = Report(ReportRequest);
                else if (BatchRequest != null)
                {
                    // Closing only totals the in-memory batch and moves to the next batch number.
                    // Nothing is settled with a host, as a real terminal's batch close would do.
                    BatchResponse = Sum(new BatchResponse(), -1);
                    batchNum++;
                }
            }
            return new ProcessTransResult { Code = ProcessTransResultCode.OK };
        }

        private static long Cents(string amount)
        {
            long cents;
            return long.TryParse(amount, out cents) ? cents : 0;
        }

        private static bool Open(Payment p) { return p.Batch == batchNum; }

        // SALE, RETURN and ISSUE count in the totals, RETURN against them; VOID and ADJUST act on
        // the payment they name.
        private static bool Counted(Payment p) { return !p.Voided && p.Type < 3; }

        private static long Signed(Payment p) { return p.Type == 1 ? -p.Amount : p.Amount; }

        /// <summary>
        /// The masked account and card brand are fixed per tender here; a real terminal reports the
        /// card it read.
        /// </summary>
        private static string Account(int tender) { return tender == 2 ? "************5678" : "************1111"; }

        private static string Card(int tender) { return tender == 2 ? "GIFT" : "VISA"; }

        private static PaymentResponse Pay(PaymentRequest req)
        {
            string type = req.TransType < 0 ? null : Request.Payments[req.TransType];
            Payment orig = payments.FirstOrDefault(p => Open(p) && Counted(p) && p.RefNum == req.OrigRefNum);
            if (type == null) return new PaymentResponse { ResultCode = Declined, ResultTxt = "UNKNOWN TRANSACTION" };
            if (type == "VOID" || type == "ADJUST")
            {
                if (orig == null) return new PaymentResponse { ResultCode = Declined, ResultTxt = "NO SUCH REFNUM" };
                if (type == "VOID") orig.Voided = true;
                else orig.Amount = Cents(req.Amount);
            }
            // The auth code is six random digits rather than one issued by the card's host.
            var pay = new Payment
            {
                Batch = batchNum, Type = req.TransType, Tender = orig != null ? orig.Tender : req.TenderType,
                Amount = orig != null ? orig.Amount : Cents(req.Amount) + Cents(req.TipAmt) + Cents(req.CashBackAmt) + Cents(req.SurchargeAmt),
                RefNum = (++lastRefNum).ToString(), ECRRefNum = req.ECRRefNum,
                AuthCode = random.Next(1000000).ToString("D6"), Timestamp = DateTime.Now.ToString("yyyyMMddHHmmss")
            };
            payments.Add(pay);
            // A gift card's balance: ISSUE and RETURN load it, SALE spends it.
            long gift = payments.Where(p => p.Tender == 2 && Counted(p)).Sum(p => p.Type == 0 ? -p.Amount : p.Amount);
            return new PaymentResponse
            {
                ResultCode = Approved, ResultTxt = "APPROVED", Timestamp = pay.Timestamp, RefNum = pay.RefNum,
                ApprovedAmount = pay.Amount.ToString(), BogusAccountNum = Account(pay.Tender), CardType = Card(pay.Tender), AuthCode = pay.AuthCode,
                SigFileName = req.SigSavePath == null ? null : req.SigSavePath + "/" + pay.RefNum + ".sig",
                RemainingBalance = pay.Tender == 2 ? gift.ToString() : null
            };
        }

        private static ReportResponse Report(ReportRequest req)
        {
            if (req.TransType == 0) return Sum(new ReportResponse(), req.EDCType);
            if (req.TransType != 1) return new ReportResponse { ResultCode = Declined, ResultTxt = "UNKNOWN REPORT" };
            Payment pay = payments.FirstOrDefault(p => Open(p)
                && (req.RefNum == null || p.RefNum == req.RefNum)
                && (req.EDCType < 0 || p.Tender == req.EDCType)
                && (req.PaymentType < 0 || p.Type == req.PaymentType)
                && (req.ECRRefNum == null || p.ECRRefNum == req.ECRRefNum));
            if (pay == null) return new ReportResponse();
            return new ReportResponse
            {
                ResultCode = Approved, ResultTxt = "OK", PaymentType = Request.Payments[pay.Type], Timestamp = pay.Timestamp,
                RefNum = pay.RefNum, ECRRefNum = pay.ECRRefNum, ApprovedAmount = pay.Amount.ToString(),
                BogusAccountNum = Account(pay.Tender), CardType = Card(pay.Tender), AuthCode = pay.AuthCode
            };
        }

        // The open batch's counts and amounts for each tender, or for the one asked.
        private static T Sum<T>(T res, int tender) where T : Totals
        {
            Func<int, IEnumerable<Payment>> of = t => payments.Where(p => Open(p) && p.Tender == t && (tender < 0 || t == tender) && Counted(p));
            res.ResultCode = Approved;
            res.ResultTxt = "OK";
            res.BatchNum = batchNum.ToString();
            res.CreditCount = of(0).Count().ToString();
            res.CreditAmount = of(0).Sum(Signed).ToString();
            res.DebitCount = of(1).Count().ToString();
            res.DebitAmount = of(1).Sum(Signed).ToString();
            res.GiftCount = of(2).Count().ToString();
            res.GiftAmount = of(2).Sum(Signed).ToString();
            return res;
        }
    }
}
