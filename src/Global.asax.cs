/*
 * Configures logging at startup, takes over the cookie written when the authentication service
 * signs a user in, and answers cross-origin requests from an allowlist of client origins. The
 * origin list is read once from configuration when the class is first used.
 * Application_BeginRequest adds CORS headers only for listed origins, and it ends preflight
 * requests before any handler runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Routing;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Web.ApplicationServices;
using System.Web.Security;
using System.Web.Configuration;

namespace PrilaRo.Mes.DBMServer
{
    public class Global : HttpApplication
    {
        // 允许携带凭据跨域调用的客户端页面来源（Web.config: CorsAllowedOrigins，以逗号分隔）
        private static readonly string[] s_allowedOrigins = (WebConfigurationManager.AppSettings["CorsAllowedOrigins"] ?? string.Empty)
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(origin => origin.Trim()).ToArray();

        protected void Application_Start(object sender, EventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();
            // Every sign-in through AuthenticationService now goes through the handler below
            // instead of the service's own cookie logic.
            AuthenticationService.CreatingCookie += AuthenticationService_CreatingCookie;
        }

        void AuthenticationService_CreatingCookie(object sender, CreatingCookieEventArgs e)
        {
            //移除Session对应的cookie
            HttpContext.Current.Response.Cookies.Remove("ASP.NET_SessionId");
            //修改FromsAuthTicket对应的cookie
            HttpCookie authCookie = FormsAuthentication.GetAuthCookie(e.UserName, e.IsPersistent, FormsAuthentication.FormsCookiePath);
            authCookie.HttpOnly = false;
            HttpContext.Current.Response.Cookies.Add(authCookie);
            // Tells the authentication service that the cookie is already written, so it does not
            // add a second one.
            e.CookieIsSet = true;
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            HttpRequest request = HttpContext.Current.Request;

            // The Origin value must match an allowlist entry, ignoring case. Requests without the
            // header, or from other origins, get no CORS headers and continue normally.
            if (request.Headers.AllKeys.Contains("Origin") && s_allowedOrigins.Contains(request.Headers["Origin"], StringComparer.OrdinalIgnoreCase))
            {
                // The exact origin is echoed rather than '*', because browsers reject a wildcard
                // origin when credentials are allowed.
                HttpContext.Current.Response.AddHeader("Access-Control-Allow-Origin", request.Headers["Origin"]);
                HttpContext.Current.Response.AddHeader("Access-Control-Allow-Credentials", "true");

                if (request.HttpMethod == "OPTIONS")
                {
                    string requestHeader = request.Headers["Access-Control-Request-Headers"];

                    HttpContext.Current.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, PATCH");
                    // Browsers may cache this preflight answer for 86400 seconds, which is 24
                    // hours.
                    HttpContext.Current.Response.AddHeader("Access-Control-Max-Age", "86400");
                    // The headers the browser asks for are echoed back as allowed. When it names
                    // none, a fixed default list is sent.
                    if (!string.IsNullOrEmpty(requestHeader))
                    {
                        HttpContext.Current.Response.AddHeader("Access-Control-Allow-Headers", requestHeader);
                    }
                    else
                    {
                        HttpContext.Current.Response.AddHeader("Access-Control-Allow-Headers",
                            "Content-Type,SOAPAction,Accept,Origin");
                    }
                    HttpContext.Current.Response.ContentType = "text/plain";
                    HttpContext.Current.Response.Clear();
                    HttpContext.Current.Response.AddHeader("Content-Length", "0");

                    // Ends the request here, so no handler processes the preflight, and the reply
                    // carries headers only with an empty body.
                    HttpContext.Current.ApplicationInstance.CompleteRequest();
                }
            }
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }
    }
}
