using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace TorlaNia.Tests
{
    public class MainFormTests : IDisposable
    {
        // Every request goes through the default proxy to this listener on 127.0.0.1. It refuses
        // https tunnels (so Home fails), drops /drop requests, answers /junk with something that is
        // not HTTP, and any other page with a document titled by its query.
        static readonly List<string> Requests = new List<string>();
        static readonly int Port = Listen();
        readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly List<string> started = new List<string>(), results = new List<string>();
        MainForm form;
        CoreWebView2 core;

        public MainFormTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Port);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            lock (Requests) Requests.Clear();
        }

        public void Dispose()
        {
            if (form != null) form.Dispose();
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }

        static int Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                    using (var client = listener.AcceptTcpClient())
                    {
                        var reader = new StreamReader(client.GetStream());
                        string head = "", line;
                        while (!string.IsNullOrEmpty(line = reader.ReadLine())) head += line + "\n";
                        lock (Requests) Requests.Add(head);
                        if (head.Contains("/drop")) continue;
                        string reply = head.StartsWith("CONNECT") ? "HTTP/1.0 502 Bad Gateway\r\n\r\n"
                            : head.Contains("/junk") ? "junk\r\n\r\n" : "HTTP/1.0 200 OK\r\n\r\n<title>" +
                            Uri.UnescapeDataString(new Uri(head.Split(' ')[1]).Query.TrimStart('?')) + "</title>";
                        var bytes = Encoding.UTF8.GetBytes(reply);
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void Pump(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        WebView2 Web { get { return (WebView2)form.Controls[0]; } }

        /// <summary>Shows the form, so that Load runs, and waits for Home to fail into the offline page.</summary>
        void Start()
        {
            form = form ?? new MainForm();
            form.Show();
            Pump(() => form.Text == "TorlaNia - Offline");
            core = Web.CoreWebView2;
            core.NavigationStarting += (o, a) => started.Add(a.Uri);
            core.NavigationCompleted += (o, a) => results.Add(a.IsSuccess ? "ok" : a.WebErrorStatus.ToString());
        }

        /// <summary>Navigates, waits for the outcome and lets any page that follows from it load.</summary>
        string Go(string url)
        {
            int n = results.Count;
            core.Navigate(url);
            Pump(() => results.Count > n);
            Application.DoEvents();
            return results[n];
        }

        [Fact]
        public void StartShowsTheWindowAndGoesHomeFirst()
        {
            form = new MainForm();
            Assert.Equal("TorlaNia", form.Text);
            Assert.Equal(Color.FromArgb(0xFB, 0xFB, 0xF7).ToArgb(), form.BackColor.ToArgb());
            Assert.Equal(new Size(400, 500), form.MinimumSize);
            Assert.Equal(DockStyle.Fill, Web.Dock);
            Start();
            Assert.StartsWith("CONNECT torlania.com:443 ", Requests[0]);
        }

        [Fact]
        public void BrowserIsSetUp()
        {
            Start();
            Assert.Equal("ok", Go("http://torlania.com/page?UA"));
            Assert.EndsWith(" TorlaNiaDesktop/1.0.0", Requests[Requests.Count - 1].Split('\n')[1]);
            Assert.False(core.Settings.AreDevToolsEnabled);
            Assert.False(core.Settings.IsStatusBarEnabled);
            Assert.True(core.Settings.IsZoomControlEnabled && core.Settings.AreBrowserAcceleratorKeysEnabled);
            Assert.StartsWith("window.credibleDesktop={app:'windows',version:'1.0.0'};", Web.Text);
        }

        [Fact]
        public void TitleFollowsThePage()
        {
            Start();
            Go("http://torlania.com/page?Cart");
            Assert.Equal("Cart - TorlaNia", form.Text);
            Go("http://torlania.com/page?My%20TorlaNia");
            Assert.Equal("My TorlaNia", form.Text);
            Go("http://torlania.com/page");
            Assert.Equal("TorlaNia", form.Text);
        }

        [Fact]
        public void OnlyAllowedHostsLoadInTheView()
        {
            Start();
            Assert.Equal("ok", Go("http://shop.torlania.com/page?Shop"));
            foreach (string outside in new[] { "https://nottorlania.com/", "ftp://torlania.com/" })
                Assert.Equal("OperationCanceled", Go(outside));
            Assert.Equal(2, Requests.Count);
            Assert.Equal("Shop - TorlaNia", form.Text);
        }

        [Fact]
        public void PopupsNeverOpenAWindow()
        {
            Start();
            var handled = new List<bool>();
            core.NewWindowRequested += (o, a) => handled.Add(a.Handled);
            core.RequestNewWindow("http://example.org/");
            core.RequestNewWindow("http://torlania.com/page?Popup");
            Pump(() => form.Text == "Popup - TorlaNia");
            Assert.Equal(new[] { true, true }, handled);
            Assert.Equal(new[] { "http://torlania.com/page?Popup" }, started);
        }

        [Fact]
        public void OfflinePageRetriesTheLastAllowedUrl()
        {
            Start();
            Assert.Contains("location.href='https://torlania.com/'", Web.Text);
            Go("http://torlania.com/page?Shop");
            Assert.Equal("ConnectionReset", Go("http://torlania.com/drop'<x>\\"));
            Pump(() => form.Text == "TorlaNia - Offline");
            Assert.Contains("location.href='http://torlania.com/drop%27%3Cx%3E'", Web.Text);
        }

        [Fact]
        public void CancelsAndOtherFailuresLeaveTheView()
        {
            Start();
            Go("http://torlania.com/page?Shop");
            started.Clear();
            Assert.Equal("OperationCanceled", Go("http://example.org/"));
            Assert.Equal("ErrorHttpInvalidServerResponse", Go("http://torlania.com/junk"));
            Assert.Equal(new[] { "http://example.org/", "http://torlania.com/junk" }, started);
            Assert.Equal("Shop - TorlaNia", form.Text);
        }

        [Fact]
        public void WindowBoundsAreSavedAndRestored()
        {
            Start();
            form.Bounds = new Rectangle(30, 40, 700, 600);
            form.Close();
            string file = Path.Combine(data, "TorlaNia", "window.txt");
            Assert.Equal("30,40,700,600,normal", File.ReadAllText(file));
            form = new MainForm();
            Assert.Equal(new Rectangle(30, 40, 700, 600), form.Bounds);
            File.WriteAllText(file, "30,40,700,600,max");
            using (var maximized = new MainForm())
                Assert.Equal(FormWindowState.Maximized, maximized.WindowState);
        }

        [Fact]
        public void UnusableSavedBoundsKeepTheDefault()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            var centred = new Rectangle(area.Left + (area.Width - 1280) / 2, area.Top + (area.Height - 820) / 2, 1280, 820);
            Directory.CreateDirectory(Path.Combine(data, "TorlaNia"));
            foreach (string saved in new[] { "-9000,-9000,700,600", "30,40,399,600", "30,40,700,499", "30,40,700", "x,40,700,600" })
            {
                File.WriteAllText(Path.Combine(data, "TorlaNia", "window.txt"), saved);
                using (var fresh = new MainForm())
                    Assert.Equal(centred, fresh.Bounds);
            }
        }

        [Fact]
        public void MissingRuntimePromptsAndCloses()
        {
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "TorlaNia"), "a file where the data folder belongs");
            form = new MainForm();
            string prompt = null;
            int checks = 0;
            SendOrPostCallback answer = delegate
            {
                foreach (Form open in Application.OpenForms)
                    foreach (Control c in open.Controls)
                        if (open != form && c.Text == "No")
                        {
                            prompt = open.Text;
                            ((Button)c).PerformClick();
                        }
                if (++checks == 200) form.Close();
            };
            // The prompt is modal, so the answer is posted to the UI thread from a thread of its own.
            var ui = SynchronizationContext.Current;
            new Thread(() => { while (!form.IsDisposed) { ui.Post(answer, null); Thread.Sleep(50); } }) { IsBackground = true }.Start();
            Application.Run(form);
            Assert.Equal("TorlaNia", prompt);
            Assert.True(checks < 200, "the form stayed open");
        }
    }
}
