using System.Linq;
using System.Net.Http;
using Xunit;

namespace PrilaRo.Mes.DBMServer.Tests
{
    /// <summary>
    /// Cross-origin calls; the login cookie.
    /// </summary>
    public class WebTests
    {
        private static string Header(HttpResponseMessage response, string name)
        {
            // Repeated header values are joined with commas; null means the header is absent,
            // which the asserts use to check that a header is missing.
            return response.Headers.Contains(name) ? string.Join(",", response.Headers.GetValues(name)) : null;
        }

        [Fact]
        public void CrossOriginCallsAreAllowed()
        {
            var preflight = new HttpRequestMessage(HttpMethod.Options, Backend.Services + "PPEntitiesDataService.svc/GetSequenceNextValue");
            preflight.Headers.Add("Origin", "http://localhost");
            // This preflight is built before the requested-headers line below is added to the
            // other one, so it carries only Origin.
            var plainPreflight = new HttpRequestMessage(HttpMethod.Options, preflight.RequestUri);
            plainPreflight.Headers.Add("Origin", "http://localhost");
            preflight.Headers.Add("Access-Control-Request-Headers", "X-Mes-Client");
            var call = new HttpRequestMessage(HttpMethod.Get, Backend.Services + "PPEntitiesDataService.svc/GetSequenceNextValue?sequenceName='PO_SEQ_NO'");
            call.Headers.Add("Origin", "http://localhost");
            var foreignCall = new HttpRequestMessage(HttpMethod.Get, call.RequestUri);
            // An origin the server does not allow.
            foreignCall.Headers.Add("Origin", "http://foreign.example");

            HttpResponseMessage answer = Backend.Http.SendAsync(preflight).Result;
            HttpResponseMessage plainAnswer = Backend.Http.SendAsync(plainPreflight).Result;
            HttpResponseMessage callAnswer = Backend.Http.SendAsync(call).Result;
            HttpResponseMessage foreignAnswer = Backend.Http.SendAsync(foreignCall).Result;

            // The allowed origin is echoed back.
            Assert.Equal("http://localhost", Header(answer, "Access-Control-Allow-Origin"));
            Assert.Equal("true", Header(answer, "Access-Control-Allow-Credentials"));
            Assert.Equal("GET, POST, PUT, DELETE, PATCH", Header(answer, "Access-Control-Allow-Methods"));
            // A preflight result may be cached for 86400 seconds, which is one day.
            Assert.Equal("86400", Header(answer, "Access-Control-Max-Age"));
            // The header named in Access-Control-Request-Headers is echoed back.
            Assert.Equal("X-Mes-Client", Header(answer, "Access-Control-Allow-Headers"));
            Assert.Equal("text/plain", answer.Content.Headers.ContentType.MediaType);
            // The preflight answer is an empty text/plain body.
            Assert.Empty(answer.Content.ReadAsByteArrayAsync().Result);
            // Without requested headers, the preflight allows a fixed default list.
            Assert.Equal("Content-Type,SOAPAction,Accept,Origin", Header(plainAnswer, "Access-Control-Allow-Headers"));
            Assert.Equal("http://localhost", Header(callAnswer, "Access-Control-Allow-Origin"));
            Assert.Equal("true", Header(callAnswer, "Access-Control-Allow-Credentials"));
            // The allowed methods are sent only on preflights, not on an actual call.
            Assert.Null(Header(callAnswer, "Access-Control-Allow-Methods"));
            Assert.True(callAnswer.IsSuccessStatusCode);
            // A foreign origin gets no CORS headers at all.
            Assert.Null(Header(foreignAnswer, "Access-Control-Allow-Origin"));
            Assert.Null(Header(foreignAnswer, "Access-Control-Allow-Credentials"));
        }

        [Fact]
        public void LoginSetsAScriptReadableFormsCookie()
        {
            HttpResponseMessage right, wrong;
            // Login returns its bool result inside the ASMX "d" property.
            bool rightResult = (bool)Backend.PostJson("AuthenticationService.asmx/Login", new { userName = "operator", password = "operator", customCredential = "", isPersistent = false }, out right);
            bool wrongResult = (bool)Backend.PostJson("AuthenticationService.asmx/Login", new { userName = "operator", password = "wrong", customCredential = "", isPersistent = false }, out wrong);

            string[] cookies = right.Headers.GetValues("Set-Cookie").ToArray();
            Assert.True(rightResult);
            // Exactly one cookie is set, named .MESAUTH, and it has no HttpOnly flag, so page
            // scripts can read it.
            Assert.Single(cookies);
            Assert.StartsWith(".MESAUTH=", cookies[0]);
            Assert.DoesNotContain("HttpOnly", cookies[0]);
            Assert.False(wrongResult);
            // A wrong password answers false and sets no cookie.
            Assert.False(wrong.Headers.Contains("Set-Cookie"));
        }
    }
}
