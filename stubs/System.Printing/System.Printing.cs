// Stand-in for the Windows print system's System.Printing, which Mono lacks: a printer named NAME is
// installed when the file printers/NAME exists in the working folder, and what is printed on it is
// appended to that file (stubs/winspool, stubs/bpac).
using System.IO;

namespace System.Printing
{
    public class LocalPrintServer : IDisposable
    {
        public void Dispose()
        {
        }

        public PrintQueue GetPrintQueue(string printQueueName)
        {
            string path = Path.Combine("printers", printQueueName);
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("The printer " + printQueueName + " is not installed.");
            }
            return new PrintQueue(path);
        }
    }

    public class PrintQueue : IDisposable
    {
        public void Dispose()
        {
        }

        private readonly string path;

        internal PrintQueue(string path)
        {
            this.path = path;
        }

        public bool IsOffline => !File.Exists(path);
    }
}
