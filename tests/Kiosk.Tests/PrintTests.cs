/*
 * Feeds the Order JSON to page's printing calls, then checks the text and ESC/POS codes captured
 * for each installed printer. The calls cover receipts, kitchen tickets, unit labels, a test page,
 * help requests and reports. InstallPrinter gives a printer fresh, empty output, which Printed
 * then reads back. Tests reinstall a printer between calls whenever they need each call's output
 * on its own.
 */
using System;
using System.IO;
using System.Linq;
using solvonix;
using Xunit;

namespace Kiosk.Tests
{
    public class PrintTests : KioskTest
    {
        // Two items, three units; the burger has options, one of them priced.
        public const string Order = @"{""orderNumber"":""42"",""orderType"":"">TO GO<"",""items"":[
            {""name"":""Cheeseburger"",""quantity"":2,""price"":""17.00"",""oprice"":""8.50"",""tprice"":"""",""optionset"":[
                {""options"":[{""name"":""Ketchup"",""quantity"":2,""def"":""0"",""iv"":""0"",""oprice"":""0.00"",""tprice"":"""",""subopt"":""""},
                              {""name"":""Bacon"",""quantity"":1,""def"":""1"",""iv"":""0"",""oprice"":""1.50"",""tprice"":""3.00"",""subopt"":""""}]},
                """"]},
            {""name"":""Lemonade"",""quantity"":1,""price"":""3.00"",""oprice"":""3.00"",""tprice"":"""",""optionset"":[]}],
            ""subtotal"":""23.00"",""taxes"":[{""name"":""Sales Tax"",""tax"":""1.84""}],""taxtotal"":""1.84"",""tiptotal"":""$0.00"",""grandtotal"":""24.84"",""barcode"":""000042""}";

