/*
 * Helpers that drive the running server from outside. They send HTTP requests to its services and
 * read or seed its PostgreSQL database directly, using the connection string from the server's own
 * Web.config. Root points the tests at the repository's src folders, where they check files the
 * server writes. Services prefixes every request path. Every call blocks on the task's Result, so
 * each helper returns only once the answer has arrived.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

// The tests share one server and its database, and read what requests leave behind there.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// The server that scripts/test.sh starts (scripts/start.sh), its database and its folders.
    /// </summary>
    internal static class Backend
    {
        /// <summary>
        /// Five folders above the test binaries' folder; the tests treat this as the repository
        /// root that holds src/.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        /// <summary>
        /// BACKEND_PORT overrides the port, with 8080 as the default; each helper appends a path
        /// under /Services/ to this.
        /// </summary>
        public static readonly string Services = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("BACKEND_PORT") ?? "8080") + "/Services/";

        /// <summary>
        /// Only the first add element under connectionStrings is read, so the tests use the same
        /// database as the server.
        /// </summary>
        private static readonly string ConnectionString = XDocument.Load(Path.Combine(Root, "src/Web.config")).Descendants("connectionStrings").Elements("add").First().Attribute("connectionString").Value;

        /// <summary>
        /// With cookies off, no cookie from one response is kept and sent with a later request, so
        /// each call stands alone.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseCookies = false });

        public static HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null)
        {
            // The status code is not checked here; callers decide what a failure means.
            return Http.SendAsync(new HttpRequestMessage(method, Services + path) { Content = content }).Result;
        }

        public static string Get(string path)
        {
            HttpResponseMessage response = Send(HttpMethod.Get, path);
            string text = response.Content.ReadAsStringAsync().Result;
            // A failing status fails the test, with the response body as the message.
            Assert.True(response.IsSuccessStatusCode, text);
            return text;
        }

        /// <summary>
        /// Calls a data service and answers its status code and error message.
        /// </summary>
        public static Tuple<int, string> GetError(string path, HttpMethod method = null, HttpContent content = null)
        {
            HttpResponseMessage response = Send(method ?? HttpMethod.Get, path, content);
            // The body must be JSON holding error.message; any other body makes Parse throw
            // instead of returning the status.
            return Tuple.Create((int)response.StatusCode, (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["error"]["message"]);
        }

        /// <summary>
        /// Calls a method of an ASMX service as JSON and answers its result.
        /// </summary>
        public static JToken PostJson(string path, object arguments, out HttpResponseMessage response)
        {
            response = Send(HttpMethod.Post, path, new StringContent(JObject.FromObject(arguments).ToString(), Encoding.UTF8, "application/json"));
            // ASMX JSON answers wrap the method's return value in a "d" property.
            return JObject.Parse(response.Content.ReadAsStringAsync().Result)["d"];
        }

        public static string Slug(string text)
        {
            // Each UTF-8 byte becomes two uppercase hex digits, for example "1:a" gives "313A61".
            return string.Concat(Encoding.UTF8.GetBytes(text).Select(b => b.ToString("X2")));
        }

        public static object Sql(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind as @p0, @p1 and so on in order, so one value can be used several
                    // times by repeating its name.
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                connection.Open();
                // Returns the first column of the first row, and Npgsql returns COUNT(*) as a
                // long, which is why callers compare counts with 0L.
                return command.ExecuteScalar();
            }
        }
    }
}
