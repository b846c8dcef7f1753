/*
 * Checks the database backup end to end: an ASMX call makes a dump and reports it as a JSON
 * string, and the dump is then fetched over a streamed WCF channel and compared byte for byte with
 * the file in src/App_Data/Backup. A second test makes the dump fail by placing folders where the
 * next seconds' dump files would go. A third checks that downloads are refused for the wrong type,
 * a missing file and a path outside the backup folder. Backup is internal because LogTests calls
 * it to make the service write log lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.Threading;
using Newtonsoft.Json.Linq;
using PrilaRo.Mes.DBMServer.Services;
using Xunit;

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// The database backup of DBManageWebService, and its download through StreamTransferService.
    /// </summary>
    public class BackupTests
    {
        /// <summary>
        /// The "d" value is itself a JSON string, so it is parsed a second time into the report
        /// object.
        /// </summary>
        internal static JObject Backup()
        {
            HttpResponseMessage response;
            JToken result = Backend.PostJson("DBManageWebService.asmx/BackupCurrentDatabase", new { }, out response);
            return JObject.Parse((string)result);
        }

        private static StreamDownloadResponse Download(string fileName, string fileType)
        {
            // The maximum message size is raised from the default so that large dumps can be
            // received.
            var binding = new BasicHttpBinding { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = int.MaxValue };
            var factory = new ChannelFactory<IStreamTransferService>(binding, Backend.Services + "StreamTransferService.svc");
            return factory.CreateChannel().DownloadStreamObject(new StreamDownloadRequest { FileName = fileName, FileType = fileType });
        }

        [Fact]
        public void BackupIsExportedAndDownloaded()
        {
            JObject backup = Backup();
            string fileName = (string)backup["FILE_NAME"];
            StreamDownloadResponse download = Download(fileName, "DBBK");
            var downloaded = new MemoryStream();
            // The stream is copied out before the assertions, so an assertion failure cannot leave
            // it half read.
            download.Stream.CopyTo(downloaded);

            Assert.True((bool)backup["STATUS"], (string)backup["ERROR_MSG"]);
            // The 14 digits are the yyyyMMddHHmmss timestamp, the same form
            // FailedExportIsReportedAsFailed uses to predict names.
            Assert.Matches(@"^PRODDB_DP\d{14}\.dmp$", fileName);
            // EXP_LOG must match the all_exp.log file written into the backup folder.
            Assert.Equal(File.ReadAllText(Path.Combine(Backend.Root, "src/App_Data/Backup/all_exp.log")), (string)backup["EXP_LOG"]);
            Assert.True(download.AResult, download.ErrorMessage);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Backend.Root, "src/App_Data/Backup", fileName)), downloaded.ToArray());
            // After a backup, BatchTemp must be left empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(Backend.Root, "src/BatchTemp")));
        }

        [Fact]
        public void FailedExportIsReportedAsFailed()
        {
            // Folders in the place of the next seconds' dump files make the export fail.
            DateTime next = DateTime.Now.AddSeconds(1);
            // This makes ten names, one for each second starting one second from now. For example,
            // at 10:00:00.300 the names run from …100001.dmp to …100010.dmp.
            string[] dumpFiles = Enumerable.Range(0, 10).Select(s => Path.Combine(Backend.Root, "src/App_Data/Backup", "PRODDB_DP" + next.AddSeconds(s).ToString("yyyyMMddHHmmss") + ".dmp")).ToArray();
            JObject backup;
            try
            {
                foreach (string dumpFile in dumpFiles)
                {
                    Directory.CreateDirectory(dumpFile);
                }
                // This sleeps to the start of the next second: with a millisecond of 300 it waits
                // 700 ms. The backup then starts inside the blocked ten-second range.
                Thread.Sleep(1000 - next.Millisecond);
                backup = Backup();
            }
            finally
            {
                // The folders are removed even when the backup throws. They are empty, so a
                // non-recursive delete is enough.
                foreach (string dumpFile in dumpFiles)
                {
                    Directory.Delete(dumpFile);
                }
            }

            Assert.False((bool)backup["STATUS"]);
            // The message carries the export's exit code of 1.
            Assert.Contains("退出代码：1", (string)backup["ERROR_MSG"]);
            // A failed export reports no file name.
            Assert.Null((string)backup["FILE_NAME"]);
        }

        [Fact]
        public void DownloadRefusesOtherTypesAndFiles()
        {
            // A real dump is made first, so the type check below is tested against a file that
            // exists.
            string fileName = (string)Backup()["FILE_NAME"];

            // The type is compared case-sensitively, so the lowercase "dbbk" is refused.
            StreamDownloadResponse otherType = Download(fileName, "dbbk");
            // An all-zero timestamp that no backup produces, so the file is missing.
            StreamDownloadResponse missingFile = Download("PRODDB_DP00000000000000.dmp", "DBBK");
            // A relative path that climbs out of the backup folder must be refused even though the
            // file exists.
            StreamDownloadResponse outsideFolder = Download("../../Web.config", "DBBK");

            Assert.False(otherType.AResult);
            Assert.Contains("fileInfo.FileType", otherType.ErrorMessage);
            Assert.False(missingFile.AResult);
            Assert.Contains("服务端下载目标文件缺失", missingFile.ErrorMessage);
            Assert.False(outsideFolder.AResult);
            Assert.Contains("服务端下载目标文件不在备份文件夹内", outsideFolder.ErrorMessage);
        }
    }
}
