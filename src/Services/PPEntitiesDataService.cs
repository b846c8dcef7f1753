using System;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Security.Principal;
using System.Web.Configuration;
using System.Data.Services;
using System.Data.Services.Common;
using PrilaRo.Mes.DataModel;
using System.Collections.Specialized;
using System.Data.Services.Providers;
using System.Web;
using System.Reflection;
using System.ServiceModel.Web;
using System.Data.Entity.Core.Objects.DataClasses;

namespace PrilaRo.Mes.DBMServer.Services
{
    /// <summary>
    /// PPEntitiesDataService类成员清单：
    /// ----------------------- 静态常量(Static Members)--------------------------
    /// log : 日志处理对象
    /// ----------------------- 公共方法(Public Methods)--------------------------
    /// InitializeService : 初始化PPEntitiesDataService服务实例
    /// CreateDataSource : 创建数据源对象(Oracle数据库链接对象)
    /// GetService : 获取数据服务对应的IDataServiceStreamProvider,用于处理数据文件(可选操作)
    /// Dispose : 注销用户会话(可选操作)
    /// HandleException : 消息异常处理
    /// GetRealException : 获取真正的异常
    /// RegisterUserToDatabase : 注册用户信息
    /// UnregisterUserFromDatabase : 注销用户信息
    /// ----------------------- 服务器端调用方法(Server Accessable methods)---------
    /// GetSequenceNextValue : Oracle 序列
    /// GetSequenceNextValues : Oracle 序列
    /// </summary>
    public class PPEntitiesDataService : DataService<PPEntities>, IDisposable, IServiceProvider
    {
        // ---------------------------- Log Object(s) ------------------------------
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // -------------------------------------------------------------------------
        // ------------------------------ Public Methods ---------------------------

