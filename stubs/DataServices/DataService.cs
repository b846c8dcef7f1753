// Stand-in for WCF Data Services' DataService<T> (System.Data.Services): Mono's
// System.Data.Services.dll is an empty shell and Microsoft.Data.Services is not served. A service
// is an IHttpHandler (Web.config maps its .svc name to it) that answers in plain JSON the URL forms
// the project's clients use: /Operation?name='text'&number=5M, /$metadata, /Set, /Set(key),
// /Set(key)/$value (GET, PUT), DELETE /Set(key) and POST /Set of a media entity with a Slug.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Services.Providers;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Web;
using System.Web;
using Newtonsoft.Json;

namespace System.Data.Services
{
    public class DataServiceException : InvalidOperationException
    {
        public DataServiceException(int statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public DataServiceException(string message, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = 500;
        }

        public int StatusCode { get; private set; }
    }

    public class HandleExceptionArgs
    {
        internal HandleExceptionArgs(Exception exception, bool useVerboseErrors)
        {
            Exception = exception;
            UseVerboseErrors = useVerboseErrors;
        }

        public Exception Exception { get; set; }

        /// <summary>
        /// The library's UseVerboseErrors is public and settable from HandleException; here it is
        /// internal and fixed by the configuration.
        /// </summary>
        internal bool UseVerboseErrors { get; private set; }
    }

    public sealed class DataServiceOperationContext
    {
        internal DataServiceOperationContext(HttpRequest request)
        {
            AbsoluteRequestUri = request.Url;
            RequestMethod = request.HttpMethod;
            RequestHeaders = request.Headers;
        }

        public Uri AbsoluteRequestUri { get; private set; }

        public string RequestMethod { get; private set; }

        /// <summary>
        /// The library's RequestHeaders is a WebHeaderCollection, and its context also carries
        /// response headers and a response status code; this stub copies only the request's URL,
        /// method and headers.
        /// </summary>
        public NameValueCollection RequestHeaders { get; private set; }
    }

    public sealed class DataServiceProcessingPipelineEventArgs : EventArgs
    {
        internal DataServiceProcessingPipelineEventArgs(DataServiceOperationContext operationContext)
        {
            OperationContext = operationContext;
        }

        public DataServiceOperationContext OperationContext { get; private set; }
    }

    public sealed class DataServiceProcessingPipeline
    {
        public event EventHandler<DataServiceProcessingPipelineEventArgs> ProcessingRequest;

        public event EventHandler<DataServiceProcessingPipelineEventArgs> ProcessedRequest;

        public event EventHandler<EventArgs> ProcessingChangeset;

        public event EventHandler<EventArgs> ProcessedChangeset;

        internal void OnProcessingRequest(object service, DataServiceOperationContext operationContext)
        {
            ProcessingRequest?.Invoke(service, new DataServiceProcessingPipelineEventArgs(operationContext));
        }

        internal void OnProcessedRequest(object service, DataServiceOperationContext operationContext)
        {
            ProcessedRequest?.Invoke(service, new DataServiceProcessingPipelineEventArgs(operationContext));
        }

        internal void OnProcessingChangeset(object service)
        {
            ProcessingChangeset?.Invoke(service, EventArgs.Empty);
        }

