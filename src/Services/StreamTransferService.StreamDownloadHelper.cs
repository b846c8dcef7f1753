/*
 * Message contracts for a streamed download: the request is headers only, and the response puts
 * its status in headers beside a stream body.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Web.Configuration;
using PrilaRo.Common.Utilities;

namespace PrilaRo.Mes.DBMServer.Services
{
    [MessageContract]
    public class StreamDownloadRequest
    {
        [MessageHeader(MustUnderstand = true)]
        public string FileName;

        [MessageHeader(MustUnderstand = true)]
        public string FileType;
    }

    [MessageContract]
    public class StreamDownloadResponse : IDisposable
    {
        /// <summary>
        /// Status and error sit in headers because a streamed body may carry nothing but the
        /// stream.
        /// </summary>
        [MessageHeader]
        public bool AResult { get; set; }

        [MessageHeader]
        public string ErrorMessage { get; set; }
        
        [MessageBodyMember(Order = 1)]
        public Stream Stream;

        public void Dispose()
        {
            if (Stream != null)
            {
                Stream.Close();
                Stream = null;
            }
        }
    }
}
