/*
 * Tests the service's Global and Service1 by reading what each action appends to the shared log
 * file. LogWrittenBy records the file's length, runs the action, flushes NLog, and returns only
 * the text written past that offset, so entries from earlier runs do not count. Tests run one at a
 * time because they reconfigure the single logging setup.
 */
using System;
using System.IO;
using System.Reflection;
using BranoVik;
using Xunit;

// Both copies of Global set up NLog's one configuration, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class BranoVikTests
    {
        /// <summary>
        /// What the action writes to the log, which outlives the test run.
        /// </summary>
        private static string LogWrittenBy(Action action)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "BranoVik.log");
            // A missing file counts as length 0, so everything written by the action is returned.
            long start = File.Exists(path) ? new FileInfo(path).Length : 0;
            action();
            // Without the flush, buffered entries might not yet be in the file when it is read.
            NLog.LogManager.Flush();
            // FileShare.ReadWrite lets the file open while NLog still holds it for writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                // Math.Min keeps the seek inside the file should it now be shorter than the
                // recorded start.
                stream.Seek(Math.Min(start, stream.Length), SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void InitData_PutsHelperBesideServiceAndLogs()
        {
            string log = LogWrittenBy(Global.InitData);

            string folder = Path.GetDirectoryName(typeof(Global).Assembly.Location);
            Assert.StartsWith(folder, Global.VelveNixPath);
            Assert.EndsWith(Global.VelveNixFileName, Global.VelveNixPath);
            Assert.Contains("App Path is " + Global.VelveNixPath, log);
        }

        [Fact]
        public void SetupNLog_WithoutDebugDropsInfoAndKeepsWarn()
        {
            // With false, Info entries are filtered out and Warn entries are still written, which
            // the asserts check.
            Global.SetupNLog(false);
            string info = "info " + Guid.NewGuid();
            string warn = "warn " + Guid.NewGuid();

            string log = LogWrittenBy(() =>
            {
                Global.Logger.Info(info);
                Global.Logger.Warn(warn);
            });
            Assert.DoesNotContain(info, log);
            Assert.Contains(warn, log);
        }

        [Fact]
        public void Service_StartLogsTheFailedSessionLaunchAndStops()
        {
            // Debug logging is turned on so that OnStart's Info entries reach the file.
            Global.SetupNLog(true);
            Service1 service = new Service1();
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;

            // The Windows session call that starts the helper does not exist here: OnStart logs it.
            string log = LogWrittenBy(() =>
            {
                // OnStart and OnStop are protected, so they are invoked by reflection; OnStart
                // gets an empty argument array.
                typeof(Service1).GetMethod("OnStart", flags).Invoke(service, new object[] { new string[0] });
                typeof(Service1).GetMethod("OnStop", flags).Invoke(service, null);
            });

            // The logged failure names the Windows call that could not be made.
            Assert.Contains("WTSGetActiveConsoleSessionId", log);
            Assert.Contains("Will Stop service", log);
        }
    }
}
