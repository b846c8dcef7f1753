/*
 * Exercises the shared helpers without the server. It round-trips InterfaceResult through its XML
 * form, saves XML to a file and empties a folder that contains a read-only file. It also checks
 * the string Cut and DistinctBy extensions, and the text ExceptionUtils builds from a nested
 * entity validation error.
 */
using System;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using PrilaRo.Mes.DBMServer.Services;
using Xunit;

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// The public interface helpers.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void InterfaceResultIsSerializedAsXml()
        {
            // A true result serializes as ResultCode "Y" and false as "N"; the two results are
            // read back through XmlSerializeUtil.
            var plain = (InterfaceResult)XmlSerializeUtil.Deserialize(typeof(InterfaceResult), CustomIntfUtils.GenerateInterfaceResult(true, "done"));
            var withData = (InterfaceResult)XmlSerializeUtil.Deserialize(typeof(InterfaceResult), CustomIntfUtils.GenerateInterfaceResult(false, "failed", "a", "b", "c"));

            // Data arguments that are not passed stay null after the round trip.
            Assert.Equal(new[] { "Y", "done", null }, new[] { plain.ResultCode, plain.Message, plain.DataArg01 });
            Assert.Equal(new[] { "N", "failed", "a", "b", "c" }, new[] { withData.ResultCode, withData.Message, withData.DataArg01, withData.DataArg02, withData.DataArg03 });
        }

        [Fact]
        public void FilesAreSavedAndFoldersEmptied()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            string xmlFile = Path.Combine(folder, "sub", "result.xml");

            FileUtils.SaveXmlDataToFile(xmlFile, CustomIntfUtils.GenerateInterfaceResult(true, "saved"));
            var saved = (InterfaceResult)XmlSerializeUtil.Deserialize(typeof(InterfaceResult), File.ReadAllText(xmlFile));
            // The read-only flag shows that emptying the folder also removes read-only files.
            File.SetAttributes(xmlFile, FileAttributes.ReadOnly);
            // The folder itself is kept while its files and its sub folder are removed, as the
            // next two asserts check.
            FileUtils.DeleteDirectoryFolder(folder);

            Assert.Equal("saved", saved.Message);
            Assert.True(Directory.Exists(folder));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
            // Content that is not XML raises an XmlException.
            Assert.Throws<System.Xml.XmlException>(() => FileUtils.SaveXmlDataToFile(xmlFile, "<not xml"));
            // The folder is empty by now, so a non-recursive delete succeeds.
            Directory.Delete(folder);
        }

        [Fact]
        public void StringsAndSequencesAreCut()
        {
            // A string at the limit is unchanged.
            Assert.Equal("abc", "abc".Cut(3));
            // A longer string keeps two characters plus the one-character "…" marker, which fits
            // the limit of 3.
            Assert.Equal("ab…", "abcd".Cut(3));
            // With a marker as long as the limit, only the marker is left.
            Assert.Equal("...", "abcd".Cut(2, "..."));
            // Null becomes an empty string rather than throwing.
            Assert.Equal(string.Empty, ((string)null).Cut(3));
            // The first item for each key wins and order is kept, so "a2" is dropped after "a1".
            Assert.Equal(new[] { "a1", "b1" }, new[] { "a1", "b1", "a2" }.DistinctBy(s => s[0]).ToArray());
        }

        [Fact]
        public void ExceptionInfoTellsValidationErrors()
        {
            // An entry without a context: the helper reads the validation errors alone.
            var entry = (DbEntityEntry)FormatterServices.GetUninitializedObject(typeof(DbEntityEntry));
            var validation = new DbEntityValidationException("invalid", new[]
            {
                new DbEntityValidationResult(entry, new[] { new DbValidationError("PATH", "too long") })
            });

            // The validation error sits one level down as an inner exception, so the helper has to
            // walk inner exceptions to report it.
            string info = ExceptionUtils.GetInnerExecptionInfo(new InvalidOperationException("outer", validation));

            Assert.Contains("outer", info);
            // Each validation error is written as (P:property,E:message) after the exception's
            // type name.
            Assert.Contains("DbEntityValidationException:(P:PATH,E:too long)", info);
        }
    }
}
