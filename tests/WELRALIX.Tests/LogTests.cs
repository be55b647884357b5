/*
 * Checks Log against a unique temporary root in each test, so files from other runs do not mix in.
 * The tests cover the folder each LogType writes to, file naming with an optional prefix, the
 * order in which an exception chain is written, and that concurrent writes lose no entries.
 * Expected paths are built from the current month and day, as the logger is expected to build
 * them.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WELRALIX.Tests
{
    public class LogTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own GUID root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "welralix-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        readonly string month = DateTime.Now.ToString("yyyyMM") + "\\";
        readonly string day = DateTime.Now.ToString("yyyy-MM-dd");

        [Fact]
        public void WriteLog_EachTypeInItsFolder_AndNamedFile()
        {
            var log = Log.GetIns(root);
            log.WriteLog("sys", Log.LogType.System);
            log.WriteLog("err", Log.LogType.Error);
            log.WriteLog("comm", Log.LogType.CommLog);
            // The third argument is expected to prefix the file name, giving Dev_ followed by the
            // day.
            log.WriteLog("dev", Log.LogType.CommLog, "Dev");

            // Exact equality shows that WriteLog adds nothing around the text it writes.
            Assert.Equal("sys", File.ReadAllText(root + "Log\\System\\" + month + day + ".log"));
            Assert.Equal("err", File.ReadAllText(root + "Log\\Error\\" + month + day + ".log"));
            Assert.Equal("comm", File.ReadAllText(root + "Readme\\CommLog\\" + month + day + ".log"));
            Assert.Equal("dev", File.ReadAllText(root + "Readme\\CommLog\\" + month + "Dev_" + day + ".log"));
        }

        [Fact]
        public void WriteErrorLog_WritesInnerThenOuterException()
        {
            try
            {
                try { throw new IOException("inner cause"); }
                catch (Exception inner) { throw new InvalidOperationException("outer wrap", inner); }
            }
            catch (Exception ex)
            {
                Log.GetIns(root).WriteErrorLog(ex, Log.LogType.Error);
            }

            string text = File.ReadAllText(root + "Log\\Error\\" + month + day + ".log");
            Assert.Contains("Error Msg：inner cause", text);
            // The inner exception's text must appear before the outer one's.
            Assert.True(text.IndexOf("inner cause") < text.IndexOf("outer wrap"));
        }

        [Fact]
        public void WriteReadmeLog_FromManyThreads_KeepsEveryEntry()
        {
            var log = Log.GetIns(root);
            var threads = Enumerable.Range(0, 8).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 50; i++)
                    log.WriteReadmeLog(new ArrayList { "entry " + t + "-" + i }, Log.LogType.CommLog);
            })).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());

            var lines = File.ReadAllLines(root + "Readme\\CommLog\\" + month + day + ".log");
            // 8 threads times 50 entries gives 400 lines containing " entry ". Any fewer means a
            // write was lost.
            Assert.Equal(400, lines.Count(l => l.Contains(" entry ")));
        }
    }
}