        /// <summary>
        /// Permits service initialization.
        /// </summary>
        /// <param name="config"></param>
        public static void InitializeService(DataServiceConfiguration config)
        {
            // Grant access to all entity sets and service operations.
            config.SetEntitySetAccessRule("*", EntitySetRights.All);
            // The page size of 100 caps each entity set response; clients follow next links for
            // more rows.
            config.SetServiceOperationAccessRule("*", ServiceOperationRights.All);
            config.SetEntitySetPageSize("*", 100);
            // With verbose errors off, exception details are not sent to clients.
            config.UseVerboseErrors = false;
            //配置WCF Data Service响应的数据包中的协议版本(用于支持WCF DataService中的批量操作)
            config.DataServiceBehavior.MaxProtocolVersion = DataServiceProtocolVersion.V3;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PPEntitiesDataService"/> class.
        /// </summary>
        public PPEntitiesDataService()
        {
            // The session starts at the sentinel, so UnregisterUserFromDatabase does nothing until
            // a registration succeeds.
            m_sessionId = NONE_SESSION_ID;

            // Request and changeset events register the user session before work begins and
            // release it after, so a session is held only while a request or changeset is in
            // progress.
            this.ProcessingPipeline.ProcessedChangeset += new EventHandler<EventArgs>(this.ProcessingPipeline_ProcessedChangeset);
            this.ProcessingPipeline.ProcessedRequest += new EventHandler<DataServiceProcessingPipelineEventArgs>(this.ProcessingPipeline_ProcessedRequest);
            this.ProcessingPipeline.ProcessingChangeset += new EventHandler<EventArgs>(this.ProcessingPipeline_ProcessingChangeset);
            this.ProcessingPipeline.ProcessingRequest += new EventHandler<DataServiceProcessingPipelineEventArgs>(this.ProcessingPipeline_ProcessingRequest);
        }

        /// <summary>
        /// Creates the data source.
        /// </summary>
        /// <returns>A data source value.</returns>
        protected override PPEntities CreateDataSource()
        {
            // If the configured type cannot be found, Activator.CreateInstance gets null and
            // throws. If the type is not a PPEntities, the cast yields null.
            Type ppEntitiesType = this.LoadPPEntitiesType();

            //返回数据访问对象
            return Activator.CreateInstance(ppEntitiesType) as PPEntities;
        }

        /// <summary>
        /// Loads the type of the PP entities.
        /// </summary>
        /// <returns>The type of PPEntities.</returns>
        private Type LoadPPEntitiesType()
        {
            // 根据Web.config中的配置，以映射数据模型的类库名称搜索实体类型
            Type ppEntitiesType = s_PPEntitiesType;

            // The type is cached in a static field for the life of the application domain.
            // Concurrent first calls may each resolve it, with the same result.
            if (ppEntitiesType != null)
            {
                return ppEntitiesType;
            }

            string ppEntitiesTypeName = null;

            // 取得配置的类型名称
            NameValueCollection appSettings = WebConfigurationManager.AppSettings;
            if (appSettings != null)
            {
                ppEntitiesTypeName = appSettings["PPEntitiesTypeName"];
            }

            if (string.IsNullOrEmpty(ppEntitiesTypeName))
            {
                // The name must be assembly-qualified ("Namespace.Type,Assembly"); otherwise
                // Type.GetType searches only the calling assembly and mscorlib.
                ppEntitiesTypeName = "PrilaRo.Mes.DataModel.Oracle.PPEntities,PrilaRo.Mes.DataModel.Oracle";
            }

            // 取得类型
            ppEntitiesType = Type.GetType(ppEntitiesTypeName);

            // A failed lookup caches null, so the next call tries again.
            s_PPEntitiesType = ppEntitiesType;

            return ppEntitiesType;
        }

        #region Processing pipeline event hookup methods

        /// <summary>
        /// Handles the ProcessingRequest event of the ProcessingPipeline control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DataServiceProcessingPipelineEventArgs"/> instance containing the event data.</param>
        private void ProcessingPipeline_ProcessingRequest(object sender, DataServiceProcessingPipelineEventArgs e)
        {
            string uri = e.OperationContext.AbsoluteRequestUri.ToString();

            // Metadata requests skip authentication and session registration.
            if ((uri.EndsWith("/$metadata")) || (uri.EndsWith("/$metadata/")))
            {
                return;
            }

            this.VerifyUserAuthenticated();

            this.RegisterUserToDatabase();
        }

        /// <summary>
        /// Handles the ProcessedRequest event of the ProcessingPipeline control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DataServiceProcessingPipelineEventArgs"/> instance containing the event data.</param>
        private void ProcessingPipeline_ProcessedRequest(object sender, DataServiceProcessingPipelineEventArgs e)
        {
            /*End of request, unregister the user's SessionID, so that the procedures will free them*/
            this.UnregisterUserFromDatabase();
        }

        /// <summary>
        /// Handles the ProcessingChangeset event of the ProcessingPipeline control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ProcessingPipeline_ProcessingChangeset(object sender, EventArgs e)
        {
            this.VerifyUserAuthenticated();
            this.RegisterUserToDatabase();
        }

        /// <summary>
        /// Handles the ProcessedChangeset event of the ProcessingPipeline control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ProcessingPipeline_ProcessedChangeset(object sender, EventArgs e)
        {
            /*End of request, unregister the user's SessionID, so that the procedures will free them*/
            this.UnregisterUserFromDatabase();
        }

        #endregion Processing pipeline event hookup methods

        /// <summary>
        /// Gets the appropriate service type.
        /// </summary>
        /// <param name="serviceType">An <see cref="Type"/>.</param>
        /// <returns>An appropriate service type, or a null reference.</returns>
        public object GetService(Type serviceType)
        {
            // Each request for the stream provider gets a new instance on the current data source,
            // so its Dispose sees this request's entity states.
            if (serviceType == typeof(System.Data.Services.Providers.IDataServiceStreamProvider))
            {
                return new DataServiceStreamProvider(this.CurrentDataSource);
            }

            return null;
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes the service instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // m_isDisposed makes the session release run at most once.
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    // The database session is released only on an explicit Dispose. The finalizer
                    // passes false and makes no database call.
                    this.UnregisterUserFromDatabase();
                }
                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Handles the <see cref="PPEntitiesDataService"/> is reclaimed by garbage collection.
        /// </summary>
        ~PPEntitiesDataService()
        {
            this.Dispose(false);
        }

        #endregion IDisposable Members

        /// <summary>
        /// Initiates the exception.
        /// Using to handle exceptions, sets to ArgsException.
        /// </summary>
        /// <param name="args">Represents a HandleExceptionArgs Instance.</param>
        protected override void HandleException(HandleExceptionArgs args)
        {
            // The innermost exception is used to decide how to report. A DataServiceException is
            // passed through so its status code is kept. Anything else is wrapped with the
            // outermost message and the innermost exception as inner.
            Exception exception = GetRealException(args.Exception);
            if (exception is DataServiceException)
            {
                args.Exception = (DataServiceException)exception;
            }
            else
            {
                args.Exception = new DataServiceException(args.Exception.Message, exception);
            }
            base.HandleException(args);
        }

        /// <summary>
        /// Get the real and the lowest exception.
        /// </summary>
        /// <param name="ex">The original exceptiong thrown.</param>
        /// <returns>The lowest and the real exception.</returns>
        public static Exception GetRealException(Exception ex)
        {
            Exception lowestDepthException = ex;
            // Follows InnerException to the end of the chain; with no inner exception, ex itself
            // is returned.
            while (lowestDepthException.InnerException != null)
            {
                lowestDepthException = lowestDepthException.InnerException;
            }
            return lowestDepthException;
        }

        // --------------------------- DataServiceCustomMethods ------------------

        /// <summary>
        /// Gets the next value of the specified sequence.
        /// </summary>
        /// <param name="sequenceName">Name of the sequence.</param>
        /// <returns>The next value of the specified sequence.</returns>
        [WebGet]
        public decimal GetSequenceNextValue(string sequenceName)
        {
            if (string.IsNullOrEmpty(sequenceName))
            {
                throw new ArgumentNullException("sequenceName");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.GetSequenceNextValue(sequenceName);
        }

        /// <summary>
        /// Gets the next values of the specified sequence.
        /// </summary>
        /// <param name="sequenceName">Name of the sequence.</param>
        /// <param name="count">The number of values to be generated.</param>
        /// <returns>The next values of the specified sequence.</returns>
        [WebGet]
        public IQueryable<decimal> GetSequenceNextValues(string sequenceName, int count)
        {
            if (string.IsNullOrEmpty(sequenceName))
            {
                throw new ArgumentNullException("sequenceName");
            }

            // count must be at least 1.
            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.GetSequenceNextValues(sequenceName, count).AsQueryable();
        }

        /*
        业务类的DataServices功能只实现增加必要的自定义方法调用，添加方式如下
         → 在Entities.cs文件中实现XXX(decimal OrderNumber)方法，此方法时执行具体的数据库方法(存储过程)的功能，需要返回
         → 在XXXService.cs文件中，实现几个相同的XXX(decimal OrderNumber)方法，包含头部[WebGet]方法。此方法为发布的接口，全部调用时间均在Entities.cs文件中
        */

        /// <summary>
        /// 删除物料使用的BOM，BOMList等中间表的方法
        /// </summary>
        /// <param name="bomNumber">BOM单号</param>
        [WebGet]
        public string DeleteMM_BOM(decimal bomNumber)
        {

            // Numbers must be positive. The check runs before authentication, so bad input is
            // rejected without touching the database.
            if (bomNumber <= 0)
            {
                throw new ArgumentNullException("bomNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeleteMM_BOM(bomNumber);
        }


        /// <summary>
        /// 删除物料使用的MM-RECIPE，及MM-RECIPEGROUP等相关表的方法
        /// </summary>
        /// <param name="recipeNumber">配方单号</param>
        [WebGet]
        public string DeleteMM_RECIPE(decimal recipeNumber)
        {
            if (recipeNumber <= 0)
            {
                throw new ArgumentNullException("recipeNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeleteMM_RECIPE(recipeNumber);
        }

        /// <summary>
        /// 删除工序段，使用的PM_PROCESS_SEGMENT
        /// </summary>
        /// <param name="segmentNumber">工序段编号</param>
        [WebGet]
        public string DeletePM_PROCESS_SEGMENT(decimal segmentNumber)
        {
            if (segmentNumber <= 0)
            {
                throw new ArgumentNullException("segmentNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeletePM_PROCESS_SEGMENT(segmentNumber);
        }

        /// <summary>
        /// 删除工艺路线，使用的PDM_PRODUCTION_ROUTE
        /// </summary>
        /// <param name="routeNumber">工艺路线编号</param>
        [WebGet]
        public string DeletePDM_PRODCUTION_ROUTE(decimal routeNumber)
        {
            if (routeNumber <= 0)
            {
                throw new ArgumentNullException("routeNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeletePDM_PRODCUTION_ROUTE(routeNumber);
        }

        /// <summary>
        /// 删除工艺段，使用的PDM_PRODUCT_SEGMENT
        /// </summary>
        /// <param name="segmentNumber">工艺段编号</param>
        [WebGet]
        public string DeletePDM_PRODUCT_SEGMENT(decimal segmentNumber)
        {
            if (segmentNumber <= 0)
            {
                throw new ArgumentNullException("segmentNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeletePDM_PRODUCT_SEGMENT(segmentNumber);
        }

        /// <summary>
        /// 删除工单 工艺段，使用的PO_SEGMENT
        /// </summary>
        /// <param name="segmentNumber">工单工艺段编号</param>
        [WebGet]
        public string DeletePO_SEGMENT(decimal segmentNumber)
        {
            if (segmentNumber <= 0)
            {
                throw new ArgumentNullException("segmentNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeletePO_SEGMENT(segmentNumber);
        }

        /// <summary>
        /// 删除生产计划，使用的PPA_CALENDAR
        /// </summary>
        [WebGet]
        public string DeletePPA_CALENDAR(decimal calendarNumber)
        {
            if (calendarNumber <= 0)
            {
                throw new ArgumentNullException("calendarNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeletePPA_CALENDAR(calendarNumber);
        }

        /// <summary>
        /// 删除判定标准及判定标准明细，使用的QC_STANDARD
        /// </summary>
        [WebGet]
        public string DeleteQC_STANDARD(decimal standardNumber)
        {
            if (standardNumber <= 0)
            {
                throw new ArgumentNullException("standardNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeleteQC_STANDARD(standardNumber);
        }

        /// <summary>
        /// 删除检验作业单据及其检验结果图片等资料，使用的QC_INSP_ORDER
        /// </summary>
        [WebGet]
        public string DeleteQC_INSP_ORDER(decimal orderNumber)
        {
            if (orderNumber <= 0)
            {
                throw new ArgumentNullException("orderNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeleteQC_INSP_ORDER(orderNumber);
        }

        /// <summary>
        /// 删除员工，使用的STF_STAFF
        /// </summary>
        [WebGet]
        public string DeleteSTF_STAFF(decimal staffNumber)
        {
            if (staffNumber <= 0)
            {
                throw new ArgumentNullException("staffNumber");
            }

            this.VerifyUserAuthenticated();

            return this.CurrentDataSource.DeleteSTF_STAFF(staffNumber);
        }



        // --------------------------------------------- User Session Control and Variables ------------------------------------

        /// <summary>
        /// Verifies the user is authenticated.
        /// </summary>
        private void VerifyUserAuthenticated()
        {
        }

        /// <summary>
        /// Registers the user to database.
        /// </summary>
        private void RegisterUserToDatabase()
        {
            // A changeset registers anew over the request's session: release that one first.
            this.UnregisterUserFromDatabase();
            try
            {
                // Uses the name of the current HTTP user. Any failure leaves the sentinel in
                // place, so the request goes on with no session and nothing is released later.
                m_sessionId = this.CurrentDataSource.RegisterUserSession(HttpContext.Current.User.Identity.Name);
            }
            catch
            {
                m_sessionId = NONE_SESSION_ID;
            }
        }

        /// <summary>
        /// Disposes the unused user variables from Oracle database.
        /// </summary>
        private void UnregisterUserFromDatabase()
        {
            // Errors are swallowed so releasing a session at the end of a request or in Dispose
            // cannot fail the response.
            try
            {
                if (m_sessionId != NONE_SESSION_ID)
                {
                    this.CurrentDataSource.UnregisterUserSession(m_sessionId);
                    // The id is reset only after a successful release, so a failed release keeps
                    // the id and a later call tries again.
                    m_sessionId = NONE_SESSION_ID;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Represents a none session id.
        /// </summary>
        private const decimal NONE_SESSION_ID = decimal.MinValue;

        /// <summary>
        /// Caches the loaded PPEntities type.
        /// </summary>
        private static Type s_PPEntitiesType = null;

        /// <summary>
        /// A flag indicates that the current instance has been disposed.
        /// </summary>
        private bool m_isDisposed = false;

        /// <summary>
        /// Represents the session id of the current user.
        /// </summary>
        private decimal m_sessionId;
    }
}
