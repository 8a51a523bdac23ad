using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// The program as it runs: App.Main on a thread of its own, one copy a process (tests/run runs
// each test in a process of its own), with the connector stand-in beside the tests and an
// update site of the test's own on this machine.
public class AppTests
{
    /// <summary>
    /// Covers private static fields, such as App's form and tray, and instance fields, such as
    /// MainForm's web, so one flag set serves Get and the method lookups.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    static readonly string Site = "http://127.0.0.1:21299/";
    /// <summary>
    /// The update test changes this before it triggers a check, and every later request to
    /// /version.json gets the new text.
    /// </summary>
    static string versionJson = "{\"version\": \"0.1.0\", \"setup\": \"setup.zip\"}";
    /// <summary>
    /// Changed with Interlocked because the listener answers on a pool thread while the test reads
    /// them.
    /// </summary>
    static int versionRequests, zipRequests;

    static AppTests()
    {
        Environment.SetEnvironmentVariable("UOT_UPDATE_SITE", Site);
        Serve(Site, path => path == "/version.json" ? VersionJson() : path == "/setup.zip" ? SetupZip() : null);
    }

    // A server of the test's own: the bytes that answer a path, or 404 for null.
    static HttpListener Serve(string prefix, Func<string, byte[]> answer, HttpStatusCode missing = HttpStatusCode.NotFound)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once the listener is stopped or disposed, which ends the loop
                // quietly.
                try { c = listener.GetContext(); } catch { return; }
                byte[] body = answer(c.Request.Url.AbsolutePath);
                // A path the answer function does not know gets the chosen missing status with an
                // empty body, for example 403 when the probe test asks for it.
                c.Response.StatusCode = (int)(body == null ? missing : HttpStatusCode.OK);
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        });
        return listener;
    }

    static byte[] VersionJson()
    {
        Interlocked.Increment(ref versionRequests);
        return Encoding.UTF8.GetBytes(versionJson);
    }

    /// <summary>
    /// The archive holds an empty readme.txt and a Setup.exe whose text is "setup", which the
    /// update test reads back from the temporary exe.
    /// </summary>
    static byte[] SetupZip()
    {
        Interlocked.Increment(ref zipRequests);
        var bytes = new MemoryStream();
        // The archive has to be disposed before ToArray, because ZipArchive writes its central
        // directory only on dispose.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        {
            zip.CreateEntry("readme.txt");
            using (var w = new StreamWriter(zip.CreateEntry("Setup.exe").Open())) w.Write("setup");
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Throws if the field does not exist; a null target reads a static field.
    /// </summary>
    static object Get(Type type, string name, object target = null) { return type.GetField(name, Hidden).GetValue(target); }
    static MainForm Form { get { return (MainForm)Get(typeof(App), "form"); } }
    static Process Node { get { return (Process)Get(typeof(App), "node"); } }
    static ToolStripItem TrayItem(int i) { return ((NotifyIcon)Get(typeof(App), "tray")).ContextMenuStrip.Items[i]; }

    static void Wait(Func<bool> done, int seconds = 15)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        // The deadline is checked before each sleep, so a condition that is never met fails with
        // "timed out" after the given seconds, 15 by default.
        while (!done()) { Assert.True(DateTime.Now < until, "timed out"); Thread.Sleep(100); }
    }

    static void Main(params string[] args) { typeof(App).GetMethod("Main", Hidden).Invoke(null, new object[] { args }); }

    static WebView2 Web { get { return (WebView2)Get(typeof(MainForm), "web", Form); } }
    /// <summary>
    /// The page label is the stub's only Label, so Single finds it and throws if another one is
    /// ever added.
    /// </summary>
    static string Page { get { return Web.Controls.OfType<Label>().Single().Text; } }

    // Starts the program and waits until its window has the page.
    static Thread Start(params string[] args)
    {
        var run = new Thread(() => Main(args));
        // WinForms and its message loop need a single-threaded apartment.
        run.SetApartmentState(ApartmentState.STA);
        run.Start();
        Wait(() => Form != null && Form.IsHandleCreated);
        // The stub puts the added scripts under the page text, so this version line shows that the
        // program's script was added before the page loaded.
        Wait(() => Page.Contains("window.UOT_APP_VERSION = '1.0.0';"));
        return run;
    }

    static string Log()
    {
        // Opened with FileShare.ReadWrite so the log can be read while another process still holds
        // it open for writing.
        using (var s = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "connector.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            return new StreamReader(s).ReadToEnd();
    }

    static void Click(string text)
    {
        var link = Web.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<LinkLabel>().Single(l => l.Text == text);
        // OnLinkClicked is protected, so it is found by reflection and run on the form's thread,
        // where the link's handler sets Source.
        Form.Invoke((Action)(() => typeof(LinkLabel).GetMethod("OnLinkClicked", Hidden)
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) })));
    }

    [Fact]
    public void StartShowsThePageAndASecondStartReachesIt()
    {
        Thread run = Start();
        Process node = Node;
        Wait(() => !((Label)Get(typeof(MainForm), "wait", Form)).Visible);
        Assert.Matches(@"\d\d:\d\d:\d\d  GET /instellen.html", Log());

        Click("Website");
        Thread.Sleep(500);
        Assert.Equal(App.Page, Web.Source.AbsoluteUri);
        Click("Sign in with Google");
        Wait(() => Web.Source.Host == "accounts.google.com");

        Form.Invoke((Action)Form.Close);
        Assert.False(Form.Visible);
        // Closing the window must leave the program running, so the thread is still alive after a
        // second.
        Assert.False(run.Join(1000));
        // This second call must reach the running copy: in the background it stays hidden, and
        // with no argument the window shows again.
        Main("--background");
        Thread.Sleep(500);
        Assert.False(Form.Visible);
        Main();
        Wait(() => Form.Visible);

        Main("--quit");
        Assert.True(run.Join(10000));
        Wait(() => node.HasExited);
    }

    [Fact]
    public void BackgroundStartLivesInTheTrayAndItsMenuWorks()
    {
        // A connector that cannot start is reported once, not on each poll; Restart tries again.
        string nodeExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "node.exe");
        // With node.exe moved away the connector cannot start; the loop below closes every modal
        // box and counts them, so exactly one report is expected.
        File.Move(nodeExe, nodeExe + ".off");
        int boxes = 0;
        new Thread(() =>
        {
            while (true)
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray()) { boxes++; box.Invoke((Action)box.Close); }
                Thread.Sleep(100);
            }
        }) { IsBackground = true }.Start();
        Task<Thread> starting = Task.Run(() => Start("--background"));
        Wait(() => Form != null && Form.IsHandleCreated);
        Thread.Sleep(2000);
        File.Move(nodeExe + ".off", nodeExe);
        // Restart from the tray after node.exe is back is what lets Start see the page.
        Form.Invoke((Action)TrayItem(2).PerformClick);
        Thread run = starting.Result;
        Assert.Equal(1, boxes);
        Assert.False(Form.Visible);
        Form.Invoke((Action)TrayItem(0).PerformClick);
        Wait(() => Form.Visible);

        TrayItem(1).PerformClick();
        // Waits for a process whose name ends in xmessage to open and then kills it.
        Func<Process[]> notepads = () => Process.GetProcesses().Where(p => p.ProcessName.EndsWith("xmessage")).ToArray();
        Wait(() => notepads().Any());
        foreach (Process p in notepads()) p.Kill();

        Process first = Node;
        first.Kill();
        // Killing the connector must bring up a new process that takes the port again.
        Wait(() => Node != first && App.PortBusy());
        Assert.Contains("[app] connector stopped", Log());

        Process second = Node;
        TrayItem(2).PerformClick();
        Process restarted = Node;
        Wait(() => second.HasExited);
        // Within four and a half seconds after Restart no further connector may replace the
        // restarted one.
        Thread.Sleep(4500);
        Assert.Same(restarted, Node);
        Assert.False(restarted.HasExited);

        Form.Invoke((Action)TrayItem(4).PerformClick);
        Assert.True(run.Join(10000));
        Wait(() => restarted.HasExited);
    }

    [Fact]
    public void UpdateInstallsOnlyANewerPlainZipAndQuits()
    {
        string exe = Path.Combine(Path.GetTempPath(), "UltimateOverlayTool_Update_9.9.9.exe");
        File.Delete(exe);
        // Neither the same version 1.0.0 nor a newer one whose setup path climbs out with ../ may
        // download the zip.
        foreach (string json in new[] { "{\"version\": \"1.0.0\", \"setup\": \"setup.zip\"}", "{\"version\": \"9.9.9\", \"setup\": \"../setup.zip\"}" })
        {
            versionJson = json;
            int asked = versionRequests;
            Updater.Check(false);
            Wait(() => versionRequests > asked);
            // Gives a wrongly started download time to reach the server before the count is
            // checked.
            Thread.Sleep(500);
            Assert.Equal(0, zipRequests);
        }

        versionJson = "{\"version\": \"9.9.9\", \"setup\": \"setup.zip\"}";
        Thread run = Start();
        // With 9.9.9 offered, the program must install the zip's Setup.exe to the temporary path
        // and end by itself.
        Assert.True(run.Join(10000));
        Assert.Equal("setup", File.ReadAllText(exe));
        Assert.Contains("[app] update 1.0.0.0 -> 9.9.9", Log());
    }

    [Fact]
    public async Task ProbeTellsTheOwnServerFromAnother()
    {
        Func<Task<int>> probe = () => (Task<int>)typeof(MainForm).GetMethod("Probe", Hidden).Invoke(null, null);
        // Zero when nothing listens on the program's port.
        Assert.Equal(0, await probe());
        using (Serve("http://127.0.0.1:" + App.Port + "/", path => null))
        {
            Wait(App.PortBusy); // the first connection of a process can outlast PortBusy's 300 ms
            Assert.Equal(200, await probe());
        }
        using (Serve("http://127.0.0.1:" + App.Port + "/", path => null, HttpStatusCode.Forbidden))
            Assert.Equal(403, await probe());
    }
}
