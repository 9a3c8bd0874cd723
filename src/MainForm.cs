/*
 * Hosts the site in a WebView2 control that fills the window. The constructor restores the saved
 * window bounds before the form appears. Load creates a browser profile under the per-user local
 * app data folder, configures it and wires the handlers before the first navigation to Home.
 * NavigationStarting sends hosts that are not allowed to the shell and records lastUrl, which
 * NavigationCompleted uses as the retry target of an offline page. Bounds are written to a text
 * file when the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TorlaNia
{
    class MainForm : Form
    {
        public const string BaseTitle = "TorlaNia";
        const string Home = "https://torlania.com/";
        const string Version = "1.0.0";

        // domains allowed to stay inside the app
        static readonly string[] Inside = { "torlania.com", "whop.com", "stripe.com",
                                            "paypal.com", "accounts.google.com" };

        readonly WebView2 web;
        /// <summary>
        /// Per-user folder holding both the browser profile and window.txt; it is only created in
        /// OnLoad.
        /// </summary>
        readonly string dataDir;

        public MainForm()
        {
            web = new WebView2();
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaNia");
            this.Text = BaseTitle;
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            this.BackColor = Color.FromArgb(0xFB, 0xFB, 0xF7);
            this.MinimumSize = new Size(400, 500);
            // Manual placement lets the Location chosen by LoadWindowState take effect.
            this.StartPosition = FormStartPosition.Manual;
            LoadWindowState();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(0xFB, 0xFB, 0xF7);
            this.Controls.Add(web);
            this.FormClosing += delegate { SaveWindowState(); };
            this.Load += OnLoad;
        }

        /// <summary>
        /// Any failure while creating the environment or the control is treated as a missing
        /// runtime: the user is offered the download page and the form closes.
        /// </summary>
        async void OnLoad(object sender, EventArgs e)
        {
            try
            {
                Directory.CreateDirectory(dataDir);
                var env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(dataDir, "WebView2"), null);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception)
            {
                DialogResult r = MessageBox.Show(this,
                    "TorlaNia needs the Microsoft Edge WebView2 Runtime, which is " +
                    "included in Windows 11 and up-to-date Windows 10.\n\n" +
                    "Open the Microsoft download page now?",
                    BaseTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes) OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
                this.Close();
                return;
            }

            var core = web.CoreWebView2;
            CoreWebView2Settings s = core.Settings;
            // Appends the app name and Version to the browser's default user agent, so every
            // request carries them.
            s.UserAgent = s.UserAgent + " TorlaNiaDesktop/" + Version;
            s.AreDevToolsEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = true;
            s.AreBrowserAcceleratorKeysEnabled = true;
            // This script runs before page scripts in every document, including the offline page,
            // so pages can read the app and Version from window.credibleDesktop.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.credibleDesktop={app:'windows',version:'" + Version + "'};");

            core.DocumentTitleChanged += delegate
            {
                string t = core.DocumentTitle;
                // Example: a page title 'Cart' becomes 'Cart - TorlaNia'. A title that already
                // contains TorlaNia is kept unchanged, and an empty title falls back to BaseTitle.
                this.Text = string.IsNullOrEmpty(t)
                    ? BaseTitle
                    : (t.Contains(BaseTitle) ? t : t + " - " + BaseTitle);
            };

            core.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs a)
            {
                // Marking the request handled stops a popup window from opening; allowed links
                // load in this view and others go to the system browser.
                a.Handled = true;
                if (IsInside(a.Uri)) core.Navigate(a.Uri);
                else OpenExternal(a.Uri);
            };

            core.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs a)
            {
                // data: and about: pass unchecked so generated documents are not cancelled, since
                // IsInside accepts only http and https.
                if (a.Uri.StartsWith("data:") || a.Uri.StartsWith("about:")) return;
                if (!IsInside(a.Uri))
                {
                    a.Cancel = true;
                    OpenExternal(a.Uri);
                    return;
                }
                // Only allowed URLs are recorded, so the offline page retries the page the user
                // was heading to.
                lastUrl = a.Uri;
            };
            core.NavigationCompleted += delegate(object o, CoreWebView2NavigationCompletedEventArgs a)
            {
                if (a.IsSuccess) return;
                CoreWebView2WebErrorStatus st = a.WebErrorStatus;
                // Navigations cancelled in NavigationStarting for outside links end here and must
                // not show the offline page.
                if (st == CoreWebView2WebErrorStatus.OperationCanceled) return;
                // Only these connection-level failures replace the view; any other failure status
                // is left as it is.
                if (st == CoreWebView2WebErrorStatus.ConnectionAborted ||
                    st == CoreWebView2WebErrorStatus.ConnectionReset ||
                    st == CoreWebView2WebErrorStatus.Disconnected ||
                    st == CoreWebView2WebErrorStatus.CannotConnect ||
                    st == CoreWebView2WebErrorStatus.HostNameNotResolved ||
                    st == CoreWebView2WebErrorStatus.Timeout ||
                    st == CoreWebView2WebErrorStatus.ServerUnreachable ||
                    st == CoreWebView2WebErrorStatus.Unknown)
                {
                    // Example: if the connection drops while an account page loads, that page's
                    // URL becomes the retry target. The generated page does not change lastUrl,
                    // because data: URIs return early in NavigationStarting.
                    core.NavigateToString(OfflinePage(IsInside(lastUrl) ? lastUrl : Home));
                }
            };

            core.Navigate(Home);
        }

        string StateFile { get { return Path.Combine(dataDir, "window.txt"); } }

        void LoadWindowState()
        {
            // Default is a 1280x820 window centred on the primary working area. Example: on a
            // 1920x1040 area at the origin it lands at (320,110). On a smaller screen, Math.Max
            // pins it to the top-left.
            this.Size = new Size(1280, 820);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            this.Location = new Point(Math.Max(wa.Left, wa.Left + (wa.Width - 1280) / 2),
                                      Math.Max(wa.Top, wa.Top + (wa.Height - 820) / 2));
            try
            {
                // Expects 'x,y,width,height' with an optional fifth field. A missing file, fewer
                // than four fields or a non-number throws, and the defaults stay.
                string[] p = File.ReadAllText(StateFile).Split(',');
                Rectangle r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                bool onScreen = false;
                foreach (Screen sc in Screen.AllScreens)
                    if (sc.WorkingArea.IntersectsWith(r)) onScreen = true;
                // Saved bounds are used only if they overlap a current screen and meet the minimum
                // size, so a removed monitor cannot strand the window.
                if (onScreen && r.Width >= this.MinimumSize.Width && r.Height >= this.MinimumSize.Height) { this.Location = r.Location; this.Size = r.Size; }
                if (p.Length > 4 && p[4] == "max") this.WindowState = FormWindowState.Maximized;
            }
            catch {}
        }

        void SaveWindowState()
        {
            try
            {
                // Bounds is not the normal-size rectangle while the window is maximized or
                // minimized, so RestoreBounds is saved instead; a minimized window is recorded as
                // normal.
                Rectangle r = (this.WindowState == FormWindowState.Normal) ? this.Bounds : this.RestoreBounds;
                File.WriteAllText(StateFile, r.X + "," + r.Y + "," + r.Width + "," + r.Height + "," +
                    (this.WindowState == FormWindowState.Maximized ? "max" : "normal"));
            }
            catch {}
        }

        string lastUrl = Home;

        /// <summary>
        /// Example: 'shop.torlania.com' matches because it ends in '.torlania.com', while
        /// 'nottorlania.com' matches no entry.
        /// </summary>
        static bool IsInside(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != "https" && u.Scheme != "http") return false;
            string h = u.Host.ToLowerInvariant();
            foreach (string d in Inside)
                if (h == d || h.EndsWith("." + d)) return true;
            return false;
        }

        static void OpenExternal(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            // Only web, mail and phone links go to the shell; other schemes, such as file paths,
            // are dropped.
            if (u.Scheme != "https" && u.Scheme != "http" && u.Scheme != "mailto" && u.Scheme != "tel") return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch {}
        }

        static string OfflinePage(string target)
        {
            // The target is spliced into a single-quoted JavaScript string in the HTML, so
            // backslashes are removed and quotes and angle brackets are percent-encoded.
            string t = target.Replace("\\", "").Replace("'", "%27").Replace("<", "%3C").Replace(">", "%3E");
            // The page navigates to target when the button is pressed and on the online event. It
            // also does so every 15 seconds, once a no-cors fetch succeeds while navigator reports
            // online.
            return "<!doctype html><html><head><meta charset='utf-8'><title>TorlaNia - Offline</title>" +
                "<style>:root{color-scheme:light dark;--bg:#fbfbf7;--card:#fff;--text:#13231a;--muted:#5d6b62;--line:#e3e8e4}" +
                "@media (prefers-color-scheme:dark){:root{--bg:#0f1512;--card:#17201b;--text:#eef4f0;--muted:#9aa9a0;--line:#26332c}}" +
                "body{margin:0;min-height:100vh;display:grid;place-items:center;background:var(--bg);color:var(--text);font-family:'Segoe UI',system-ui,sans-serif;padding:24px}" +
                ".c{max-width:440px;text-align:center;background:var(--card);border:1px solid var(--line);border-radius:22px;padding:34px 28px;box-shadow:0 20px 50px rgba(0,0,0,.08)}" +
                ".i{width:72px;height:72px;margin:0 auto;border-radius:18px;background:#1c9e5b;color:#fff;display:grid;place-items:center;font:800 30px 'Segoe UI'}" +
                "h1{font-size:22px;margin:18px 0 8px}p{color:var(--muted);line-height:1.55;margin:0 0 22px}" +
                "button{font:inherit;font-weight:700;color:#fff;background:#1c9e5b;border:0;border-radius:999px;padding:12px 26px;cursor:pointer}" +
                "small{display:block;margin-top:16px;color:var(--muted)}</style></head><body><div class='c'>" +
                "<div class='i'>CS</div><h1>You're offline</h1>" +
                "<p>TorlaNia needs an internet connection to load the shop, your account and downloads. Check your Wi-Fi or mobile data and try again.</p>" +
                "<button onclick=\"go()\">Try again</button><small id='s'>We'll reconnect automatically when you're back online.</small></div>" +
                "<script>function go(){document.getElementById('s').textContent='Connecting...';location.href='" + t + "'}" +
                "window.addEventListener('online',go);setInterval(function(){if(navigator.onLine)fetch('https://torlania.com/robots.txt',{cache:'no-store',mode:'no-cors'}).then(go).catch(function(){})},15000)</script></body></html>";
        }
    }
}
