/*
 * Checks that a backup call writes log4net lines from both the web service and its utility class
 * into src/Logs/DBMServer.log, reading only what was added during the call.
 */
using System.IO;
using Xunit;

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// log4net, configured at the application's start, writes the services' lines to the
    /// log file of Web.config.
    /// </summary>
    public class LogTests
    {
        [Fact]
        public void ServicesWriteToTheLogFile()
        {
            string logFile = Path.Combine(Backend.Root, "src/Logs/DBMServer.log");
            // Only the bytes written after this point are read; a missing file counts as length 0.
            long before = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;

            BackupTests.Backup();

            string added;
            // FileShare.ReadWrite lets the file open while the server still has it open for
            // writing.
            using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(before, SeekOrigin.Begin);
                added = new StreamReader(stream).ReadToEnd();
            }
            Assert.Contains("INFO  PrilaRo.Mes.DBMServer.Services.DBManageWebService - [DBManage]", added);
            Assert.Contains("INFO  PrilaRo.Mes.DBMServer.Services.DBManage.DBManageUtils - [DBManage]", added);
        }
    }
}
