/*
 * Checks that logger levels are read from the level properties file, that modifyLogLevel writes a
 * change back to that file and throws for an unknown logger, and that Fax is set back to Debug at
 * the end.
 */
using System;
using System.IO;
using KSLogger;
using Xunit;

namespace Backend.Tests
{
    public class KSLoggerTests
    {
        [Fact]
        public void LevelFile_SetsLoggerLevels_AndChangesAreWrittenBack()
        {
            var factory = KSLoggerFactory.getInstance();

            Assert.Equal("DEBUG", factory.getKSLogger("Fax").GetLogLevel());
            Assert.Equal("ERROR", factory.getKSLogger("Email").GetLogLevel());

            factory.modifyLogLevel("Fax", "Warn");
            // Where KSLogLevelHandler keeps the file.
            string file = AppDomain.CurrentDomain.BaseDirectory + "serviceLogLevel.properties";
            Assert.Contains("Fax=Warn", File.ReadAllLines(file));
            Assert.Throws<ArgumentOutOfRangeException>(() => factory.modifyLogLevel("NoSuchLogger", "Debug"));
            factory.modifyLogLevel("Fax", "Debug");
        }
    }
}
