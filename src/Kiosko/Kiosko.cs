/*
 * Shows the page at the configured URL in a borderless, maximized window and gives that page this
 * form as its scripting object, so each public method is a call the page can make. Apart from
 * Callback, every method passes its arguments straight to a Melsalio or Gateway method and returns
 * that method's result. The constructor sets the static roots and Clover's callback before the
 * page loads. Clover and the async sends report back later through Callback, which moves to the UI
 * thread and calls a page function by name.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Kiosko
{
    /// <summary>
    /// The kiosk window: shows the configured page full screen and hands the page this window as
    /// window.external, one method per call the page can make.
    /// </summary>
    [ComVisible(true)]
    public class Kiosko : Form, Melsalio.Callback
    {
        private readonly WebBrowser browser = new WebBrowser();

        public Kiosko(string appname)
        {
            Text = appname;
            Icon = Properties.Resources.tukano_256;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;

            // These roots are static and are set before the page can call in. As the tests show,
            // Log writes under root/logs and Pax puts signature files under root/sigs.
            Gateway.Log.root = Application.StartupPath;
            Gateway.Pax.root = Application.StartupPath;
            // Clover reports to one static callback rather than per call. This form has to
            // register itself here for CloverSend outcomes to reach the page.
            Gateway.Clover.callback = this;

            browser.Dock = DockStyle.Fill;
            // WebBrowser throws ArgumentException for an object whose class is not COM-visible,
            // which is why the class carries ComVisible.
            browser.ObjectForScripting = this;
            Controls.Add(browser);
            // Navigation comes last so the scripting object and the gateways are set up before the
            // page's own scripts run.
            browser.Navigate(Properties.Settings.Default.Url);
        }

        /// <summary>
        /// Runs the page's function op with args on the UI thread; callers call from any thread.
        /// </summary>
        public void Callback(string op, params object[] args)
        {
            // A call from another thread is posted with BeginInvoke and returns at once, without
            // waiting for the script. The posted call then runs on the UI thread, where
            // InvokeRequired is false.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Callback(op, args)));
                return;
            }
            // Until the browser has a document, the call is dropped without any error.
            if (browser.Document != null) browser.Document.InvokeScript(op, args);
        }

        public bool FileWrite(string path, string text) { return Melsalio.Filer.Write(path, text); }

        public string FileRead(string path) { return Melsalio.Filer.Read(path); }

        public bool FileCopy(string file0, string file1) { return Melsalio.Filer.Copy(file0, file1); }

        public void FileDelete(string file) { Melsalio.Filer.Delete(file); }

        public string FileSelect(string type) { return Melsalio.Filer.Select(type); }

        public bool FileSave(string file, string type, string text) { return Melsalio.Filer.Save(file, type, text); }

        public string PrinterList() { return Melsalio.Printer.List(); }

        public bool PrinterPrint(string name, string printer, string type, string text) { return Melsalio.Printer.Print(name, printer, type, text); }

        public string PortList() { return Melsalio.Port.List(); }

        /// <summary>
        /// List gives a JArray, and ToString hands the page its JSON text.
        /// </summary>
        public string NetworkList() { return Melsalio.Network.List().ToString(); }

        public bool ModemConnect(string port) { return Melsalio.Modem.Connect(this, port); }

        public void ModemDisconnect() { Melsalio.Modem.Disconnect(); }

        public string SMSSend(string from, string to, string text, string media) { return Melsalio.SMS.Send(from, to, text, media); }

        public void GatewayLog(string text) { Gateway.Log.log(text); }

        public string DatacapSend(string op, string args) { return Gateway.Datacap.Send(op, args); }

        public string PaxSend(string op, string args) { return Gateway.Pax.Send(op, args); }

        /// <summary>
        /// Returns nothing; the outcome reaches the page later as a call to its gw_clover function.
        /// </summary>
        public void CloverSend(string op, string args) { Gateway.Clover.Send(op, args); }

        public string ExadigmSend(string url, string args) { return Gateway.Exadigm.Send(url, args); }

        /// <summary>
        /// Returns at once; the reply arrives through Callback as a call to gw_exadigm.
        /// </summary>
        public void ExadigmSendAsync(string url, string args) { Gateway.Exadigm.SendAsync(url, args, this); }

        public string TcpSend(string url, string args, bool base64) { return Gateway.Tcp.Send(url, args, base64); }

        /// <summary>
        /// Returns at once; the reply arrives as a call to the page function named by op.
        /// </summary>
        public void TcpSendAsync(string url, string args, string op) { Gateway.Tcp.SendAsync(url, args, this, op); }
    }
}
