/*
 * Exports the MES schema from the server's Oracle database and returns the dump file name with the
 * text of the export log. BackupCurrentDatabase runs the steps in order. CheckDatabaseFile checks
 * the OracleBackupFolder setting, creates that folder and builds the dump and log paths.
 * GenerateOracleBackupCommand builds the expdp command from the OracleHomeFolder setting. The
 * command is then written to a batch file under ~/BatchTemp and run through cmd.exe, and the
 * method waits for it to end. Both folders are read once from the application settings into static
 * fields. Each step logs its failure and wraps it again, so callers see one Exception whose
 * message holds the nested causes.
 */
using System;
using System.Web;
using PrilaRo.Mes.DataModel;
using System.Web.Configuration;
using System.IO;
using System.Web.Hosting;
using System.Reflection;
using System.Diagnostics;
using Newtonsoft.Json;

namespace PrilaRo.Mes.DBMServer.Services.DBManage
{
    /// <summary>
    /// 响应结果，包含备份状态(状态为true时，还将包含备份文件的相关内容)。
    /// </summary>
    public class BackupResponse
    {
        /// <summary>
        ///  操作状态
        /// </summary>
        public Boolean STATUS { get; set; }

        /// <summary>
        ///  备份失败的原因描述
        ///  状态为false时有效
        /// </summary>
        public string ERROR_MSG { get; set; }

        /// <summary>
        ///  备份后的文件名
        ///  状态为true时有效
        /// </summary>
        public string FILE_NAME { get; set; }

        /// <summary>
        ///  备份日志
        ///  状态为true时有效
        /// </summary>
        public string EXP_LOG { get; set; }

    }

    /// <summary>
    /// 数据库管理相关实用功能处理类
    /// </summary>
    public static class DBManageUtils
    {

        #region 成员变量及静态方法

        /// <summary>
        /// 备份文件存在的路径（ASP.Net环境配置参数）
        /// </summary>
        private static string DatabaseBackupFolder = WebConfigurationManager.AppSettings["OracleBackupFolder"];

        /// <summary>
        /// Oracle主目录路径（ASP.Net环境配置参数）
        /// </summary>
        private static string OracleHomeFolder = WebConfigurationManager.AppSettings["OracleHomeFolder"];

        /// <summary>
        /// 日志处理对象，用于输出本类中的日志信息
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 日志头
        /// </summary>
        private static readonly string s_traceHeader = "DBManage";

        #endregion

        /// <summary>
        /// 备份SERVER上数据库
        /// </summary>
        /// <returns>备份的文件名和备份日志</returns>
        public static Tuple<string, string> BackupCurrentDatabase()
        {
            string backupFilePath = string.Empty;
            string backupLogPath = string.Empty;

            try
            {
                //生成文件名
                var dmpFileName = "PRODDB_DP" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".dmp";
                //检查文件目录及备份文件是否已存在
                var filePaths = CheckDatabaseFile(dmpFileName);

                // The dump path is used only in the success log, while the log path is read back
                // after the export ends.
                backupFilePath = filePaths.Item1;

                backupLogPath = filePaths.Item2;

                log.Info(string.Format("[{0}]数据库备份操作，准备生成备份脚本指令", s_traceHeader));

                //准备Oracle备份命令行
                var oracleBackupCommand = GenerateOracleBackupCommand(dmpFileName, "all_exp.log", "PRODDB", "YOUR_DB_PASSWORD");

                if(string.IsNullOrEmpty(oracleBackupCommand))
                {
                    return null;
                }

                //备份Oracle对应目录（服务器）不存在，先创建
                string batchFileFolder = HostingEnvironment.MapPath("~/BatchTemp");
                // The batch folder sits inside the web application, not the backup folder, and is
                // created on first use so that File.CreateText does not fail on a missing
                // directory.
                if (!Directory.Exists(batchFileFolder))
                {
                    Directory.CreateDirectory(batchFileFolder);
                }
                //准备批处理文件
                string batchFilePath = "~/BatchTemp/expbatchfile.bat";
                //生成新批处理文件
                StreamWriter batchFileWriter = File.CreateText(HostingEnvironment.MapPath(batchFilePath));
                batchFileWriter.WriteLine("@echo off");
                batchFileWriter.WriteLine(oracleBackupCommand);
                batchFileWriter.WriteLine("exit");
                // The writer must be closed before the process starts, or cmd.exe could read an
                // empty or partial script. The file name is fixed, so two backups must not run at
                // once; the web service's static lock serializes them.
                batchFileWriter.Close();

                log.Info(string.Format("[{0}]数据库备份操作，正在启动备份进程……", s_traceHeader));

                //打开进程并执行备份
                Process backupProcess = new Process();
                backupProcess.StartInfo.FileName = "cmd.exe";
                // With /c, cmd.exe runs the batch file and then ends. The path is quoted so that
                // spaces in the mapped site folder do not split it.
                backupProcess.StartInfo.Arguments = "/c \"" + HostingEnvironment.MapPath(batchFilePath) + "\"";
                backupProcess.StartInfo.CreateNoWindow = true;
                try
                {
                    backupProcess.Start();
                    backupProcess.WaitForExit();
                }
                finally
                {
                    //批处理文件中含数据库口令，执行后即删除
                    File.Delete(HostingEnvironment.MapPath(batchFilePath));
                }
                // The exit code is read before Close releases the process. Any nonzero code
                // becomes an exception, and no log is read.
                int exitCode = backupProcess.ExitCode;
                backupProcess.Close();

                if (exitCode != 0)
                {
                    throw new Exception(string.Format("备份进程异常退出，退出代码：{0}", exitCode));
                }

                // The log is read from OracleBackupFolder, while expdp writes into the DUMP_DIR
                // directory object. This run's log is found only when that object points at the
                // same folder.
                string expLogContent = ReadTextFileContent(backupLogPath);

                log.Info(string.Format("[{0}]数据库备份操作完成，备份文件路径：{1}", s_traceHeader, backupFilePath));

                // Returns the bare file name, not the full path, with the whole log text. The name
                // carries a 14-digit timestamp to the second.
                return new Tuple<string, string>(dmpFileName, expLogContent);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[{0}]数据库备份异常中断，异常原因：{1}", s_traceHeader, ex.ToString()));

                // Only the inner Message is kept, so a helper's failure reaches the caller with
                // both prefixes; the full stack goes only to the error log.
                throw new Exception(string.Format("数据库备份异常中断，异常原因：{0}", ex.Message));
            }

        }

