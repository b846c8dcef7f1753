/*
 * Stores and serves the binary content of file and image entities for a WCF Data Services service
 * as files on disk, under one root folder with a subfolder per entity type. The data service asks
 * the provider for content types, read streams and write streams. For a POST, it fills the new
 * entity's fields from the Slug header and writes the upload to a per-instance temporary file.
 * Dispose then copies that file into place if the entity was saved, or deletes it and raises an
 * error if not. Every entity's file path is resolved by GetEntityFilePath, which keeps files
 * inside the entity type's folder.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.EntityClient;
using System.Data.Services.Providers;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Data.Services;
using System.Web;
using System.Web.Hosting;
using System.Web.Configuration;
using System.Linq;
using System.Text;
using System.Reflection;

using PrilaRo.Mes.CustomDataModel;

namespace PrilaRo.Mes.DBMServer.Services
{
    /// <summary>
    /// Stream提供器
    /// </summary>
    class CustomDataServiceStreamProvider : IDataServiceStreamProvider, IDisposable
    {
        /// <summary>
        /// Absolute folder holding one subfolder per entity type. It is set in the constructor and
        /// normalized by CheckRootFolder.
        /// </summary>
        string m_rootFolder;            // 根目录
        /// <summary>
        /// Temporary file that holds a POST upload until Dispose copies it into place or deletes
        /// it. Its name contains a new GUID, so each provider instance gets its own file.
        /// </summary>
        string m_tempFilePath;          // 临时文件
        /// <summary>
        /// Entity created by the last POST write stream. Null means Dispose has nothing pending.
        /// </summary>
        IEntityHasStream m_cachedEntity;    // 事务实例对象

        CustomDataModel.CustomEntities m_context;
        /// <summary>
        /// Underlying ObjectContext of m_context, used to read entity state and to remove an entity
        /// that failed to save.
        /// </summary>
        System.Data.Entity.Core.Objects.ObjectContext m_objectContext;

        #region Construct/Destruct
        /// <summary>
        /// Stream提供器构造函数
        /// </summary>
        /// <param name="context">事务实例对象</param>
        public CustomDataServiceStreamProvider(CustomDataModel.CustomEntities context)
        {
            m_context = context;
            m_objectContext = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)m_context).ObjectContext;
            // If the root folder setting is empty or missing, ~/Desktop/Files is used. An
            // application-relative '~/' path is mapped to a physical path, and any other value is
            // taken as given before CheckRootFolder normalizes it.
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

            m_tempFilePath = Path.Combine(Path.GetTempPath(), string.Format("FILE_{0}.TMP", Guid.NewGuid()));
        }
        #endregion

        /// <summary>
        /// 请求结束时调用该方法，保存或丢弃POST写入的临时文件
        /// </summary>
        public void Dispose()
        {
            // A POST write stream was handed out during this request, so its upload is still
            // sitting in the temporary file.
            if (m_cachedEntity != null)     // (POST操作存储数据)
            {
                string filePath = GetEntityFilePath(m_cachedEntity);

                // After a successful save the entity is Unchanged. Any other state means the save
                // did not complete, so the upload must not be kept.
                var objectStateEntry = m_objectContext.ObjectStateManager.GetObjectStateEntry(m_cachedEntity);

                // 提交成功
                if (objectStateEntry.State == System.Data.Entity.EntityState.Unchanged)
                {
                    // Overwrites any existing file at the target path, then removes the temporary
                    // copy.
                    File.Copy(m_tempFilePath, filePath, true);
                    File.Delete(m_tempFilePath);
                }
                else
                {
                    // 写入数据库失败
                    try
                    {
                        // Removing the unsaved entity from the context is best effort. Any failure
                        // is ignored so that the temporary file is still deleted and the error
                        // below is still raised.
                        m_objectContext.DeleteObject(m_cachedEntity);
                    }
                    catch
                    {
                    }

                    File.Delete(m_tempFilePath);

                    throw CreateException(500,
                                          "The file '{0}' could not be saved.",
                                          filePath);
                }
            }
        }

        public void DeleteStream(object entity, DataServiceOperationContext operationContext)
        {
            // Entities that do not implement IEntityHasStream are rejected with 500, and the same
            // check opens each stream method below.
            IEntityHasStream entityObj = entity as IEntityHasStream;
            if (entityObj == null)
            {
                throw CreateException(500,
                                      "Entity type '{0}' does not implement IEntityHasStream interface.",
                                      entity.GetType().FullName);
            }

            string filePath = GetEntityFilePath(entityObj);
            try
            {
                // A file that is already gone counts as deleted, so the call succeeds.
                if (!File.Exists(filePath)) // 文件不存在
                {
                    return;
                }

                File.Delete(filePath);
            }
            catch (IOException ex)
            {
                // Only IO failures are wrapped together with the path; other exceptions pass
                // through unchanged.
                throw new DataServiceException(string.Format("Delete stream file '{0}' failed.", filePath), ex);
            }
        }

        /// <summary>
        /// GetReadStream -> set content type
        /// GetReadStream -> get stream buffer size
        /// GetReadStream -> write to output stream
        /// </summary>
        public Stream GetReadStream(object entity, string etag, bool? checkETagForEquality, DataServiceOperationContext operationContext)
        {
            // Any conditional ETag request is rejected with 400, which matches GetStreamETag never
            // supplying an ETag.
            if (checkETagForEquality.HasValue)
            {
                throw new DataServiceException(400, "This service does not support the ETag header for a media resource.");
            }

            IEntityHasStream entityObj = entity as IEntityHasStream;
            if (entityObj == null)
            {
                throw CreateException(500,
                                      "Entity type '{0}' does not implement IEntityHasStream interface.",
                                      entity.GetType().FullName);
            }

            string filePath = GetEntityFilePath(entityObj);
            if (!File.Exists(filePath))
            {
                throw CreateException(500,
                                      "The file '{0}' could not be found.",
                                      filePath);
            }

            // FileShare.ReadWrite lets other readers and writers open the file while this stream
            // is open.
            return new FileStream(filePath,
                                  FileMode.Open,
                                  FileAccess.Read,
                                  FileShare.ReadWrite);
        }

        public Uri GetReadStreamUri(object entity, DataServiceOperationContext operationContext)
        {
            // Returning null makes the data service send the content through GetReadStream instead
            // of pointing clients to a separate URI.
            return null;
        }

        /// <summary>
        /// Set content type
        /// </summary>
        public string GetStreamContentType(object entity, DataServiceOperationContext operationContext)
        {
            IEntityHasStream entityObj = entity as IEntityHasStream;
            if (entityObj == null)
            {
                throw CreateException(500,
                                      "Entity type '{0}' does not implement IEntityHasStream interface.",
                                      entity.GetType().FullName);
            }

            // The content type comes only from the extension of the stored PATH value, not from
            // the file's bytes.
            return CustomDataServiceStreamProvider.GetContentTypeFromFileName(entityObj.PATH);
        }

        public string GetStreamETag(object entity, DataServiceOperationContext operationContext)
        {
            return null;
        }

        public Stream GetWriteStream(object entity, string etag, bool? checkETagForEquality, DataServiceOperationContext operationContext)
        {
            if (checkETagForEquality.HasValue)
            {
                throw new DataServiceException(400, "This provider does not support ETags associated with BLOBs");
            }

            IEntityHasStream entityObj = entity as IEntityHasStream;
            if (entityObj == null)
            {
                throw CreateException(500,
                                      "Entity type '{0}' does not implement IEntityHasStream interface.",
                                      entity.GetType().FullName);
            }

            // A POST creates a new entity, so its upload goes to the temporary file and is moved
            // into place only after Dispose sees the entity saved. Other methods overwrite the
            // entity's existing file directly.
            if (operationContext.RequestMethod == "POST")
            {
                HandleEntityForPostRequest(entityObj, operationContext);
                // This is set only after HandleEntityForPostRequest succeeds, so a rejected Slug
                // leaves nothing pending for Dispose.
                m_cachedEntity = entityObj;

                return new FileStream(m_tempFilePath,
                                      FileMode.OpenOrCreate);
            }
            else
            {
                // FileMode.Create truncates an existing file, so the new content fully replaces
                // the old.
                return new FileStream(GetEntityFilePath(entityObj),
                                      FileMode.Create,
                                      FileAccess.Write,
                                      FileShare.ReadWrite);
            }
        }

        void HandleEntityForPostRequest(IEntityHasStream entityObject, DataServiceOperationContext operationContext)
        {
            // The Slug header carries hex text of a UTF-8 string of colon-separated values: the
            // file number, the relative path, and then one value per extra required field.
            string slugInHex = operationContext.RequestHeaders["Slug"];
            if (string.IsNullOrEmpty(slugInHex))
            {
                throw new DataServiceException(500, "Internal Server Error: the Slug header is empty.");
            }

            byte[] slugBytes = Utils.FromHexString(slugInHex);
            string slug = Encoding.UTF8.GetString(slugBytes);

            List<string> requiredFields = entityObject.RequiredFields.ToList();
            int fieldCount = requiredFields.Count;

            // Example: with RequiredFields FILE_NO, FILE_ID and one other field, the slug
            // '5:img/a.png:17' splits into three parts, which meets the count of three. FILE_NO
            // becomes 5, PATH becomes 'img/a.png', and the third field is set from '17'.
            string[] slugValues = slug.Split(new char[] { ':' });
            if (slugValues.Length < fieldCount)
            {
                throw CreateException(500,
                                      "Internal Server Error: the Slug header '{0}' is invalid.",
                                      slug);
            }

            decimal fileNumber = 0;
            string filePath = slugValues[1];
            // A first part that is not a decimal, or an empty second part, is rejected, and the
            // error message includes the whole decoded slug.
            if (!decimal.TryParse(slugValues[0], out  fileNumber)
                || string.IsNullOrEmpty(filePath))
            {
                throw CreateException(500,
                                      "Internal Server Error: the Slug header '{0}' is invalid.",
                                      slug);
            }
            entityObject.FILE_NO = fileNumber;
            // FILE_ID is not taken from the slug. Each upload gets a new GUID written as 32 hex
            // digits without dashes.
            entityObject.FILE_ID = Guid.NewGuid().ToString("N");
            entityObject.PATH = filePath;
            // This call is made only for its checks and side effect. A PATH outside the type's
            // folder is rejected with 400 before any data is written, and the target directory is
            // created; the returned path is not used.
            GetEntityFilePath(entityObject);

            // FILE_NO and FILE_ID are already filled above, so they are dropped from the list. The
            // remaining fields take the slug parts from index 2 onward, in the order
            // RequiredFields lists them.
            if (fieldCount > 2)
            {
                requiredFields.Remove("FILE_NO");
                requiredFields.Remove("FILE_ID");

                for (int i = 0; i < requiredFields.Count; ++i)
                {
                    HandleEntityExtraRequiredField(entityObject, requiredFields[i], slugValues[2 + i]);
                }
            }
        }

        void HandleEntityExtraRequiredField(IEntityHasStream entityObject, string fieldName, string fieldValue)
        {
            try
            {
                Type entityType = entityObject.GetType();
                // If the entity has no public instance property with this name, pi is null, and
                // the resulting exception is wrapped below like any conversion failure.
                PropertyInfo pi = entityType.GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                Type fieldType = pi.PropertyType;
                // Each supported type is converted from the slug text with Convert, which uses the
                // current culture for numbers and dates. Any unlisted type, including nullable
                // ones, raises NotSupportedException.
                if (fieldType == typeof(decimal))
                {
                    pi.SetValue(entityObject, Convert.ToDecimal(fieldValue), null);
                }
                else if (fieldType == typeof(string))
                {
                    pi.SetValue(entityObject, fieldValue, null);
                }
                else if (fieldType == typeof(bool))
                {
                    pi.SetValue(entityObject, Convert.ToBoolean(fieldValue), null);
                }
                else if (fieldType == typeof(sbyte))
                {
                    pi.SetValue(entityObject, Convert.ToSByte(fieldValue), null);
                }
                else if (fieldType == typeof(byte))
                {
                    pi.SetValue(entityObject, Convert.ToByte(fieldValue), null);
                }
                else if (fieldType == typeof(short))
                {
                    pi.SetValue(entityObject, Convert.ToInt16(fieldValue), null);
                }
                else if (fieldType == typeof(ushort))
                {
                    pi.SetValue(entityObject, Convert.ToUInt16(fieldValue), null);
                }
                else if (fieldType == typeof(int))
                {
                    pi.SetValue(entityObject, Convert.ToInt32(fieldValue), null);
                }
                else if (fieldType == typeof(uint))
                {
                    pi.SetValue(entityObject, Convert.ToUInt32(fieldValue), null);
                }
                else if (fieldType == typeof(long))
                {
                    pi.SetValue(entityObject, Convert.ToInt64(fieldValue), null);
                }
                else if (fieldType == typeof(ulong))
                {
                    pi.SetValue(entityObject, Convert.ToUInt64(fieldValue), null);
                }
                else if (fieldType == typeof(float))
                {
                    pi.SetValue(entityObject, Convert.ToSingle(fieldValue), null);
                }
                else if (fieldType == typeof(double))
                {
                    pi.SetValue(entityObject, Convert.ToDouble(fieldValue), null);
                }
                else if (fieldType == typeof(DateTime))
                {
                    pi.SetValue(entityObject, Convert.ToDateTime(fieldValue), null);
                }
                else if (fieldType == typeof(byte[]))
                {
                    // Byte-array fields are given as hex text, the same encoding used for the
                    // whole header.
                    pi.SetValue(entityObject, Utils.FromHexString(fieldValue), null);
                }
                else
                {
                    throw new NotSupportedException(string.Format("Field of type '{0}' not supported.", fieldType.FullName));
                }
            }
            catch (Exception ex)
            {
                // Every failure, from a missing property to a bad value, becomes one
                // DataServiceException that names the field, the entity type and the raw value.
                throw new DataServiceException(string.Format("Handle required field '{0}' of entity type '{1}' with value '{2}' failed.", fieldName, entityObject.GetType().FullName, fieldValue), ex);
            }
        }

        public string ResolveType(string entitySetName, DataServiceOperationContext operationContext)
        {
            // Entity sets ending in _FILE or _IMAGE resolve to the type of the same name in the
            // CustomDataModel namespace; for example, ABC_FILE becomes
            // PrilaRo.Mes.CustomDataModel.ABC_FILE. Any other set returns null.
            if (entitySetName.EndsWith("_FILE") || entitySetName.EndsWith("_IMAGE"))
            {
                return "PrilaRo.Mes.CustomDataModel." + entitySetName;
            }

            return null;
        }

        public int StreamBufferSize
        {
            // Streams are copied in 64 KiB blocks.
            get { return 65536; }
        }


        void CheckRootFolder()
        {
            // The result of Utils.GetAbsoluteDirectoryPath replaces the configured value, so all
            // later paths build on it.
            m_rootFolder = Utils.GetAbsoluteDirectoryPath(m_rootFolder, true, true, true);
        }

        string GetEntityFilePath(IEntityHasStream entity)
        {
            // The subfolder is named after the entity's real class, so proxies created by Entity
            // Framework use the same folder as their base type.
            string baseFolder = Path.GetFullPath(Path.Combine(m_rootFolder, GetActualEntityType(entity).Name));
            // The prefix ends with exactly one separator. This stops a sibling folder whose name
            // merely starts with the same text, such as ABC_FILE2 next to ABC_FILE, from passing
            // the check below.
            string basePrefix = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string filePath;
            try
            {
                // A null PATH combines to the base folder itself. Malformed paths that GetFullPath
                // rejects become a 400 error.
                filePath = Path.GetFullPath(Path.Combine(baseFolder, entity.PATH ?? string.Empty));
            }
            catch (Exception)
            {
                throw CreateException(400,
                                      "The file path '{0}' is invalid.",
                                      entity.PATH);
            }

            // Example: root D:\Files, type ABC_FILE and PATH 'a\b.png' give
            // D:\Files\ABC_FILE\a\b.png, which passes. PATH '..\x.png' gives D:\Files\x.png, which
            // fails, and so does a null PATH, because the base folder lacks the trailing
            // separator.
            if (!filePath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw CreateException(400,
                                      "The file path '{0}' is invalid.",
                                      entity.PATH);
            }

            // Missing parent folders are created on demand, so the first file of a type or
            // subfolder needs no setup.
            string dirName = Path.GetDirectoryName(filePath);

            if (!Directory.Exists(dirName))
            {
                try
                {
                    Directory.CreateDirectory(dirName);
                }
                catch (Exception ex)
                {
                    throw new DataServiceException(string.Format("Create stream folder '{0}' failed.", dirName), ex);
                }
            }

            return filePath;
        }

        /// <summary>
        /// 获取实际类型
        /// 跨DataContext导致：GetType出来来的类型为"System.Data.Entity.DynamicProxies.XXXXX"
        /// 实际类型应该为BaseType
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        static Type GetActualEntityType(object entity)
        {
            if (entity == null)
            {
                return null;
            }

            Type type = entity.GetType();
            // Entity Framework lazy-loading proxies are generated in this namespace and derive
            // from the real entity class.
            if (type.Namespace == "System.Data.Entity.DynamicProxies")
            {
                return type.BaseType ?? type;
            }

            return type;
        }

        static DataServiceException CreateException(int statusCode, string message, params object[] args)
        {
            // The message is formatted only when arguments are given, so braces in a message with
            // no arguments are left as they are.
            if (args != null && args.Length > 0)
            {
                string msg = string.Format(message, args);

                return new DataServiceException(statusCode, msg);
            }

            return new DataServiceException(statusCode, message);
        }

        // Given a file name, we return the MIME content-type for it
        public static string GetContentTypeFromFileName(string fileName)
        {
            var ext = Path.GetExtension(fileName);
            // Path.GetExtension keeps the leading dot and the match ignores case, so 'A.PNG' maps
            // to image/png.
            switch (ext.ToLower())
            {
                case ".jpeg":
                    return "image/jpeg";
                case ".jpg":
                    return "image/jpeg";
                case ".gif":
                    return "image/gif";
                case ".png":
                    return "image/png";
                case ".tiff":
                    return "image/tiff";
                case ".bmp":
                    return "image/bmp";
                // Any other extension, including .tif or none at all, falls back to a generic
                // binary type.
                default:
                    return "application/octet-stream";
            }
        }
    }
}
