/*
 * Stand-in for the WebView2 browser control (NuGet package Microsoft.Web.WebView2), compiled in its
 * place when not building on Windows, where the real control cannot run. It is no browser engine:
 * Navigate fetches the address over HTTP and the control shows the page's title and visible text as
 * plain text; no script runs. Only the members MainForm calls are here, with the real package's
 * names and shapes, so MainForm compiles unchanged against either.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat
    {
        Png = 0,
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>No browser is looked for; the user-data folder is created as the real one does.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null)
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly WinForms.WebView2 view;
        /// <summary>True once the last navigation finished loading.</summary>
        private bool loaded;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
        }

        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // declared for MainForm; the stand-in opens no pages of its own
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067

        /// <summary>
        /// Called on the UI thread. The fetch runs on the thread pool (redirects are followed); the
        /// rest runs back on the UI thread after the await.
        /// </summary>
        public async void Navigate(string uri)
        {
            loaded = false;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());
            string final = uri;
            string text;
            bool ok = false;
            try
            {
                using (HttpResponseMessage r = await Task.Run(() => http.GetAsync(uri)))
                {
                    final = r.RequestMessage.RequestUri.AbsoluteUri;
                    text = PlainText(await r.Content.ReadAsStringAsync());
                    ok = r.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                text = "This page could not be reached: " + ex.GetBaseException().Message;
            }
            Source = final;
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            view.PageText = text;
            loaded = ok;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok });
        }

        /// <summary>
        /// No script can run; the answer, as JSON, is what the launcher's script reports: whether
        /// the document finished loading.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult(loaded ? "true" : "false");
        }

        /// <summary>Writes the control as drawn on screen, as PNG.</summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (var image = new Bitmap(view.ClientSize.Width, view.ClientSize.Height))
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.CopyFromScreen(view.PointToScreen(Point.Empty), Point.Empty, view.ClientSize);
                }
                image.Save(imageStream, ImageFormat.Png);
            }
            return Task.FromResult(0);
        }

        /// <summary>The title on the first line, then the visible text; comments, scripts, styles and tags dropped.</summary>
        private static string PlainText(string html)
        {
            const RegexOptions o = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            var lines = new List<string> { WebUtility.HtmlDecode(Regex.Match(html, @"<title[^>]*>(.*?)</title>", o).Groups[1].Value) };
            string body = Regex.Replace(html, @"<!--.*?-->|<(script|style|title)\b.*?</\1\s*>", "", o);
            body = Regex.Replace(body, @"<(br|/?(p|div|h[1-6]|li|tr|form|label|button)\b)[^>]*>", "\n", o);
            body = WebUtility.HtmlDecode(Regex.Replace(body, @"<[^>]*>", ""));
            foreach (string line in body.Split('\n'))
            {
                string t = Regex.Replace(line, @"\s+", " ").Trim();
                if (t.Length > 0)
                {
                    lines.Add(t);
                }
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private string pageText = "";

        public WebView2()
        {
            BackColor = Color.White;
            // A browser's default text size.
            Font = new Font(FontFamily.GenericSansSerif, 12);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        internal string PageText
        {
            set { pageText = value; Invalidate(); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
            }
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, pageText, Font, new Rectangle(16, 16, ClientSize.Width - 32, ClientSize.Height - 32), ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
