/*
 * Static helpers for local files. One parses an XML string and writes it to disk. The other
 * empties a directory tree by recursion, deleting its files and subfolders but leaving the given
 * directory in place.
 */
using System;
using System.IO;
using System.Xml;

namespace PrilaRo.Mes.DBMServer.Services
{
    /// <summary>
    /// 文件操作工具类
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// 将XML数据保存到XML文档中
        /// </summary>
        /// <param name="filePath">XML文档路径</param>
        /// <param name="xmlData">XML数据</param>
        public static void SaveXmlDataToFile(string filePath, string xmlData)
        {
            var doc = new XmlDocument();
            // With no resolver, DTDs and external entities are not fetched while parsing, and
            // malformed XML throws before the file is written.
            doc.XmlResolver = null;
            doc.LoadXml(xmlData);
            doc.Save(filePath);
        }

        /// <summary>
        /// 删除目标目录下所有文件和文件夹(包含子文件、子文件夹)
        /// </summary>
        /// <param name="directory">目录</param>
        public static void DeleteDirectoryFolder(string directory)
        {
            foreach (string entry in Directory.GetFileSystemEntries(directory))
            {
                if (File.Exists(entry))
                {
                    var info = new FileInfo(entry);
                    // Flag text such as "ReadOnly, Archive" matches here, and File.Delete refuses
                    // a read-only file.
                    if (info.Attributes.ToString().IndexOf("ReadOnly") != -1)
                    {
                        info.Attributes = FileAttributes.Normal;
                    }
                    File.Delete(entry);
                }
                else
                {
                    var info = new DirectoryInfo(entry);
                    if (info.GetFileSystemInfos().Length > 0)
                    {
                        // Directory.Delete below is not recursive and fails on a non-empty folder,
                        // so its contents are removed first.
                        DeleteDirectoryFolder(info.FullName);
                    }
                    Directory.Delete(entry);
                }
            }
        }
    }
}
