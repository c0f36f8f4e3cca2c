// Stand-in for the WebView control of the Windows Community Toolkit (Microsoft.Toolkit.Wpf.UI.Controls.WebView),
// which cannot be had here. It is not a browser: it only reads the document at Source and hands its text back.
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace Microsoft.Toolkit.Wpf.UI.Controls
{
    public class WebView : FrameworkElement
    {
        private const string OuterHtmlScript = "document.documentElement.outerHTML;";

        private Uri _source;
        private string _document;

        public event EventHandler<WebViewControlDOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<WebViewControlNavigationStartingEventArgs> NavigationStarting;
#pragma warning disable CS0067 // Raised by a real browser only.
        public event EventHandler<WebViewControlNewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<WebViewControlLongRunningScriptDetectedEventArgs> LongRunningScriptDetected;
        public event EventHandler<object> UnsafeContentWarningDisplaying;
        public event EventHandler<WebViewControlUnviewableContentIdentifiedEventArgs> UnviewableContentIdentified;
        public event EventHandler<WebViewControlUnsupportedUriSchemeIdentifiedEventArgs> UnsupportedUriSchemeIdentified;
        public event EventHandler<WebViewControlPermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore CS0067

        /// <summary>
        /// Setting it reads the document at that address (http or file). As in a browser, the page loads after
        /// the setter returns: DOMContentLoaded follows on the control's thread once it is read.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                NavigationStarting?.Invoke(this, new WebViewControlNavigationStartingEventArgs());
                Task.Run(() =>
                {
                    var document = Read(value);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _document = document;
                        if (document != null)
                            DOMContentLoaded?.Invoke(this, new WebViewControlDOMContentLoadedEventArgs());
                    }));
                });
            }
        }

        private static string Read(Uri address)
        {
            try
            {
                using (var client = new WebClient())
                {
                    return client.DownloadString(address);
                }
            }
            catch (WebException)
            {
                // Like a browser showing its error page: no document and no DOMContentLoaded.
                return null;
            }
        }

        /// <summary>
        /// Only eval of the document's outer HTML is answered; no other script is run.
        /// </summary>
        public string InvokeScript(string scriptName, string[] arguments)
        {
            if (scriptName == "eval" && arguments.Length == 1 && arguments[0] == OuterHtmlScript)
            {
                return _document;
            }
            return null;
        }

        public void Close()
        {
            _document = null;
        }

        public void Dispose()
        {
            _document = null;
        }
    }
}
