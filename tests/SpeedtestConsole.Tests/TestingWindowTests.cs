/*
 * Tests SpeedtestConsole.Program's 60-day limit through reflection, with no access beyond what
 * that class exposes. The static fields read its private singleton, then its registry path and
 * value name, and the helpers call its private inTestingWindow and Main. Each test seeds
 * DateFirstRun under HKLM, so the tests need write access there. The constructor's snapshot and
 * Dispose bracket every test because xUnit builds a new instance for each one.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace SpeedtestConsole.Tests
{
    /// <summary>
    /// The 60-day testing window, kept as DateFirstRun under HKLM. Each test puts the key back as it found it.
    /// </summary>
    public class TestingWindowTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static readonly Type ProgramType = Type.GetType("SpeedtestConsole.Program, SpeedtestConsole", true);
        /// <summary>
        /// GetValue(null) works only because singleton is static; the next two fields are instance
        /// fields read from that object.
        /// </summary>
        private static readonly object Singleton = ProgramType.GetField("singleton", Private).GetValue(null);
        private static readonly string KeyPath = (string)ProgramType.GetField("_regKeyPath", Private).GetValue(Singleton);
        private static readonly string ValueName = (string)ProgramType.GetField("_regKey", Private).GetValue(Singleton);

        private readonly bool _keyExisted;
        private readonly object _savedValue;

        public TestingWindowTests()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                _keyExisted = key != null;
                _savedValue = key?.GetValue(ValueName);
            }
        }

        public void Dispose()
        {
            if (!_keyExisted)
            {
                // The key was absent before the test, so the whole key goes; false keeps this from
                // throwing if the test never created it.
                Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);
                return;
            }
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                // The key existed without the value, so only the value the test wrote is removed.
                if (_savedValue == null)
                    key.DeleteValue(ValueName, false);
                else
                    key.SetValue(ValueName, _savedValue);
            }
        }

        private static void StoreFirstRun(string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue(ValueName, value);
            }
        }

        private static bool InTestingWindow()
        {
            return (bool)ProgramType.GetMethod("inTestingWindow", Private).Invoke(Singleton, null);
        }

        private static string DaysAgo(int days)
        {
            // The "d" format of the invariant culture gives month/day/year, e.g. 03/05/2024, and
            // FirstRun expects Program to store today in exactly this form.
            return DateTime.Now.AddDays(-days).ToString("d", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Main_RefusesOnceSixtyDaysHavePassed()
        {
            // 59 days ago lies inside the window and 61 days ago outside it.
            StoreFirstRun(DaysAgo(59));
            Assert.True(InTestingWindow());

            StoreFirstRun(DaysAgo(61));
            var output = new StringWriter();
            var console = Console.Out;
            // Main reports through Console, so its output is captured here, and finally restores
            // the real writer even if Invoke throws.
            Console.SetOut(output);
            try
            {
                ProgramType.GetMethod("Main", Private).Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("Result:1 Up:0 Down:0 Error: Outside of testing window" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void FirstRun_IsAllowedAndRecordsToday()
        {
            // With no key, inTestingWindow sees a first run and is expected to create the key
            // holding today's date.
            Registry.LocalMachine.DeleteSubKeyTree(KeyPath, false);

            Assert.True(InTestingWindow());
            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                Assert.Equal(DaysAgo(0), key.GetValue(ValueName));
            }
        }

        [Fact]
        public void StoredValueThatDoesNotParse_IsRefused()
        {
            StoreFirstRun("not a date");

            // An unreadable date is refused rather than treated as a first run.
            Assert.False(InTestingWindow());
        }
    }
}
