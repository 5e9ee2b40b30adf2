// Stand-in for the PAX POSLink SDK and the card terminal behind it, which are not served here: the
// terminal runs in process. A card with the balance POSLINK_CARD_BALANCE (dollars; no limit when unset,
// or PosLink.CardBalance) pays sales, voids take approved sales out of the open batch, and a batch
// close sums the batch and opens a new one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace POSLink
{
    public enum ProcessTransResultCode
    {
        OK,
        TimeOut,
        ERROR
    }

    public class ProcessTransResult
    {
        public ProcessTransResultCode Code;
        public string Msg;
    }

    public class CommSetting
    {
        public string CommType;
        public string DestIP;
        public string DestPort;
        public string TimeOut;
        public string SerialPort;
        public string BaudRate;
    }

    public class PaymentRequest
    {
        private static readonly string[] tenderTypes = { "UNKNOWN", "CREDIT", "DEBIT" };
        private static readonly string[] transTypes = { "UNKNOWN", "SALE", "RETURN", "VOID" };

        public int TenderType;
        public int TransType;
        public string Amount;
        public string OrigRefNum;
        public string ECRRefNum;

        public int ParseTenderType(string tenderType)
        {
            return Math.Max(0, Array.IndexOf(tenderTypes, tenderType));
        }

        public int ParseTransType(string transType)
        {
            return Math.Max(0, Array.IndexOf(transTypes, transType));
        }

        internal string Tender => tenderTypes[TenderType];
        internal string Trans => transTypes[TransType];
    }

    public class PaymentResponse
    {
        public string ResultCode;
        public string ResultTxt;
        public string RefNum;
        public string ApprovedAmount;
        public string BogusAccountNum;
        public string CardType;
        public string Message;
        public string AuthCode;
    }

    public class BatchRequest
    {
        public int TransType;
        public string Timestamp;
    }

    public class BatchResponse
    {
        public string ResultCode;
        public string ResultTxt;
        public string BatchNum;
        public string CreditCount;
        public string CreditAmount;
        public string DebitCount;
        public string DebitAmount;
        public string GiftCount;
        public string GiftAmount;
        public string EBTCount;
        public string EBTAmount;
    }

    public class PosLink
    {
        private const string Approved = "000000";
        private const string Declined = "000100";
        // The card that the terminal reads.
        private const string CardType = "VISA";
        private const string CardNumber = "4111111111111111";

        private class Sale
        {
            public string RefNum;
            public string Tender;
            public long Cents;
        }

        private static readonly object terminal = new object();
        private static readonly List<Sale> batch = new List<Sale>();
        private static readonly Random random = new Random();
        private static int lastRefNum;
        private static int lastBatchNum;

        public static decimal? CardBalance = decimal.TryParse(Environment.GetEnvironmentVariable("POSLINK_CARD_BALANCE"),
            NumberStyles.Number, CultureInfo.InvariantCulture, out decimal balance) ? balance : (decimal?)null;

        public CommSetting CommSetting;
        public PaymentRequest PaymentRequest;
        public BatchRequest BatchRequest;
        public PaymentResponse PaymentResponse;
        public BatchResponse BatchResponse;

        public ProcessTransResult ProcessTrans()
        {
            if (CommSetting == null || string.IsNullOrEmpty(CommSetting.DestIP))
                return Error("No terminal address (DestIP) is set.");
            if (!int.TryParse(CommSetting.DestPort, out _))
                return Error("The terminal port '" + CommSetting.DestPort + "' is not a number.");
            lock (terminal)
            {
                if (PaymentRequest != null)
                {
                    if (PaymentRequest.Tender == "UNKNOWN") return Error("Unsupported tender type.");
                    if (PaymentRequest.Trans == "VOID")
                        PaymentResponse = Void(PaymentRequest.OrigRefNum);
                    else if (!long.TryParse(PaymentRequest.Amount, out long cents) || cents <= 0)
                        return Error("Invalid amount '" + PaymentRequest.Amount + "'.");
                    else if (PaymentRequest.Trans == "SALE")
                        PaymentResponse = Pay(PaymentRequest.Tender, cents);
                    else if (PaymentRequest.Trans == "RETURN")
                        PaymentResponse = Refund(PaymentRequest.Tender, cents);
                    else
                        return Error("Unsupported transaction type.");
                }
                else if (BatchRequest != null && BatchRequest.TransType == 1)
                    BatchResponse = CloseBatch();
                else
                    return Error("No request to process.");
            }
            return new ProcessTransResult { Code = ProcessTransResultCode.OK, Msg = "OK" };
        }

        private static ProcessTransResult Error(string message)
        {
            return new ProcessTransResult { Code = ProcessTransResultCode.ERROR, Msg = message };
        }

        private static PaymentResponse Pay(string tender, long cents)
        {
            long approved = CardBalance == null ? cents : Math.Min(cents, (long)(CardBalance.Value * 100));
            if (approved <= 0) return Decline("DECLINE");
            if (CardBalance != null) CardBalance -= approved / 100m;
            return Keep(Approve(approved), tender, approved);
        }

        private static PaymentResponse Refund(string tender, long cents)
        {
            if (CardBalance != null) CardBalance += cents / 100m;
            return Keep(Approve(cents), tender, -cents);
        }

        private static PaymentResponse Void(string refNum)
        {
            Sale sale = batch.Find(s => s.RefNum == refNum);
            if (sale == null) return Decline("ORIGINAL TRANSACTION NOT FOUND");
            batch.Remove(sale);
            if (CardBalance != null) CardBalance += sale.Cents / 100m;
            return Approve(Math.Abs(sale.Cents));
        }

        private static PaymentResponse Keep(PaymentResponse response, string tender, long cents)
        {
            batch.Add(new Sale { RefNum = response.RefNum, Tender = tender, Cents = cents });
            return response;
        }

        private static PaymentResponse Approve(long approved)
        {
            return new PaymentResponse
            {
                ResultCode = Approved,
                ResultTxt = "APPROVED",
                Message = "APPROVED",
                RefNum = (++lastRefNum).ToString(),
                AuthCode = random.Next(1000000).ToString("000000"),
                CardType = CardType,
                BogusAccountNum = CardNumber.Substring(CardNumber.Length - 4),
                ApprovedAmount = approved.ToString()
            };
        }

        private static PaymentResponse Decline(string text)
        {
            return new PaymentResponse { ResultCode = Declined, ResultTxt = text, Message = text, ApprovedAmount = "0" };
        }

        private static BatchResponse CloseBatch()
        {
            BatchResponse response = new BatchResponse { ResultCode = Approved, GiftCount = "0", GiftAmount = "0", EBTCount = "0", EBTAmount = "0" };
            if (batch.Count == 0)
            {
                response.ResultTxt = "NOT FOUND";
                return response;
            }
            response.ResultTxt = "OK";
            response.BatchNum = (++lastBatchNum).ToString();
            response.CreditCount = batch.Count(s => s.Tender == "CREDIT").ToString();
            response.CreditAmount = batch.Where(s => s.Tender == "CREDIT").Sum(s => s.Cents).ToString();
            response.DebitCount = batch.Count(s => s.Tender == "DEBIT").ToString();
            response.DebitAmount = batch.Where(s => s.Tender == "DEBIT").Sum(s => s.Cents).ToString();
            batch.Clear();
            return response;
        }
    }
}
