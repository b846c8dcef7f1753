/*
 * Message contracts for a streamed upload and its reply, plus the file-type code "DBBK" that the
 * download service also switches on.
 */
using System;
using System.IO;
using System.ServiceModel;
using PrilaRo.Common.Utilities;

namespace PrilaRo.Mes.DBMServer.Services.StreamTransfer
{
    public static class StreamTransferDomUtils
    {
        public class StreamFileType
        {
            public const string DBBackupFile = "DBBK";//数据库备份文件
        }
    }

    #region Request Response for StreamUpload

    [MessageContract]
    public class StreamUploadRequest : IDisposable
    {
        /// <summary>
        /// WCF lets a streamed body hold only the stream, so the name and type travel as headers
        /// that the receiver must understand.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string FileName;

        [MessageHeader(MustUnderstand = true)]
        public string FileType;

        [MessageBodyMember(Order = 1)]
        public Stream Stream;

        /// <summary>
        /// Closing and then nulling the stream makes a second Dispose a no-op.
        /// </summary>
        public void Dispose()
        {
            if (Stream != null)
            {
                Stream.Close();
                Stream = null;
            }
        }
    }

    [MessageContract]
    public class StreamUploadResponse
    {
        [MessageBodyMember(Order = 1)]
        public bool Result { get; set; }

        [MessageBodyMember(Order = 2)]
        public string ErrorMessage { get; set; }
    }

    #endregion
}
