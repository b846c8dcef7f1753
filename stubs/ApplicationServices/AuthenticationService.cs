// Stand-in for ASP.NET's sign-in service (System.Web.ApplicationServices.AuthenticationService of
// System.Web.Extensions), which Mono's System.Web.Extensions lacks. Services/AuthenticationService.asmx
// exposes it in the ASP.NET pipeline; its users are Web.config's forms credentials.
using System.Web.Script.Services;
using System.Web.Security;
using System.Web.Services;

namespace System.Web.ApplicationServices
{
    public class CreatingCookieEventArgs : EventArgs
    {
        internal CreatingCookieEventArgs(string userName, bool isPersistent)
        {
            UserName = userName;
            IsPersistent = isPersistent;
        }

        public string UserName { get; private set; }

        public bool IsPersistent { get; private set; }

        public bool CookieIsSet { get; set; }
    }

    [WebService(Namespace = "http://tempuri.org/")]
    [ScriptService]
    public class AuthenticationService : WebService
    {
        public static event EventHandler<CreatingCookieEventArgs> CreatingCookie;

        /// <summary>
        /// Checks the user; when right, lets the CreatingCookie handlers set the forms cookie, and
        /// sets it itself when none did.
        /// </summary>
        [WebMethod]
        public bool Login(string userName, string password, string customCredential, bool isPersistent)
        {
            if (!FormsAuthentication.Authenticate(userName, password))
            {
                return false;
            }
            var args = new CreatingCookieEventArgs(userName, isPersistent);
            CreatingCookie?.Invoke(this, args);
            if (!args.CookieIsSet)
            {
                // The forms ticket cookie of .NET, which scripts cannot read (Mono's lacks HttpOnly).
                HttpCookie cookie = FormsAuthentication.GetAuthCookie(userName, isPersistent);
                cookie.HttpOnly = true;
                HttpContext.Current.Response.Cookies.Add(cookie);
            }
            return true;
        }
    }
}
