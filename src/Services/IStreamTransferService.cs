/*
 * WCF contract with one operation: a download request goes in and a response carrying a file
 * stream comes out.
 */
using System.ServiceModel;

namespace PrilaRo.Mes.DBMServer.Services
{
    [ServiceContract(Namespace = "http://www.vendor.example/MES")]
    public interface IStreamTransferService
    {
        #region Download

        [OperationContract]
        StreamDownloadResponse DownloadStreamObject(StreamDownloadRequest fileInfo);

        #endregion
    }
}
