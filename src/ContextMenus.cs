/*
 * Builds the tray menu and runs a small local HTTP service that lets web pages query and print to
 * a label printer through the bpac Document API. Create wires the menu and immediately starts the
 * service. StartClick starts an HttpListener on the UI thread and hands it to a worker thread
 * running StartHttp, which picks a port and then loops answering /connect, /query and /print. The
 * listener, worker thread and chosen port are shared fields that StopServer tears down, called
 * from the menu or from the worker. Each step logs to a text file in the working directory.
 */
using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.IO;
using bpac;
using System.Threading;
using System.IO.Compression;

namespace ChrBrotherApp
{
    class ContextMenus
    {
        /// <summary>
        /// Guards AboutClick so a second click while the modal about box is open does not open
        /// another.
        /// </summary>
        private bool isAboutLoaded = false;
        private ToolStripMenuItem item_start;
        private ToolStripMenuItem item_stop;
        private Thread thread;
        private HttpListener server;
        /// <summary>
        /// Port chosen by ConfigPort, where 0 means no port could be registered; StopServer uses it
        /// to remove the matching prefixes.
        /// </summary>
        private int port;

        public ContextMenuStrip Create()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem item;
            ToolStripSeparator sep;

            item_start = new ToolStripMenuItem();
            item_start.Text = "Start";
            item_start.Click += new EventHandler(StartClick);
            item_start.Image = ChrBrotherApp.Properties.Resources.Start;
            item_start.Enabled = true;
            menu.Items.Add(item_start);

            item_stop = new ToolStripMenuItem();
            item_stop.Text = "Stop";
            item_stop.Click += new EventHandler(StopClick);
            item_stop.Image = ChrBrotherApp.Properties.Resources.Stop;
            item_stop.Enabled = false;
            menu.Items.Add(item_stop);

            item = new ToolStripMenuItem();
            item.Text = "About";
            item.Click += new System.EventHandler(AboutClick);
            item.Image = ChrBrotherApp.Properties.Resources.About;
            menu.Items.Add(item);

            sep = new ToolStripSeparator();
            menu.Items.Add(sep);

            item = new ToolStripMenuItem();
            item.Text = "Exit";
            item.Click += new System.EventHandler(ExitClick);
            item.Image = ChrBrotherApp.Properties.Resources.Exit;
            menu.Items.Add(item);

            // Clicking Start from code starts the HTTP service as soon as the menu exists; this
            // works because item_start is enabled just above.
            item_start.PerformClick();
            return menu;
        }

        void StartClick(object sender, EventArgs e)
        {
            LogMsg(DateTime.Now.ToString());
            LogMsg("Start Http when app running ...");
            try
            {
                item_start.Enabled = false;
                item_stop.Enabled = true;
                // The listener starts with no prefixes; the worker adds them in ConfigPort, where
                // a prefix already held by another process makes Add throw.
                server = new HttpListener();
                server.Start();
                thread = new Thread(new ThreadStart(StartHttp));
                thread.Start();
            }
            catch (Exception error)
            {
                LogMsg("Error on starting http when app running: " + error.Message);
            }
        }

        void StopClick(object sender, EventArgs e)
        {
            LogMsg("Stop Http ...");
            StopServer();
        }

        private void StopServer()
        {
            try
            {
                // A null thread means the service is already stopped, so repeated Stop or Exit
                // calls do nothing.
                if (thread != null)
                {
                    item_start.Enabled = true;
                    item_stop.Enabled = false;
                    // Removing both prefixes releases the port registrations; Stop then makes a
                    // pending GetContext in the worker throw, which ends its loop.
                    server.Prefixes.Remove("http://127.0.0.1:"+ port.ToString() + "/");
                    server.Prefixes.Remove("http://localhost:" + port.ToString() + "/");
                    server.Stop();
                    // When ConfigPort fails, StopServer is called from the worker itself, and
                    // joining the current thread would never return, so the join is skipped in
                    // that case.
                    if (thread != Thread.CurrentThread)
                    {
                        thread.Join();
                        thread.Abort();
                    }
                    thread = null;
                }

            }
            catch (Exception error)
            {
                LogMsg("Error on stopping http: " + error.Message);
            }
        }

        private int ConfigPort()
        {
            LogMsg("Start Http config port ...");
            int curPort;
            for (curPort = 45781; curPort <= 45783; curPort++)
            {
                try
                {
                    server.Prefixes.Add("http://127.0.0.1:" + curPort.ToString() + "/");
                    server.Prefixes.Add("http://localhost:" + curPort.ToString() + "/");
                    break;
                }
                catch (Exception error)
                {
                    LogMsg("Error on start http config port: " + curPort.ToString() + ". " + error.Message);
                    server.Prefixes.Clear();
                }
            }
            // If all three fail, the loop leaves curPort at 45784, which is mapped to 0.
            return curPort <= 45783 ? curPort : 0;
        }

