// Stand-in for Microsoft.Owin.Security.Cookies (not served here): the default login path that the
// client posts its credentials to.
namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string LoginPath = "/Account/Login";
    }
}
