using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Core.Objects;
using System.Data.Services;
using System.Data.Services.Providers;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using PrilaRo.Mes.DataModel;

namespace PrilaRo.Mes.DBMServer.Services
{
    /// <summary>
    /// Provider class for providing data store of Image and Video files.
    /// </summary>
    internal class DataServiceStreamProvider : IDataServiceStreamProvider, IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataServiceStreamProvider"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        public DataServiceStreamProvider(PPEntities context)
        {
            // The raw ObjectContext is kept because Dispose reads entity state from its
            // ObjectStateManager.
            m_context = context;
            m_objectContext = ((IObjectContextAdapter)m_context).ObjectContext;

            // An empty or missing setting falls back to "~/Desktop/Files". A value starting with
            // "~/" is mapped as app-relative. Any other value goes to CheckRootFolder unchanged.
            m_rootFolder = WebConfigurationManager.AppSettings["DataServiceStreamRootFolder"];
            if (string.IsNullOrEmpty(m_rootFolder))
            {
                m_rootFolder = HostingEnvironment.MapPath("~/Desktop/Files");
            }
            else if (m_rootFolder.StartsWith("~/"))
            {
                m_rootFolder = HostingEnvironment.MapPath(m_rootFolder);
            }

            CheckRootFolder();

            // The GUID makes the temp file unique per provider instance, so concurrent uploads
            // never share one.
            m_tempFilePath = Path.Combine(Path.GetTempPath(), string.Format("FILE_{0}.TMP", Guid.NewGuid()));
        }

        #region IDisposable Members

        /// <summary>
        /// Performs any pending close or flush operations on the system resources.
        /// </summary>
        public void Dispose()
        {
            // Only a POST sets m_cachedEntity. Its bytes were written to the temp file and are
            // moved to the final path here, once the outcome of the save is known.
            if (m_cachedEntity != null)
            {
                string filePath = GetEntityFilePath(m_cachedEntity);

                ObjectStateEntry objectStateEntry = m_objectContext.ObjectStateManager.GetObjectStateEntry(m_cachedEntity);

                // Only an Unchanged entry counts as persisted. Any other state means the save did
                // not go through, so the entity is removed from the context, the temp file is
                // dropped and a 500 is raised.
                if (objectStateEntry.State == EntityState.Unchanged)
                {
                    File.Copy(m_tempFilePath, filePath, true);

                    File.Delete(m_tempFilePath);
                }
                else
                {
                    try
                    {
                        // Errors from removing the entity are ignored so the temp file is still
                        // deleted and the intended 500 is still raised.
                        m_objectContext.DeleteObject(m_cachedEntity);
                    }
                    catch
                    {
                    }

                    File.Delete(m_tempFilePath);

                    throw CreateException(500, "The file '{0}' could not be saved.", filePath);
                }
            }
        }

        #endregion IDisposable Members

        #region IDataServiceStreamProvider Members

        /// <summary>
        /// Deletes the stream.
        /// </summary>
        /// <param name="entity">An entity of type <see cref="IEntityHasStream"/> containing the stream.</param>
        /// <param name="operationContext">The context for the service operation in process.</param>
        public void DeleteStream(object entity, DataServiceOperationContext operationContext)
        {
            IEntityHasStream entityObject = entity as IEntityHasStream;
            if (entityObject == null)
            {
                throw CreateException(500, "Entity type '{0}' does not implement IEntityHasStream interface.", entity.GetType().FullName);
            }

            string filePath = GetEntityFilePath(entityObject);

            try
            {
                // A missing file counts as already deleted, not as an error.
                if (!File.Exists(filePath))
                {
                    return;
                }

                File.Delete(filePath);
            }
            catch (IOException ex)
            {
                throw new DataServiceException(string.Format("Delete stream file '{0}' failed.", filePath), ex);
            }
        }

