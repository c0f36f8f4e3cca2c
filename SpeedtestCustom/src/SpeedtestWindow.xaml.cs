using System;
using System.Windows;

namespace SpeedtestCustom
{
    /// <summary>
    /// Interaction logic for SpeedtestWindow.xaml
    /// </summary>
    public partial class SpeedtestWindow : Window
    {
        public SpeedtestWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // As Administrator the warning box offers the page in the browser instead, and this window closes.
            if (!STWebView.CheckIfCompatible(true, stWebView.uri_speedtest.ToString()))
            {
                Close();
                return;
            }
            stWebView.RunLinkSpeed();
        }

        private void StWebView_LSResults(object sender, long bwdown, long bwup)
        {
            ShowResults();
        }

        private void StWebView_STResults(object sender, long bwdown, long bwup)
        {
            // STResults comes on the polling thread.
            Dispatcher.Invoke(() => ShowResults());
        }

        private void ShowResults()
        {
            txtResults.Text = "Down: " + stWebView.lBandwidthDown + " bit/s  Up: " + stWebView.lBandwidthUp +
                              " bit/s  Link speed: " + stWebView.lLinkSpeed +
                              "  Provider: " + stWebView.ProviderStr + " " + stWebView.ProviderLocStr;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            stWebView.StopBackgroundThread();
        }
    }
}
