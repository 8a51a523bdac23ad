/*
 * Hosts the local overlay page in an embedded WebView2 window. The constructor lays out the
 * browser under a full-size waiting label. Once the form is shown, Start initializes WebView2,
 * then polls Probe until the local server answers, starting the server when nothing listens on its
 * port. Only then does it navigate, and the first completed navigation hides the label. Closing
 * the window hides it to the tray instead of ending the program.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>Het hele venster: een ingebouwde browser met de lokale pagina.</summary>
internal class MainForm : Form
{
    private readonly WebView2 web;
    private readonly Label wait;

    public MainForm()
    {
        Text = "Ultimate Overlay Tool";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(16, 19, 31);
        StartPosition = FormStartPosition.CenterScreen;
        var wa = Screen.PrimaryScreen.WorkingArea;
        // Fits the window to the primary working area with a 60-pixel margin, capped at 1500 by
        // 960; a 1366 by 728 area gives 1306 by 668.
        Size = new Size(Math.Min(1500, wa.Width - 60), Math.Min(960, wa.Height - 60));
        MinimumSize = new Size(820, 560);

        web = new WebView2 { Dock = DockStyle.Fill };
        wait = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 16f, FontStyle.Bold),
        };
        wait.Text = App.T("Ultimate Overlay Tool wordt gestart…", "Starting Ultimate Overlay Tool…");
        Controls.Add(web);
        Controls.Add(wait);
        // The label covers the browser until the first navigation completes.
        wait.BringToFront();

        // Start runs only after Shown, so the waiting label is already visible while WebView2
        // initializes and the server is awaited.
        Shown += async (s, e) => await Start();

        FormClosing += (s, e) =>
        {
            // Only an explicit quit or a Windows shutdown really closes the form; every other
            // close is cancelled.
            if (App.quitting || e.CloseReason == CloseReason.WindowsShutDown) return;
            e.Cancel = true; // ×: breng het schermpje terug in de tray
            Hide();
            App.HiddenToTray();
        };
    }

    private async Task Start()
    {
        try
        {
            // WebView2 keeps its profile data in a WebView2 subfolder of App.Data.
            var env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(App.Data, "WebView2"));
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            if (MessageBox.Show(
                App.T("Voor dit venster is de Microsoft Edge WebView2 Runtime nodig (zit normaal in Windows). Nu downloaden?\n\n",
                      "This window needs the Microsoft Edge WebView2 Runtime (normally part of Windows). Download it now?\n\n") + ex.Message,
                "Ultimate Overlay Tool", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                App.Browse("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            // Whatever the user answered, the page then opens in the default browser and no server
            // polling happens.
            App.Browse(App.Page); // toch maar het standaard-overzicht
            return;
        }

        var core = web.CoreWebView2;
        // De versie van DIT venster → het pagina-javascript toont hem onderin het icoon-menu.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.UOT_APP_VERSION = '" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3) + "';");
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.NewWindowRequested += (s, e) =>
        {
            // Links without an absolute URI are left to WebView2's default handling.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) return;
            // Een inlogvenster (Google) moet IN het venster openen.
            if (u.Host.EndsWith("google.com") || u.Host.EndsWith("firebaseapp.com")
                || u.Host.EndsWith("gstatic.com")) return;
            // Setting Handled stops WebView2 from opening its own window for every other link.
            e.Handled = true;
            App.Browse(e.Uri); // overige links: standaard browser, naast het venster
        };

        // Wacht tot de lokale server antwoordt; start hem zelf als niemand op de poort zit.
        while (true)
        {
            int code = await Probe();
            if (code == 200) break;
            // NodeStarted keeps the server from being launched again on each 300 ms poll while it
            // is still starting, or after a start failed (the tray's Restart tries again).
            if (code == 0 && !App.NodeStarted) App.StartNode();
            // Any code other than 0 or 200, including 1 for no HTTP answer, means something else
            // holds the port, so the user is asked to close it and polling slows to 1.5 s.
            if (code > 0) wait.Text = App.T("Sluit eerst de oude \"RDF Live Connector\" (het zwarte venster).\n" +
                                           "Daarna start Ultimate Overlay Tool vanzelf.",
                                           "First close the old \"RDF Live Connector\" (the black window).\n" +
                                           "Ultimate Overlay Tool then starts by itself.");
            await Task.Delay(code > 0 ? 1500 : 300);
        }

        // Subscribing before Source is set ensures the first navigation hides the label.
        web.NavigationCompleted += (s, e) => { wait.Visible = false; };
        web.Source = new Uri(App.Page);
    }

    /// <summary>200 = de server draait; 0 = niemand; anders HTTP-code van wie op die poort zit.</summary>
    private static async Task<int> Probe()
    {
        // No request is sent when nothing holds the port.
        if (!App.PortBusy()) return 0;
        try
        {
            // A HEAD request with a 3-second timeout; any successful response counts as the own
            // server.
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + App.Port + "/favicon.ico");
            req.Method = "HEAD";
            req.Timeout = 3000;
            using (var resp = (HttpWebResponse)await Task.Run(() => req.GetResponse())) return 200;
        }
        catch (WebException ex)
        {
            // HTTP 404 of 502 telt ook als de eigen server.
            var resp = ex.Response as HttpWebResponse;
            // A failure without an HTTP response, such as a timeout, returns 1; a 403 answer
            // returns 403.
            return resp == null ? 1 : (resp.StatusCode == HttpStatusCode.NotFound
                || resp.StatusCode == HttpStatusCode.BadGateway ? 200 : (int)resp.StatusCode);
        }
        catch { return 1; }
    }
}
