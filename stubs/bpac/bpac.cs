// Stand-in for the Brother b-PAC SDK's interop assembly, which needs Windows and the label printer's
// driver: a template opens when its file exists, and each printed copy appends the template's file name
// and each object's name and text to printers/NAME in the working folder.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace bpac
{
    public enum PrintOptionConstants
    {
        bpoDefault = 0
    }

    public interface IObject
    {
        string Text { get; set; }
    }

    public interface Document
    {
        bool Open(string filePath);
        IObject GetObject(string name);
        bool SetPrinter(string printerName, bool fitPage);
        bool StartPrint(string docName, PrintOptionConstants option);
        bool PrintOut(int copyCount, PrintOptionConstants option);
        bool EndPrint();
        bool Close();
    }

    public class DocumentClass : Document
    {
        private class TextObject : IObject
        {
            public string Name;
            public string Text { get; set; }
        }

        private string template;
        private string printerPath;
        private readonly List<TextObject> objects = new List<TextObject>();

        public bool Open(string filePath)
        {
            template = File.Exists(filePath) ? filePath.Replace('\\', '/') : null;
            objects.Clear();
            return template != null;
        }

        public IObject GetObject(string name)
        {
            if (template == null) return null;
            TextObject found = objects.Find(o => o.Name == name);
            if (found == null)
            {
                found = new TextObject { Name = name, Text = "" };
                objects.Add(found);
            }
            return found;
        }

        public bool SetPrinter(string printerName, bool fitPage)
        {
            string path = Path.Combine("printers", printerName);
            printerPath = File.Exists(path) ? path : null;
            return printerPath != null;
        }

        public bool StartPrint(string docName, PrintOptionConstants option)
        {
            return template != null && printerPath != null;
        }

        public bool PrintOut(int copyCount, PrintOptionConstants option)
        {
            if (!StartPrint("", option)) return false;
            StringBuilder label = new StringBuilder();
            for (int copy = 0; copy < copyCount; copy++)
            {
                label.Append(Path.GetFileName(template)).Append('\n');
                foreach (TextObject o in objects)
                {
                    label.Append(o.Name).Append(": ").Append(o.Text).Append('\n');
                }
                label.Append('\n');
            }
            File.AppendAllText(printerPath, label.ToString());
            return true;
        }

        public bool EndPrint()
        {
            return template != null;
        }

        public bool Close()
        {
            template = null;
            objects.Clear();
            return true;
        }
    }
}
