/*
 * Serves database backup files as WCF streams, with a new service instance per call, so no state
 * is shared across requests. DownloadStreamObject checks the request, switches on its type code
 * and opens the file through ReadDBBackupFileStream. It turns any exception into a failure
 * response instead of a fault. SaveFileStream copies a stream to a file in chunks.
 */
using System;
using System.IO;
using System.Web.Configuration;
using PrilaRo.Common.Utilities;

namespace PrilaRo.Mes.DBMServer.Services
{
    [System.ServiceModel.ServiceBehavior(
        InstanceContextMode = System.ServiceModel.InstanceContextMode.PerCall,
        ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple,
        UseSynchronizationContext = false)]
    [System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = System.ServiceModel.Activation.AspNetCompatibilityRequirementsMode.Allowed)]
    public class StreamTransferService : IStreamTransferService
    {
        #region IStreamTransferService Members

        public StreamDownloadResponse DownloadStreamObject(StreamDownloadRequest fileInfo)
        {
            // Any exception thrown inside, including the out-of-range type below, is caught and
            // returned with AResult false and its message in ErrorMessage.
            try
            {
                //参数检查
                ArgumentCheck.IsNotNull(fileInfo, "fileInfo");
                ArgumentCheck.IsNotNull(fileInfo.FileName, "fileInfo.FileName");
                ArgumentCheck.IsNotNull(fileInfo.FileType, "fileInfo.FileType");

                //根据文件类型下载不同类型的文件
                switch (fileInfo.FileType)
                {
                    // This is an ordinal, case-sensitive match: only "DBBK" is served, and "dbbk"
                    // falls to default.
                    case Services.StreamTransfer.StreamTransferDomUtils.StreamFileType.DBBackupFile:
                        return new StreamDownloadResponse() { AResult = true, Stream = ReadDBBackupFileStream(fileInfo) };

                    default:
                        throw new ArgumentOutOfRangeException("fileInfo.FileType");
                }
            }
            catch (Exception ex)
            {
                return new StreamDownloadResponse()
                    {
                        AResult = false,
                        ErrorMessage = string.Format("服务端文件下载异常，异常原因：{0}", ex.Message),
                        // Mono's WCF drops a reply whose stream body is null: a failure carries an empty one.
                        Stream = Stream.Null
                    };
            }
        }

        #endregion
       
        private Stream ReadDBBackupFileStream(StreamDownloadRequest fileInfo)
        {
            // A missing or empty setting and a folder that does not exist both give
            // FileNotFoundException.
            string backupFolder = WebConfigurationManager.AppSettings["OracleBackupFolder"];
            if (string.IsNullOrEmpty(backupFolder) || !Directory.Exists(backupFolder))
            {
                throw new FileNotFoundException("服务端下载目标文件夹缺失.", backupFolder);
            }
            string baseFullPath = Path.GetFullPath(backupFolder);
            // The trailing separator keeps the prefix test exact: base D:\bk\ rejects
            // D:\bk2\x.dmp, which would pass against D:\bk.
            if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseFullPath += Path.DirectorySeparatorChar;
            }
            // Path.Combine returns a rooted FileName unchanged and GetFullPath resolves ..
            // segments, so with base D:\bk\ the name ..\x.dmp becomes D:\x.dmp and fails the check
            // below.
            string filePath = Path.GetFullPath(Path.Combine(baseFullPath, fileInfo.FileName));
            if (!filePath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("服务端下载目标文件不在备份文件夹内.");
            }
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("服务端下载目标文件缺失.", filePath);
            }
            // The file is opened for reading only and handed to the response, and nothing here
            // closes it.
            return new FileStream(filePath, FileMode.Open, FileAccess.Read);
        }

        private void SaveFileStream(string filePath, Stream fileStream)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }
            // The parent folder is created if it is missing and any existing file is deleted, so
            // the write starts from an empty file.
            string directoryName = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            const int bufferSize = 2048;
            var buffer = new Byte[bufferSize];
            using (var targetStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                // Copies in 2048-byte chunks until Read returns 0: a 5000-byte source takes reads
                // of 2048, 2048, 904, then 0. The source stream is not closed here.
                int readCount = fileStream.Read(buffer, 0, bufferSize);
                while (readCount > 0)
                {
                    targetStream.Write(buffer, 0, readCount);
                    readCount = fileStream.Read(buffer, 0, bufferSize);
                }
                targetStream.Close();
            }
        }
    }
}
