/*
 * Index renders the personal-assistant page after filling the context, the login and a tab icon,
 * falling back from the query value to the current context, from session to the signed-in
 * identity, and from one ini file to another. Sair blanks the stored login and company values and
 * returns a success payload.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Controllers;
using Hangfire;
using Microsoft.Extensions.Hosting;
using RestSharp;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Net.Http;

namespace BIWebIA.Controllers
{
    public class AssistentePessoalController : TelleNo.Architecture.Web.Controllers.BaseController
    {

        public IActionResult Index(string ctx)
        {
            if (string.IsNullOrWhiteSpace(ctx))
            {
                ctx = ContextManager.GetCurrentCtx() ?? "";
            }

            ViewBag.ctx = ctx;

            ViewBag.login = Session("login") ?? "";

            // ViewBag is dynamic, so Convert.ToString gives a plain string to test; when there is
            // no user, login ends up as an empty string.
            if (string.IsNullOrWhiteSpace(Convert.ToString(ViewBag.login)))
            {
                ViewBag.login = User?.Identity?.Name ?? "";
            }

            if (!string.IsNullOrWhiteSpace(ctx))
            {
                HttpContext.Items["ctx"] = ctx;
            }

            ViewBag.vicon = cread(mpathr() + "//config_imagens.ini", "icon_abas", "./SystemImages/favicon.ico", 0);

            // The second ini file and its default are tried only when the first read returns an
            // empty string.
            if (ViewBag.vicon == "")
            {
                ViewBag.vicon = cread(mpathr() + "/config.ini", "icon_abas", "SystemImages/favicon.ico", 0);
            }
            return View();
        }

        [HttpPost]
        public IActionResult Sair(string ctx)
        {
            if (!string.IsNullOrWhiteSpace(ctx))
            {
                HttpContext.Items["ctx"] = ctx;
            }

            ContextManager.SetValue("login", "");
            ContextManager.SetValue("lempresa", "");
            return Ok(new RespostaSucesso<bool>(true));
        }
    }
}
