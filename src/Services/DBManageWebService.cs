/*
 * Offers the database backup as a script-callable ASMX web method that always returns a JSON
 * string instead of throwing. BackupCurrentDatabase takes a static lock, calls
 * DBManageUtils.BackupCurrentDatabase and serializes a BackupResponse. On success it sets STATUS
 * true with FILE_NAME and EXP_LOG; on any exception it sets STATUS false with ERROR_MSG.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.ServiceModel.Web;
using PrilaRo.Mes.DataModel;
using System.Data.Odbc;
using System.Web.Hosting;
using System.Web.UI.WebControls;
using System.Web.Configuration;
using System.Reflection;
using System.Data.Common;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using PrilaRo.Mes.DBMServer.Services.DBManage;
using Newtonsoft.Json;

namespace PrilaRo.Mes.DBMServer.Services
{
    /// <summary>
    /// DBManageWebService 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class DBManageWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// 日志处理对象，用于输出本类中的日志信息
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 日志头
        /// </summary>
        private static readonly string s_traceHeader = "DBManage";

        /// <summary>
        /// 数据库管理操作互斥锁
        /// </summary>
        private static object s_lockDBBackup = new object();

        /// <summary>
        /// 备份当前所连接的数据，并以JSON字符串形式返回操作结果
        /// </summary>
        /// <returns>JSON字符串形式的操作结果，包含[操作状态]、[备份文件名]和[备份日志]</returns>
        [WebMethod]
        public string BackupCurrentDatabase()
        {
            // The lock object is static, so only one backup runs at a time within the application
            // domain and later callers wait. This also keeps two runs from sharing the fixed batch
            // file and log name.
            lock (s_lockDBBackup)
            {
                try
                {
                    log.Info(string.Format("[{0}]调用方法：{1},即将开始进行数据库备份……", s_traceHeader, MethodInfo.GetCurrentMethod().Name));
                    //初始化备份数据库，生成脚本，并执行备份
                    Tuple<string, string> backupResult = DBManageUtils.BackupCurrentDatabase();

                    var backupFileName = backupResult.Item1;

                    var backupExpLog = backupResult.Item2;

                    //存放操作结果以供返回
                    var response = new BackupResponse() { STATUS = true, FILE_NAME = backupFileName, EXP_LOG = backupExpLog };

                    log.Info(string.Format("[{0}]调用方法：{1}，响应结果：{2}", s_traceHeader, MethodInfo.GetCurrentMethod().Name, response));

                    // Newtonsoft writes the property names as declared, so clients read STATUS,
                    // FILE_NAME and EXP_LOG, and ERROR_MSG comes out as null on success.
                    return JsonConvert.SerializeObject(response);

                }
                catch (Exception ex)
                {
                    log.Error(string.Format("[{0}]数据库备份发生异常，异常原因：{1}", s_traceHeader, ex.ToString()));

                    // The message returned to the caller holds the DBManage prefix and only
                    // ex.Message; the stack trace goes to the error log alone.
                    var failureMsg = string.Format("[{0}]数据库备份发生异常，异常原因：{1}", s_traceHeader, ex.Message);

                    //存放操作结果以供返回
                    var response = new BackupResponse() { STATUS = false, ERROR_MSG = failureMsg };

                    return JsonConvert.SerializeObject(response);
                }
            }

        }





    }


}
