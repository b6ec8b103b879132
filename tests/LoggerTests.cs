/*
 * Checks that Logger writes each message as a line ending with "] " and its level tag, ERR or INF,
 * in the order written. It then makes one write fail on a locked file and checks that another
 * thread can still log within five seconds.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace quarovo.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogWritesALineWithItsLevelPrefix()
        {
            var logger = Logger.GetInstance();
            string message = "logger test " + Guid.NewGuid();
            logger.Err(message + "\n");
            logger.Info(message + "\n");
            // Logfile is a private instance field, so its path is read by reflection.
            string file = (string)typeof(Logger).GetField("Logfile", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger);
            string[] lines = File.ReadAllLines(file);
            Assert.EndsWith("] ERR " + message, lines[lines.Length - 2]);
            Assert.EndsWith("] INF " + message, lines[lines.Length - 1]);

            // A write that fails, here on a file another holder has locked, leaves logging open to other threads.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Throws<IOException>(() => logger.Err(message + "\n"));
            // The second write runs on a background thread, so a logger left blocked by the failed
            // write shows up as a Join timeout rather than hanging the test run.
            var other = new System.Threading.Thread(() => logger.Info(message + "\n")) { IsBackground = true };
            other.Start();
            Assert.True(other.Join(5000));
        }
    }
}