        private void StartHttp()
        {
            LogMsg("Start Http creating thread ...");

            port = ConfigPort();
            if (port == 0)
            {
                string title = "Ports in use";
                string msg = "Ports 45781, 45782, 45783 are in use. Please close any app using one of the ports, and restart the app.";
                LogMsg("Info on start http config port: " + title);
                LogMsg("Info on start http config port: " + msg);
                MessageBox.Show(msg, title, MessageBoxButtons.OK);
                // The message box above blocks this thread until the user answers, and only then
                // is the listener stopped and the app closed.
                StopServer();
                Application.Exit();
                return;
            }

            // Serves one request at a time; each pass blocks in GetContext until a request arrives
            // or the listener is stopped.
            while (server.IsListening)
            {
                HttpListenerContext context = null;
                try
                {
                    context = server.GetContext();
                    HttpListenerRequest request = context.Request;
                    HttpListenerResponse response = context.Response;
                    string origin = request.Headers["Origin"].ToLower();
                    Uri origin_uri;
                    string host = Uri.TryCreate(origin, UriKind.Absolute, out origin_uri) ? origin_uri.Host : "";
                    string[] labels = host.Split('.');
                    string domain = labels.Length > 1 ? labels[labels.Length - 2] : host;

                    // Only requests from the listed labels or from the local machine get a reply
                    // body; others fall through to the close below with an empty response and no
                    // CORS headers.
                    if (domain == "syrafen" || domain == "ralbetec" || host == "localhost" || host == "127.0.0.1" || domain == "chr")
                    {
                        if (request.Url.LocalPath == "/connect")
                        {
                            // Replies with the bound port, so a page can tell which of the three
                            // ports answered.
                            ReturnData(request, response, port.ToString());
                        }

                        if (request.Url.LocalPath == "/query")
                        {
                            string lbx = request.QueryString["lbx"];
                            string printer_name = DoQuery(lbx);
                            ReturnData(request, response, printer_name);
                        }

                        if (request.Url.LocalPath == "/print")
                        {
                            string type = request.QueryString["type"];
                            string lbx = request.QueryString["lbx"] + ".lbx";
                            // A missing or non-numeric copies value falls back to 1; "3" prints
                            // three copies.
                            int copies = Int32.TryParse(request.QueryString["copies"], out copies) ? copies : 1;
                            // With no template file, the request is closed without a body and the
                            // loop moves to the next request.
                            if (GetLbx(origin, lbx) == false)
                            {
                                context.Response.Close();
                                continue;
                            }

                            if (type == "image")
                            {
                                // The body is Base64 text, decoded into Object0.png in the working
                                // directory, which Print_Image then packs into the template;
                                // invalid Base64 throws, and the catch closes the response.
                                string data = new StreamReader(request.InputStream).ReadToEnd();
                                if (data != "")
                                {
                                    File.WriteAllBytes("Object0.png", Convert.FromBase64String(data));
                                    ReturnData(request, response, Print_Image(lbx, copies) ? "printed" : "not printed");
                                }
                                else
                                {
                                    ReturnData(request, response, "nothing to print");
                                }
                            }
                            else
                            {
                                // Text is printed only when an X-CSRF-Token header is present, and
                                // it comes from the data query parameter, not the body.
                                var xcsrf = request.Headers["X-CSRF-Token"];
                                bool printed = true;
                                if (!string.IsNullOrEmpty(xcsrf))
                                {
                                    string data = request.QueryString["data"];
                                    printed = Print_Text(lbx, copies, data);
                                }
                                ReturnData(request, response, printed ? "printed" : "not printed");
                            }
                        }
                    }
                    // Ends every handled request, including paths that matched no route, which get
                    // an empty reply.
                    context.Response.Close();
                }
                catch (Exception error)
                {
                    LogMsg("Error when http listening: " + error.Message);
                    // context is null when GetContext itself threw, as after StopServer, so there
                    // is nothing to close.
                    context?.Response.Close();
                }
            }
        }

