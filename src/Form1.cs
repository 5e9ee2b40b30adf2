/*
 * Hosts a Chromium browser (CefSharp) in a borderless, maximized WinForms window and points it at
 * a local web app whose URL is built from the install folder, a stored server address, this
 * machine's IPv4 address and a stored register id. The page reaches the host through a
 * ScriptManager registered as "callbackObj", and ScriptManager forwards each call to Form1. Form1
 * then prints text receipts, kitchen tickets, labels and reports through RawPrinterHelper or a
 * bpac label template, runs card payments, voids and batch closes through payment dialogs or
 * POSLink, sends mail over SMTP and reads or writes text files. Print formatting reads shared
 * fields (printSize, receiptFontSize, printRightpad, isPos), so the ScriptManager entry points set
 * them just before each print. Payment paths keep their latest outcome in CCResult and return it
 * as JSON.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System.Drawing.Printing;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Windows.Forms.VisualStyles;
using Microsoft.Win32;

using System.Security.Cryptography;
using System.Net.Mail;
using System.Net;
using System.Net.NetworkInformation;
using POSLink;

namespace solvonix
{
    [ComVisible(true)]
    public partial class Form1 : Form
    {

        /// <summary>
        /// Resolves the host name and returns the first address whose AddressFamily is
        /// InterNetwork, which is IPv4, skipping any IPv6 entries listed before it. If there is no
        /// IPv4 address it throws, and because the constructor calls this outside any try block,
        /// startup stops there.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily.ToString() == "InterNetwork")
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters in the system");
        }

        /// <summary>
        /// When true, the constructor asks for "admin/?" instead of "?" after the base path, so the
        /// browser opens the admin page.
        /// </summary>
        public bool isAdmin = true;
        /// <summary>
        /// processCC overwrites its shouldTopMost argument with this value, so this field alone
        /// decides whether the card dialog is shown top-most on the calling thread or as an owned
        /// dialog through Invoke.
        /// </summary>
        public bool defaultTopMost= true;
        /// <summary>
        /// When true, formatItem and GetOrderReceipt leave out price columns, "@ unit price" lines
        /// and the subtotal, tax, tip and total footer.
        /// </summary>
        public bool isPos = false;
        /// <summary>
        /// Width, in printed columns, of the name part of a line. setPrintSize sets it from the
        /// printer brand before each print, and divider rules are printSize + printRightpad wide,
        /// for example 35 + 12 = 47 dashes.
        /// </summary>
        public int printSize = 35;
        public string kitchenFontSize = "BIG";
        /// <summary>
        /// Read by setReceiptSize and by ScriptManager.printLabel. Only "long" and "big" select
        /// special sizes, and any other value prints at normal size. Both setSelforderSize and
        /// setKitchenSize write this field.
        /// </summary>
        public string receiptFontSize = "NORMAL";
        /// <summary>
        /// Width of the right-hand price column. Prices are right-aligned into it with PadLeft, so
        /// "5.00" becomes eight spaces followed by "5.00".
        /// </summary>
        public int printRightpad = 12;
        public int printLeftpad = 8;

        private ScriptManager scriptManager;
        /// <summary>
        /// The most recent card result. processCreditcard sets it from the payment dialog, and
        /// voidRun replaces it with the void's approved result.
        /// </summary>
        public CreditcardResult CCResult;
        public ChromiumWebBrowser chromeBrowser;
        /// <summary>
        /// Set to 0 by the payment methods before they start the wait thread, and set to 1 by
        /// showWaitForm once that thread is running.
        /// </summary>
        private static volatile int iThreadRunFlag;
        /// <summary>
        /// Filled by checkLicense when the check fails and then passed to frmLicense so it can be
        /// shown.
        /// </summary>
        private string serialNo = "";
        /// <summary>
        /// One wait form is reused by every voidRun and processBatchClose call. It is shown on its
        /// own thread by showWaitForm and hidden from the UI thread through Invoke.
        /// </summary>
        private WaitForm waitForm = new WaitForm();

        /// <summary>
        /// Builds the start URL, reads or asks for the server address, checks the license, then
        /// starts CEF and adds the browser. The license check runs before InitializeComponent and
        /// Cef.Initialize, so an unlicensed start never creates the window or the browser.
        /// </summary>
        public Form1()
        {
            string wamp64WWW = "C:\\wamp64\\www\\";
            string wampWWW = "C:\\wamp\\www\\";
            // Starts from the executable's folder and removes the wamp web-root prefix, so what is
            // left is a path relative to the web root. Only the existence of each folder is
            // checked, and Replace is case-sensitive, so an executable outside the matching folder
            // keeps its full path.
            string requestPath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            if (System.IO.Directory.Exists(wampWWW))
            {
                requestPath = requestPath.Replace(wampWWW, "");
            }
            else if (System.IO.Directory.Exists(wamp64WWW))
            {
                requestPath = requestPath.Replace(wamp64WWW, "");
            }
            else
            {
                // With neither wamp folder present the page path falls back to this fixed value.
                // It contains no "/solvonix", so the base path becomes "/selforder/".
                requestPath = "/selforder";
            }
            
                string IP = "http://localhost";
            string replaced = requestPath.Replace("\\", "/");
            // Adding 1 to the index keeps the slash in front of "solvonix", so the base path is
            // everything up to that slash. For "shop/solvonix/bin" the index is 4, first is 5 and
            // the base is "shop/". When the text is not found, IndexOf returns -1, first is 0, and
            // the whole path plus "/" is used instead.
            int first = replaced.IndexOf("/solvonix") + 1;
            string requestMainPath = (first > 0 ? replaced.Substring(0, first) : replaced + "/");
            string serverIP = GetLocalIpAddress();
            Random rnd = new Random();
            // Random.Next excludes its upper bound, so the value is 1 to 998. It becomes the first
            // token of the query string, so each launch requests a different URL.
            int randomNum = rnd.Next(1, 999);
            string server_ip = "";
            string registerId = "";
            try
            {
                // The path is relative to the current directory. A missing file or missing
                // globalstorage folder throws into the catch below, which asks for the address.
                server_ip = File.ReadAllText("globalstorage\\server_ip.txt");
                // An empty file also triggers the prompt. An empty answer (including Cancel, which
                // InputBox returns as "") ends the process with exit code 1.
                if (server_ip == "")
                {
                    string result = Microsoft.VisualBasic.Interaction.InputBox("Enter the server IP address (or 'localhost' if this is the server)", "Server/Client Setu", "localhost");
                    if (result == "")
                    {
                        System.Environment.Exit(1);
                    }

                    // saveTxtFile reports a write failure in a message box and does not throw, so
                    // the entered address is still used for this run.
                    saveTxtFile("globalstorage\\server_ip.txt", result);
                    server_ip = result;
                }
                if (server_ip != "")
                {
                    IP = "http://" + server_ip;
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Debug.WriteLine(exc.Message);
                // Same prompt as above for the case where the file could not be read.
                // File.WriteAllText does not create the globalstorage folder, so saving can fail
                // here, but the entered value is still used for this run.
                string result = Microsoft.VisualBasic.Interaction.InputBox("Enter the server IP address (or 'localhost' if this is the server)", "Server/Client Setup", "localhost", -1, -1);
                if (result == "")
                {
                    System.Environment.Exit(1);
                }
                saveTxtFile("globalstorage\\server_ip.txt", result);
                IP = "http://" + result;
            }

            try
            {
                // A register id is optional. When the file is missing, sid is sent empty.
                registerId = File.ReadAllText("globalstorage\\registerId.txt");
            }
            catch (Exception exc)
            {
                System.Diagnostics.Debug.WriteLine(exc.Message);
            }
            // Appends the page and query to the base path. For example, "shop/" becomes
            // "shop/admin/?417&ip=" followed by the local IPv4 address, then "&sid=" and the
            // register id.
            requestMainPath += (isAdmin ? "admin/?" : "?") + randomNum.ToString() + "&ip=" + serverIP + "&sid=" + registerId;

            // On a failed check the license form is shown modally with the serial number, and the
            // process exits with code 0 whatever the dialog returns.
            if (!checkLicense())
            {
                frmLicense frmLicense = new frmLicense();
                frmLicense.SerialNo = serialNo;
                frmLicense.ShowDialog();
                System.Environment.Exit(0);
            }
            InitializeComponent();
            scriptManager = new ScriptManager(this);
            // High-DPI support and Cef.Initialize must come before any ChromiumWebBrowser is
            // created. An empty CachePath keeps browser data in memory instead of on disk.
            Cef.EnableHighDPISupport();
            CefSettings cefSettings = new CefSettings();
            cefSettings.CachePath = "";
            // Opens Chromium's DevTools remote debugging endpoint on local port 8088 while the app
            // runs.
            cefSettings.RemoteDebuggingPort = 8088;

            Cef.Initialize(cefSettings);
            string url = IP + "/" + requestMainPath;
            chromeBrowser = new ChromiumWebBrowser(url);
            // Exposes the public methods of scriptManager to page script as callbackObj, with
            // calls returning promises. Registration happens right after the browser is
            // constructed, before the page can load.
            chromeBrowser.RegisterAsyncJsObject("callbackObj", scriptManager);
            // The browser gets a fixed 1024x768 size, the same as the form's MinimumSize, and is
            // not docked.
            chromeBrowser.Width = 1024;
            chromeBrowser.Height = 768;
            this.Controls.Add(chromeBrowser);
            chromeBrowser.IsBrowserInitializedChanged += ChromeBrowser_IsBrowserInitializedChanged;
            
            this.WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Subscribed in the constructor, but the handler takes no action.
        /// </summary>
        private void ChromeBrowser_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
        }

        private void Form1_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Looks up the named queue on the local print server and reports it online unless the
        /// queue says it is offline. An unknown name or any other exception gives false. Print
        /// methods return this value, so callers learn the queue state after sending, not whether
        /// the job printed.
        /// </summary>
        public bool isPrinterOnline(string printerName)
        {
            try
            {
                using (System.Printing.LocalPrintServer printServer = new System.Printing.LocalPrintServer())
                using (System.Printing.PrintQueue printQueue = printServer.GetPrintQueue(printerName))
                {
                    return !printQueue.IsOffline;
                }

            }
            catch (Exception ex)
            {
                return false;
            }
        }


        /// <summary>
        /// tomails must be a JSON object with an "emailList" array, and each entry's text becomes a
        /// To recipient. The SmtpClient takes its host and port from application configuration,
        /// logs in with the From address and the given password, and uses SSL. The method returns
        /// "1" on success or the exception message on any failure, including bad JSON.
        /// </summary>
        string emailReport(string tomails, string fromemail, string password, string subject, string body)
        {
            try
            {
                JObject jsonobject = JsonConvert.DeserializeObject<JObject>(tomails);
                JArray toemails = (JArray)jsonobject["emailList"];
                MailMessage mail = new MailMessage();
                mail.From = new MailAddress(fromemail);

                for (int i = 0; i < toemails.Count(); i++)
                {
                    mail.To.Add(toemails[i].ToString());
                }

                mail.Subject = subject;
                mail.IsBodyHtml = true;
                mail.Body = body;

                using (SmtpClient smtp = new SmtpClient())
                {
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = new NetworkCredential(mail.From.ToString(), password);
                    smtp.EnableSsl = true;
                    smtp.Send(mail);
                }
            }

            catch (Exception ex)
            {
                return ex.Message;
            }

            return "1";
        }

        /// <summary>
        /// Chooses the name-column width by brand: SAM4S and A6E get 30 columns, and JOLIMARK and
        /// every other brand get 35. With the 12-column price column, rules are 42 or 47 wide.
        /// </summary>
        public void setPrintSize(string brand)
        {
            if (brand == "JOLIMARK")
            {
                printSize = 35;
            }
            else if (brand == "SAM4S")
            {
                printSize = 30;
            }
            else if (brand == "A6E")
            {
                printSize = 30;
            }
            else
            {
                printSize = 35;
            }
        }
        /// <summary>
        /// Writes the same receiptFontSize field that setReceiptSize reads.
        /// </summary>
        public void setSelforderSize(string selforderSize)
        {
            receiptFontSize = selforderSize;
        }
        /// <summary>
        /// Also writes receiptFontSize, so whichever setter runs last decides the size used by
        /// setReceiptSize and printLabel.
        /// </summary>
        public void setKitchenSize(string kitchenSize)
        {
            receiptFontSize = kitchenSize;
        }
        /// <summary>
        /// Left alignment followed by normal text. It is put in front of most segments so that
        /// size, emphasis or centering from earlier segments does not carry over.
        /// </summary>
        public string escClear()
        {

            return RawPrinterHelper.escLeft + RawPrinterHelper.escNmlText;

        }


        /// <summary>
        /// Maps receiptFontSize to a size code. The comparison is exact and lower-case, so "long"
        /// gives double height, "big" gives big characters, and "normal", "BIG" or anything else
        /// gives normal text.
        /// </summary>
        public string setReceiptSize()
        {
            if (receiptFontSize == "long")
            {
                return RawPrinterHelper.escDoubleHeight;

            }
            else if (receiptFontSize == "big")
            {
                return  RawPrinterHelper.escBigCharOn;

            }
            else
            {
                return RawPrinterHelper.escNmlText;

            }
        }


        /// <summary>
        /// Overwrites the file with the content. Errors appear only in a message box and are not
        /// passed back, so callers cannot tell whether the write succeeded.
        /// </summary>
        public void saveTxtFile(string filename, string content)
        {

            try
            {
                System.IO.File.WriteAllText(filename, content);

            }
            catch (Exception ex)
            {

                System.Windows.Forms.MessageBox.Show(ex.Message);
            }


        }

        /// <summary>
        /// Starts with the normal-text code (or nothing when that code is null) and repeats str len
        /// times. For example, fillLine("-", 47) gives the code followed by 47 dashes.
        /// </summary>
        private string fillLine(string str, int len)
        {
            string line = RawPrinterHelper.escNmlText == null ? "" : RawPrinterHelper.escNmlText;
            for (int i = 0; i < len; i++)
            {
                line += str;
            }



            return line;
        }

        /// <summary>
        /// Formats one item or modifier. A positive quantityOption means the caller has already
        /// multiplied the quantity: it is shown as " xN", the right column holds "(tprice)", and an
        /// "@ oprice" line follows. Zero means a top-level item: its own quantity and price are
        /// used, with "@ oprice" when the quantity is above 1. The "split" and "ksplit" types
        /// indent and leave the price column blank. Any missing key makes the whole line "".
        /// </summary>
        private string formatItem(JToken item, int len, int quantityOption, string type)
        {
            try
            {
                // This and the next line write back into the caller's JSON token, so later readers
                // of the same order see the copied oprice and the empty name.
                if (type == "ksplit") item["oprice"] = item["price"];
                if (item["name"] == null) item["name"] = "";
                string modifierIndent = (type == "split" || type == "ksplit") ? "   " : "";

                string updatedString = "";
                // For kitchen sub-options flagged iv "1", the name is wrapped in reverse-video
                // codes. Those code characters count toward Length in the width check below.
                if (type == "ksplit" && item["iv"] != null && item["iv"].ToString() == "1") updatedString = RawPrinterHelper.escReverseOn + item["name"].ToString() + RawPrinterHelper.escReverseOff;
                else updatedString = item["name"].ToString();
                // A leading space sets modifier lines one column in from item names.
                if (quantityOption > 0) updatedString = " " + updatedString;
                // Names longer than len go through getInsertedString, which word-wraps them with
                // the right column on the first line. Shorter names are padded to len first.
                if (updatedString.Length > len)
                {
                    if (quantityOption > 0)
                    {
                        if (quantityOption > 1)
                            updatedString = updatedString + " x" + quantityOption.ToString();
                        if (!isPos)
                        {
                            
					// Plain modifiers show their total price in parentheses. Split types get a
					// single space, so their right column prints blank.
					string totalPrice = " ";
					if (item["tprice"].ToString() != "" && type != "split" && type != "ksplit")
					{
                                totalPrice = "(" + item["tprice"] + ")";
							
					}				 
                            // Wraps at len with a two-space indent on continuation lines and puts
                            // the parenthesised total in the first line's right column.
                            updatedString = getInsertedString(updatedString, len, totalPrice.PadLeft(printRightpad),2);

                        }
                        // The unit-price line is added only when tprice is present, the type is
                        // not ksplit, and either the quantity is above 1 or the line is a split.
                        if (!isPos && item["tprice"].ToString() != "" && type != "ksplit")
                        {
                            if (quantityOption > 1 || type == "split")
                                updatedString = updatedString + "\n" + "  " + modifierIndent + "@ " + item["oprice"].ToString();
                        }
                    }
                    else
                    {
                        // Top-level item, for example "Burger" with quantity 3 becomes "Burger
                        // x3", followed by the price column and then "@ " plus oprice on the next
                        // line.
                        if (item["quantity"].ToObject<int>() > 1)
                            updatedString = updatedString + " x" + item["quantity"].ToString();
                        if (!isPos)
                        {
                            updatedString = getInsertedString(updatedString, len, item["price"].ToString().PadLeft(printRightpad), 0);
                        }
                        if (item["quantity"].ToObject<int>() > 1 && !isPos)
                            updatedString = updatedString + "\n" + "@ " + item["oprice"].ToString();
                    }
                    return updatedString;
                }
                else
                {
                    if (quantityOption > 0)
                    {
                        if (quantityOption > 1)
                            updatedString = updatedString + " x" + quantityOption.ToString();
                        // The string is now exactly len columns wide, so in the call below
                        // textWrap takes its no-wrap branch and just appends the right column.
                        updatedString = getPaddedString(updatedString, len);
                        if (!isPos)
                        {
                            string totalPrice = " ";
                            if (item["tprice"].ToString() != "" && type != "split" && type != "ksplit")
                            {
                                totalPrice = "(" + item["tprice"] + ")" ;

                            }
                            // For example, with len 35, " Bacon x4" padded to 35 and "(2.00)"
                            // padded to 12 gives a 47-column line.
                            updatedString = getInsertedString(updatedString, len, totalPrice.PadLeft(printRightpad), 2);
                        }
                        if (!isPos && item["tprice"].ToString() != "" && type != "ksplit")
                        {
                            if (quantityOption > 1 || type == "split")
                                updatedString = updatedString + "\n" + "  " + modifierIndent + "@ " + item["oprice"].ToString();
                        }
                    }
                    else
                    {
                        if (item["quantity"].ToObject<int>() > 1)
                            updatedString = updatedString + " x" + item["quantity"].ToString();
                        // For example, "Fries x2" padded to 35 plus "5.00" padded left to 12 gives
                        // the same 47 columns as the divider rule.
                        updatedString = getPaddedString(updatedString, len);
                        if (!isPos)
                            updatedString = updatedString + item["price"].ToString().PadLeft(printRightpad);
                        if (item["quantity"].ToObject<int>() > 1 && !isPos)
                            updatedString = updatedString + "\n" + "@ " + item["oprice"].ToString();
                    }
                    return updatedString;

                }

            }
            catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Measures text in bytes of the system ANSI code page, so a double-byte character takes
        /// two columns. A sentence that fits is padded to myLimit and leftStr is appended
        /// right-aligned. A longer one is split on spaces into greedy lines, only the first line
        /// gets leftStr, and later lines start with indent spaces. For example, with myLimit 10 and
        /// "Large Pepperoni Pizza", the result is "Large" padded to 10 plus the price, then
        /// "Pepperoni", then "Pizza".
        /// </summary>
        public string textWrap(string sentence, int myLimit , string leftStr, int indent=0)
        {
            int computedLength  = getPrintStringLength(sentence);

            if (computedLength > myLimit)
            {
                string[] arrayOfWords = sentence.Split(' ');
                var newSentence = new StringBuilder();
                string newline = "";

                for (var i = 0; i < arrayOfWords.Length; i++)
                {
                    string theword = arrayOfWords[i];
                    var beginLength = getPrintStringLength(newline + theword);

                    // A line is emitted as soon as adding the next word would pass myLimit. When
                    // the very first word is already too long, the first emitted line is blank
                    // padding with only the right column, and the word starts the next line.
                    if (beginLength > myLimit || !(i < arrayOfWords.Length))
                    {
                        var realLen = getPrintStringLength(newline);
                        // realLen minus the character count is the number of extra bytes from wide
                        // characters. Taking it off the padding width keeps the right column in
                        // the same printed position.
                        var diffLen = realLen - newline.Length;
                        if (newSentence.Length == 0) newline = newline.PadRight(myLimit - diffLen) + leftStr.PadLeft(printRightpad);
                        // AppendLine ends lines with Environment.NewLine, so wrapped output
                        // contains CR LF, while the rest of the receipt uses "\n".
                        newSentence.AppendLine(newline);
                        newline = "".PadLeft(indent);
                    }
                        // Each word is added with a trailing space, so every line, including the
                        // last one, ends with a space.
                        newline += string.Format("{0} ", theword);
                }

                // The last partial line is appended without a line break, and callers add their
                // own.
                if (getPrintStringLength(newline) > 0)
                    newSentence.Append(newline);

                return newSentence.ToString();
            }
            else
            {
                // The no-wrap branch uses the same byte-versus-character correction, so wide
                // characters do not push the right column out of place.
                int diffLen = getPrintStringLength(sentence) - sentence.Length;
              
                return sentence.PadRight(myLimit - diffLen) +  leftStr.PadLeft(printRightpad);
            }
        }

        public string getInsertedString(string str,int len,string leftStr , int indent=0)
        {
            return textWrap(str, len, leftStr, indent);
        }

        /// <summary>
        /// Pads to len printed columns by subtracting the extra bytes of wide characters from the
        /// padding width. A string already wider than len is returned unchanged, because PadRight
        /// never truncates.
        /// </summary>
        public string getPaddedString(string str, int len)
        {
            int diff = 0;
            try
            {
                diff = getPrintStringDiff(str);
            }
            catch(Exception e)
            {
                diff = 0;
            }

            return  str.PadRight(len - diff);
        }

        /// <summary>
        /// Encoding.GetEncoding(0) is the system's default ANSI code page. ASCII text gives the
        /// same count as Length, and the character count is used if the encoding call fails.
        /// </summary>
        public int getPrintStringLength(string str)
        {
            int len = str.Length;
            try
            {
                len = System.Text.Encoding.GetEncoding(0).GetByteCount(str);
            }
            catch(Exception e)
            {
                len = str.Length;
            }

            return len;
        }
        public int getPrintStringDiff(string str)
        {
            return getPrintStringLength(str) - str.Length;
        }

        /// <summary>
        /// Prints the nested sub-options in option["subopt"]["options"], each on a new line
        /// indented three spaces and formatted at printSize - 3 columns. A subopt equal to "" means
        /// none. On any exception the text is dropped and the message goes to the daily log.
        /// </summary>
        private string formatSplit(JToken option, int pquantity ,int oquantity, string type)
        {
            string result = "";

            try
            {
                if (option["subopt"].ToString() != "" && option["subopt"]["options"].Count() > 0)
                {
                    for (int i = 0; i < option["subopt"]["options"].Count(); i++)
                    {
                        JToken item = option["subopt"]["options"][i];
                        result += "\n" + "   ";
                        // The sub-option quantity is multiplied by the option quantity, and on
                        // receipts also by the parent item quantity. For example, item 2, option 1
                        // and sub-option 3 gives 6 on a receipt but 3 on a kitchen ticket.
                        int itemQuantity = item["quantity"].ToObject<int>() * oquantity;
                        if (type == "kitchen" || type=="ksplit")
                        {
                            // Kitchen output is formatted as ksplit, which leaves the price column
                            // blank, indents the line and adds no "@" line.
                            type = "ksplit";
                        }
                        else
                        {
                            itemQuantity *= pquantity;
                        }

                       result += formatItem(item, printSize - 3, itemQuantity, type);
                    }
                }
            }
            catch (Exception e)
            {
                result = "";
                writeMessageToFile("Print split - " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Builds a receipt or kitchen ticket: a header with the optional big order number and a
        /// rule, then each item followed by its option lines and sub-options and a rule, then, for
        /// receipts, the totals and a barcode. When header is not empty, each item is printed right
        /// away as its own ticket with the header repeated, and the item text is reset. Any
        /// exception, such as a missing key, logs the message and returns "".
        /// </summary>
        private string GetOrderReceipt(JToken order, string printerType, string header = "",string printer="")
        {

            string result = "";
            try
            {
                // Only the exact text "KITCHEN" selects ticket layout. Any other printerType gets
                // receipt layout with prices.
                bool isKitchen = printerType == "KITCHEN";
                string updateHeader = header + RawPrinterHelper.escClear;
                string updateStringDisplay = "";
                string printFooter = "";
                JToken items;

                if (order["orderNumber"] != null)
                {
                    string ordernoStr = order["orderNumber"].ToString();
                    updateHeader = updateHeader + escClear() + RawPrinterHelper.escCenter + RawPrinterHelper.escBigCharOn + "Order #" + ordernoStr + "\n";
                }

                items = order["items"];


                // Divider width is printSize + printRightpad, so it spans the name and price
                // columns.
                updateHeader = updateHeader + escClear() + fillLine("-", printSize + printRightpad) + "\n";
                for (int i = 0; i < items.Count(); i++)
                {
                    updateStringDisplay = updateStringDisplay + escClear();

                    if (isKitchen)
                    {
                        // Each kitchen line is reset, sized from receiptFontSize and emphasized,
                        // and shows "x" plus the quantity before the name, with no price.
                        updateStringDisplay = updateStringDisplay + setReceiptSize();
                        updateStringDisplay += RawPrinterHelper.escEmpOn;
                        updateStringDisplay += getPaddedString("x" + items[i]["quantity"].ToString() + " " +  items[i]["name"].ToString(), printSize);
                    }
                    if (!isKitchen)
                    {
                        updateStringDisplay = updateStringDisplay + setReceiptSize() +formatItem(items[i], printSize, 0, "");
                    }
                        updateStringDisplay = updateStringDisplay + "\n";
                    JToken optionset = items[i]["optionset"];
                    
                    // Option-set entries that serialize to "" are placeholders and are skipped.
                    for (int j = 0; j < optionset.Count(); j++)
                    {
                        if (optionset[j].ToString() == "")
                        {
                            continue;
                        }
                        JToken options = optionset[j]["options"];
                        for (int k = 0; k < options.Count(); k++)
                        {
                            JToken options_item = options[k];
                            // Options with def "1" get a "*" in front of the name, and all others
                            // get a space, for example "*Cheese" versus " Onion". This writes into
                            // the order JSON, so formatting the same object again would add a
                            // second mark.
                            if (options_item["def"] != null && options_item["def"].ToString() == "1")
                            {
                                options_item["name"] = "*" + options_item["name"]?.ToString() ;
                            }
                            else
                            {
                                options_item["name"] = " " + options_item["name"]?.ToString();
                            }

                            // The quantity key is required. If it is missing, ToObject throws and
                            // the whole receipt becomes "".
                            int options_item_quantity = options_item["quantity"].ToObject<int>();
                            if (isKitchen)
                            {
                                updateStringDisplay = updateStringDisplay  + escClear();

                                updateStringDisplay = updateStringDisplay + setReceiptSize();
                                updateStringDisplay += RawPrinterHelper.escEmpOn;
                                if (options_item["name"] == null) options_item["name"] = "";
                                else if (options_item["iv"] != null && options_item["iv"].ToString() == "1")
                                {
                                    options_item["name"] = RawPrinterHelper.escReverseOn + options_item["name"]?.ToString() + RawPrinterHelper.escReverseOff;
                                }
                                if (options_item_quantity > 1)
                                {
                                    // Kitchen modifier lines show " xN" only for quantities above
                                    // 1, padded to the name column.
                                    updateStringDisplay += getPaddedString(" " + options_item["name"].ToString() + " x" + options_item_quantity.ToString(), printSize);
                                }
                                else
                                {
                                    updateStringDisplay += getPaddedString(" " + options_item["name"].ToString() , printSize);

                                }

                                updateStringDisplay = updateStringDisplay + formatSplit(options_item, items[i]["quantity"].ToObject<int>(), options_item_quantity, "kitchen") ;
                            }
                            else
                            {
                                updateStringDisplay = updateStringDisplay + escClear() +setReceiptSize();
                                // The option quantity times the item quantity goes to formatItem
                                // as quantityOption. For example, 2 burgers with 2 bacon gives "
                                // Bacon x4". A zero option quantity switches formatItem to its
                                // top-level branch.
                                updateStringDisplay = updateStringDisplay + formatItem(options_item, printSize, items[i]["quantity"].ToObject<int>() * options_item_quantity, "");
                                updateStringDisplay = updateStringDisplay + formatSplit(options_item, items[i]["quantity"].ToObject<int>(), options_item_quantity, "split");
                            }
                            updateStringDisplay = updateStringDisplay + "\n";

                        }
                    }

                    updateStringDisplay = updateStringDisplay + fillLine("-", printSize + printRightpad) + "\n";


                    // A non-empty header comes only from PrintKitchenOrders. Each item is sent to
                    // the printer separately with the header, and the accumulated text is cleared.
                    if (header != "")
                    {
                        string printText = updateHeader + updateStringDisplay;
                        printString(printer, printText);
                        updateStringDisplay = "";
                    }
                }

                updateStringDisplay = updateStringDisplay + escClear() + setReceiptSize();

                printFooter = printFooter + setReceiptSize();


                if (!isPos && !isKitchen)
                {
                    updateStringDisplay = updateStringDisplay + "\n";

                    // Footer labels are right-aligned to printSize and values to printRightpad.
                    // For example, "Subtotal :" takes 35 columns and the amount 12 more.
                    printFooter = printFooter + "Subtotal :".PadLeft(printSize) + order["subtotal"].ToString().PadLeft(printRightpad) + "\n";

                    // When the order lists taxes, each one prints as its own "name :" line.
                    // Otherwise a single line shows taxtotal.
                    if (order["taxes"].Count() > 0)
                    {

                        for (int j = 0; j < order["taxes"].Count(); j++)
                        {
                            JToken options_item = order["taxes"][j];
                            printFooter = printFooter +(options_item["name"].ToString()  + " :").PadLeft(printSize) + options_item["tax"].ToString().PadLeft(printRightpad) + "\n";
                        }
                    }
                    else
                    {
                        printFooter = printFooter + "     Tax :".PadLeft(printSize) + order["taxtotal"].ToString().PadLeft(printRightpad) + "\n";
                    }

                    // The tip line is left out only when tiptotal is exactly the text "$0.00".
                    if(order["tiptotal"].ToString() != "$0.00")
                    {
                        printFooter = printFooter + "Tip :".PadLeft(printSize) + order["tiptotal"].ToString().PadLeft(printRightpad) + "\n";
                    }
                    printFooter = printFooter + "   Total :".PadLeft(printSize) + order["grandtotal"].ToString().PadLeft(printRightpad) + "\n";
    
                    printFooter = printFooter + "\n";
                }

                if (!isKitchen)
                {
                    // Receipts need a barcode key even when it is empty, because a missing key
                    // throws and empties the whole receipt. A non-empty value prints as a centered
                    // barcode and then as centered text.
                    string barcodeStr = order["barcode"].ToString();
					
					if(order["barcode"].ToString().Length>0)
					{
					printFooter = printFooter + escClear();
                    printFooter = printFooter + RawPrinterHelper.escCenter + RawPrinterHelper.escBarcodeWidth + RawPrinterHelper.escBarcodeBegin + barcodeStr + RawPrinterHelper.escBarcodeEnd + "\n" ;
                    printFooter = printFooter + RawPrinterHelper.escCenter + barcodeStr + "\n"+ "\n"  + escClear();
					}
                }

                result = updateHeader + updateStringDisplay + printFooter + "\n";

            }
            catch (Exception e)
            {
                result = "";
                writeMessageToFile("Print Text: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Parses the order JSON, builds the text and sends it. If formatting failed and returned
        /// "", printString still sends the empty text, plus the cut command for most printers.
        /// </summary>
        public bool PrintReceipts(string val, string printerName, string printerType, bool isAdmin)
        {
            JObject order = JsonConvert.DeserializeObject<JObject>(val);
            return printString(printerName, GetOrderReceipt(order, printerType));
        }

        /// <summary>
        /// Same path as receipts. printerType is passed through unchanged, so it decides ticket or
        /// receipt layout.
        /// </summary>
        public bool PrintKitchen(string val, string printerName, string printerType)
        {
            return PrintReceipts(val, printerName, printerType, false);
        }

        /// <summary>
        /// The time header, for example "03:45 PM", and the printer name make GetOrderReceipt print
        /// one ticket per item. The combined string it returns is discarded, and the result is only
        /// the queue's online state.
        /// </summary>
        public bool PrintKitchenOrders(string val, string printerName, string printerType)
        {
            JObject order = JsonConvert.DeserializeObject<JObject>(val);
            GetOrderReceipt(order, printerType, DateTime.Now.ToString("hh:mm tt") + "\n", printerName);
            return isPrinterOnline(printerName);
        }

        /// <summary>
        /// The report JSON needs title, items (each with name and price) and printerName. The title
        /// prints big and centered, and each item goes through wrapText, with a line break added
        /// only when the line does not already end with one.
        /// </summary>
        public bool PrintSalesReport(string val)
        {
            JObject report = JsonConvert.DeserializeObject<JObject>(val);
            string result = escClear() + RawPrinterHelper.escCenter + RawPrinterHelper.escBigCharOn + report["title"].ToString() + "\n" + escClear() + "\n";
            foreach (JToken item in report["items"])
            {
                string line = wrapText(item["name"].ToString(), item["price"].ToString(), printSize);
                result += line.EndsWith("\n") ? line : line + "\n";
            }
            return printString(report["printerName"].ToString(), result);
        }

        /// <summary>
        /// Printer names containing "sound" (case-sensitive) get the text without a cut command,
        /// plus a PrintDocument with an empty page handler that has no printer name set, and
        /// failures there are rethrown wrapped. All other names get the paper-cut code appended,
        /// and errors from that send are not caught here. Both paths return the queue's online
        /// state.
        /// </summary>
        private bool printString(string PrinterName, string str) {
            if (PrinterName.Contains("sound"))
            {
               

                PrintDocument pd = new PrintDocument();
                pd.PrintPage += delegate (object sender1, PrintPageEventArgs e1)
                {
                };
                
                try
                {
                    RawPrinterHelper.PrintString(PrinterName, str);
                    pd.Print();
                    pd.Dispose();
                }
                catch (Exception e)
                {
                    throw new Exception("Exception Occured While Printing", e);
                }
            }
            else
            {
                str = str + RawPrinterHelper.escCutPaperAfterFeed;
                RawPrinterHelper.PrintString(PrinterName, str);
            }
            bool result = isPrinterOnline(PrinterName);

            return result;
        }

        /// <summary>
        /// Builds a plain-text label: item count and order number double-height and centered, then
        /// the item name, the modifier line when it is not null, and the time with the order type,
        /// then a cut. One label is sent per call.
        /// </summary>
        private bool printLabelNormal(bool isLong, string printer, int copies, string modifier, string time, string orderType, string itemCount, string orderNo, string itemName)
        {
            string label = "";
            label = label + escClear() + RawPrinterHelper.escCenter + RawPrinterHelper.escDoubleHeight + itemCount + "  ";
            label = label + orderNo + "\n";
            label = label + escClear() + escClear() + RawPrinterHelper.escLeft + RawPrinterHelper.escDoubleHeight + itemName + "\n";
            if (modifier != null) label = label + escClear() + RawPrinterHelper.escDoubleHeight + modifier + "\n";
            label = label + escClear()+  RawPrinterHelper.escDoubleHeight + time + "  " + orderType + "\n";
            label = label + "\n" + RawPrinterHelper.escCutPaperAfterFeed + "\n";
            RawPrinterHelper.PrintString(printer,label);
            return isPrinterOnline(printer);
        }
        /// <summary>
        /// Opens the Brother b-PAC template from the current directory, MenuLabelLong.LBX when
        /// isLong and MenuLabel.LBX otherwise, and fills its named text objects. It then prints the
        /// number of copies to the given printer. If the template does not open, nothing prints but
        /// the queue state is still returned.
        /// </summary>
        private bool printLabel(bool isLong, string printer, int copies, string modifier, string time, string orderType, string itemCount, string orderNo, string itemName)
        {

            string filename = "MenuLabel.LBX";
            string filenameLong = "MenuLabelLong.LBX";
            string currentFolder = System.IO.Directory.GetCurrentDirectory() + "\\";
            string fileName = currentFolder + filename;
            string fileNameLong = currentFolder + filenameLong;
            bpac.Document doc = new bpac.DocumentClass();
            bpac.Document docLong = new bpac.DocumentClass();

            if (isLong ? docLong.Open(fileNameLong) : doc.Open(fileName))
            {
                if (isLong)
                {
                    docLong.GetObject("objModifier").Text = modifier;
                    docLong.GetObject("objTime").Text = time;
                    docLong.GetObject("objOrderType").Text = orderType;
                    docLong.GetObject("objItemCount").Text = itemCount;
                    docLong.GetObject("objOrderNo").Text = orderNo;
                    docLong.GetObject("objItemName").Text = itemName;
                    docLong.SetPrinter(printer, true);
                    docLong.StartPrint("", bpac.PrintOptionConstants.bpoDefault);
                    docLong.PrintOut(copies, bpac.PrintOptionConstants.bpoDefault);
                    docLong.EndPrint();
                    docLong.Close();
                }
                else
                {
                    doc.GetObject("objModifier").Text = modifier;
                    doc.GetObject("objTime").Text = time;
                    doc.GetObject("objOrderType").Text = orderType;
                    doc.GetObject("objItemCount").Text = itemCount;
                    doc.GetObject("objOrderNo").Text = orderNo;
                    doc.GetObject("objItemName").Text = itemName;
                    doc.SetPrinter(printer, true);
                    doc.StartPrint("", bpac.PrintOptionConstants.bpoDefault);
                    doc.PrintOut(copies, bpac.PrintOptionConstants.bpoDefault);
                    doc.EndPrint();
                    doc.Close();
                }
            }
            return isPrinterOnline(printer);
        }

        /// <summary>
        /// A name that fits is padded to len and the right-aligned price is appended. A longer name
        /// is word-wrapped with the price on its first line and ends with an extra "\n".
        /// </summary>
        private string wrapText(string itemName, string price, int len)
        {
            int templen = getPrintStringLength(itemName);
            if (templen > len)
            {
                itemName = getInsertedString(itemName , len, price.PadLeft(printRightpad)) + "\n";
            }
            else{
                itemName = getPaddedString(itemName,len ) + price.PadLeft(printRightpad);
            }

            

            return itemName;
        }
        
        /// <summary>
        /// Prints "HELP REQUEST" and the register name in upper case, big and centered, then the
        /// given time. Any failure, including a print exception, is ignored.
        /// </summary>
        private void printHelpReceipt(string registerName, string currentTime, string printerName)
        {
            try
            {
                string result = "";

                result += "\n\n";
                result = result + escClear() + RawPrinterHelper.escCenter + RawPrinterHelper.escBigCharOn + "HELP REQUEST\n\n" + registerName.ToUpper()+"\n\n";
                result = result + escClear() + RawPrinterHelper.escCenter + currentTime +"\n\n\n";

                printString(printerName, result);
            }
            catch (Exception e)
            {

            }

        }

        /// <summary>
        /// Compares the license number with the value decodeEndrypto returns for the current
        /// directory. On a mismatch it stores the serial number for frmLicense. Any exception is
        /// shown in a message box and counts as unlicensed.
        /// </summary>
        private bool checkLicense()
        {

            bool res = true;
            try
            {
                SelfOrderLicense.GlobalLicense license = new SelfOrderLicense.GlobalLicense();
                string exeDir = Directory.GetCurrentDirectory();
                
                if (license.getLicenseNo() == license.decodeEndrypto(exeDir))
                    return true;
                else
                {
                    serialNo = license.getSerialNo();
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
                res = false;
            }

            return res;

        }

        public void writeMessageToFile(string parMessage)
        {
            try
            {
                string logFolder = Directory.GetCurrentDirectory();
                // One log file per day in the current directory, named by year, two-digit month
                // and two-digit day followed by "-Log.txt". Each entry is appended as the local
                // time, two spaces and the message.
                string filename = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + "-Log.txt";
                string filePath = System.IO.Path.Combine(logFolder, filename);
                using (StreamWriter writer = new StreamWriter(filePath, true))
                {
                    writer.Write(DateTime.Now.ToString() + "  ");
                    writer.WriteLine(parMessage);
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Shows the card payment dialog with the amount, terminal address, port and timeout, then
        /// returns CCResult as JSON. A top-most dialog is shown directly on the calling thread.
        /// Otherwise the dialog is owned by this form and shown through Invoke, which blocks until
        /// it closes, so DialogResult below is final. Any exception is logged and returns "".
        /// </summary>
        private string processCreditcard(int parProcessKinds, string parTransNo, string parAmount, string parIPAddress, string parPortNo, bool allowPartial,int timeout ,bool shouldTopMost)
        {
            string result = "";
            try
            {
                dlgPaymentSP30 dlg = new dlgPaymentSP30();
                dlg.Total = parAmount;
                dlg.IPAddress = parIPAddress;
                dlg.PortNo = parPortNo;
                dlg.paymentTimeout = timeout;
                dlg.StartPosition = FormStartPosition.CenterParent;

                if(shouldTopMost)
                {
                    dlg.TopMost = true;
                    dlg.TopLevel = true;
                    dlg.ShowDialog();
                }
                else
                {
                    dlg.Owner = this;
                    this.Invoke(new MethodInvoker(delegate {
                        try
                        {
                            dlg.ShowDialog();
                        }
                        catch (ObjectDisposedException)
                        {
                            // Swallow this, because this might get called multiple times based on different threads. We want to suppress it due to: Cannot access a disposed object named "dlg".
                        }
                        catch (InvalidOperationException)
                        {
                            // This can happen if the form is closing whilst we attempt to execute this invocation - Invoke/BeginInvoke can't be called before the form is created / showns
                            // We'll swallow this exception - assert we don't care if the invoke actually goes ahead or not.
                        }
                    }));
                }


                if (dlg.DialogResult == DialogResult.OK)
                {
                    CCResult = dlg.CCResult;
                    // A partial approval when partial payment is not allowed is voided after a
                    // one-second pause. Success sets ResponseCode 2 and failure sets 22.
                    if (!allowPartial && CCResult.partialPaymentAmount != "")
                    {
                        System.Threading.Thread.Sleep(1000);
                        // A successful voidRun replaces CCResult with the void's approved result,
                        // so the code and text below are written onto that new object, whose
                        // Amount is negative.
                        if (voidRun(CCResult.RefNo, CCResult.EDCType, parIPAddress, parPortNo))
                        {
                            CCResult.ResponseCode = 2;
                            CCResult.ResultText = "Not enough balance on your card account";
                            writeMessageToFile("Partial Payment Void Success: " + CCResult.partialPaymentAmount + "/" + CCResult.Amount);
                        }
                        else
                        {
                            CCResult.ResponseCode = 22;
                            CCResult.ResultText = "Partial void failed";
                            writeMessageToFile("Partial Payment Void Fail: " + CCResult.partialPaymentAmount + "/" + CCResult.Amount);
                        }



                    }
                    result = JsonConvert.SerializeObject(CCResult);
                }
                else
                {
                    CCResult = dlg.CCResult;
                    result = JsonConvert.SerializeObject(CCResult);
                }

            }
            catch (Exception exc)
            {
                result = "";
                writeMessageToFile("Error occurred while process payment: " + exc.ToString());
            }

            return result;
        }
        /// <summary>
        /// Shows the void dialog for a partial payment (Type 1, isPartial) as an owned dialog
        /// through Invoke on the UI thread, and reports whether it closed with OK. Any exception
        /// gives false.
        /// </summary>
        private bool handlePartialPayment(string refNum,string parAmount,string edcType, string parIPAddress, string parPortNo)
        {
            try
            {
                dlgPaymentSP30Void dlg = new dlgPaymentSP30Void();
                dlg.Owner = this;
                dlg.Total = parAmount;
                dlg.IPAddress = parIPAddress;
                dlg.PortNo = parPortNo;
                dlg.RefNum = refNum;
                dlg.Type = 1;
                dlg.isPartial = true;



                this.Invoke(new MethodInvoker(delegate {
                    try
                    {
                        dlg.ShowDialog();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Swallow this, because this might get called multiple times based on different threads. We want to suppress it due to: Cannot access a disposed object named "dlg".
                    }
                    catch (InvalidOperationException)
                    {
                        // This can happen if the form is closing whilst we attempt to execute this invocation - Invoke/BeginInvoke can't be called before the form is created / showns
                        // We'll swallow this exception - assert we don't care if the invoke actually goes ahead or not.
                    }
                }));
                if (dlg.DialogResult == DialogResult.OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception exc)
            {
                return false;
            }
        }

        /// <summary>
        /// Shows the void dialog modally on the calling thread, without Invoke. The dialog's
        /// CCResult is returned as JSON whether or not it closed with OK. An exception shows a
        /// message box and returns "".
        /// </summary>
        private string processVoidTransaction(int parProcessKinds, string edcType, string parTransNo, string parAmount, string parIPAddress, string parPortNo)
        {
            string result = "";
            try
            {
                dlgPaymentSP30Void dlg = new dlgPaymentSP30Void();
                dlg.Total = parAmount;
                dlg.IPAddress = parIPAddress;
                dlg.EDCType = edcType;
                dlg.PortNo = parPortNo;
                dlg.RefNum = parTransNo;
                dlg.Type = parProcessKinds;
                dlg.isPartial = true;


                dlg.ShowDialog();


                if (dlg.DialogResult == DialogResult.OK)
                {

                    result = JsonConvert.SerializeObject(dlg.CCResult);
                }
                else
                {

                    result = JsonConvert.SerializeObject(dlg.CCResult);
                }

            }
            catch (Exception exc)
            {
                System.Windows.Forms.MessageBox.Show(exc.ToString());
            }

            return result;
        }

        /// <summary>
        /// Sends a POSLink VOID for the original reference number over TCP and shows the wait form
        /// while the terminal works. Only result code "000000" counts as approved: it stores the
        /// result with a negative amount and returns true. A timeout or an error shows a message
        /// box, and every exception is swallowed, so those cases return false.
        /// </summary>
        private bool voidRun(string RefNum, string EDCType, string IPAddress, string PortNo)
        {
            try
            {
                waitForm.lblInfo.Text = "POSLink Is Processing, Please Wait";
                PosLink poslink = new PosLink();
                CommSetting cs = new CommSetting();
                cs.DestPort = PortNo;
                cs.DestIP = IPAddress;
                cs.TimeOut = "-1";
                // CommType is assigned twice, and the last value, TCP, is the one the request
                // carries along with DestIP and DestPort.
                cs.CommType = "UART";
                cs.SerialPort = "COM1";
                cs.BaudRate = "9600";
                cs.CommType = "TCP";
                poslink.CommSetting = cs;
                PaymentRequest req = new PaymentRequest();
                // Any EDCType other than exactly "DEBIT" is voided as CREDIT.
                string edcTypeStr = "CREDIT";
                if (EDCType == "DEBIT") edcTypeStr = "DEBIT";
                req.TenderType = req.ParseTenderType(edcTypeStr);
                req.TransType = req.ParseTransType("VOID");
                req.OrigRefNum = RefNum;
                        req.ECRRefNum = "1";
                        poslink.PaymentRequest = req;




                iThreadRunFlag = 0;
                System.Threading.ThreadStart waitThreadStart = new System.Threading.ThreadStart(showWaitForm);
                System.Threading.Thread waitThread = new System.Threading.Thread(waitThreadStart);
                // The wait form runs a modal loop on this thread, and WinForms forms need a
                // single-threaded apartment.
                waitThread.TrySetApartmentState(System.Threading.ApartmentState.STA);
                waitThread.Start();

                // Spins until the new thread is running, then yields briefly before the blocking
                // terminal call starts.
                while (!waitThread.IsAlive)
                    ;
                System.Threading.Thread.Sleep(1);
                iThreadRunFlag = 0;


                // ProcessTrans blocks this thread until the terminal answers or the exchange
                // fails.
                ProcessTransResult ptr = poslink.ProcessTrans();
                System.Threading.Thread.Sleep(500);
                // Hides the wait form from the UI thread after a short pause. That works on a form
                // owned by the wait thread because showWaitForm turned off cross-thread call
                // checks.
                this.Invoke(new MethodInvoker(delegate {
                    try
                    {
                        waitForm.Hide();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }));
                if (ptr.Code == POSLink.ProcessTransResultCode.OK)
                {
                    PaymentResponse prs = poslink.PaymentResponse;


                    if (prs != null && prs.ResultCode != null)
                    {
                        if (prs.ResultCode == "000000")
                        {
                            // A rate of -0.01 turns approved cents into a negative dollar amount,
                            // so "1250" becomes "-12.50".
                            CCResult = approvedResult(prs, -0.01M);

                            return true;
                        }
                    }

                }
                else if (ptr.Code == POSLink.ProcessTransResultCode.TimeOut)

                    {
                    System.Windows.Forms.MessageBox.Show("Action Timeout.");
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(ptr.Msg, "Error Processing Payment", MessageBoxButtons.OK);
                }
            }
            catch (Exception ex)
            {
            }

            return false;
        }

        // The result of an approved transaction: amountRate turns the approved cents into dollars (negative for a refund).
        public static CreditcardResult approvedResult(PaymentResponse prs, decimal amountRate)
        {
            // Copies the card type, account number field, auth code, reference number, message and
            // result text from the response. Card details the response does not give are left
            // blank, the date is the local time, and ResponseCode 1 marks approval.
            CreditcardResult CCResult = new CreditcardResult();
            CCResult.CardType = prs.CardType;
            CCResult.Last4Digit = prs.BogusAccountNum;
            CCResult.ExpDate = "";
            CCResult.NanmeOnCard = "";
            CCResult.AuthCode = prs.AuthCode;
            CCResult.RefNo = prs.RefNum;
            CCResult.TransactionDate = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            // For example, an ApprovedAmount of "1250" with rate 0.01 gives "12.50", and with
            // -0.01 gives "-12.50".
            CCResult.Amount = String.Format("{0:0.00}", (Convert.ToDecimal(prs.ApprovedAmount) * amountRate));
            CCResult.Message = prs.Message;
            CCResult.PLEntry = "";
            CCResult.AID = "";
            CCResult.TC = "";
            CCResult.TVR = "";
            CCResult.TSI = "";
            CCResult.ATC = "";
            CCResult.ResultCode = prs.ResultCode;
            CCResult.ResultText = prs.ResultTxt;
            CCResult.ResponseCode = 1;
            return CCResult;
        }

        /// <summary>
        /// Runs a POSLink batch request (TransType 1) with the wait form shown, and returns the
        /// batch response as JSON, or "" if the terminal call did not succeed. With multiPrinters,
        /// parPrinterName is JSON with a "printers" array, and each printer gets a report with
        /// credit, debit, gift and EBT counts and amounts added together. Otherwise a single
        /// printer gets credit figures only, and a "NOT FOUND" result prints nothing.
        /// </summary>
        private string processBatchClose(string registerNo, string parIPAddress, string parPortNo, string parPrinterName, string batchLimit, bool multiPrinters)
        {
            string result = "";
            PosLink poslink = new PosLink();
            CommSetting cs = new CommSetting();
            cs.DestPort = parPortNo;
            cs.DestIP = parIPAddress;
            cs.TimeOut = "-1";
            // As in voidRun, the later TCP assignment is the CommType the request uses.
            cs.CommType = "UART";
            cs.SerialPort = "COM4";
            cs.BaudRate = "9600";
            cs.CommType = "TCP";
            poslink.CommSetting = cs;

            BatchRequest req = new BatchRequest();

            req.TransType = 1;
            req.Timestamp = "";

            iThreadRunFlag = 0;
            System.Threading.ThreadStart waitThreadStart = new System.Threading.ThreadStart(showWaitForm);
            System.Threading.Thread waitThread = new System.Threading.Thread(waitThreadStart);
            waitThread.TrySetApartmentState(System.Threading.ApartmentState.STA);
            waitThread.Start();

            while (!waitThread.IsAlive)
                ;
            System.Threading.Thread.Sleep(1);
            iThreadRunFlag = 0;
            poslink.BatchRequest = req;

            ProcessTransResult ptr = poslink.ProcessTrans();
            int batchLimitInt = Convert.ToInt32(batchLimit);
            Trace.WriteLine(ptr.Code);

            System.Threading.Thread.Sleep(500);
            this.Invoke(new MethodInvoker(delegate {
                try
                {
                    waitForm.Hide();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }));
            if (ptr.Code == POSLink.ProcessTransResultCode.OK)
            {
                BatchResponse batchResponse = poslink.BatchResponse;
                if (batchResponse != null && batchResponse.ResultCode != null)
                {
                    result = JsonConvert.SerializeObject(batchResponse);
                    if (batchResponse.ResultTxt == "NOT FOUND")
                    {
                    }
                    else if (multiPrinters)
                    {
                        JObject  jsonobject =  JsonConvert.DeserializeObject<JObject>(parPrinterName);
                        JArray printers = (JArray)jsonobject["printers"];

                        for(int i=0; i<printers.Count(); i++)
                        {
                            string printer = printers[i]["printerName"].ToString();
                            // Convert treats a null count or amount as 0. For example, Credit
                            // "1000" plus Debit "500" gives a total of 1500 cents, which
                            // printBatchClose prints as "15.00".
                            int totalRecords = Convert.ToInt32(batchResponse.CreditCount) + Convert.ToInt32(batchResponse.DebitCount) + Convert.ToInt32(batchResponse.GiftCount) + Convert.ToInt32(batchResponse.EBTCount);
                            double total = Convert.ToDouble(batchResponse.CreditAmount) + Convert.ToDouble(batchResponse.DebitAmount) + Convert.ToDouble(batchResponse.GiftAmount) + Convert.ToDouble(batchResponse.EBTAmount);
                            printBatchClose(registerNo, printer, batchResponse.BatchNum, totalRecords.ToString(), total.ToString());

                        }
                    }
                    else
                    {
                        printBatchClose(registerNo, parPrinterName, batchResponse.BatchNum, batchResponse.CreditCount, batchResponse.CreditAmount);
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Unknown error: bg.BatchResponse is null.");
                }
            }
          else if (ptr.Code == POSLink.ProcessTransResultCode.TimeOut)

            {
                System.Windows.Forms.MessageBox.Show("Action Timeout.");
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(ptr.Msg, "Error Processing Manage", MessageBoxButtons.OK);
            }

            // Gives focus back to the main form after the wait form and any message boxes.
            this.Focus();
            return result;
        }

        /// <summary>
        /// Runs on the wait thread. It turns off WinForms cross-thread call checks for the whole
        /// process so the UI thread can later hide this form. It then shows the wait form modally,
        /// blocking this thread while the form is open. A disposed or already visible form is not
        /// shown.
        /// </summary>
        private void showWaitForm()
        {
            try
            {
                System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
                iThreadRunFlag = 1;

                if (!waitForm.IsDisposed)
                {
                    if(!waitForm.Visible)
                    {
                        waitForm.ShowDialog();
                    }

                }
            }
            catch (ObjectDisposedException)
            { 
            }



        }

        /// <summary>
        /// Prints a batch report: title and station big and centered, the local time right-aligned,
        /// then fixed SUCCESS and CREDIT lines, then the record count and dollar total, each
        /// right-aligned in 10 columns, then a cut. The log entry is written only when the queue
        /// reports online, and any failure shows a message box.
        /// </summary>
        private void printBatchClose(string station, string parPrinterName, string parBatchNo, string parTotalRecords, string parTotal)
        {

            try
            {
                // The total arrives in cents, is parsed with the current culture and is printed
                // with a period. For example, "123456" becomes "1234.56".
                parTotal = (Convert.ToDecimal(parTotal) * 0.01M).ToString("0.00", CultureInfo.InvariantCulture);

                string result = "";
                result = RawPrinterHelper.escCenter + RawPrinterHelper.escBigCharOn + "Batch Report \n";
                result = result + "\n" + station + "\n";
                string batchTime = DateTime.Now.ToString();
                result = result + RawPrinterHelper.escBigCharOff + "\n" +RawPrinterHelper.escRight + batchTime + "\n";

                result += RawPrinterHelper.escCenter;
                result += "  ==========================================   \n";
                result += "   Response:                    SUCCESS\n";
                result += "   EDC:                          CREDIT\n\n";
                result += "   *****************************************   \n";
                result = result + "   CREDIT Records:            " + parTotalRecords.PadLeft(10) + "\n";
                result = result + "   CREDIT Total:              " + parTotal.PadLeft(10) + "\n";

                result += "   *****************************************   \n\n\n";

                result += RawPrinterHelper.escCutPaperAfterFeed;
                result += "\n\n\n";

                RawPrinterHelper.PrintString(parPrinterName, result);
                var printExist = isPrinterOnline(parPrinterName);
                if (printExist)
                {
                    writeMessageToFile("BATCH RESULT (" + parPrinterName + "): " + parTotalRecords +", BATCH TOTAL: " + parTotal );
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Batch Close (" + parPrinterName + "): " + e.Message);
            }
        }

        [ComVisible(true)]
        public partial class ScriptManager
        {
            /// <summary>
            /// Every method in this class forwards to this form, so they all share its print
            /// settings, CCResult and wait form.
            /// </summary>
            private Form1 _form;

            public ScriptManager(Form1 form)
            {
                _form = form;
            }

            /// <summary>
            /// Returns a fixed literal.
            /// </summary>
            public string getCCKey()
            {
                string KEY = "selfcckey";
                return KEY;
            }
            /// <summary>
            /// True only for an exact, case-sensitive match with the literal that getCCKey returns.
            /// </summary>
            public bool checkCCKey(string key)
            {
                if(key=="selfcckey")  return true;
                else return false;
            }

            /// <summary>
            /// The shouldTopMost argument is ignored in favour of the form's defaultTopMost. The
            /// amount is parsed with the current culture and rewritten with two decimals, so "12.5"
            /// becomes "12.50". Text that is not a number throws here, before processCreditcard's
            /// try block.
            /// </summary>
            public string processCC(string parAmount, string parIPAddress, string parPortNo, bool allowPartial, int timeout=80, bool shouldTopMost=false)
            {
                shouldTopMost = _form.defaultTopMost;
                decimal amt = Convert.ToDecimal(parAmount);
                string jsAmt = amt.ToString("0.00");
                return _form.processCreditcard(1, "", jsAmt, parIPAddress, parPortNo, allowPartial, timeout ,shouldTopMost);
            }

            public string voidTransaction(int processType, string edcType, string txNo, string parAmount, string parIPAddress, string parPortNo )
            {
                return _form.processVoidTransaction(processType, edcType, txNo, parAmount, parIPAddress, parPortNo);
            }

            /// <summary>
            /// Lets page script find out whether it is running inside this host, since it always
            /// returns true.
            /// </summary>
            public bool checkCsharp()
            {
                return true;
            }
            /// <summary>
            /// Forces a full garbage collection when the page asks for one.
            /// </summary>
            public void clearMemory()
            {
                GC.Collect();
            }
            /// <summary>
            /// Asks WinForms to close all windows and end the message loop.
            /// </summary>
            public void appClose()
            {
                System.Windows.Forms.Application.Exit();
            }
         
            /// <summary>
            /// Sets the column width from the brand, then prints either a sample Brother label (two
            /// copies of MenuLabel.LBX with test values) or a short text slip with the printer
            /// name, type, register and brand.
            /// </summary>
            public void testPrint(string printerName,string printerType, string brand,string register) {
                _form.setPrintSize(brand);
                string result = _form.escClear() + RawPrinterHelper.escCenter + RawPrinterHelper.escBigCharOn + "TEST PRINTING" + _form.escClear() + "\n\n";
                result = result + RawPrinterHelper.escLeft  + "Printer Name: " + printerName + "\n";
                result = result + "Type: " + printerType + "\n";
                result = result + "Register: " + register+ "\n";
                result = result + "Brand: " + brand + "\n\n\n";
                if (printerType == "LABEL" && brand == "BROTHER")
                {
                    string filename = "MenuLabel.LBX";
                    string currentFolder = System.IO.Directory.GetCurrentDirectory() + "\\";
                    currentFolder += filename;
                    bpac.Document  doc = new bpac.DocumentClass();

                    if (doc.Open(currentFolder))
                    {

                        doc.GetObject("objOrderNo").Text = "Tes Order No. " + 123.ToString();
                        doc.GetObject("objItemName").Text = "Test Item";
                        doc.GetObject("objModifier").Text = "Ketchup x2, Mustard x1";
                        doc.GetObject("objTime").Text = DateTime.Now.ToString("hh:mm tt");
                        doc.GetObject("objOrderType").Text = ">TO GO<";
                        doc.SetPrinter(printerName, true);
                        doc.StartPrint("", bpac.PrintOptionConstants.bpoDefault);
                        doc.PrintOut(2, bpac.PrintOptionConstants.bpoDefault);
                        doc.EndPrint();
                        doc.Close();
                    }
                }                
                else
                    _form.printString(printerName, result);
            }


            public void printHelp(string registerName, string time, string printerName)
            {
                _form.printHelpReceipt(registerName, time, printerName);
            }
            
            /// <summary>
            /// Sets the width from the brand and receiptFontSize from receiptSize, then sends the
            /// order by printer type. A LABEL order prints only when the queue reports online, and
            /// copies affects labels only. KITCHEN gives a single ticket, and every other type
            /// gives a receipt.
            /// </summary>
            public void printer(string val, string printerName,string printerType,string brand,string receiptSize = "normal",int copies=1,bool isAdmin=false)
            {
                _form.setPrintSize(brand);
                _form.setKitchenSize(receiptSize);
                if (printerType == "LABEL" )
                {
                    if (_form.isPrinterOnline(printerName))
                    {
                        printLabel(val, printerName, printerType, brand, copies);
                    }
                }
                else if (printerType != "KITCHEN")
                {
_form.setSelforderSize(receiptSize);
                    _form.PrintReceipts(val, printerName, printerType, isAdmin);
                }
                else
                {
                    _form.PrintKitchen(val, printerName, printerType);

                }
            }

            /// <summary>
            /// Prints one label per unit ordered, numbered across the whole order. For example,
            /// items with quantities 2 and 1 give labels "1/3", "2/3" and "3/3". The modifier text
            /// joins "name xqty" for every option in the non-empty option sets, and it is null when
            /// there are none, so plain-text labels leave out that line. Brother printers use the
            /// b-PAC template, and all others get raw text.
            /// </summary>
            public void printLabel(string val, string printerName, string printerType, string brand, int copies)
            {
                JObject order = JsonConvert.DeserializeObject<JObject>(val);
                JToken items = order["items"];
                int total = items.Sum(item => item["quantity"].ToObject<int>());
                // The label size follows receiptFontSize, which printer() has just set from
                // receiptSize.
                bool isLong = _form.receiptFontSize == "long";
                string time = DateTime.Now.ToString("hh:mm tt");
                string orderType = order["orderType"]?.ToString();
                string orderNo = order["orderNumber"]?.ToString();
                int count = 0;
                foreach (JToken item in items)
                {
                    string modifier = string.Join(", ", item["optionset"].Where(set => set.ToString() != "")
                        .SelectMany(set => set["options"]).Select(option => option["name"] + " x" + option["quantity"]));
                    if (modifier == "") modifier = null;
                    for (int unit = 0; unit < item["quantity"].ToObject<int>(); unit++)
                    {
                        count++;
                        string itemCount = count + "/" + total;
                        if (brand == "BROTHER")
                            _form.printLabel(isLong, printerName, copies, modifier, time, orderType, itemCount, orderNo, item["name"].ToString());
                        else
                            _form.printLabelNormal(isLong, printerName, copies, modifier, time, orderType, itemCount, orderNo, item["name"].ToString());
                    }
                }
            }

            public string batchClose(string registerNo, string ipAddress, string portNo, string printerName, string batchLimit, bool multiPrinters)
            {
                return _form.processBatchClose(registerNo, ipAddress, portNo, printerName, batchLimit, multiPrinters);
            }

            /// <summary>
            /// The default "big" matches setReceiptSize's lower-case check, so tickets print with
            /// big characters unless told otherwise. Each item prints as a separate ticket.
            /// </summary>
            public void printKitchenOrders(string val, string printerName, string brand, string kitchenSize = "big")
            {
                _form.setPrintSize(brand);
                _form.setKitchenSize(kitchenSize);
                _form.PrintKitchenOrders(val, printerName, "KITCHEN");
            }
            /// <summary>
            /// Writes only when the resolved path lies under the current directory. Otherwise it
            /// returns without writing or reporting anything.
            /// </summary>
            public void saveFile(string filename, string content)
            {
                if (!isInsideFolder(System.IO.Directory.GetCurrentDirectory(), filename)) return;
                _form.saveTxtFile(filename, content);
            }

            /// <summary>
            /// Gives the base folder exactly one trailing separator, so a sibling such as "app2"
            /// does not match the prefix "app". GetFullPath resolves ".." segments, and Combine
            /// returns an absolute filename unchanged, so both are tested by their real location.
            /// The comparison ignores case, and invalid paths return false.
            /// </summary>
            private static bool isInsideFolder(string baseFolder, string filename)
            {
                try
                {
                    string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string fullPath = Path.GetFullPath(Path.Combine(basePath, filename));
                    return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }


            /// <summary>
            /// Creates globalstorage under the current directory when needed and writes
            /// registerId.txt, which the constructor reads at the next start.
            /// </summary>
            public void saveRegisterId(string content)
            {
                string storageFolder = "globalstorage";
                System.IO.Directory.CreateDirectory(storageFolder);
                _form.saveTxtFile(storageFolder + "\\registerId.txt", content);

            }

            /// <summary>
            /// Returns "" for paths outside the current directory. A missing file inside it makes
            /// ReadAllText throw, and that is not caught here.
            /// </summary>
            public String readFile(string filename)
            {
                if (!isInsideFolder(System.IO.Directory.GetCurrentDirectory(), filename)) return "";
                return System.IO.File.ReadAllText(filename);

            }
            /// <summary>
            /// Sets the column width from the brand, then prints the sales report to the printer
            /// named inside the report JSON.
            /// </summary>
            public void printReport(string val,string brand)
            {
                _form.setPrintSize(brand);
                _form.PrintSalesReport(val);
            }

            /// <summary>
            /// Returns "" without sending when the recipient JSON or sender is empty. Otherwise it
            /// returns "1" or the error message from the form's sender.
            /// </summary>
            public string emailReport(string tomails, string fromemail, string password, string subject, string body)
            {
                if (tomails == "" || fromemail == "") return "";
                else return _form.emailReport(tomails, fromemail, password, subject, body);
            }
            /// <summary>
            /// Same effect as appClose.
            /// </summary>
            public void exitPro() {
                System.Windows.Forms.Application.Exit();

            }
        }

    }

}
