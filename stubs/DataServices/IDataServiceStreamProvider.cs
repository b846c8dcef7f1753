// Stand-in for WCF Data Services' stream provider interface (System.Data.Services.Providers).
using System.IO;

namespace System.Data.Services.Providers
{
    /// <summary>
    /// Unlike the library's interface, this one has no GetReadStreamUri or GetStreamETag.
    /// </summary>
    public interface IDataServiceStreamProvider
    {
        int StreamBufferSize { get; }

        void DeleteStream(object entity, DataServiceOperationContext operationContext);

        Stream GetReadStream(object entity, string etag, bool? checkETagForEquality, DataServiceOperationContext operationContext);

        string GetStreamContentType(object entity, DataServiceOperationContext operationContext);

        Stream GetWriteStream(object entity, string etag, bool? checkETagForEquality, DataServiceOperationContext operationContext);

        string ResolveType(string entitySetName, DataServiceOperationContext operationContext);
    }
}