        /// <summary>
        /// 确保数据库备份目录存在，并返回备份文件和日志文件的路径
        /// </summary>
        /// <param name="dmpFileName">dmp文件名</param>
        /// <returns>dmp文件和日志文件在服务器上的路径</returns>
        private static Tuple<string, string> CheckDatabaseFile(string dmpFileName)
        {
            try
            {
                // An empty or missing setting is rejected before any disk access. Other bad paths
                // fail in Directory.CreateDirectory and are wrapped again below.
                if(string.IsNullOrEmpty(DatabaseBackupFolder))
                {
                    throw new Exception("系统参数[OracleBackupFolder]配置无效，无法识别数据库备份路径！");
                }


                //若Oracle备份对应目录（服务器）不存在，则创建目录
                if (!Directory.Exists(DatabaseBackupFolder))
                {
                    Directory.CreateDirectory(DatabaseBackupFolder);
                }

                //文件所在路径
                var backupFilePath = Path.Combine(DatabaseBackupFolder, dmpFileName);

                //日志文件所在路径
                var backupLogPath = Path.Combine(DatabaseBackupFolder, "all_exp.log");

                // Item1 is the dump path and Item2 the log path. The log name must match the
                // logfile name passed to GenerateOracleBackupCommand, and since it is constant,
                // each run reuses the same file.
                return new Tuple<string, string>(backupFilePath, backupLogPath);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("[{0}]数据库备份文件初始化失败，异常原因：{1}", s_traceHeader, ex.ToString()));

                throw new Exception(string.Format("数据库备份文件初始化失败，异常原因：{0}！", ex.Message));
            }
        }

        /// <summary>
        /// 产生Oracle备份命令行
        /// </summary>
        /// <returns>Oracle备份命令行</returns>
        private static string GenerateOracleBackupCommand(string dmpFileName, string logFileName, string dbID, string dbPassword)
        {
            try
            {
                // The home folder must be set and must exist, but the expdp path under its bin
                // folder is not checked.
                if(string.IsNullOrEmpty(OracleHomeFolder) || !Directory.Exists(OracleHomeFolder))
                {
                    throw new Exception(string.Format("服务端Oracle主目录配置无效，当前设定目录：{0}！", OracleHomeFolder));
                }

                //拼接路径
                var exeFilePath = Path.Combine(OracleHomeFolder, @"bin", "expdp");

                //拼接输入项
                string inputSection = string.Format(@" USERID='{0}/{1}@{2} AS SYSDBA'", "system", dbPassword, dbID);

                //拼接备份模式
                string expMode = @" directory=DUMP_DIR schemas=MES";

                // For example, with home <home> the result is <home>\bin\expdp
                // USERID='system/<password>@PRODDB AS SYSDBA' directory=DUMP_DIR schemas=MES
                // dumpfile=PRODDB_DP<timestamp>.dmp logfile=all_exp.log. The single quotes keep AS
                // SYSDBA inside the one USERID value.
                var exeSection = exeFilePath + inputSection + expMode;

                //输出，拼接输出项
                var backupCommand = exeSection + " dumpfile=" + dmpFileName + " logfile=" + logFileName;

                return backupCommand;

            }
            catch (Exception ex)
            {
                log.Error(string.Format("[{0}]数据库备份命令生成失败，异常原因：{1}", s_traceHeader, ex.ToString()));

                throw new Exception(string.Format("数据库备份命令生成失败，异常原因：{0}", ex.Message));
            }

        }

        /// <summary>
        /// 读取文本文件的内容
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>读取到的字符串</returns>
        private static string ReadTextFileContent(string filePath)
        {
            // FileShare.ReadWrite lets the log open even if another handle still holds it for
            // writing. StreamReader picks the encoding from a byte order mark and falls back to
            // UTF-8.
            using (FileStream inFile = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var reader = new StreamReader(inFile))
                {
                    return reader.ReadToEnd();
                }
            }
        }

    }
}
