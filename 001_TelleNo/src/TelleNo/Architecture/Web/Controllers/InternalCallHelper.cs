/*
 * Posts an empty JSON body to a path on this same server and waits up to two minutes for the
 * reply, which is then ignored.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Controllers
{
    public static class InternalCallHelper
    {
        public static async Task InvokeControllerInternally(HttpContext httpContext, string path)
        {
            var req = httpContext.Request;
            var baseUrl = $"{req.Scheme}://localhost:{req.Host.Port ?? (req.IsHttps ? 443 : 80)}";
            var url = baseUrl + path;

            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(2);
            await client.PostAsync(url, new StringContent("", Encoding.UTF8, "application/json"));
        }
    }
}