        /// <summary>
        /// Gets an object for reading the entity stream.
        /// </summary>
        /// <param name="entity">An entity of type <see cref="IEntityHasStream"/> containing the stream.</param>
        /// <param name="checkETagForEquality">Contains a value of true if the ETag must be checked or false otherwise.</param>
        /// <param name="operationContext">The context for the service operation in process.</param>
        /// <returns>A readable <see cref="Stream"/>.</returns>
        public Stream GetReadStream(object entity, string etag, bool? checkETagForEquality, DataServiceOperationContext operationContext)
        {
            // ETags are not supported, so any request that asks for an ETag check gets a 400.
            if (checkETagForEquality != null)
            {
                throw new DataServiceException(400, "This service does not support the ETag header for a media resource.");
            }

            IEntityHasStream entityObject = entity as IEntityHasStream;
            if (entityObject == null)
            {
                throw CreateException(500, "Entity type '{0}' does not implement IEntityHasStream interface.", entity.GetType().FullName);
            }

            string filePath = GetEntityFilePath(entityObject);
            if (!File.Exists(filePath))
            {
                throw CreateException(500, "The file '{0}' could not be found.", filePath);
            }

            // FileShare.ReadWrite lets the file be read while another request has it open for
            // writing.
            return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// Gets the URI which points to the stream.
        /// </summary>
        /// <param name="entity">An entity of type <see cref="IEntityHasStream"/> containing the stream.</param>
        /// <param name="operationContext">The context for the service operation in process.</param>
        /// <returns>A <see cref="Uri"/> representing the media resource stream or <c>null</c> if stream provider is unable to provide a URI for the stream.</returns>
        public Uri GetReadStreamUri(object entity, DataServiceOperationContext operationContext)
        {
            // Returning null makes the service stream media through GetReadStream instead of
            // redirecting to a URI.
            return null;
        }

        /// <summary>
        /// Gets the content type for the stream.
        /// </summary>
        /// <param name="entity">An entity of type <see cref="IEntityHasStream"/> containing the stream.</param>
        /// <param name="operationContext">The context for the service operation in process.</param>
        /// <returns>Content type for the stream.</returns>
        public string GetStreamContentType(object entity, DataServiceOperationContext operationContext)
        {
            IEntityHasStream entityObject = entity as IEntityHasStream;
            if (entityObject == null)
            {
                throw CreateException(500, "Entity type '{0}' does not implement IEntityHasStream interface.", entity.GetType().FullName);
            }

            // The content type comes only from the extension of PATH; the file itself is never
            // inspected.
            return GetContentTypeFromFileName(entityObject.PATH);
        }

        /// <summary>
        /// Gets the ETag value for the media resource.
        /// </summary>
        /// <param name="entity">An entity of type <see cref="IEntityHasStream"/> containing the stream.</param>
        /// <param name="operationContext">The context for the service operation in process.</param>
        /// <returns>ETag value for the media resource.</returns>
        public string GetStreamETag(object entity, DataServiceOperationContext operationContext)
        {
            return null;
        }

        /// <summary>
        /// Gets an object for writing the entity stream.
        /// </summary>
        /// <param name="entity">An entity of type <see cref="IEntityHasStream"/> containing the stream.</param>
        /// <param name="checkETagForEquality">Contains a value of true if the ETag must be checked or false otherwise.</param>
        /// <param name="operationContext">The context for the service operation in process.</param>
        /// <returns>A writable <see cref="Stream"/>.</returns>
        public Stream GetWriteStream(object entity, string etag, bool? checkETagForEquality, DataServiceOperationContext operationContext)
        {
            // Same ETag rule as GetReadStream.
            if (checkETagForEquality != null)
            {
                throw new DataServiceException(400, "This provider does not support ETags associated with BLOBs");
            }

            IEntityHasStream entityObject = entity as IEntityHasStream;
            if (entityObject == null)
            {
                throw CreateException(500, "Entity type '{0}' does not implement IEntityHasStream interface.", entity.GetType().FullName);
            }

            Stream stream = null;

            if (operationContext.RequestMethod == "POST")
            {
                // A POST creates a new entity, so its key fields and PATH come from the Slug
                // header before any path can be worked out.
                HandleEntityForPostRequest(entityObject, operationContext);

                // The result is discarded. The call is made to reject an invalid PATH and create
                // the target folder before any bytes are accepted.
                GetEntityFilePath(entityObject);

                m_cachedEntity = entityObject;

                // POST data goes to the temp file and is copied into place in Dispose. Other
                // methods overwrite the final file directly.
                stream = new FileStream(m_tempFilePath, FileMode.OpenOrCreate);
            }
            else
            {
                string filePath = GetEntityFilePath(entityObject);

                stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            }

            return stream;
        }

        /// <summary>
        /// Handles the entity for POST request.
        /// </summary>
        /// <param name="entityObject">An entity of <see cref="IEntityHasStream"/>.</param>
        /// <param name="operationContext">The context for the service operation in process.</param>
        private void HandleEntityForPostRequest(IEntityHasStream entityObject, DataServiceOperationContext operationContext)
        {
            // The Slug header is hex-encoded UTF-8 text of colon-separated values. Values must not
            // contain ':' themselves.
            string slug = operationContext.RequestHeaders["Slug"];
            if (string.IsNullOrEmpty(slug))
            {
                throw new DataServiceException(500, "Internal Server Error: the Slug header is empty.");
            }

            byte[] slugData = Utils.FromHexString(slug);

            string slugText = Encoding.UTF8.GetString(slugData);

            // Example: with RequiredFields FILE_NO, FILE_ID, ORDER_NO and slug text
            // "7:pics/a.png:1001", the result is FILE_NO 7, PATH "pics/a.png" and ORDER_NO 1001.
            // FILE_ID is always generated and never taken from the slug.
            List<string> requiredFields = entityObject.RequiredFields.ToList();

            int requiredFieldCount = requiredFields.Count;

            string[] slugValues = slugText.Split(':');

            if (slugValues.Length < requiredFieldCount)
            {
                throw CreateException(500, "Internal Server Error: the Slug header '{0}' is invalid.", slugText);
            }

            decimal fileNumber = 0;

            string filePath = slugValues[1];

            if (!decimal.TryParse(slugValues[0], out fileNumber) || string.IsNullOrEmpty(filePath))
            {
                throw CreateException(500, "Internal Server Error: the Slug header '{0}' is invalid.", slugText);
            }

            entityObject.FILE_NO = fileNumber;

            // "N" format gives 32 hex digits with no hyphens.
            entityObject.FILE_ID = Guid.NewGuid().ToString("N");

            entityObject.PATH = filePath;

            if (requiredFieldCount > 2)
            {
                // The remaining fields are matched by position, in list order, to the slug values
                // from index 2 on.
                requiredFields.Remove("FILE_NO");
                requiredFields.Remove("FILE_ID");

                for (int i = 0; i < requiredFields.Count; i++)
                {
                    HandleEntityExtraRequiredField(entityObject, requiredFields[i], slugValues[2 + i]);
                }
            }
        }

        /// <summary>
        /// Handles the entity extra required field.
        /// </summary>
        /// <param name="entityObject">The entity object.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="fieldValue">The field value.</param>
        private void HandleEntityExtraRequiredField(IEntityHasStream entityObject, string fieldName, string fieldValue)
        {
            try
            {
                Type entityType = entityObject.GetType();

                // A missing property leaves fieldInfo null. The resulting exception is caught
                // below and reported like any conversion failure.
                PropertyInfo fieldInfo = entityType.GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);

                Type propertyType = fieldInfo.PropertyType;

                // The match is on the exact type, so nullable properties such as decimal? fall
                // through to NotSupportedException. Convert parses with the current culture.
                // byte[] values are hex strings.
                if (propertyType == typeof(decimal)) fieldInfo.SetValue(entityObject, Convert.ToDecimal(fieldValue), null);
                else if (propertyType == typeof(string)) fieldInfo.SetValue(entityObject, fieldValue, null);
                else if (propertyType == typeof(bool)) fieldInfo.SetValue(entityObject, Convert.ToBoolean(fieldValue), null);
                else if (propertyType == typeof(sbyte)) fieldInfo.SetValue(entityObject, Convert.ToSByte(fieldValue), null);
                else if (propertyType == typeof(byte)) fieldInfo.SetValue(entityObject, Convert.ToByte(fieldValue), null);
                else if (propertyType == typeof(short)) fieldInfo.SetValue(entityObject, Convert.ToInt16(fieldValue), null);
                else if (propertyType == typeof(ushort)) fieldInfo.SetValue(entityObject, Convert.ToUInt16(fieldValue), null);
                else if (propertyType == typeof(int)) fieldInfo.SetValue(entityObject, Convert.ToInt32(fieldValue), null);
                else if (propertyType == typeof(uint)) fieldInfo.SetValue(entityObject, Convert.ToUInt32(fieldValue), null);
                else if (propertyType == typeof(long)) fieldInfo.SetValue(entityObject, Convert.ToInt64(fieldValue), null);
                else if (propertyType == typeof(ulong)) fieldInfo.SetValue(entityObject, Convert.ToUInt64(fieldValue), null);
                else if (propertyType == typeof(float)) fieldInfo.SetValue(entityObject, Convert.ToSingle(fieldValue), null);
                else if (propertyType == typeof(double)) fieldInfo.SetValue(entityObject, Convert.ToDouble(fieldValue), null);
                else if (propertyType == typeof(DateTime)) fieldInfo.SetValue(entityObject, Convert.ToDateTime(fieldValue), null);
                else if (propertyType == typeof(byte[])) fieldInfo.SetValue(entityObject, Utils.FromHexString(fieldValue), null);
                else
                {
                    throw new NotSupportedException(string.Format("Field of type '{0}' not supported.", propertyType.FullName));
                }
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped with the field, entity type and raw value, for
                // diagnosis.
                throw new DataServiceException(string.Format("Handle required field '{0}' of entity type '{1}' with value '{2}' failed.", fieldName, entityObject.GetType().FullName, fieldValue), ex);
            }
        }

