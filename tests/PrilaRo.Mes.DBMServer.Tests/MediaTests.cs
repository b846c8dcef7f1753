/*
 * Drives the media entity sets of both data services. An upload sends the raw bytes, with the key,
 * relative path and (for images) the order packed colon-separated into a hex-encoded Slug header.
 * The provider stores the bytes under src/Desktop/Files/<entity type>/<path>. The tests then read,
 * replace and delete through $value and the entity URL, and check the stored file at each step.
 * Other tests check refused Slugs and paths, and that reading an entity set returns at most one
 * page of 100 rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// Files of the media entities, kept by the services' stream providers; reading entity sets.
    /// </summary>
    public class MediaTests
    {
        private const string Image = "PPEntitiesDataService.svc/QC_INSP_ORDER_IMAGE";

        private const string UserFile = "CustomEntitiesDataService.svc/USER_FILE";

        private static decimal NewFileNumber()
        {
            // SYS_SEQ_NO gives each test a file number no earlier row uses.
            return Convert.ToDecimal(Backend.Sql("SELECT nextval('SYS_SEQ_NO')"));
        }

        private static HttpResponseMessage Upload(string entitySet, string slug, byte[] content)
        {
            var body = new ByteArrayContent(content);
            var request = new HttpRequestMessage(HttpMethod.Post, Backend.Services + entitySet) { Content = body };
            // A null slug leaves the header out entirely.
            if (slug != null)
            {
                request.Headers.Add("Slug", Backend.Slug(slug));
            }
            return Backend.Http.SendAsync(request).Result;
        }

        /// <summary>
        /// Where the stream provider keeps a file: src/Desktop/Files, then the entity type, then
        /// the relative path from the Slug.
        /// </summary>
        private static string StoredFile(string entityType, string path)
        {
            return Path.Combine(Backend.Root, "src/Desktop/Files", entityType, path);
        }

        [Theory]
        [InlineData(Image, "QC_INSP_ORDER_IMAGE", ":7", "image/png")]
        [InlineData(UserFile, "USER_FILE", "", "image/png")]
        public void FileIsUploadedReadReplacedAndDeleted(string entitySet, string entityType, string extraFields, string contentType)
        {
            decimal number = NewFileNumber();
            string path = "job/" + number + ".png";
            byte[] content = Encoding.UTF8.GetBytes("the first content of file " + number);
            byte[] replacement = Encoding.UTF8.GetBytes("replaced");
            // The key is written as a decimal literal with the "M" suffix.
            string entity = entitySet + "(" + number + "M)";

            // For an image with number 1234 this sends "1234:job/1234.png:7", the third field
            // being the image's order.
            HttpResponseMessage uploaded = Upload(entitySet, number + ":" + path + extraFields, content);
            JObject created = JObject.Parse(uploaded.Content.ReadAsStringAsync().Result);
            byte[] stored = File.ReadAllBytes(StoredFile(entityType, path));
            HttpResponseMessage download = Backend.Send(HttpMethod.Get, entity + "/$value");
            byte[] downloaded = download.Content.ReadAsByteArrayAsync().Result;
            // A PUT to $value replaces the stored bytes and answers 204 No Content.
            HttpResponseMessage replaced = Backend.Send(HttpMethod.Put, entity + "/$value", new ByteArrayContent(replacement));
            byte[] afterReplace = Backend.Send(HttpMethod.Get, entity + "/$value").Content.ReadAsByteArrayAsync().Result;
            HttpResponseMessage deleted = Backend.Send(HttpMethod.Delete, entity);

            Assert.Equal(HttpStatusCode.Created, uploaded.StatusCode);
            Assert.Equal(number, (decimal)created["FILE_NO"]);
            Assert.Equal(path, (string)created["PATH"]);
            // The server fills in FILE_ID, which must be 32 characters long.
            Assert.Equal(32, ((string)created["FILE_ID"]).Length);
            Assert.Equal(content, stored);
            Assert.Equal(content, downloaded);
            // The content type follows the .png extension; a .jpg gives image/jpeg in
            // UploadOfAnImageSetsItsOrder.
            Assert.Equal(contentType, download.Content.Headers.ContentType.MediaType);
            Assert.Equal(HttpStatusCode.NoContent, replaced.StatusCode);
            Assert.Equal(replacement, afterReplace);
            Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
            // Deleting the entity also deletes its stored file.
            Assert.False(File.Exists(StoredFile(entityType, path)));
            Assert.Equal(404, Backend.GetError(entity).Item1);
        }

        [Fact]
        public void UploadOfAnImageSetsItsOrder()
        {
            decimal number = NewFileNumber();

            // The third Slug field, 42, becomes the image's ORDER_NO.
            Upload(Image, number + ":order/" + number + ".jpg:42", new byte[] { 1 });

            Assert.Equal(42m, Backend.Sql("SELECT \"ORDER_NO\" FROM \"QC_INSP_ORDER_IMAGE\" WHERE \"FILE_NO\" = @p0", number));
            // The key also works without the "M" suffix.
            Assert.Equal("image/jpeg", Backend.Send(HttpMethod.Get, Image + "(" + number + ")/$value").Content.Headers.ContentType.MediaType);
        }

        [Theory]
        [InlineData(Image, "QC_INSP_ORDER_IMAGE", ":1")]
        [InlineData(UserFile, "USER_FILE", "")]
        public void ProvidersRefuseBadUploads(string entitySet, string entityType, string extraFields)
        {
            decimal number = NewFileNumber();
            // This first upload takes the number and a stored file, which the duplicate upload
            // below must leave untouched.
            Upload(entitySet, number + ":taken/" + number + ".bin" + extraFields, new byte[] { 1, 2 });

            // GetError posts without a Slug header; the answer is a 500 with this exact message.
            var noSlug = Backend.GetError(entitySet, HttpMethod.Post, new ByteArrayContent(new byte[] { 1 }));
            // A Slug with only a number and no path is invalid.
            HttpResponseMessage tooFewFields = Upload(entitySet, (number + 1).ToString(), new byte[] { 1 });
            // A first field that is not a number makes the Slug invalid.
            HttpResponseMessage badNumber = Upload(entitySet, "x:bad.bin" + extraFields, new byte[] { 1 });
            // A path that climbs out of the provider's folder is refused with 400 rather than 500.
            HttpResponseMessage outsideFolder = Upload(entitySet, (number + 1) + ":../../escape.bin" + extraFields, new byte[] { 1 });
            // Reusing a taken number fails with 500; the second file must not be written and the
            // first must keep its bytes.
            HttpResponseMessage numberTaken = Upload(entitySet, number + ":taken/second.bin" + extraFields, new byte[] { 3 });

            Assert.Equal(Tuple.Create(500, "Internal Server Error: the Slug header is empty."), noSlug);
            Assert.Equal(500, (int)tooFewFields.StatusCode);
            Assert.Contains("the Slug header '" + (number + 1) + "' is invalid", tooFewFields.Content.ReadAsStringAsync().Result);
            Assert.Equal(500, (int)badNumber.StatusCode);
            Assert.Contains("the Slug header 'x:bad.bin" + extraFields + "' is invalid", badNumber.Content.ReadAsStringAsync().Result);
            Assert.Equal(400, (int)outsideFolder.StatusCode);
            Assert.Contains("The file path '../../escape.bin' is invalid.", outsideFolder.Content.ReadAsStringAsync().Result);
            Assert.Equal(500, (int)numberTaken.StatusCode);
            Assert.False(File.Exists(StoredFile(entityType, "taken/second.bin")));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(StoredFile(entityType, "taken/" + number + ".bin")));
        }

        [Fact]
        public void EntitySetsAreReadAPageAtATime()
        {
            // A single statement inserts 101 user files and returns the lowest new FILE_NO. There
            // are then more rows than one page holds.
            decimal first = (decimal)Backend.Sql("WITH page AS (INSERT INTO \"USER_FILE\" SELECT nextval('SYS_SEQ_NO'), 'id', 'page' FROM generate_series(1, 101) RETURNING \"FILE_NO\") SELECT MIN(\"FILE_NO\") FROM page");
            decimal image = NewFileNumber();
            Backend.Sql("INSERT INTO \"QC_INSP_ORDER_IMAGE\" VALUES (@p0, 'id', 'one.png', 3)", image);

            JArray userFiles = JArray.Parse(Backend.Get("CustomEntitiesDataService.svc/USER_FILE"));
            JArray images = JArray.Parse(Backend.Get("PPEntitiesDataService.svc/QC_INSP_ORDER_IMAGE"));
            JObject userFile = JObject.Parse(Backend.Get(UserFile + "(" + first + ")"));
            JObject oneImage = JObject.Parse(Backend.Get(Image + "(" + image + ")"));

            // At least 101 rows exist, but a single read returns exactly 100, which is the page
            // size.
            Assert.Equal(100, userFiles.Count);
            Assert.Contains(images, i => (decimal)i["FILE_NO"] == image && (decimal)i["ORDER_NO"] == 3);
            Assert.Equal(first, (decimal)userFile["FILE_NO"]);
            Assert.Equal("one.png", (string)oneImage["PATH"]);
            // An unknown set and a key with no row both answer 404.
            Assert.Equal(404, Backend.GetError("CustomEntitiesDataService.svc/NO_SUCH_SET").Item1);
            Assert.Equal(404, Backend.GetError(UserFile + "(0)").Item1);
        }
    }
}
