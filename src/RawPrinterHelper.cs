using System;
using System.Runtime.InteropServices;
using System.Text;

namespace solvonix
{
    /// <summary>
    /// ESC/POS codes for receipt printers, and raw printing through the Windows spooler.
    /// </summary>
    public class RawPrinterHelper
    {
        public static string escClear = "\u001b@";
        public static string escLeft = "\u001ba\u0000";
        public static string escCenter = "\u001ba\u0001";
        public static string escRight = "\u001ba\u0002";
        public static string escNmlText = "\u001b!\u0000";
        public static string escDoubleHeight = "\u001b!\u0010";
        public static string escBigCharOn = "\u001b!\u0030";
        public static string escBigCharOff = "\u001b!\u0000";
        public static string escEmpOn = "\u001bE\u0001";
        public static string escReverseOn = "\u001dB\u0001";
        public static string escReverseOff = "\u001dB\u0000";
        public static string escBarcodeWidth = "\u001dw\u0002";
        public static string escBarcodeBegin = "\u001dk\u0004";
        public static string escBarcodeEnd = "\u0000";
        public static string escCutPaperAfterFeed = "\u001dVA\u0003";

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Sends the text's bytes, in the default ANSI code page, RAW to the named printer; false when
        /// the printer can't be opened or doesn't take them all.
        /// </summary>
        public static bool PrintString(string printerName, string text)
        {
            byte[] bytes = Encoding.Default.GetBytes(text);
            bool success = false;
            if (OpenPrinter(printerName.Normalize(), out IntPtr hPrinter, IntPtr.Zero))
            {
                DOCINFOA di = new DOCINFOA { pDocName = "Kiosk Document", pDataType = "RAW" };
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        success = WritePrinter(hPrinter, bytes, bytes.Length, out int written) && written == bytes.Length;
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }
            return success;
        }
    }
}
