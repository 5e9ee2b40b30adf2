using POSLink;

namespace solvonix
{
    /// <summary>
    /// Voids the transaction RefNum on the terminal when Type is 1, else returns Total to the card;
    /// closes by itself like dlgPaymentSP30, the refunded amount negative in CCResult.
    /// </summary>
    public class dlgPaymentSP30Void : dlgPaymentSP30
    {
        public string EDCType;
        public string RefNum;
        public int Type;
        public bool isPartial;

        public dlgPaymentSP30Void()
        {
            Text = "Card Refund";
        }

        protected override string Prompt => (Type == 1 ? "Voiding" : "Refunding") + " $" + Total + "\nPlease Wait";

        protected override decimal AmountRate => -0.01M;

        protected override PaymentRequest MakeRequest()
        {
            PaymentRequest req = new PaymentRequest();
            req.TenderType = req.ParseTenderType(string.IsNullOrEmpty(EDCType) ? "CREDIT" : EDCType);
            req.TransType = req.ParseTransType(Type == 1 ? "VOID" : "RETURN");
            req.OrigRefNum = RefNum;
            req.Amount = Type == 1 ? "" : Cents(Total);
            req.ECRRefNum = "1";
            return req;
        }

        protected override void Approved(PaymentResponse prs)
        {
        }
    }
}
