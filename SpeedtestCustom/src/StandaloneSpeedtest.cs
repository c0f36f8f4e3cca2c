using System.Windows;

namespace SpeedtestCustom
{
    /// <summary>
    /// Runs one speed test in its own window, raises GotResults once the test has finished and then closes.
    /// </summary>
    public class StandaloneSpeedtest : Window
    {
        /// <summary>
        /// Download and upload in bits per second, then the link speed of the network card.
        /// </summary>
        public delegate void ResultsAreIn(object sender, long bwdown, long bwup, long lsdown);
        public event ResultsAreIn GotResults;

        private readonly STWebView _stWebView;

        public StandaloneSpeedtest(string url, bool bshow, bool autoClick, double left, double top)
        {
            _stWebView = new STWebView(url, autoClick);
            Content = _stWebView;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
            if (!bshow)
            {
                WindowState = WindowState.Minimized;
                ShowInTaskbar = false;
            }
            _stWebView.STResults += StWebView_STResults;
            Closed += (sender, e) => _stWebView.StopBackgroundThread();
            _stWebView.RunLinkSpeed();
        }

        private void StWebView_STResults(object sender, long bwdown, long bwup)
        {
            // STResults comes on the polling thread.
            Dispatcher.Invoke(() =>
            {
                GotResults?.Invoke(this, bwdown, bwup, _stWebView.lLinkSpeed);
                Close();
            });
        }
    }
}
