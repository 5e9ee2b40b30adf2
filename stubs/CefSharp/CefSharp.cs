// Stand-in for CefSharp, the embedded Chromium browser, which runs on Windows alone and is not served here.
// It renders no page: the browser control shows the address it was given and keeps the objects bound to it.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CefSharp
{
    public class CefSettings
    {
        public string CachePath { get; set; }
        public int RemoteDebuggingPort { get; set; }
    }

    public static class Cef
    {
        public static void EnableHighDPISupport()
        {
        }

        public static void Initialize(CefSettings settings)
        {
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        private readonly string address;
        private readonly Dictionary<string, object> boundObjects = new Dictionary<string, object>();

        public event EventHandler IsBrowserInitializedChanged;

        public ChromiumWebBrowser(string address)
        {
            this.address = address;
        }

        public void RegisterAsyncJsObject(string name, object objectToBind)
        {
            boundObjects[name] = objectToBind;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, address, Font, ClientRectangle, ForeColor);
        }
    }
}
