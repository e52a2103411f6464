/*
 * Drives the label service end to end over HTTP on the loopback address. Each test gets a fresh
 * working folder and builds the menu. Its first item starts the service and its second stops it,
 * and requests go through Send. Results are checked through the answer text, the menu items'
 * Enabled states, log.txt, and the files the bpac Document writes into the printed folder. Dispose
 * stops the service so the next test can take port 45781 again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ChrBrotherApp.Tests
{
    // Each test starts the service as the program does (ContextMenus.Create clicks Start) in a new
    // working folder holding the sample template; the b-PAC stand-in prints into its "printed" folder.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Base64 payload posted as the image body; the image test compares the written image file
        /// with its decoded bytes.
        /// </summary>
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random folder
        /// under the temp path.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly ContextMenuStrip menu;

        public JobTests()
        {
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Patient.lbx"), Path.Combine(folder, "Patient.lbx"));
            // The service runs with this folder as its working directory, so Patient is found here
            // and log.txt and printed are written here; it must be set before Create starts the
            // service.
            Directory.SetCurrentDirectory(folder);
            // Read back by GetPrinterName, so query answers begin with this name.
            Environment.SetEnvironmentVariable("BPAC_PRINTER", "QL-820NWB");
            menu = new ContextMenus().Create();
        }

        public void Dispose()
        {
            menu.Items[1].PerformClick();
            // Leaves the folder first so it is not the current directory while it is deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Sends a GET, or a POST of body when one is given, with optional Origin and X-CSRF-Token
        /// headers, and returns the answer. Refused connections are retried 20 times, 100 ms apart,
        /// so a port that stays closed surfaces as a WebException after about two seconds.
        /// </summary>
        private static string Send(string path, string origin = "http://localhost", string token = null, string body = null, int port = 45781)
        {
            for (int tries = 0; ; tries++)
            {
                using (WebClient client = new WebClient())
                {
                    client.Proxy = null;
                    if (origin != null)
                    {
                        client.Headers["Origin"] = origin;
                    }
                    if (token != null)
                    {
                        client.Headers["X-CSRF-Token"] = token;
                    }
                    try
                    {
                        string url = "http://127.0.0.1:" + port + path;
                        Task<string> answer = Task.Run(() => body == null ? client.DownloadString(url) : client.UploadString(url, body));
                        // an answer the service never closes fails here instead of hanging the run
                        Assert.NotEqual(-1, Task.WaitAny(new Task[] { answer }, 10000));
                        // GetResult rethrows the WebException itself rather than an
                        // AggregateException, so the catch filter below can match it.
                        return answer.GetAwaiter().GetResult();
                    }
                    catch (WebException error) when (error.Status == WebExceptionStatus.ConnectFailure && tries < 20)
                    {
                        // the service takes its port on its own thread
                        Thread.Sleep(100);
                    }
                }
            }
        }

        private static string[] Labels()
        {
            // No printed folder means nothing was printed, so an empty array lets Assert.Empty
            // pass.
            return Directory.Exists("printed") ? Directory.GetFiles("printed", "*.txt") : new string[0];
        }

        [Fact]
        public void StartListensOnFirstPortAndConnectAnswersIt()
        {
            // Connect answers the port it listens on, also for the allowed https origin.
            Assert.Equal("45781", Send("/connect"));
            Assert.Equal("45781", Send("/connect", origin: "https://labels.syrafen.com"));
            Assert.False(menu.Items[0].Enabled);
            Assert.True(menu.Items[1].Enabled);
            Assert.Contains("Start Http when app running", File.ReadAllText("log.txt"));
        }

        [Fact]
        public void StopClosesThePortAndStartOpensItAgain()
        {
            Assert.Equal("45781", Send("/connect"));
            menu.Items[1].PerformClick();
            Assert.False(menu.Items[1].Enabled);
            Assert.True(menu.Items[0].Enabled);
            // Throws only once Send's retries run out.
            Assert.Throws<WebException>(() => Send("/connect"));
            menu.Items[0].PerformClick();
            Assert.False(menu.Items[0].Enabled);
            Assert.Equal("45781", Send("/connect"));
        }

        [Fact]
        public void StopOnTheNextPortWhenTheFirstIsTakenStopsTheService()
        {
            Assert.Equal("45781", Send("/connect"));
            menu.Items[1].PerformClick();
            // Holding 45781 forces Start onto the next port, 45782.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 45781);
            taken.Start();
            try
            {
                menu.Items[0].PerformClick();
                Assert.Equal("45782", Send("/connect", port: 45782));
                menu.Items[1].PerformClick();
                Assert.DoesNotContain("Error on stopping http", File.ReadAllText("log.txt"));
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void QueryAnswersPrinterAndTemplateMedia()
        {
            // The answer is the printer name, a comma, then the media attribute from the
            // template's template.xml.
            Assert.Equal("QL-820NWB,29mm x 90mm", Send("/query?lbx=Patient"));
        }

        [Fact]
        public void QueryWithoutSuchTemplateAnswersPrinterOnly()
        {
            Assert.Equal("QL-820NWB,", Send("/query?lbx=Missing"));
        }

        [Fact]
        public void PrintTextFillsPatientWithTheCopiesAsked()
        {
            // Labels()[0] is label1.txt because the folder starts empty; the encoded data arrives
            // decoded in the Patient text object.
            Assert.Equal("printed", Send("/print?lbx=Patient&copies=2&data=Jane%20Doe", token: "token"));
            string label = File.ReadAllText(Labels()[0]);
            Assert.Contains("copies: 2", label);
            Assert.Contains("text Patient: Jane Doe", label);
        }

        [Fact]
        public void PrintWithCopiesThatIsNoNumberPrintsOne()
        {
            Assert.Equal("printed", Send("/print?lbx=Patient&copies=two&data=Jane", token: "token"));
            Assert.Contains("copies: 1", File.ReadAllText(Labels()[0]));
        }

        [Fact]
        public void PrintImagePrintsThePostedPngInACopyOfTheTemplate()
        {
            // No token is sent here, unlike the text prints.
            Assert.Equal("printed", Send("/print?type=image&lbx=Patient&copies=3", body: Png));
            Assert.Contains("copies: 3", File.ReadAllText(Labels()[0]));
            Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(Path.Combine("printed", "label1-Object0.png")));
            // Only the original template is left, so the copy used for printing is removed
            // afterwards.
            Assert.Equal(new[] { Path.Combine(".", "Patient.lbx") }, Directory.GetFiles(".", "*.lbx"));
        }

        [Fact]
        public void RefusedOrEmptyPrintsPrintNothing()
        {
            // Foreign and look-alike origins, a request with no Origin header and an unknown
            // template all answer empty.
            Assert.Equal("", Send("/print?lbx=Patient&data=Jane", origin: "http://example.com", token: "token"));
            Assert.Equal("", Send("/print?lbx=Patient&data=Jane", origin: "http://notsyrafen.example", token: "token"));
            Assert.Equal("", Send("/print?lbx=Patient&data=Jane", origin: null, token: "token"));
            Assert.Equal("", Send("/print?lbx=Missing&data=Jane", token: "token"));
            // Without a token the answer is still printed, yet the final check shows no label file
            // was written.
            Assert.Equal("printed", Send("/print?lbx=Patient&data=Jane"));
            Assert.Equal("nothing to print", Send("/print?type=image&lbx=Patient", body: ""));
            Assert.Empty(Labels());
        }

        [Fact]
        public void PrintThatFailsAnswersNotPrinted()
        {
            // A file that is not a zip fails to open and answers not printed, unlike the empty
            // answer for a missing template.
            File.WriteAllText("Broken.lbx", "no template");
            Assert.Equal("not printed", Send("/print?lbx=Broken&data=Jane", token: "token"));
            Assert.Equal("not printed", Send("/print?type=image&lbx=Broken", body: Png));
            Assert.Empty(Labels());
        }
    }
}
