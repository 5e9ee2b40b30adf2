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
    public class dlgPaymentSP30 : Form
    {
        public string Total;
        public string IPAddress;
        public string PortNo;
        public int paymentTimeout = 80;
        public CreditcardResult CCResult;
        private Label lblMessage;

        public dlgPaymentSP30()
        {
            lblMessage = new Label();
            lblMessage.Dock = DockStyle.Fill;
            lblMessage.TextAlign = ContentAlignment.MiddleCenter;
            lblMessage.Font = new Font(FontFamily.GenericSansSerif, 16F);
            Controls.Add(lblMessage);
            ClientSize = new Size(480, 200);
            ControlBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            Text = "Card Payment";
        }

        protected virtual string Prompt => "Total: $" + Total + "\nPlease insert, tap or swipe your card";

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
            CCResult.Amount = String.Format("{0:0.00}", Convert.ToDecimal(prs.ApprovedAmount) * 0.01M);
            CCResult.partialPaymentAmount = Convert.ToDecimal(prs.ApprovedAmount) < Convert.ToDecimal(Cents(Total)) ? CCResult.Amount : "";
        }

        protected static string Cents(string amount)
        {
            return (Convert.ToDecimal(amount) * 100M).ToString("0");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            lblMessage.Text = Prompt;
            Refresh();
            DialogResult = Process() ? DialogResult.OK : DialogResult.Cancel;
        }

        private bool Process()
        {
            CCResult = new CreditcardResult();
            CCResult.ResponseCode = 0;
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
                CCResult.EDCType = req.TenderType == req.ParseTenderType("DEBIT") ? "DEBIT" : "CREDIT";

                ProcessTransResult ptr = poslink.ProcessTrans();
                PaymentResponse prs = poslink.PaymentResponse;
                if (ptr.Code != ProcessTransResultCode.OK)
                {
                    CCResult.ResultText = ptr.Code == ProcessTransResultCode.TimeOut ? "Action Timeout." : ptr.Msg;
                    return false;
                }
                CCResult.ResultCode = prs.ResultCode;
                CCResult.ResultText = prs.ResultTxt;
                if (prs.ResultCode != "000000")
                {
                    return false;
                }
                CCResult.CardType = prs.CardType;
                CCResult.Last4Digit = prs.BogusAccountNum;
                CCResult.ExpDate = "";
                CCResult.NanmeOnCard = "";
                CCResult.AuthCode = prs.AuthCode;
                CCResult.RefNo = prs.RefNum;
                CCResult.TransactionDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                CCResult.Message = prs.Message;
                CCResult.PLEntry = "";
                CCResult.AID = "";
                CCResult.TC = "";
                CCResult.TVR = "";
                CCResult.TSI = "";
                CCResult.ATC = "";
                CCResult.ResponseCode = 1;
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
