// Stand-ins for the event arguments of the toolkit's WebView, with only the members that STWebView reads.
using System;

namespace Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT
{
    public class WebViewControlDOMContentLoadedEventArgs : EventArgs
    {
    }

    public class WebViewControlNavigationStartingEventArgs : EventArgs
    {
    }

    public class WebViewControlNewWindowRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Always null in this stub, unlike the toolkit, which gives the requested address.
        /// </summary>
        public Uri Uri { get; }
    }

    public class WebViewControlLongRunningScriptDetectedEventArgs : EventArgs
    {
        public TimeSpan ExecutionTime { get; }
        public bool StopPageScriptExecution { get; set; }
    }

    public class WebViewControlUnviewableContentIdentifiedEventArgs : EventArgs
    {
    }

    public class WebViewControlUnsupportedUriSchemeIdentifiedEventArgs : EventArgs
    {
    }

    public class WebViewControlPermissionRequestedEventArgs : EventArgs
    {
    }
}