        /// <summary>
        /// Sends data as the whole UTF-8 body with CORS headers that echo the caller's Origin, so
        /// the browser accepts the reply for that page with credentials.
        /// </summary>
        private void ReturnData(HttpListenerRequest request, HttpListenerResponse response, string data)
        {
            response.AddHeader("Cache-Control", "no-cache");
            response.AddHeader("Access-Control-Allow-Origin", request.Headers["Origin"]);
            response.AddHeader("Access-Control-Allow-Credentials", "true");
            response.AddHeader("Access-Control-Allow-Headers", "ih-initialization-user,ih-socket-id, x-csrf-token");
            response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            // The length is the UTF-8 byte count, not the string length, so "é" counts as 2, and
            // it is set before the body is written.
            response.ContentLength64 = buffer.Length;
            Stream output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Returns "printer,media"; media is empty when no template name is given or it will not
        /// open, giving a result ending in a comma, and any bpac exception returns an empty string.
        /// </summary>
        private string DoQuery(string template_name)
        {
            LogMsg("Query label printer ...");
            try
            {
                Document doc = new Document();
                string printer_name = doc.GetPrinterName();
                string media_name = "";
                if (template_name != null && doc.Open(template_name + ".lbx"))
                {
                    media_name = doc.GetMediaName();
                }
                string result = printer_name + "," + media_name;
                LogMsg("Info on query label printer: " + result);
                return result;
            }
            catch (Exception error)
            {
                LogMsg("Error on query label printer: " + error.Message);
                return "";
            }
        }

        /// <summary>
        /// Paths are relative to the working directory. The message box runs on a pool thread so
        /// the listener loop keeps serving while it is open.
        /// </summary>
        private bool GetLbx(string origin, string lbx)
        {
            if (lbx != null && File.Exists(lbx))
            {
                return true;
            }
            string title = "Template file not found";
            string msg = "The template file " + lbx + " is not found. Please go to online help to download the file to same folder where the tray app is running. ";
            LogMsg(title);
            LogMsg(msg);
            ThreadPool.QueueUserWorkItem(state => MessageBox.Show(msg, title, MessageBoxButtons.OK));
            return false;
        }

        private bool Print_Text(string lbx, int copies, string data)
        {
            LogMsg("Print text ...");
            return PrintOut(lbx, copies, data);
        }

        /// <summary>
        /// The .lbx template is handled as a zip archive: it is copied under a millisecond
        /// timestamp name ending in .zip, Object0.png is added as an entry, and the copy is renamed
        /// back to .lbx for printing, then deleted, leaving the original template unchanged.
        /// </summary>
        private bool Print_Image(string lbx, int copies)
        {
            LogMsg("Print image ...");
            try
            {
                string now = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                string src_zip = now + ".zip";
                string dst_lbx = now + ".lbx";
                File.Copy(lbx, src_zip);
                AddFilesToZip(src_zip, new string[] { "Object0.png" });
                File.Move(src_zip, dst_lbx);

                bool printed = PrintOut(dst_lbx, copies, "");
                File.Delete(dst_lbx);
                return printed;
            }
            catch (Exception error)
            {
                LogMsg("Error on print image when prep lbx file: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the archive in update mode and adds each file as an entry named by its file name
        /// alone, without folders; null or empty input leaves the archive untouched.
        /// </summary>
        public static void AddFilesToZip(string zipPath, string[] files)
        {
            if (files == null || files.Length == 0)
                return;

            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Update))
            {
                foreach (string s in files)
                {
                    FileInfo fi = new FileInfo(s);
                    zip.CreateEntryFromFile(fi.FullName, fi.Name);
                }
            }
        }

        /// <summary>
        /// Returns true only when the template opens and the bpac sequence StartPrint, PrintOut,
        /// EndPrint and Close completes; a template that will not open, or any exception, gives
        /// false.
        /// </summary>
        private bool PrintOut(string lbx, int copies, string data)
        {
            LogMsg("Print to label printer ...");
            LogMsg("Info for print template: " + lbx);
            LogMsg("Info for print copies: " + copies.ToString());
            try
            {
                Document doc = new Document();

                if (doc.Open(lbx))
                {
                    PrintOptionConstants print_options = PrintOptionConstants.bpoHighResolution | PrintOptionConstants.bpoQuality;
                    if (!string.IsNullOrEmpty(data))
                    {
                        // Non-empty data replaces the text of the template object named Patient;
                        // empty data, as image prints pass, prints the template as saved.
                        doc.GetObject("Patient").Text = data;
                    }
                    doc.StartPrint("", print_options);

                    doc.PrintOut(copies, print_options);
                    doc.EndPrint();
                    doc.Close();
                    LogMsg("Printed.");
                    return true;
                }
            }
            catch (Exception error)
            {
                LogMsg("Error from label printer: " + error.Message);
            }
            return false;
        }


        /// <summary>
        /// Appends each message as one line to log.txt in the working directory, opening and
        /// closing the file on every call.
        /// </summary>
        private void LogMsg(string msg)
        {
            File.AppendAllText("log.txt", msg + Environment.NewLine);
        }


        private void AboutClick(object sender, EventArgs e)
		{
            // ShowDialog blocks until the box closes, so the flag is cleared only after the user
            // dismisses it.
            if (!isAboutLoaded)
            {
                isAboutLoaded = true;
                new AboutBox().ShowDialog();
                isAboutLoaded = false;
            }
		}

        void ExitClick(object sender, EventArgs e)
        {
            // Stops the listener and worker before exiting so the port registrations are released.
            StopServer();
            Application.Exit();
        }

    }
}
