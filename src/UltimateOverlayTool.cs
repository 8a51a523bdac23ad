/*
 * Runs a single-instance Windows tray application that keeps a Node child process running on a
 * fixed local port, restarts it when it exits on its own, and writes the child's output and the
 * host's own messages into one log. Main uses a named mutex and two named events, so a later
 * launch either tells the running copy to quit or to show its window, and then returns. A
 * background thread checks a version file a few seconds after start, downloads and unpacks a newer
 * setup, starts it after a short delay through cmd, and quits the app on the UI thread. The node
 * field and the stopping flag are shared by the UI thread, the Exited handler and StopNode, and
 * together they decide whether an exit leads to a restart.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// The installed app: a quiet tray application. It runs the connector
// (node.exe + connector.js) on 127.0.0.1:21214 and owns a tray icon.
static class App {
    public const int Port = 21214;
    public static readonly string Page = "http://localhost:" + Port + "/instellen.html";
    public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ultimate Overlay Tool");

    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    static Process node;
    static NotifyIcon tray;
    static MainForm form;
    /// <summary>
    /// Set by StopNode and Quit and cleared by StartNode; while it is set, a connector that exits
    /// is not restarted.
    /// </summary>
    static volatile bool stopping = false;
    /// <summary>
    /// Set when a start throws, so NodeStarted reports true even though no process is running.
    /// </summary>
    static volatile bool failed = false;
    public static volatile bool quitting = false;

    /// <summary>
    /// Only the UI language decides; every language other than "nl" gets the English texts.
    /// </summary>
    public static readonly bool Nl = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl";

    public static string T(string nl, string en) { return Nl ? nl : en; }

    [STAThread]
    static void Main(string[] args)
    {
        bool doQuit = Array.IndexOf(args, "--quit") >= 0;
        bool background = Array.IndexOf(args, "--background") >= 0;

        // A second window on the same port would answer random requests, so
        // there is only ever one. A second start either quits the first (an
        // update does that) or brings it up.
        using (var quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"UltimateOverlayTool.Quit"))
        using (var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"UltimateOverlayTool.Show"))
        {
        bool owner;
        // owner is true only for the first process to create the mutex, which it keeps until
        // Application.Run returns and the finally block disposes it.
        var once = new Mutex(true, @"UltimateOverlayTool.App", out owner);
        try
        {
            // A --quit launch only signals; the owner's waiting thread then runs Quit.
            if (doQuit) { quitEvent.Set(); return; }
            // A second launch with --background stays silent, while any other second launch raises
            // the running window.
            if (!owner) { if (!background) { showEvent.Set(); } return; }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try { Directory.CreateDirectory(Data); } catch { }

            // One log for the whole process: what this host does plus what the
            // connector writes, all flushed as it happens.
            try { log = new StreamWriter(LogFile, false) { AutoFlush = true }; } catch { }

            // If something already accepts connections on the port, no child is started, and
            // NodeStarted stays false until a later StartNode.
            if (!PortBusy()) StartNode();

            form = new MainForm();
            tray = new NotifyIcon {
                Icon = form.Icon,
                Text = "Ultimate Overlay Tool",
                Visible = true,
            };

            var menu = new ContextMenuStrip();
            var open = menu.Items.Add(T("Open Ultimate Overlay Tool", "Open Ultimate Overlay Tool"), null, (s, e) => ShowWindow());
            open.Font = new Font(open.Font, FontStyle.Bold);
            menu.Items.Add(T("Logboek bekijken", "Show the log"), null, (s, e) => { try { Process.Start("notepad.exe", "\"" + LogFile + "\""); } catch { } });
            menu.Items.Add(T("Connector opnieuw starten", "Restart the connector"), null, (s, e) => { StopNode(); StartNode(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(T("Afsluiten", "Quit"), null, (s, e) => Quit());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { ShowWindow(); };

            // A second copy asking us to quit (an update does that).
            new Thread(() => { quitEvent.WaitOne(); form.BeginInvoke((Action)Quit); }) { IsBackground = true }.Start();
            // A second copy asking for the window (the shortcut after an update).
            new Thread(() => { while (true) { showEvent.WaitOne(); form.BeginInvoke((Action)ShowWindow); } }) { IsBackground = true }.Start();

            // Stops the child on every exit through Application.Exit, not only through the Quit
            // menu item.
            Application.ApplicationExit += delegate { StopNode(); };

            if (background)
            {
                form.WindowState = FormWindowState.Minimized;
                form.ShowInTaskbar = false;
                // Shown fires on the first display, so hiding there keeps the window out of sight
                // while Run still drives the message loop.
                form.Shown += delegate { form.Hide(); };
            }

            Updater.Check(background);
            Application.Run(form);
        }
        finally
        {
            if (once != null) once.Dispose();
        }
        }
    }

    public static void Browse(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    public static void ShowWindow()
    {
        form.Show();
        // A background start leaves the form minimized, so it is restored here before activation.
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.ShowInTaskbar = true;
        form.Activate();
    }

    public static void HiddenToTray()
    {
        tray.ShowBalloonTip(4000, "Ultimate Overlay Tool",
            T("Draait verder op de achtergrond (hier bij de klok), zodat je overlays blijven werken. Rechtsklik het icoon om af te sluiten.",
              "Keeps running in the background (here by the clock) so your overlays keep working. Right-click the icon to quit."),
            ToolTipIcon.Info);
    }

    public static void Quit()
    {
        quitting = true;
        stopping = true;
        if (tray != null) tray.Visible = false;
        StopNode();
        Application.Exit();
    }

    // --- the connector process ---------------------------------------------

    public static bool NodeStarted { get { return node != null || failed; } }

    public static void StartNode()
    {
        stopping = false;
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Dir, "node.exe"), "connector.js");
        info.WorkingDirectory = Dir;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.EnvironmentVariables["BRIDAZA_NO_OPEN"] = "1";
        try
        {
            node = Process.Start(info);
            node.EnableRaisingEvents = true;
            // Output and error lines arrive on separate threads; Log serializes them.
            node.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { Log(e.Data); };
            node.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { Log(e.Data); };
            node.BeginOutputReadLine();
            node.BeginErrorReadLine();
            node.Exited += delegate(object s, EventArgs e)
            {
                Log("[app] connector stopped");
                // Exited runs on another thread. The check s == node ignores processes that were
                // already replaced: for example, the restart menu item nulls node in StopNode and
                // then sets a new process, so the old process's Exited sees s != node and does
                // nothing. The check runs again after the 3-second pause because Quit or a restart
                // may happen in the meantime.
                if (!stopping && s == node) { Thread.Sleep(3000); if (!stopping && s == node) StartNode(); }
            };
        }
        catch (Exception ex)
        {
            failed = true;
            Log("[app] " + ex.Message);
            MessageBox.Show(T("De connector kon niet starten: ", "The connector could not start: ") + ex.Message,
                "Ultimate Overlay Tool", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static void StopNode()
    {
        stopping = true;
        // node is cleared before the kill, so the Exited handler of the killed process no longer
        // matches node and does not restart it.
        Process current = node;
        node = null;
        if (current == null) return;
        try
        {
            if (!current.HasExited)
            {
                // /T /F ends the whole process tree by force; the wait is capped at 5 seconds.
                using (Process k = Process.Start(new ProcessStartInfo("taskkill", "/PID " + current.Id + " /T /F") { CreateNoWindow = true, UseShellExecute = false }))
                    if (k != null) k.WaitForExit(5000);
            }
        }
        catch { }
    }

    public static void Balloon(string text)
    {
        if (tray != null) tray.ShowBalloonTip(4000, "Ultimate Overlay Tool", text, ToolTipIcon.Info);
    }

    /// <summary>
    /// BeginInvoke throws when the form has no handle yet or has been disposed; those calls are
    /// dropped.
    /// </summary>
    public static void OnUi(Action a) { try { form.BeginInvoke(a); } catch { } }

    // --- the log ------------------------------------------------------------

    static readonly string LogFile = Path.Combine(Dir, "connector.log");
    static StreamWriter log;
    public static void Log(string line)
    {
        // The redirected streams report a null line at end of stream.
        if (line == null) return;
        // The lock is needed because the output handler, the error handler and the UI thread can
        // all write at the same time.
        try { if (log != null) lock (log) log.WriteLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line); } catch { }
    }

    public static bool PortBusy()
    {
        try
        {
            using (TcpClient c = new TcpClient())
            {
                IAsyncResult r = c.BeginConnect("127.0.0.1", Port, null, null);
                // True only if the connect completes within 300 ms and succeeds; a refused
                // connection leaves Connected false.
                return r.AsyncWaitHandle.WaitOne(300) && c.Connected;
            }
        }
        catch { return false; }
    }
}

static class Updater
{
    /// <summary>
    /// The environment variable replaces the base URL; it must end with a slash, because file names
    /// are appended to it directly.
    /// </summary>
    static readonly string Site = Environment.GetEnvironmentVariable("UOT_UPDATE_SITE") ?? "https://updates.example/download/";

    static string Field(string json, string key)
    {
        // Matches only string values without escaped quotes, and the first occurrence wins; for
        // {"version":"1.4.0"}, Field(json, "version") returns "1.4.0".
        Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    static int Cmp(Version a, Version b)
    {
        int c = a.Major.CompareTo(b.Major);
        if (c != 0) return c;
        c = a.Minor.CompareTo(b.Minor);
        if (c != 0) return c;
        // Revision is ignored and a missing build (-1) counts as 0, so 1.2 equals 1.2.0 and 1.2.1
        // is newer than 1.2.
        return Math.Max(a.Build, 0).CompareTo(Math.Max(b.Build, 0));
    }

    public static void Check(bool background)
    {
        new Thread(() =>
        {
            try
            {
                // Lets startup and the connector settle before any network work.
                Thread.Sleep(4000);
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                string json;
                using (WebClient web = new WebClient())
                    json = web.DownloadString(Site + "version.json?t=" + DateTime.UtcNow.Ticks);

                string version = Field(json, "version");
                string setup = Field(json, "setup");
                Version current = Assembly.GetExecutingAssembly().GetName().Version;
                Version latest;
                // Continues only when both fields exist and the remote version is strictly newer.
                if (version == null || setup == null || !Version.TryParse(version, out latest) || Cmp(latest, current) <= 0) return;
                // The setup name must be a bare file name of word characters, dots and hyphens
                // ending in .zip, so it cannot add path or query parts to the download URL.
                if (!Regex.IsMatch(setup, @"^[\w.\-]+\.zip$")) return;

                App.Log("[app] update " + current + " -> " + version);
                App.OnUi(() => App.Balloon(App.T("Nieuwe versie " + version + " wordt gedownload...", "Downloading the new version " + version + "...")));

                // Both names include the version; File.Create replaces an existing file of the
                // same name.
                string zip = Path.Combine(Path.GetTempPath(), "UltimateOverlayTool_Update_" + version + ".zip");
                string exe = Path.Combine(Path.GetTempPath(), "UltimateOverlayTool_Update_" + version + ".exe");
                using (WebClient web = new WebClient())
                    web.DownloadFile(Site + setup + "?v=" + version, zip);

                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    // Takes the first entry in any folder whose name ends in .exe.
                    ZipArchiveEntry entry = archive.Entries.FirstOrDefault(en => en.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    if (entry == null) { App.Log("[app] update: no setup in " + setup); return; }
                    using (Stream from = entry.Open())
                    using (FileStream to = File.Create(exe))
                        from.CopyTo(to);
                }

                // The setup waits a few seconds so this copy has quit by then.
                string flags = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /RELAUNCH=" + (background ? "bg" : "show");
                // ping -n 4 waits about three seconds, so the Quit below can release the mutex and
                // stop the connector before the setup runs; RELAUNCH passes on whether this copy
                // was started in the background.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 >nul & \"" + exe + "\" " + flags)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                App.OnUi(() =>
                {
                    App.Balloon(App.T("Bijwerken naar " + version + ", de app start zo opnieuw.", "Updating to " + version + ", the app restarts in a moment."));
                    App.Quit();
                });
            }
            catch (Exception ex)
            {
                // Any failure is only logged, and the app keeps running on its current version.
                App.Log("[app] update check: " + ex.Message);
            }
        }) { IsBackground = true }.Start();
    }
}
