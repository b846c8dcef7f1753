/*
 * Hosts a WCF Data Services (OData V2) endpoint over a CustomEntities context, whose concrete type
 * comes from the CustomEntitiesTypeName app setting and is cached in a static field. Pipeline
 * events open a per-user database session before each request or changeset and close it
 * afterwards. The session handle is kept in m_sessionId, with -1 meaning none, and Dispose closes
 * any session still open. Errors are reduced to their innermost exception before being reported,
 * and two GET operations hand out sequence values.
 */
using System;
using System.Linq;
using System.Web;
using System.Data.Services;
using System.Data.Services.Common;
using System.Data.Services.Providers;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.Transactions;
using System.Reflection;

using PrilaRo.Mes.CustomDataModel;
using PrilaRo.Mes.DataModel;
using log4net;

namespace PrilaRo.Mes.DBMServer.Services
{
    public class CustomEntitiesDataService : DataService<CustomEntities>, IDisposable, IServiceProvider
    {
        #region Log Instance

        //
        // Initialize the logger instance.  In most cases this should remain the same
        // and be changed to indicate the proper class where the logging output is occuring
        //
        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        /// <summary>
        /// Opens every entity set and service operation to all reads and writes, returns at most
        /// 100 entities per page, hides exception details from responses, and caps the protocol at
        /// OData V2.
        /// </summary>
        public static void InitializeService(DataServiceConfiguration config)
        {
            config.SetEntitySetAccessRule("*", EntitySetRights.All);
            config.SetServiceOperationAccessRule("*", ServiceOperationRights.All);          
            config.SetEntitySetPageSize("*", 100);
            config.UseVerboseErrors = false;
            config.DataServiceBehavior.MaxProtocolVersion = DataServiceProtocolVersion.V2;
        }

        public CustomEntitiesDataService()
            : base()
        {
            // -1 is the no-session marker. Setting it before any handler runs keeps the first
            // unregister call from touching the database.
            m_sessionId = -1;

            this.ProcessingPipeline.ProcessedChangeset += this.ProcessingPipeline_ProcessedChangeset;
            this.ProcessingPipeline.ProcessedRequest += this.ProcessingPipeline_ProcessedRequest;
            this.ProcessingPipeline.ProcessingChangeset += this.ProcessingPipeline_ProcessingChangeset;
            this.ProcessingPipeline.ProcessingRequest += this.ProcessingPipeline_ProcessingRequest;
        }

        protected override CustomEntities CreateDataSource()
        {
            // The result is null if the loaded type does not derive from CustomEntities, because
            // the as cast does not throw.
            Type entitiesType = LoadCustomEntitiesType();
            return System.Activator.CreateInstance(entitiesType) as CustomEntities;
        }

        private Type LoadCustomEntitiesType()
        {
            Type type = s_CustomEntitiesType;
            if (type != null)
                return type;

            string typeName = null;
            var config = System.Web.Configuration.WebConfigurationManager.AppSettings;
            if (config != null)
            {
                typeName = config["CustomEntitiesTypeName"];
            }

            if (String.IsNullOrEmpty(typeName))
            {
                typeName = "PrilaRo.Mes.CustomDataModel.CustomEntities,PrilaRo.Mes.CustomDataModel";
            }

            // Type.GetType returns null for a name it cannot resolve. A null result is never
            // cached, because the check above tests for null, so each later call retries the
            // lookup, and CreateInstance then fails on the null type.
            type = Type.GetType(typeName);
            s_CustomEntitiesType = type;
            return type;
        }

        private void ProcessingPipeline_ProcessingRequest(object sender, System.Data.Services.DataServiceProcessingPipelineEventArgs e)
        {
            string url = e.OperationContext.AbsoluteRequestUri.ToString();
            // Metadata requests skip session registration. A URL ending in /$metadata matches with
            // or without a trailing slash, but one with a query string does not, since
            // AbsoluteRequestUri includes the query.
            if (url.EndsWith("/$metadata") || url.EndsWith("/$metadata/"))
            {
                return;
            }

            VerifyUserAuthenticated();
            RegisterUserToDatabase();
        }

        private void ProcessingPipeline_ProcessedRequest(object sender, System.Data.Services.DataServiceProcessingPipelineEventArgs e)
        {
            UnregisterUserFromDatabase();
        }

        /// <summary>
        /// Each changeset in a batch registers again. RegisterUserToDatabase first closes any
        /// session opened for the enclosing request, so at most one session id is held at a time.
        /// </summary>
        private void ProcessingPipeline_ProcessingChangeset(object sender, EventArgs e)
        {
            VerifyUserAuthenticated();
            RegisterUserToDatabase();
        }

