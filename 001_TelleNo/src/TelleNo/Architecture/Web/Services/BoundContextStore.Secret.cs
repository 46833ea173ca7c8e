using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace TelleNo.Architecture.Web.Services;

public sealed partial class BoundContextStore
{
    /// <summary>
    /// The browser's secret from its cookie; when a context may be created and the browser has none,
    /// a new one is made, set as the cookie and kept for the rest of this request.
    /// </summary>
    private static string? BrowserSecret(HttpContext http, bool create)
    {
        if (http.Items[RequestSecretKey] is string made)
        {
            return made;
        }

        if (http.Request.Cookies.TryGetValue(CookieName, out string? secret) && !string.IsNullOrEmpty(secret))
        {
            return secret;
        }

        if (!create)
        {
            return null;
        }

        secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        http.Items[RequestSecretKey] = secret;
        http.Response.Cookies.Append(CookieName, secret, new CookieOptions
        {
            HttpOnly = true,
            IsEssential = true,
            SameSite = SameSiteMode.Lax,
            Secure = http.Request.IsHttps
        });
        return secret;
    }
}
