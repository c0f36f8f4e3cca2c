/*
 * Hosts a WebView that loads a speed-test page, polls its HTML every three seconds and reports the
 * parsed download and upload bandwidth through STResults. Either DOMContentLoaded or the WebView's
 * Loaded event starts the polling. That polling goes through StartBackgroundThread to doWork, a
 * thread-pool loop that calls getCustomSpeedtest on each tick. getCustomSpeedtest fetches the
 * page's outerHTML through InvokeScript on the dispatcher, parses it with HtmlAgilityPack,
 * optionally clicks the start button, and reads the result tiles. The _got_*, _set_* and
 * _sentResults flags make sure a finished test is reported once, and they are cleared whenever the
 * results vanish from the page. RunLinkSpeed separately queries a COM wrapper and raises
 * LSResults, and CheckIfCompatible refuses to run when the current token is owned by the
 * Administrators group.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using HtmlAgilityPack;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Toolkit.Wpf.UI.Controls;
using System.Windows.Threading;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;

namespace SpeedtestCustom
{
    /// <summary>
    /// Interaction logic for STWebView.xaml
    /// </summary>
    public partial class STWebView : UserControl
    {

        /// <summary>
        /// Arguments come as download first, then upload; LSResults passes the link speed in both.
        /// </summary>
        public delegate void ResultsAreIn(object sender, long bwdown, long bwup);
        /// <summary>
        /// Raised at most once per finished test, directly from the polling task rather than
        /// through the dispatcher.
        /// </summary>
        public event ResultsAreIn STResults;
        /// <summary>
        /// Raised on the UI thread through Dispatcher.Invoke in RunLinkSpeed.
        /// </summary>
        public event ResultsAreIn LSResults;

        /// <summary>
        /// Used by both SpeedTestRun and the doWork loop as the navigation target.
        /// </summary>
        public Uri uri_speedtest;

        /// <summary>
        /// _got_* means the number and unit strings were found in the page, _set_* means they also
        /// parsed; a report needs all four.
        /// </summary>
        private bool _got_up = false;
        private bool _got_down = false;
        private bool _set_up = false;
        private bool _set_down = false;
        private bool _sentResults = false;

        /// <summary>
        /// Makes sure Source is set only once, whichever of SpeedTestRun or doWork gets there
        /// first.
        /// </summary>
        private bool _navigated = false;
        /// <summary>
        /// Set by DOMContentLoaded and never cleared; until then getCustomSpeedtest makes no script
        /// calls.
        /// </summary>
        private bool _loaded = false;
        /// <summary>
        /// Keeps StartBackgroundThread from starting a second polling loop while one is still
        /// running.
        /// </summary>
        private bool _threadRunning = false;

        /// <summary>
        /// Values are in bits per second after numAndUnitToBits; lLinkSpeed stays -1 until the COM
        /// call reports a positive value.
        /// </summary>
        public long lBandwidthUp = 0;
        public long lBandwidthDown = 0;
        public long lLinkSpeed = -1;

        public bool bSuccessfulTest = false;
        public string ProviderStr = "";
        public string ProviderLocStr = "";

        /// <summary>
        /// Once true, the start screen is no longer checked, and in auto mode no further clicks are
        /// sent.
        /// </summary>
        private bool _clicked_it = false;
        private bool cancellationRequested = false;
        private bool _autoClick = false;

        /// <summary>
        /// The default constructor uses a fixed start page with auto-click off.
        /// </summary>
        public STWebView() : this("http://speedcheck.example/")
        {
        }

        public STWebView(string urlStr) : this(urlStr, false)
        {
        }
        /// <summary>
        /// The Uri constructor throws on a malformed string before InitializeComponent runs.
        /// </summary>
        public STWebView(string urlStr, bool autoClick)
        {
            _autoClick = autoClick;
            uri_speedtest = new Uri(urlStr);
            InitializeComponent();
        }

        /// <summary>
        /// Runs the COM query on the thread pool so the UI is not blocked; a zero or negative
        /// result is still reported, as -1.
        /// </summary>
        public void RunLinkSpeed()
        {
            Task.Run(async () =>
            {
               try
               {
                    var obj = new LinkSpeedWrapperLib.COMLinkSpeedWrapper();
                    var nLinkSpeed = obj.linkSpeedInBytes;
                    if (nLinkSpeed > 0)
                    {
                        lLinkSpeed = nLinkSpeed;
                        nLinkSpeed = nLinkSpeed / 1000000;
                    }
                    // Blocks the pool thread until the LSResults handlers have finished on the UI
                    // thread.
                    this.Dispatcher.Invoke(() =>
                    {
                        LSResults?.Invoke(this, lLinkSpeed, lLinkSpeed);
                    });
                }
                catch (Exception ex)
                {
                    // Any failure is only logged, and LSResults is then not raised.
                    System.Console.WriteLine("Exception in calling COM function - " + ex.Message);
                }
                await Task.Delay(1);

            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Fires on every page load, so the result flags start fresh, and polling resumes if it had
        /// been stopped.
        /// </summary>
        private void WvSpeedTest_DOMContentLoaded(object sender, WebViewControlDOMContentLoadedEventArgs e)
        {
            _loaded = true;
            resetStatusMarkers();

            StartBackgroundThread();
        }

        private void WvSpeedTest_NewWindowRequested(object sender, WebViewControlNewWindowRequestedEventArgs e)
        {
            // Only http and https links are passed to the shell's default handler; other schemes
            // are silently dropped.
            if (e.Uri != null && (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(e.Uri.ToString());
            }
    
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void SpeedTestRun()
        {
            // Navigates here only if the WebView is already loaded; otherwise the doWork loop does
            // it on its first pass.
            if (uri_speedtest != null && wvSpeedTest.IsLoaded && !_navigated)
            {
                this.Dispatcher.Invoke(() =>
                {
                    wvSpeedTest.Source = uri_speedtest;
                });
                _navigated = true;
            }

             // Polling starts even when no navigation happened here.
             StartBackgroundThread();
        }
        /// <summary>
        /// True when a single div's class contains both substrings, in any position.
        /// </summary>
        private bool readyToReadResults(HtmlNodeCollection elems)
        {
            if (elems != null)
                foreach (HtmlNode node in elems)
                {
                    string class_name = node.GetAttributeValue("class", "");
                    if (class_name.Contains("test test") && class_name.Contains("finished test"))
                    {
                        return true;
                    }
                }

            return false;
        }
        private void resetStatusMarkers()
        {
            _got_down = false;
            _got_up = false;
            _set_down = false;
            _set_up = false;
            bSuccessfulTest = false;
            _sentResults = false;
        }
        /// <summary>
        /// Needs an exact class match, unlike readyToReadResults, so any extra class name on the
        /// div gives false.
        /// </summary>
        private bool readyToClick(HtmlNodeCollection elems)
        {
            if (elems != null)
                foreach (HtmlNode node in elems)
                {
                    string class_name = node.GetAttributeValue("class", "");
                    if (class_name != null)
                    {
                        if (class_name == "test test--init")
                        {
                            return true;
                        }
                    }
                }

            return false;
        }
        /// <summary>
        /// Only a true argument has an effect; false leaves _clicked_it unchanged.
        /// </summary>
        private void showTestingText(bool bShowIt)
        {
            if (bShowIt)
            {
                _clicked_it = true;
            }
        }
        /// <summary>
        /// Units are checked in the order Gbps, Mbps, Kbps, case-sensitive; for example, 94.5 with
        /// "Mbps" gives 94,500,000. An unknown unit returns the number truncated, as it stands.
        /// </summary>
        private long numAndUnitToBits(double num, string unit)
        {
            long lValue = 0;
            if (unit.Contains("Gbps"))
            {
                lValue = (long)(num * 1000000000);
            }
            else if (unit.Contains("Mbps"))
            {
                lValue = (long)(num * 1000000);
            }
            else if (unit.Contains("Kbps"))
            {
                lValue = (long)(num * 1000);
            }
            else
            {
                lValue = (long)(num);
            }
            return lValue;
        }

        /// <summary>
        /// With AllowDecimalPoint alone, signs, thousands separators and surrounding whitespace are
        /// rejected. "12,5" fails under en-US and then parses under fr-FR as 12.5, while "1,234.5"
        /// fails under both.
        /// </summary>
        private bool strToDbl(string instr, out double result)
        {
            result = 0.0;
            double tempDouble;
            var style = System.Globalization.NumberStyles.AllowDecimalPoint;
            var culture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            if (!double.TryParse(instr, style, culture, out tempDouble))
            {
                culture = System.Globalization.CultureInfo.CreateSpecificCulture("fr-FR");
                if (!double.TryParse(instr, style, culture, out tempDouble))
                {
                    return false;
                }
            }

            result = tempDouble;
            return true;
        }

        /// <summary>
        /// On empty input or a parse failure, lBandwidthDown keeps its old value and _set_down
        /// stays false.
        /// </summary>
        private void setDownload(string downStr, string unitStr)
        {
            if (string.IsNullOrEmpty(downStr) ||
                string.IsNullOrEmpty(unitStr))
            {
                return;
            }

            double dVal;
            if (!strToDbl(downStr, out dVal))
            {
                return;
            }
            lBandwidthDown = numAndUnitToBits(dVal, unitStr);
            _set_down = true;
        }
        /// <summary>
        /// Mirrors setDownload for the upload value and _set_up.
        /// </summary>
        private void setUpload(string upStr, string unitStr)
        {
            if (string.IsNullOrEmpty(upStr) ||
                string.IsNullOrEmpty(unitStr))
            {
                return;
            }

            double dVal;
            if (!strToDbl(upStr, out dVal))
            {
                return;
            }

            lBandwidthUp = numAndUnitToBits(dVal, unitStr);
            _set_up = true;
        }
        /// <summary>
        /// One polling tick. doWork passes the WebView as sender, so the null check only matters
        /// for other callers.
        /// </summary>
        private void getCustomSpeedtest(object sender, EventArgs e)
        {
            string str_up = string.Empty;
            string str_up_unit = string.Empty;
            string str_down = string.Empty;
            string str_down_unit = string.Empty;
            HtmlDocument doc = new HtmlDocument();
            // SelectNodes then returns an empty collection, not null, where nothing matches.
            doc.OptionEmptyCollection = true;

            string html = null;

            if (cancellationRequested || sender == null)
                return;

            try
            {
                // Runs on the dispatcher because this method is called from the pool thread; the
                // returns inside the lambda leave html null, which ends the tick below.
                mainControl.Dispatcher.Invoke(() =>
                {
                    if(!_loaded)
                    {  // Control is not loaded, so cannot correctly execute a JavaScript routine in it
                        return;
                    }
                    if (cancellationRequested)
                        return;

                    // Evaluating the expression returns the whole current DOM as a string.
                    html = wvSpeedTest.InvokeScript("eval", new[] { "document.documentElement.outerHTML;" });
                });
            }
            catch (Exception)
            {
                // Any script or dispatcher failure, for example after the WebView has been
                // disposed, silently ends this tick.
                return;
            }

            if (html == null)
                return;

            doc.LoadHtml(html);
            if (doc == null)
                return;

            // check if ready to read results OR ready to click
            HtmlNodeCollection divNodes = doc.DocumentNode.SelectNodes("//div");
            // Because OptionEmptyCollection is set, divNodes is empty rather than null when the
            // page has no divs.
            HtmlNode footerNode = doc.DocumentNode.SelectSingleNode("//footer");

            // In manual mode, _clicked_it turns true as soon as the start screen no longer
            // matches, which means the user has started the test. Results are still read in this
            // same tick.
            if (!_clicked_it && !_autoClick)
            {
                if (readyToClick(divNodes))
                {
                    showTestingText(false);
                }
                else
                {
                    showTestingText(true);
                }
            }
            // Auto start test
            if (!_clicked_it && _autoClick)
            {
                // In auto mode every tick returns here until the click is sent, so results are
                // first read on the tick after that.
                if (readyToClick(divNodes))
                {
                    // click
                    string clickString = string.Format("document.getElementsByClassName('button')[0].click();");
                    // Clicks the first element with class 'button', on the UI thread.
                    this.wvSpeedTest.Dispatcher.Invoke(() =>
                    {
                        wvSpeedTest.InvokeScript("eval", new[] { clickString });
                    });
                    
                    _clicked_it = true;
                }

                // Exit until the next time
                return;
            }

            // Read results if done
            // Get the ISP
            if (footerNode != null && readyToReadResults(divNodes))
            {
                // Provider strings are refreshed on every tick while results are shown, and the
                // last matching heading wins.
                foreach(var node in footerNode.SelectNodes(".//div"))
                {
                    if (node.GetAttributeValue("class", "").Contains("host-display__connection--sponsor"))
                    {
                        foreach (var node_head in node.SelectNodes(".//h3"))
                        {
                            if (node_head.GetAttributeValue("class", "").Contains("gauge-heading monochrome-primary"))
                            {
                                ProviderStr = node_head.InnerText;
                            }
                        }

                        foreach (var node_head in node.SelectNodes(".//h4"))
                        {
                            if (node_head.GetAttributeValue("class", "").Contains("gauge-heading monochrome-secondary"))
                            {
                                ProviderLocStr = node_head.InnerText;
                            }
                        }
                    }
                }
            }

            // If no finished test is found, the else branch clears every flag, including
            // _sentResults, so a later completed run is reported again.
            if (divNodes != null && readyToReadResults(divNodes))
            {
                foreach (HtmlNode node in divNodes)
                {
                    // Takes the first matching number and the first matching unit inside the
                    // download tile.
                    if (node.GetAttributeValue("class", "").Contains("result-tile result-tile-download"))
                    {
                        // download
                        foreach (var node_number in node.SelectNodes(".//div"))
                        {
                            if (node_number.GetAttributeValue("class", "").Contains("number monochrome-primary"))
                            {
                                str_down = node_number.InnerText;

                                break;
                            }
                        }

                        foreach (var node_unit in node.SelectNodes(".//span"))
                        {
                            if (node_unit.GetAttributeValue("class", "").Contains("unit monochrome-secondary"))
                            {
                                str_down_unit = node_unit.InnerText;
                                break;
                            }
                        }

                        // _got_down is set even if parsing fails later, which leaves _set_down
                        // false and blocks the report.
                        if (!string.IsNullOrEmpty(str_down) &&
                            !string.IsNullOrEmpty(str_down_unit))
                        {
                            _got_down = true;
                            setDownload(str_down, str_down_unit);
                        }
                   }

                    if (node.GetAttributeValue("class", "").Contains("result-tile result-tile-upload"))
                    {
                        // upload
                        foreach (var node_number in node.SelectNodes(".//div"))
                        {
                            if (node_number.GetAttributeValue("class", "").Contains("number monochrome-primary"))
                            {
                                str_up = node_number.InnerText;

                                break;
                            }
                        }

                        foreach (var node_unit in node.SelectNodes(".//span"))
                        {
                            if (node_unit.GetAttributeValue("class", "").Contains("unit monochrome-secondary"))
                            {
                                str_up_unit = node_unit.InnerText;
                                break;
                            }
                        }


                        if (!string.IsNullOrEmpty(str_up) &&
                            !string.IsNullOrEmpty(str_up_unit))
                        {
                            _got_up = true;
                            setUpload(str_up, str_up_unit);
                        }
                    }

                    // exit loop if both gotten
                    if (_got_down && _got_up)
                    {
                        // Stops scanning once both tiles have been found.
                        break;
                    }
                }
            }
            else
            {
                // No results
                // reset status markers
                resetStatusMarkers();
            }

            // All four flags must hold; bSuccessfulTest stays true until the results disappear and
            // resetStatusMarkers runs.
            if (_got_up && _got_down && _set_up && _set_down)
            {
                bSuccessfulTest = true;

                // Send results back to caller once
                if (!_sentResults)
                {
                    STResults?.Invoke(this, lBandwidthDown, lBandwidthUp);
                    _sentResults = true;
                }

            }

        }

        /// <summary>
        /// This clears cancellation even for a loop still waiting in its delay, so that loop simply
        /// carries on instead of a new one starting.
        /// </summary>
        private void StartBackgroundThread()
        {
            cancellationRequested = false;
            if (!_threadRunning) doWork(wvSpeedTest);
        }

        /// <summary>
        /// The loop exits at its next check after the current three-second delay; the WebView is
        /// disposed immediately.
        /// </summary>
        public void StopBackgroundThread()
        {
            cancellationRequested = true;
            wvSpeedTest.Dispose();
        }

        /// <summary>
        /// Each pass navigates if needed, runs one tick and waits three seconds. An exception from
        /// a tick ends the loop for good until StartBackgroundThread is called again.
        /// </summary>
        private void doWork(object sender)
        {
            Task.Run(async () => {
                this._threadRunning = true;
                while (!this.cancellationRequested)
                {

                    if (!this._navigated)
                    {
                        this.wvSpeedTest.Dispatcher.Invoke(() =>  { this.wvSpeedTest.Source = this.uri_speedtest; });
                        this._navigated = true;
                    }
                    try
                    {
                        this.getCustomSpeedtest(sender, null);
                    }
                    catch (Exception e1)
                    {
                        System.Console.WriteLine("Error in Background thread -- " + e1.ToString());
                        break;
                    }

                    // the delay parameter in task.delay is the milliseconds to wait, here we have 3 seconds
                    await Task.Delay(3000);
                }
                // Cleared only on exit, which lets a later StartBackgroundThread start a fresh
                // loop.
                this._threadRunning = false;
            });
        }

        private void WvSpeedTest_Loaded(object sender, RoutedEventArgs e)
        {
            SpeedTestRun();
        }

        private void WvSpeedTest_Unloaded(object sender, RoutedEventArgs e)
        {
            StopBackgroundThread();
        }

        private void WvSpeedTest_LongRunningScriptDetected(object sender, WebViewControlLongRunningScriptDetectedEventArgs e)
        {
            // Scripts running longer than 15 seconds are stopped and the control switches to the
            // error display.
            if (e.ExecutionTime > TimeSpan.FromSeconds(15))
            {
                e.StopPageScriptExecution = true;
                ErrorState("E01");
            }
        }

        private void WvSpeedTest_UnsafeContentWarningDisplaying(object sender, object e)
        {
            ErrorState("E02");
        }

        private void WvSpeedTest_UnviewableContentIdentified(object sender, WebViewControlUnviewableContentIdentifiedEventArgs e)
        {
            ErrorState("E03");
        }

        private void WvSpeedTest_UnsupportedUriSchemeIdentified(object sender, WebViewControlUnsupportedUriSchemeIdentifiedEventArgs e)
        {
            ErrorState("E04");
        }

        private void WvSpeedTest_NavigationStarting(object sender, WebViewControlNavigationStartingEventArgs e)
        {
            // Text accumulates on every navigation and stays in front of any later error message.
            lbl_error.Content += "PostNavigation -";

        }

        private void WvSpeedTest_PermissionRequested(object sender, WebViewControlPermissionRequestedEventArgs e)
        {
            lbl_error.Content += "Permission Requested ";
        }

        private void ErrorState(string message)
        {
            // Closes and hides the WebView and shows the label, appending the code to whatever
            // text the label already has.
            wvSpeedTest.Close();
            wvSpeedTest.Visibility = Visibility.Hidden;
            lbl_error.Content = lbl_error.Content + " Error occured - Error " + message;
            lbl_error.Visibility = Visibility.Visible;
        }

        public static bool CheckIfCompatible(bool showMessageBox, string urlToRedirect)
        {
            // Checks the owner SID of the current process token, not the group membership.
            if ((WindowsIdentity.GetCurrent().Owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
            {
                if (showMessageBox)
                {
                    if (MessageBox.Show(Strings.SpeedtestCustomDB.AdminWarningText, Strings.SpeedtestCustomDB.Warning, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        System.Diagnostics.Process.Start(urlToRedirect);
                    }
                }
                // Returns false whatever the user answers; on Yes the given URL is also opened
                // with the shell.
                return false;
            }
            return true;
        }
    }
}
