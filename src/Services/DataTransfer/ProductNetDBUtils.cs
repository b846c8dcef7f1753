/*
 * Builds a command line for Oracle's exp utility that exports the objects owned by MES. It reports
 * problems through the out error message and a null return instead of throwing. The Oracle home
 * comes from the OracleHomeFolder setting when one is set, and from a fixed default path
 * otherwise.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;
using System.Web.Configuration;
using System.IO;
using PrilaRo.Mes.DataModel;

namespace PrilaRo.Mes.DBMServer.Services.DataTransfer
{
    /// <summary>
    /// 与ProductNet服务器数据库交互功能
    /// </summary>
    public static class ProductNetDBUtils
    {

        #region 私有成员及方法

        /// <summary>
        /// 产生Oracle备份命令行
        /// </summary>
        /// <param name="dmpFilePath">Oracle数据库备份文件DMP路径</param>
        /// <param name="logFilePath">Oracle备份日志路径</param>
        /// <param name="dbID">Oracle实例名</param>
        /// <param name="dbPassword">Oracle管理员密码</param>
        /// <param name="errorMessage">备份发生错误时的错误消息</param>
        /// <returns>Oracle备份命令行</returns>
        private static string GenerateOracleBackupCommand(string dmpFilePath, string logFilePath, string dbID, string dbPassword,out string errorMessage)
        {

            try
            {
                // Assigned first so that errorMessage is empty on success; the failure paths
                // overwrite it.
                errorMessage = string.Empty;

                string oracleEnvHomePath = "D:\\app\\PrilaRo\\product\\11.2.0\\dbhome_1";

                var oracleCustomHomePath = WebConfigurationManager.AppSettings["OracleHomeFolder"];

                //若ProductNet服务器端配置了Oracle主目录，则使用服务器端的
                if (!string.IsNullOrEmpty(oracleCustomHomePath))
                {
                    oracleEnvHomePath = oracleCustomHomePath;
                }

                // The chosen home folder must exist, but the exp executable under its bin folder
                // is not checked.
                if (!Directory.Exists(oracleEnvHomePath))
                {
                    errorMessage = string.Format("服务端Oracle主目录配置无效，当前目录：{0}！",oracleEnvHomePath);
                    return null;
                }


                var oracleBackupExePath = Path.Combine(oracleEnvHomePath, @"bin", "exp");

                string inputSection = string.Format(" {0}/{1}@{2}", "system", dbPassword, dbID);

                string expMode = " owner=MES FEEDBACK=1000";

                var exeSection = oracleBackupExePath + inputSection + expMode;

                // For example, home <home>, password p and instance X give <home>\bin\exp
                // system/p@X owner=MES FEEDBACK=1000 FILE=<dmp> LOG=<log>. FEEDBACK=1000 makes exp
                // print a progress dot every 1000 rows.
                var backupCommand = exeSection + " FILE=" + dmpFilePath + " LOG=" + logFilePath;

                return backupCommand;

            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Oracle数据库备份命令生成失败，异常原因：{0}！",ex.ToString());
                return null;
            }

        }

        #endregion
    }
}