        internal void OnProcessedChangeset(object service)
        {
            ProcessedChangeset?.Invoke(service, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The library's class is hosted by WCF through a service host factory; this one is an ASP.NET
    /// handler that builds a new data source for each request.
    /// </summary>
    public abstract class DataService<T> : IHttpHandler
    {
        private static readonly Dictionary<Type, DataServiceConfiguration> s_configurations = new Dictionary<Type, DataServiceConfiguration>();

        private static readonly MethodInfo s_take = new Func<IQueryable<object>, int, IQueryable<object>>(Queryable.Take).Method.GetGenericMethodDefinition();

        protected DataService()
        {
            ProcessingPipeline = new DataServiceProcessingPipeline();
        }

        public DataServiceProcessingPipeline ProcessingPipeline { get; private set; }

        public bool IsReusable
        {
            get { return false; }
        }

        protected T CurrentDataSource { get; private set; }

        protected virtual T CreateDataSource()
        {
            return Activator.CreateInstance<T>();
        }

        protected virtual void HandleException(HandleExceptionArgs args)
        {
        }

        public void ProcessRequest(HttpContext context)
        {
            DataServiceConfiguration configuration = GetConfiguration(GetType());
            var operationContext = new DataServiceOperationContext(context.Request);
            try
            {
                CurrentDataSource = CreateDataSource();
                ProcessingPipeline.OnProcessingRequest(this, operationContext);
                Dispatch(context, operationContext, configuration);
                ProcessingPipeline.OnProcessedRequest(this, operationContext);
            }
            catch (Exception exception)
            {
                var args = new HandleExceptionArgs(exception is TargetInvocationException ? exception.InnerException : exception, configuration.UseVerboseErrors);
                HandleException(args);
                WriteError(context.Response, args);
            }
            finally
            {
                (this as IDisposable)?.Dispose();
                (CurrentDataSource as IDisposable)?.Dispose();
            }
        }

        private static DataServiceConfiguration GetConfiguration(Type serviceType)
        {
            lock (s_configurations)
            {
                DataServiceConfiguration configuration;
                if (!s_configurations.TryGetValue(serviceType, out configuration))
                {
                    configuration = new DataServiceConfiguration();
                    MethodInfo initialize = serviceType.GetMethod("InitializeService", BindingFlags.Public | BindingFlags.Static);
                    if (initialize != null)
                    {
                        initialize.Invoke(null, new object[] { configuration });
                    }
                    s_configurations.Add(serviceType, configuration);
                }
                return configuration;
            }
        }

        private void Dispatch(HttpContext context, DataServiceOperationContext operationContext, DataServiceConfiguration configuration)
        {
            HttpRequest request = context.Request;
            string[] segments = request.PathInfo.Trim('/').Split('/');
            string resource = Uri.UnescapeDataString(segments[0]);
            if (resource.Length == 0 || resource == "$metadata")
            {
                // Both $metadata and the service root give a JSON list of set and operation names
                // here, where the library serves a CSDL document and an AtomPub service document.
                WriteJson(context.Response, 200, new
                {
                    EntitySets = typeof(T).GetProperties().Where(IsEntitySet).Select(p => p.Name),
                    ServiceOperations = GetType().GetMethods().Where(IsServiceOperation).Select(m => m.Name)
                });
                return;
            }

            MethodInfo operation = GetType().GetMethod(resource, BindingFlags.Public | BindingFlags.Instance);
            // Only public instance methods marked WebGet count as operations here, and only for
            // GET; the library also serves WebInvoke operations.
            if (operation != null && IsServiceOperation(operation))
            {
                Require(request.HttpMethod == "GET", 405);
                Require(configuration.Allows(resource, ServiceOperationRights.AllRead), 403);
                object[] arguments = operation.GetParameters().Select(p => ParseLiteral(request.QueryString[p.Name], p.ParameterType)).ToArray();
                WriteJson(context.Response, 200, operation.Invoke(this, arguments));
                return;
            }

            int keyStart = resource.IndexOf('(');
            string entitySetName = keyStart < 0 ? resource : resource.Substring(0, keyStart);
            PropertyInfo setProperty = typeof(T).GetProperty(entitySetName);
            if (setProperty == null || !IsEntitySet(setProperty))
            {
                throw new DataServiceException(404, string.Format("Resource not found for the segment '{0}'.", resource));
            }
            Type entityType = setProperty.PropertyType.GetGenericArguments()[0];
            var dataSource = (DbContext)(object)CurrentDataSource;
            DbSet set = dataSource.Set(entityType);

            if (keyStart < 0)
            {
                if (request.HttpMethod == "POST")
                {
                    Require(configuration.Allows(entitySetName, EntitySetRights.WriteAppend), 403);
                    WriteJson(context.Response, 201, CreateMediaEntity(request, operationContext, dataSource, set, entitySetName, entityType));
                    return;
                }
                // Query options such as $filter, $top or $orderby are ignored here, unlike in the
                // library.
                Require(request.HttpMethod == "GET", 405);
                Require(configuration.Allows(entitySetName, EntitySetRights.ReadMultiple), 403);
                int pageSize = configuration.PageSize(entitySetName);
                // With a page size, the library orders by key and adds a next link for the rest;
                // this stub returns only the first pageSize rows, unordered, with no link.
                WriteJson(context.Response, 200, pageSize > 0 ? s_take.MakeGenericMethod(entityType).Invoke(null, new object[] { set, pageSize }) : set);
                return;
            }

            PropertyInfo key = entityType.GetProperties().First(p => p.IsDefined(typeof(KeyAttribute), true));
            object entity = set.Find(ParseLiteral(resource.Substring(keyStart + 1, resource.Length - keyStart - 2), key.PropertyType));
            if (entity == null)
            {
                throw new DataServiceException(404, string.Format("Resource not found for the segment '{0}'.", resource));
            }
            bool isValue = segments.Length > 1 && segments[1] == "$value";
            switch (request.HttpMethod + (isValue ? " $value" : string.Empty))
            {
                case "GET":
                    Require(configuration.Allows(entitySetName, EntitySetRights.ReadSingle), 403);
                    WriteJson(context.Response, 200, entity);
                    break;
                case "GET $value":
                    Require(configuration.Allows(entitySetName, EntitySetRights.ReadSingle), 403);
                    UseStreamProvider(streamProvider =>
                    {
                        context.Response.ContentType = streamProvider.GetStreamContentType(entity, operationContext);
                        using (Stream source = streamProvider.GetReadStream(entity, null, null, operationContext))
                        {
                            source.CopyTo(context.Response.OutputStream, streamProvider.StreamBufferSize);
                        }
                    });
                    break;
                case "PUT $value":
                    Require(configuration.Allows(entitySetName, EntitySetRights.WriteReplace), 403);
                    UseStreamProvider(streamProvider => SaveChangeset(dataSource, () => CopyRequestBody(request, streamProvider.GetWriteStream(entity, null, null, operationContext), streamProvider)));
                    context.Response.StatusCode = 204;
                    break;
                case "DELETE":
                    Require(configuration.Allows(entitySetName, EntitySetRights.WriteDelete), 403);
                    UseStreamProvider(streamProvider => SaveChangeset(dataSource, () =>
                    {
                        streamProvider.DeleteStream(entity, operationContext);
                        set.Remove(entity);
                    }));
                    context.Response.StatusCode = 204;
                    break;
                // Other requests, such as MERGE or a PUT of the entity itself, get 405 here; the
                // library updates entity properties through them.
                default:
                    throw new DataServiceException(405, "Method not allowed.");
            }
        }

        /// <summary>
        /// POST of a media resource: the stream provider names the entity type and fills the
        /// entity from the Slug header while it takes the body; the entity is then saved.
        /// </summary>
        private object CreateMediaEntity(HttpRequest request, DataServiceOperationContext operationContext, DbContext dataSource, DbSet set, string entitySetName, Type entityType)
        {
            object entity = null;
            UseStreamProvider(streamProvider =>
            {
                string typeName = streamProvider.ResolveType(entitySetName, operationContext);
                entity = Activator.CreateInstance(typeName == null ? entityType : entityType.Assembly.GetType(typeName, true));
                SaveChangeset(dataSource, () =>
                {
                    CopyRequestBody(request, streamProvider.GetWriteStream(entity, null, null, operationContext), streamProvider);
                    set.Add(entity);
                });
            });
            return entity;
        }

        /// <summary>
        /// Runs an action with the service's stream provider, which is disposed after it.
        /// </summary>
        private void UseStreamProvider(Action<IDataServiceStreamProvider> action)
        {
            var streamProvider = (this as IServiceProvider)?.GetService(typeof(IDataServiceStreamProvider)) as IDataServiceStreamProvider;
            if (streamProvider == null)
            {
                // The library serves media only for entity types marked HasStream; this stub asks
                // only whether the service offers a stream provider.
                throw new DataServiceException(400, "The entity has no media resource.");
            }
            try
            {
                action(streamProvider);
            }
            finally
            {
                (streamProvider as IDisposable)?.Dispose();
            }
        }

        private void SaveChangeset(DbContext dataSource, Action change)
        {
            ProcessingPipeline.OnProcessingChangeset(this);
            change();
            dataSource.SaveChanges();
            ProcessingPipeline.OnProcessedChangeset(this);
        }

        private static void CopyRequestBody(HttpRequest request, Stream target, IDataServiceStreamProvider streamProvider)
        {
            using (target)
            {
                request.InputStream.CopyTo(target, streamProvider.StreamBufferSize);
            }
        }

        private static bool IsEntitySet(PropertyInfo property)
        {
            return property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>);
        }

        private static bool IsServiceOperation(MethodInfo method)
        {
            return method.IsDefined(typeof(WebGetAttribute), true);
        }

        private static void Require(bool condition, int statusCode)
        {
            if (!condition)
            {
                throw new DataServiceException(statusCode, statusCode == 405 ? "Method not allowed." : "Forbidden.");
            }
        }

        /// <summary>
        /// Reads an OData literal: 'text' (a quote doubled inside), null, true, false, or a number
        /// with an optional type suffix (5M, 5L, 1.5D, 1.5F).
        /// </summary>
        private static object ParseLiteral(string text, Type type)
        {
            if (text == null || text == "null")
            {
                return null;
            }
            try
            {
                if (type == typeof(string))
                {
                    if (text.Length < 2 || text[0] != '\'' || text[text.Length - 1] != '\'')
                    {
                        throw new FormatException();
                    }
                    return text.Substring(1, text.Length - 2).Replace("''", "'");
                }
                Type valueType = Nullable.GetUnderlyingType(type) ?? type;
                if (valueType != typeof(bool))
                {
                    text = text.TrimEnd('M', 'm', 'L', 'l', 'D', 'd', 'F', 'f');
                }
                return Convert.ChangeType(text, valueType, CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidCastException || exception is OverflowException)
            {
                throw new DataServiceException(400, string.Format("Bad Request - Error in query syntax: '{0}'.", text));
            }
        }

        private static void WriteJson(HttpResponse response, int statusCode, object value)
        {
            response.StatusCode = statusCode;
            response.ContentType = "application/json; charset=utf-8";
            response.Write(JsonConvert.SerializeObject(value));
        }

        private static void WriteError(HttpResponse response, HandleExceptionArgs args)
        {
            Exception exception = args.Exception;
            var serviceException = exception as DataServiceException;
            response.ClearContent();
            // The message here is a plain string under error; the library's OData JSON error adds
            // a code and nests the message as lang and value.
            WriteJson(response, serviceException != null ? serviceException.StatusCode : 500, new
            {
                error = new
                {
                    message = exception.Message,
                    innererror = args.UseVerboseErrors && exception.InnerException != null ? exception.InnerException.Message : null
                }
            });
        }
    }
}
