/*
 * Runs a browser-based speed test from the console, but only within a set number of days after a
 * first-run date kept in the registry. Main checks that window through inTestingWindow, then
 * RunSpeedtest shows a StandaloneSpeedtest dialog on a new STA thread. The dialog's GotResults
 * event fills the shared result fields and flag, which that thread polls before printing one
 * "Result:… Up:… Down:…" line. The result code is 0 on success, -1 on failure and 1 outside the
 * window.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Threading;
using SpeedtestCustom;

namespace SpeedtestConsole
{
    internal class Program
    {
        /// <summary>
        /// -1 means no value was reported; these fields are printed unchanged if GotResults never
        /// fires.
        /// </summary>
        private long _bwdown = -1;
        private long _bwup = -1;
        private long _linkspeed = -1;
        private bool _gotResults;
        private int _numOfSleeps;
        private string _url = "http://speedtest.example";
        private string _regKeyPath = "SOFTWARE\\ExampleVendor\\SpeedtestCustomCFG";
        private string _regKey = "DateFirstRun";
        /// <summary>
        /// Number of days after the stored first-run date during which tests may run.
        /// </summary>
        private int _daysToRun = 60;

        private static Program singleton = new Program();

        [STAThread]
        private static void Main(string[] args)
        {
            if (singleton.inTestingWindow())
            {
                singleton.RunSpeedtest(true);
            }
            else
            {
                Console.WriteLine("Result:1 Up:0 Down:0 Error: Outside of testing window");
            }
        }

        private void RunSpeedtest(bool bshow)
        {
            if (STWebView.CheckIfCompatible(false, _url))
            {
                // The work runs on its own thread because the dialog needs a single-threaded
                // apartment, which Main's thread is not given here.
                var thread = new Thread(() =>
                {
                    try
                    {
                        var standaloneSpeedtest = new StandaloneSpeedtest(_url, bshow, true, 0d, 0d);
                        standaloneSpeedtest.GotResults += Window_GotResults;
                        standaloneSpeedtest.ShowDialog();
                        // Waits at most 60 polls of 5 seconds each, so about 5 minutes, and prints
                        // the counter after each poll.
                        while (_gotResults == false && _numOfSleeps < 60)
                        {
                            Console.Write(@" " + _numOfSleeps);
                            Thread.Sleep(5000);
                            _numOfSleeps++;
                        }
                        // If no results arrived in that time, the dialog is closed and the line
                        // below reports -1 with the -1 defaults.
                        if (_gotResults == false)
                        {
                            standaloneSpeedtest.Close();
                        }
                        Console.WriteLine("Result:" + (_gotResults ? "0" : "-1") +
                                          " Up:" + _bwup + " Down:" + _bwdown);
                    }
                    catch (System.Exception e)
                    {
                        Console.WriteLine(@"Exception in interop - " + e.ToString());
                    }
                });
                // The apartment state must be set before Start, or SetApartmentState throws.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                
            }
            else
            {
                Console.WriteLine("Result:-1 Up:-1 Down:-1 Error: Running as Admin");
            }
        }



        /// <summary>
        /// Handles GotResults: it stores all three values before it sets the flag, and the polling
        /// loop reads only the flag.
        /// </summary>
        private void Window_GotResults(object sender, long bwdown, long bwup, long lsdown)
        {
            _bwdown = bwdown;
            _bwup = bwup;
            _linkspeed = lsdown;
            _gotResults = true;
        }

        private bool inTestingWindow()
        {
            var regValue = "";
            var result = false;
            var currCulture = CultureInfo.InvariantCulture;

            var regKey = Registry.LocalMachine.OpenSubKey(_regKeyPath);
            if (regKey == null)
                regKey = Registry.LocalMachine.CreateSubKey(_regKeyPath);
            if (regKey != null)
            {
                regValue = (string)regKey.GetValue(_regKey, "");

                // An empty or missing value means this is the first run, so today's date is stored
                // and the test is allowed.
                if (string.IsNullOrEmpty(regValue))
                {
                    // The date is written with the invariant short pattern "d", which is the same
                    // pattern ParseExact reads back below.
                    regKey.SetValue(_regKey, DateTime.Now.ToString("d", currCulture));
                    result = true;
                }
                else
                {
                    try
                    {
                        // For example, with _daysToRun at 60, a first run stored 59 days ago still
                        // passes, and one stored 61 days ago fails.
                        var dateFirstRun = DateTime.ParseExact(regValue, "d", currCulture);
                        result = DateTime.Now < dateFirstRun.AddDays(_daysToRun);
                    }
                    catch (Exception)
                    {
                        // A stored value that does not parse with the same pattern counts as
                        // outside the window.
                        result = false;
                    }
                    regKey.Close();
                }
            }
            else 
            {
                return false;
            }   
            return result;
        }
    }
}
