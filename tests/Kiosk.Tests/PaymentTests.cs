/*
 * Checks the card-payment calls on page against a simulated terminal whose available balance is
 * set through PosLink.CardBalance. Each call returns JSON that the tests parse and inspect.
 * Payments add to the terminal's open batch. A void or refund refers to an earlier approval by its
 * RefNo. batchClose reports the batch count and sends the batch report to the printers it is
 * given.
 */
using System;
using Newtonsoft.Json.Linq;
using POSLink;
using Xunit;

namespace Kiosk.Tests
{
    public class PaymentTests : KioskTest
    {
        private const string Terminal = "127.0.0.1";
        private const string Port = "10009";

        /// <summary>
        /// xUnit builds a new instance for every test, so this resets the balance and closes any
        /// leftover batch before each test. The "none" printer means this close prints nothing, and
        /// the counts asserted later cover only that test's own payments.
        /// </summary>
        public PaymentTests()
        {
            IntPtr handle = form.Handle;
            PosLink.CardBalance = null;
            page.batchClose("R1", Terminal, Port, "none", "0", false);
        }

        /// <summary>
        /// Parses the JSON string that processCC returns. The default terminal can be overridden
        /// with an empty address to force an error.
        /// </summary>
        private JObject Pay(string amount, bool allowPartial, string terminal = Terminal)
        {
            return JObject.Parse(page.processCC(amount, terminal, Port, allowPartial));
        }

        [Fact]
        public void TakesAFullPayment()
        {
            JObject result = Pay("12.50", false);

            Assert.Equal(1, (int)result["ResponseCode"]);
            Assert.Equal("12.50", (string)result["Amount"]);
            // A full approval leaves partialPaymentAmount empty rather than omitting it.
            Assert.Equal("", (string)result["partialPaymentAmount"]);
            Assert.Equal("CREDIT", (string)result["EDCType"]);
            Assert.NotEmpty((string)result["RefNo"]);
        }

        [Fact]
        public void VoidsAPartialApprovalUnlessPartialPaymentsAreAllowed()
        {
            // A balance of 5.00 is less than the 12.50 requested, so approval depends on
            // allowPartial.
            PosLink.CardBalance = 5.00m;

            JObject refused = Pay("12.50", false);
            Assert.Equal(2, (int)refused["ResponseCode"]);
            Assert.Equal("Not enough balance on your card account", (string)refused["ResultText"]);
            // The refused attempt leaves the balance at 5.00, so the partial payment that follows
            // can still take it.
            Assert.Equal(5.00m, PosLink.CardBalance);

            JObject partial = Pay("12.50", true);
            Assert.Equal(1, (int)partial["ResponseCode"]);
            Assert.Equal("5.00", (string)partial["partialPaymentAmount"]);
        }

        [Fact]
        public void ReturnsTheTerminalsRefusalOrError()
        {
            // With a zero balance the terminal declines, while an empty terminal address gives an
            // error whose text names DestIP. Both return ResponseCode 0.
            PosLink.CardBalance = 0m;
            JObject declined = Pay("12.50", true);
            JObject failed = Pay("12.50", true, "");

            Assert.Equal(0, (int)declined["ResponseCode"]);
            Assert.Equal("DECLINE", (string)declined["ResultText"]);
            Assert.Equal(0, (int)failed["ResponseCode"]);
            Assert.Contains("DestIP", (string)failed["ResultText"]);
        }

        [Fact]
        public void VoidsAnApprovedPaymentOnceAndRefundsAnAmount()
        {
            string refNo = (string)Pay("12.50", false)["RefNo"];

            // Type 1 voids the approval named by refNo. Type 2 refunds a bare amount with no
            // reference. Both report the amount as negative, and voiding the same refNo a second
            // time fails.
            JObject voided = JObject.Parse(page.voidTransaction(1, "CREDIT", refNo, "12.50", Terminal, Port));
            JObject again = JObject.Parse(page.voidTransaction(1, "CREDIT", refNo, "12.50", Terminal, Port));
            JObject refund = JObject.Parse(page.voidTransaction(2, "", "", "3.00", Terminal, Port));

            Assert.Equal(1, (int)voided["ResponseCode"]);
            Assert.Equal("-12.50", (string)voided["Amount"]);
            Assert.Equal(0, (int)again["ResponseCode"]);
            Assert.Equal(1, (int)refund["ResponseCode"]);
            Assert.Equal("-3.00", (string)refund["Amount"]);
        }

        [Fact]
        public void ClosesTheBatchAndPrintsItsReport()
        {
            InstallPrinter("A");
            InstallPrinter("B");
            Pay("12.50", false);
            Pay("7.50", false);

            // The two payments, 12.50 + 7.50, give the count 2 and the total 20.00 matched in
            // printer A's report.
            JObject batch = JObject.Parse(page.batchClose("Register 1", Terminal, Port, "A", "100", false));

            Assert.Equal("2", (string)batch["CreditCount"]);
            Assert.Matches(@"Register 1\n(.|\n)*CREDIT Records: +2\n +CREDIT Total: +20\.00\n", Printed("A"));
            Assert.Contains("Batch Report", Printed("A"));

            Pay("1.00", false);
            // Passing a JSON list of printers instead of one name prints the report on both A and
            // B. Only the 1.00 paid since the last close appears in it.
            page.batchClose("Register 1", Terminal, Port, "{\"printers\":[{\"printerName\":\"A\"},{\"printerName\":\"B\"}]}", "100", true);
            Assert.Contains("CREDIT Total:                    1.00", Printed("A"));
            Assert.Contains("CREDIT Total:                    1.00", Printed("B"));

            // Reinstalling A clears its captured output, so the empty string checked below shows
            // that closing an empty batch prints nothing.
            InstallPrinter("A");
            JObject empty = JObject.Parse(page.batchClose("Register 1", Terminal, Port, "A", "100", false));
            Assert.Equal("NOT FOUND", (string)empty["ResultTxt"]);
            Assert.Equal("", Printed("A"));
        }
    }
}