        private void ProcessingPipeline_ProcessedChangeset(object sender, EventArgs e)
        {
            UnregisterUserFromDatabase();
        }

        /// <summary>
        /// Returns a new stream provider bound to the current context each time
        /// IDataServiceStreamProvider is requested; any other service type gets null.
        /// </summary>
        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IDataServiceStreamProvider))
            {
                return new CustomDataServiceStreamProvider(this.CurrentDataSource);
            }
            return null;           
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                // Only an explicit Dispose closes the database session; the finalizer passes false
                // and so leaves the session alone.
                if (disposing)
                {
                    UnregisterUserFromDatabase();
                }

                m_isDisposed = true;
            }
        }

        ~CustomEntitiesDataService()
        {
            Dispose(false);
        }

        #endregion

        protected override void HandleException(HandleExceptionArgs args)
        {
            // For example, a TargetInvocationException wrapping a DataServiceException is replaced
            // by that DataServiceException, which keeps its status code. Any other innermost
            // exception is wrapped in a new DataServiceException that carries the outermost
            // exception's message.
            Exception realException = GetRealException(args.Exception);
            if (realException is DataServiceException)
            {
                args.Exception = realException as DataServiceException;
            }
            else
            {
                args.Exception = new DataServiceException(args.Exception.Message, realException);
            }

            base.HandleException(args);
        }

        /// <summary>
        /// Follows InnerException links to the last one. ex must be non-null; an exception with no
        /// inner exception is returned as is.
        /// </summary>
        public static Exception GetRealException(Exception ex)
        {
            Exception realException = ex;
            while (realException.InnerException != null)
            {
                realException = realException.InnerException;
            }

            return realException;
        }
        #region Application Service Operation

        [WebGet]
        public decimal GetSequenceNextValue(string sequenceName)
        {
            if (String.IsNullOrEmpty(sequenceName))
                throw new ArgumentNullException("sequenceName");

            VerifyUserAuthenticated();
            return this.CurrentDataSource.GetSequenceNextValue(sequenceName);
        }

        [WebGet]
        public IQueryable<decimal> GetSequenceNextValues(string sequenceName, int count)
        {
            if (String.IsNullOrEmpty(sequenceName))
                throw new ArgumentNullException("sequenceName");

            // Zero or negative counts are rejected before the data source is reached.
            if (count <= 0)
                throw new ArgumentOutOfRangeException("count");

            VerifyUserAuthenticated();
            return this.CurrentDataSource.GetSequenceNextValues(sequenceName, count).AsQueryable();
        }
        #endregion
        #region Private Method

        private void VerifyUserAuthenticated()
        {
        }

        private void RegisterUserToDatabase()
        {
            //变更集会重新注册会话，先注销请求已注册的会话
            UnregisterUserFromDatabase();
            try
            {
                //获取实体连接的标识
                m_sessionId = CurrentDataSource.RegisterUserSession(HttpContext.Current.User.Identity.Name);
            }
            catch
            {
                // Any failure, including the case where there is no current HTTP context, leaves
                // the no-session marker in place, so the later unregister does nothing.
                m_sessionId = -1;
            }
        }

        private void UnregisterUserFromDatabase()
        {
            try
            {
                // Errors while closing are swallowed and leave m_sessionId unchanged, so a later
                // call tries again.
                if (m_sessionId != -1)
                {
                    CurrentDataSource.UnregisterUserSession(m_sessionId);
                    m_sessionId = -1;
                }
            }
            catch (Exception)
            {
                
            }
        }

        private PPEntities CreatePPDataSource()
        {
            Type entitiesType = LoadPPEntitiesType();
            return System.Activator.CreateInstance(entitiesType) as PPEntities;
        }

        private Type LoadPPEntitiesType()
        {
            Type type = s_PPEntitiesType;
            if (type != null)
                return type;

            string typeName = null;
            var config = System.Web.Configuration.WebConfigurationManager.AppSettings;
            if (config != null)
            {
                typeName = config["PPEntitiesTypeName"];
            }

            if (String.IsNullOrEmpty(typeName))
            {
                typeName = "PrilaRo.Mes.DataModel.Oracle.PPEntities,PrilaRo.Mes.DataModel.Oracle";
            }

            type = Type.GetType(typeName);
            s_PPEntitiesType = type;
            return type;
        }

        #endregion

        private static Type s_CustomEntitiesType = null;
        private static Type s_PPEntitiesType = null;

        private bool m_isDisposed;
        /// <summary>
        /// Database session handle returned by RegisterUserSession, or -1 when no session is open.
        /// </summary>
        private decimal m_sessionId;
    }
}
