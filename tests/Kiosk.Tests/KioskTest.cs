using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using solvonix;
using Xunit;

// The jobs work in the current folder, which is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kiosk.Tests
{
    /// <summary>
    /// A Form1 made behind its licence-checking constructor, as the page sees it through callbackObj,
    /// working in a folder of its own.
    /// </summary>
    public abstract class KioskTest : IDisposable
    {
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "kiosk-" + Guid.NewGuid().ToString("N"));
        protected readonly Form1 form;
        protected readonly Form1.ScriptManager page;

        protected KioskTest()
        {
            Directory.CreateDirectory(Path.Combine(folder, "printers"));
            Directory.SetCurrentDirectory(folder);
            form = (Form1)FormatterServices.GetUninitializedObject(typeof(Form1));
            typeof(Form).GetConstructor(Type.EmptyTypes).Invoke(form, null);
            form.isAdmin = true;
            form.defaultTopMost = true;
            form.isPos = false;
            form.printSize = 35;
            form.kitchenFontSize = "BIG";
            form.receiptFontSize = "NORMAL";
            form.printRightpad = 12;
            form.printLeftpad = 8;
            SetField("serialNo", "");
            SetField("waitForm", new WaitForm());
            page = new Form1.ScriptManager(form);
        }

        protected void SetField(string name, object value)
        {
            typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, value);
        }

        protected static string InstallPrinter(string name)
        {
            File.WriteAllText(Path.Combine("printers", name), "");
            return name;
        }

        protected static string Printed(string name)
        {
            return File.ReadAllText(Path.Combine("printers", name));
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }
    }
}
