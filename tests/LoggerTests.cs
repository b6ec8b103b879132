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
            string file = (string)typeof(Logger).GetField("Logfile", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger);
            string[] lines = File.ReadAllLines(file);
            Assert.EndsWith("] ERR " + message, lines[lines.Length - 2]);
            Assert.EndsWith("] INF " + message, lines[lines.Length - 1]);
        }
    }
}
