using System;
using System.Drawing;
using System.Windows.Forms;
using POSLink;

namespace solvonix
{
    /// <summary>
    /// Shows the total and runs a card sale on the terminal at IPAddress:PortNo; closes by itself, with
    /// the terminal's answer in CCResult: DialogResult OK when approved, Cancel when not.
    /// </summary>
    public class dlgPaymentSP30 : WaitForm
    {
        public string Total;
        public string IPAddress;
        public string PortNo;
        public int paymentTimeout = 80;
        public CreditcardResult CCResult;

        public dlgPaymentSP30()
        {
            ClientSize = new Size(480, 200);
            Text = "Card Payment";
        }

        protected virtual string Prompt => "Total: $" + Total + "\nPlease insert, tap or swipe your card";

        // Turns the approved cents into the dollars of CCResult.Amount.
        protected virtual decimal AmountRate => 0.01M;

        protected virtual PaymentRequest MakeRequest()
        {
            PaymentRequest req = new PaymentRequest();
            req.TenderType = req.ParseTenderType("CREDIT");
            req.TransType = req.ParseTransType("SALE");
            req.Amount = Cents(Total);
            req.ECRRefNum = "1";
            return req;
        }

        protected virtual void Approved(PaymentResponse prs)
        {
            CCResult.partialPaymentAmount = Convert.ToDecimal(prs.ApprovedAmount) < Convert.ToDecimal(Cents(Total)) ? CCResult.Amount : "";
        }

        protected static string Cents(string amount)
        {
            return (Convert.ToDecimal(amount) * 100M).ToString("0");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            lblInfo.Text = Prompt;
            Refresh();
            DialogResult = Process() ? DialogResult.OK : DialogResult.Cancel;
        }

        private bool Process()
        {
            CCResult = new CreditcardResult();
            CCResult.partialPaymentAmount = "";
            try
            {
                PosLink poslink = new PosLink();
                CommSetting cs = new CommSetting();
                cs.DestPort = PortNo;
                cs.DestIP = IPAddress;
                cs.TimeOut = (paymentTimeout * 1000).ToString();
                cs.CommType = "TCP";
                poslink.CommSetting = cs;
                PaymentRequest req = MakeRequest();
                poslink.PaymentRequest = req;
                string edcType = req.TenderType == req.ParseTenderType("DEBIT") ? "DEBIT" : "CREDIT";
                CCResult.EDCType = edcType;

                ProcessTransResult ptr = poslink.ProcessTrans();
                if (ptr.Code != ProcessTransResultCode.OK)
                {
                    CCResult.ResultText = ptr.Code == ProcessTransResultCode.TimeOut ? "Action Timeout." : ptr.Msg;
                    return false;
                }
                PaymentResponse prs = poslink.PaymentResponse;
                if (prs.ResultCode != "000000")
                {
                    CCResult.ResultCode = prs.ResultCode;
                    CCResult.ResultText = prs.ResultTxt;
                    return false;
                }
                CCResult = Form1.approvedResult(prs, AmountRate);
                CCResult.EDCType = edcType;
                Approved(prs);
                return true;
            }
            catch (Exception ex)
            {
                CCResult.ResultText = ex.Message;
                return false;
            }
        }
    }
}
