/*
 * Stand-in for the Microsoft Edge WebView2 control (Microsoft.Web.WebView2), used for builds off
 * Windows, where the Edge runtime that renders the pages is missing. It renders nothing: setting
 * Source fetches the page over HTTP and shows its text, with the scripts added so far, and each
 * link that opens a new window (target="_blank") as a clickable link.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    /// <summary>
    /// The stub's completion arguments carry nothing, while WebView2's have IsSuccess and an error
    /// status, so code here cannot tell a failed load from a good one.
    /// </summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        internal readonly List<string> Scripts = new List<string>();
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult(Scripts.Count.ToString());
        }

        // Asks the handlers first; true when none of them handled the new window.
        internal bool OpenInWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return !e.Handled;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label page = new Label { Dock = DockStyle.Fill };
        private readonly FlowLayoutPanel links = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        private Uri source;

        public WebView2()
        {
            BackColor = SystemColors.Window;
            Controls.Add(page);
            Controls.Add(links);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// The environment argument is ignored and every call replaces CoreWebView2 with a new one,
        /// while WebView2 starts its core from the given environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }

        public Uri Source
        {
            get { return source; }
            set { source = value; Navigate(value); }
        }

        private async void Navigate(Uri uri)
        {
            string html;
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    html = await client.DownloadStringTaskAsync(uri);
            }
            catch (WebException ex) { html = uri + ": " + ex.Message; }

            links.Controls.Clear();
            foreach (Match a in Regex.Matches(html, "<a\\b([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                Match href = Regex.Match(a.Groups[1].Value, "href=\"([^\"]*)\"");
                if (!href.Success || !a.Groups[1].Value.Contains("target=\"_blank\"")) continue;
                var target = new Uri(uri, WebUtility.HtmlDecode(href.Groups[1].Value));
                var link = new LinkLabel { Text = PlainText(a.Groups[2].Value), AutoSize = true };
                link.LinkClicked += (s, e) => { if (CoreWebView2.OpenInWindow(target.AbsoluteUri)) Source = target; };
                links.Controls.Add(link);
            }
            page.Text = PlainText(html) + "\r\n\r\n" + string.Join("\r\n", CoreWebView2.Scripts);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        // The text of a piece of HTML: without tags, scripts and styles, one line a block.
        private static string PlainText(string html)
        {
            html = Regex.Replace(html, "<(script|style|title)\\b.*?</\\1>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, "<[^>]*>", "");
            return WebUtility.HtmlDecode(Regex.Replace(html, "\\s*\\n\\s*", "\r\n").Trim());
        }
    }
}