        /// <summary>
        /// Counts non-overlapping occurrences: splitting "a|b|c" on "|" gives 3 pieces, which is 2
        /// occurrences.
        /// </summary>
        private static int Count(string text, string part)
        {
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void PrintsTheReceiptWithItemsOptionsPricesTotalsAndBarcode()
        {
            InstallPrinter("POS-80");

            page.printer(Order, "POS-80", "RECEIPT", "JOLIMARK");

            string receipt = Printed("POS-80");
            Assert.Contains("Order #42", receipt);
            // The line total 17.00 is the unit price 8.50 times 2, and the unit price follows on
            // its own "@" line.
            Assert.Matches(@"Cheeseburger x2 +17\.00\n@ 8\.50\n", receipt);
            // The receipt multiplies the option quantity by the item quantity, so Ketchup 2 × 2
            // burgers shows as x4.
            Assert.Contains("  Ketchup x4", receipt);
            // Bacon's 1.50 over 2 burgers prints as the bracketed total 3.00. The 23.00 subtotal
            // is 17.00 + 3.00 + 3.00 for the lemonade.
            Assert.Matches(@" \*Bacon x2 +\(3\.00\)\n  @ 1\.50\n", receipt);
            Assert.Matches(@"Lemonade +3\.00\n", receipt);
            Assert.Matches(@"Subtotal : +23\.00\n +Sales Tax : +1\.84\n +Total : +24\.84\n", receipt);
            // The "$0.00" tip total produces no Tip line.
            Assert.DoesNotContain("Tip :", receipt);
            Assert.Contains(RawPrinterHelper.escBarcodeBegin + "000042" + RawPrinterHelper.escBarcodeEnd, receipt);
            Assert.EndsWith(RawPrinterHelper.escCutPaperAfterFeed, receipt);
        }

        [Fact]
        public void WrapsALongItemNameUnderItsPrice()
        {
            InstallPrinter("POS-80");
            string order = Order.Replace("\"Lemonade\"", "\"Fresh squeezed pink lemonade with extra ice and mint\"");

            page.printer(order, "POS-80", "RECEIPT", "JOLIMARK");

            // The name breaks after "with", and the price stays on the first line. The optional \r
            // accepts either line ending.
            Assert.Matches(@"Fresh squeezed pink lemonade with +3\.00\r?\nextra ice and mint", Printed("POS-80"));
        }

        [Fact]
        public void PrintsKitchenTicketsWithoutPrices()
        {
            InstallPrinter("POS-80");

            // A KITCHEN receipt prints the whole order on one ticket. printKitchenOrders prints
            // one ticket per item, each with its own order header and cut. The burger comes before
            // the first cut and the lemonade after it.
            page.printer(Order, "POS-80", "KITCHEN", "JOLIMARK");
            string ticket = Printed("POS-80");
            InstallPrinter("POS-80");
            page.printKitchenOrders(Order, "POS-80", "JOLIMARK");
            string tickets = Printed("POS-80");

            Assert.Equal(1, Count(ticket, RawPrinterHelper.escCutPaperAfterFeed));
            Assert.Contains("x2 Cheeseburger", ticket);
            // Unlike the receipt, the kitchen ticket shows the option's per-item quantity, x2, not
            // x4.
            Assert.Contains("  Ketchup x2", ticket);
            Assert.Contains(" *Bacon", ticket);
            Assert.Contains("x1 Lemonade", ticket);
            // No ".00" anywhere shows that every price is left off the ticket.
            Assert.DoesNotContain(".00", ticket);
            Assert.Equal(2, Count(tickets, RawPrinterHelper.escCutPaperAfterFeed));
            Assert.Equal(2, Count(tickets, "Order #42"));
            Assert.True(tickets.IndexOf("Cheeseburger") < tickets.IndexOf(RawPrinterHelper.escCutPaperAfterFeed));
            Assert.True(tickets.IndexOf("Lemonade") > tickets.IndexOf(RawPrinterHelper.escCutPaperAfterFeed));
        }

        [Fact]
        public void PrintsALabelForEachUnitOnBrotherOrEscPosPrinters()
        {
            InstallPrinter("LABEL-1");
            // Creates empty files under the template names that the Brother output refers to.
            File.WriteAllText("MenuLabel.LBX", "");
            File.WriteAllText("MenuLabelLong.LBX", "");

            page.printer(Order, "LABEL-1", "LABEL", "BROTHER", "normal", 2);
            string brother = Printed("LABEL-1");
            InstallPrinter("LABEL-1");
            page.printer(Order, "LABEL-1", "LABEL", "SAM4S", "normal", 2);
            string escPos = Printed("LABEL-1");
            // LABEL-2 was never installed, and the assertion below checks that nothing is written
            // under printers for it.
            page.printer(Order, "LABEL-2", "LABEL", "BROTHER", "normal", 2);

            // The order has three units: 2 burgers and 1 lemonade. The Brother run holds each
            // unit's label twice, giving 6 template lines, label 2/3 twice, and the burger
            // modifier 4 times. The ESC/POS run cuts once per unit.
            Assert.Equal(6, Count(brother, "MenuLabel.LBX\n"));
            Assert.Equal(2, Count(brother, "objItemCount: 2/3\nobjOrderNo: 42\nobjItemName: Cheeseburger"));
            Assert.Equal(4, Count(brother, "objModifier: Ketchup x2, Bacon x1"));
            Assert.Equal(6, Count(brother, "objOrderType: >TO GO<"));
            Assert.Equal(3, Count(escPos, RawPrinterHelper.escCutPaperAfterFeed));
            Assert.Contains("3/3  42\n", escPos);
            Assert.Contains("Lemonade\n", escPos);
            Assert.False(File.Exists(Path.Combine("printers", "LABEL-2")));
        }

        [Fact]
        public void PrintsTheTestPageHelpRequestAndReport()
        {
            InstallPrinter("POS-80");

            page.testPrint("POS-80", "RECEIPT", "JOLIMARK", "R1");
            page.printHelp("Register 1", "10:00 AM", "POS-80");
            page.printReport(@"{""printerName"":""POS-80"",""title"":""Daily Sales"",""items"":[{""name"":""Card"",""price"":""100.00""},{""name"":""Cash"",""price"":""5.00""}]}", "JOLIMARK");

            string printed = Printed("POS-80");
            Assert.Contains("TEST PRINTING", printed);
            Assert.Contains("Register: R1", printed);
            Assert.Contains("HELP REQUEST\n\nREGISTER 1", printed);
            Assert.Contains(RawPrinterHelper.escBigCharOn + "Daily Sales\n", printed);
            Assert.Matches(@"Card +100\.00\nCash +5\.00\n", printed);
            // Each of the three print calls ends with its own cut.
            Assert.Equal(3, Count(printed, RawPrinterHelper.escCutPaperAfterFeed));
        }
    }
}
