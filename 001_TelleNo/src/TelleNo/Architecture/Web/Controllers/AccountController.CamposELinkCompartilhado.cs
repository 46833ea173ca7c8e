/*
 * Clears the state kept for a shared link: each step resets a value in the context and writes an
 * empty value for the same kind of entry to temp/hash_compartilhar.ini, passing hc with each
 * write.
 */
using System;

using TelleNo.Architecture.Web.Controllers;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class AccountController : BaseController
    {

        /// <summary>
        /// NonAction stops ASP.NET Core MVC from routing requests to limpa, although it is public.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.NonAction]
        public void limpa(string hc)
        {
            ContextManager.SetValue("modulo", "");
            wwrite(mpath("") + "/temp/hash_compartilhar.ini", hc, "modulo", "");
            // Context and file keys differ here and below: "lempresa" pairs with file key
            // "empresa", and "retorno2" with "retorno".
            ContextManager.SetValue("lempresa", "");
            wwrite(mpath("") + "/temp/hash_compartilhar.ini", hc, "empresa", "");
            ContextManager.SetValue("login", "");

            wwrite(mpath("") + "/temp/hash_compartilhar.ini", hc, "login", "");
            ContextManager.SetValue("retorno2", "");

            wwrite(mpath("") + "/temp/hash_compartilhar.ini", hc, "retorno", "");
            ContextManager.SetValue("expirar", "");


            wwrite(mpath("") + "/temp/hash_compartilhar.ini", hc, "expirar", "");

            ContextManager.SetValue("cockpit", "");
            wwrite(mpath("") + "/temp/hash_compartilhar.ini", hc, "cockpit", "");

            // Menu and title are reset only in the context; the file keeps no entries for them.
            ContextManager.SetValue("menu", "");
            ContextManager.SetValue("titulo", "");
            return;
        }

        public string url = "";
        string bcum = "";
private static readonly Random random = new Random();
        /// <summary>
        /// 62 characters: 26 uppercase letters, 26 lowercase letters and 10 digits.
        /// </summary>
        private static readonly string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    }
}