        /// <summary>
        /// Resolves the type of the entity.
        /// </summary>
        /// <param name="entitySetName">Name of the entity set.</param>
        /// <param name="operationContext">The context for the service operation in process.</param>
        /// <returns>The fully-qualified name of the type of the entity.</returns>
        public string ResolveType(string entitySetName, DataServiceOperationContext operationContext)
        {
            // Only entity sets whose names end in "_FILE" or "_IMAGE" map to a type: the set name
            // in the namespace of IEntityHasStream. Other sets return null.
            if (entitySetName.EndsWith("_FILE") || entitySetName.EndsWith("_IMAGE"))
            {
                return string.Concat(typeof(IEntityHasStream).Namespace, ".", entitySetName);
            }

            return null;
        }

        /// <summary>
        /// Gets the buffer size used for streaming.
        /// </summary>
        public int StreamBufferSize
        {
            get
            {
                // 64 << 10 = 65536 bytes, a 64 KiB buffer.
                return (64 << 10);
            }
        }

        /// <summary>
        /// Checks the root folder.
        /// </summary>
        private void CheckRootFolder()
        {
            m_rootFolder = Utils.GetAbsoluteDirectoryPath(m_rootFolder, true, true, true);
        }

        /// <summary>
        /// Gets the entity file path.
        /// </summary>
        /// <param name="entity">An entity of type <see cref="IEntityHasStream"/> containing the stream.</param>
        /// <returns>The entity file path.</returns>
        private string GetEntityFilePath(IEntityHasStream entity)
        {
            // Files are grouped in one folder per entity type under the root, for example
            // <root>\QC_IMAGE\<PATH>.
            string entityFolder = Path.GetFullPath(Path.Combine(m_rootFolder, GetActualEntityType(entity).Name));

            string filePath = Path.GetFullPath(Path.Combine(entityFolder, entity.PATH));

            // The trailing separator keeps a sibling folder such as "X_FILE2" from passing the
            // prefix test for "X_FILE".
            string basePath = entityFolder.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? entityFolder
                : entityFolder + Path.DirectorySeparatorChar;

            // PATH must resolve inside the entity folder. "..\Y_FILE\a.png" under X_FILE resolves
            // to <root>\Y_FILE\a.png and gets a 400, and so does an absolute PATH outside the
            // folder.
            if (!filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw CreateException(400, "The file path '{0}' is invalid.", entity.PATH);
            }

            string folder = Path.GetDirectoryName(filePath);

            // The containing folder is created on demand, so every caller of this method may
            // create directories.
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception ex)
                {
                    throw new DataServiceException(string.Format("Create stream folder '{0}' failed.", folder), ex);
                }
            }

            return filePath;
        }

        /// <summary>
        /// Gets the actual type of the entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>The actual type of the entity.</returns>
        private static Type GetActualEntityType(object entity)
        {
            if (entity == null)
            {
                return null;
            }

            Type entityType = entity.GetType();

            // Entity Framework proxy types live in this namespace. Their base type is the real
            // entity, so the folder name stays the entity's name and not the proxy's.
            if (entityType.Namespace == "System.Data.Entity.DynamicProxies")
            {
                return entityType.BaseType ?? entityType;
            }

            return entityType;
        }

        /// <summary>
        /// Creates a new instance of DataServiceException with the specified values.
        /// </summary>
        /// <param name="statusCode">The status code value.</param>
        /// <param name="message">The message value.</param>
        /// <param name="args">The args to the server if message contains arg place-holders (e.g. {0} and {1}).</param>
        /// <returns>A value of DataServiceException</returns>
        private static DataServiceException CreateException(int statusCode, string message, params object[] args)
        {
            // The message is formatted only when arguments are given, so a message with literal
            // braces and no arguments is passed through unchanged.
            if ((args != null) && (args.Length > 0))
            {
                message = string.Format(message, args);
            }

            return new DataServiceException(statusCode, message);
        }

        /// <summary>
        /// Gets the content type from file name.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns>The content type.</returns>
        public static string GetContentTypeFromFileName(string fileName)
        {
            string fileExtension = Path.GetExtension(fileName);
            // Extensions are compared case-insensitively. An unlisted extension or no extension
            // gives application/octet-stream.
            switch (fileExtension.ToLower())
            {
                case ".jpeg": return "image/jpeg";
                case ".jpg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".png": return "image/png";
                case ".tiff": return "image/tiff";
                case ".bmp": return "image/bmp";
                default: return "application/octet-stream";
            }
        }

        #endregion IDataServiceStreamProvider Members

        private string m_rootFolder = null;

        private string m_tempFilePath = null;

        private IEntityHasStream m_cachedEntity = null;

        private PPEntities m_context = null;

        private ObjectContext m_objectContext = null;
    }
}
