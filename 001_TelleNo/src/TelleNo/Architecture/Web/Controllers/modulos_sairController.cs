/*
 * Handles leaving a module and ending a user's sessions: it records heartbeats, schedules a
 * delayed drop, cancels that drop, drops at once, and routes a logout to its next page. Delayed
 * drops live in a static ConcurrentDictionary keyed by ctx. Each entry is stamped with the time it
 * was marked, and the timer acts only if that stamp still matches. A call to
 * CancelarDerrubadaPendente, or a newer SolicitarDerrubadaPendente for the same ctx, within two
 * minutes stops the earlier drop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers
{
    public class Isenha
    {
        public string itermoVisible { get; set; }
		public string senha { get; set; }	
		public string cbaceito { get; set; }	
		public string senhaatual { get; set; }
    }
}
namespace TelleNo.Architecture.Web.Controllers
{
    public class Menuarv
    {
        public string ID { get; set; }
        public string CategoryId { get; set; }
    }
}
namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Recursive tree node. Items starts as an empty list, so children can be added without a null
    /// check.
    /// </summary>
    public class Treevclass
    {
        public string text { get; set; }
        public string categoria { get; set; }
        public List<Treevclass> Items { get; set; } = new List<Treevclass> { };
        public bool Expanded { get; set; }
        public string url { get; set; }
        public string id { get; set; }
        public string Image { get; set; }
    }
}
namespace TelleNo.Architecture.Web.Controllers
{
    public static class SaidaPendenteStore
    {
        private class SaidaPendenteInfo
        {
            public DateTime DataMarcada { get; set; }
            public string Login { get; set; } = "";
            public string Adm { get; set; } = "";
            public string Motivo { get; set; } = "";
        }
        /// <summary>
        /// Holds one entry per ctx and is shared by all requests. Marking the same ctx again
        /// replaces the earlier entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SaidaPendenteInfo> Pendentes =
            new ConcurrentDictionary<string, SaidaPendenteInfo>();

        /// <summary>
        /// The caller must keep the returned timestamp and pass it to ContinuaPendente later. Null
        /// login, adm or motivo are stored as "". ctx must not be null, because the dictionary
        /// indexer throws on a null key.
        /// </summary>
        public static DateTime Marcar(string ctx, string login, string adm, string motivo)
        {
            var agora = DateTime.Now;
            Pendentes[ctx] = new SaidaPendenteInfo
            {
                DataMarcada = agora,
                Login = login ?? "",
                Adm = adm ?? "",
                Motivo = motivo ?? ""
            };
            return agora;
        }
        /// <summary>
        /// A blank ctx is ignored, and removing a key that is absent does nothing.
        /// </summary>
        public static void Cancelar(string ctx)
        {
            if (!string.IsNullOrWhiteSpace(ctx))
                Pendentes.TryRemove(ctx, out _);
        }
        /// <summary>
        /// Returns true only when an entry exists and its stamp equals dataMarcada exactly.
        /// Example: ctx is marked at T1 and marked again at T2. The T1 timer then sees T2, which
        /// differs from T1, so it returns false and leaves the out values as "".
        /// </summary>
        public static bool ContinuaPendente(string ctx, DateTime dataMarcada, out string login, out string adm, out string motivo)
        {
            login = ""; adm = ""; motivo = "";
            if (string.IsNullOrWhiteSpace(ctx)) return false;
            if (!Pendentes.TryGetValue(ctx, out var info)) return false;
            if (info.DataMarcada != dataMarcada) return false; // foi cancelada ou substituída
            login = info.Login;
            adm = info.Adm;
            motivo = info.Motivo;
            return true;
        }
    }
}
namespace TelleNo.Architecture.Web.Controllers
{
    public class modulos_sairController : BaseController
    {
        [HttpPost]
        [IgnoreAntiforgeryToken]
        public IActionResult Heartbeat(string ctx)
        {
            // Records a heartbeat only when the session has a non-blank login. The response is ok
            // either way.
            string usuario = Session("login");
            if (!string.IsNullOrWhiteSpace(usuario))
                HeartbeatUsuarios.Registrar(usuario);
            return Ok(new { ok = true });
        }

        [HttpPost]
        [IgnoreAntiforgeryToken]
        public IActionResult SolicitarDerrubadaPendente(string ctx, string motivo = "")
        {
            // Without a ctx or a login nothing is scheduled, but the response is still Ok.
            if (string.IsNullOrWhiteSpace(ctx))
                return Ok();
            string login = Session("login") ?? "";
            string adm   = Session("adm")   ?? "";
            if (string.IsNullOrWhiteSpace(login))
                return Ok(); // Nada a fazer se não há sessão
            var dataMarcada = SaidaPendenteStore.Marcar(ctx, login, adm, motivo);
            // Fire-and-forget timer: the request returns at once and, two minutes later, only if
            // the entry is still the one marked here, it is removed and the user's sessions are
            // ended. A cancel or newer mark within that window leaves it in place.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromMinutes(2));
                if (SaidaPendenteStore.ContinuaPendente(ctx, dataMarcada, out var loginPend, out var admPend, out var motivoPend))
                {
                    // The entry is removed before acting, so the same mark cannot be acted on
                    // twice.
                    SaidaPendenteStore.Cancelar(ctx);
                    // Other sessions are dropped for any non-admin, and for an admin only when the
                    // reason is voltar_browser_admin, in any letter case. Example: adm "sim" with
                    // motivo "VOLTAR_BROWSER_ADMIN" still drops.
                    bool forcarPend = string.Equals(motivoPend, "voltar_browser_admin", StringComparison.OrdinalIgnoreCase);
                    if (admPend != "sim" || forcarPend)
                        derrubaoutros(loginPend);
                    // The heartbeat is removed whatever the admin flag is.
                    HeartbeatUsuarios.Remover(loginPend);
                }
            });
            return Ok();
        }

        [HttpPost]
        [IgnoreAntiforgeryToken]
        public IActionResult CancelarDerrubadaPendente(string ctx)
        {
            if (!string.IsNullOrWhiteSpace(ctx))
                SaidaPendenteStore.Cancelar(ctx);
            return Ok();
        }

        [HttpPost]
        [IgnoreAntiforgeryToken]
        public IActionResult modulos_derruba(string ctx = "", string msgRetorno = "", string motivo = "")
        {
            // Applies the same admin rule as the delayed drop, but at once. The login is not
            // checked for blank here.
            bool forcarDerruba = string.Equals(motivo, "voltar_browser_admin", StringComparison.OrdinalIgnoreCase);
            // The login is read before derrubaoutros clears this session's context.
            string login = Session("login");
			if (Session("adm") != "sim" || forcarDerruba) {
				derrubaoutros(login);
			}
            HeartbeatUsuarios.Remover(login);
            return Ok();
        }

        /// <summary>
        /// Checks run in order and the first one that matches decides the response.
        /// </summary>
        public IActionResult modulos_sair(string msgRetorno)
        {
            var headers=Request.Headers["Referer"];
            var headersua=Request.Headers["User-Agent"];
            ContextManager.SetValue("vali", "true");
            ContextManager.SetValue("tipomodulo", "");
            derrubaoutros(Session("login"));
            string ismob = Request.Query["ismob"];
            bool ehmobile = (ismob == "true");
            var pmodsair = mpath("") + "/" + ContextManager.GetValue("lempresa");
            // Because the last condition requires outrajanela to be "sim", the view is returned
            // only when lempresa is non-empty and outrajanela is "sim". The non-short-circuit |
            // still evaluates the modulos.ini read.
            if ((ContextManager.GetValue("lempresa")??string.Empty) != string.Empty && (ContextManager.GetValue("outrajanela") == "sim" | read(mpath("") + "/" + Session("lempresa") + "/modulos.ini", ContextManager.GetValue("modulo") + "_outrajanela", "") == "true") && ContextManager.GetValue("outrajanela") == "sim")
            {
                return View();
            }
            
            var linkexpirar = cread(mpath("") + "/config.ini", "linkexpirar", "");
            // With no company in the session, a configured linkexpirar takes priority over the
            // login page.
            if (Session("lempresa") == null)
            {
                ativos(1, ViewBag.ctx);
                if (!string.IsNullOrEmpty(linkexpirar))
                    return Redirect(linkexpirar);
				return RedirectToAction("Login", "Account", new { msgRetorno });
            }
            if (ContextManager.GetValue("menu") == "nao")
            {
                return RedirectToAction("Login", "Account", new { msgRetorno });
            }
            // These values are cleared before redirecting. retorno takes priority over retorno2,
            // and a retorno2 of "modulos_sair", which names this action, is skipped.
            if (Session("login") == "" || ContextManager.GetValue("pagina") == null || ContextManager.GetValue("pagina") == "admin" || ContextManager.GetValue("pagina") == "mmodulos" || ContextManager.GetValue("umprojeto") == "um")
            {
                ativos(1, ViewBag.ctx);
                ContextManager.SetValue("umprojeto","");
                ContextManager.SetValue("modulo","");
                ContextManager.SetValue("login","");
                ContextManager.SetValue("lempresa","");
                if (!string.IsNullOrEmpty(ContextManager.GetValue("retorno")))
                {
                    return Redirect(ContextManager.GetValue("retorno"));
                }
                if (!String.IsNullOrEmpty((ContextManager.GetValue("retorno2")??string.Empty)) && ContextManager.GetValue("retorno2")!="modulos_sair")
				{
                    return Redirect(ContextManager.GetValue("retorno2"));
				}
                return RedirectToAction("Login", "Account", new { msgRetorno });
            }
            if (ContextManager.GetValue("adm") == "sim")
            {
                // Only an empty string sends the user to Login. A null adm value falls through to
                // Admin.
                if (Session("adm") == "")
                {
                    return RedirectToAction("Login", "Account", new { msgRetorno });
                }
                return RedirectToAction("Admin", "Admin");
            }
            // Same routing as the adm branch.
            if (ContextManager.GetValue("criador") == "sim")
            {
                if (Session("adm") == "")
                {
                    return RedirectToAction("Login", "Account", new { msgRetorno });
                }
                return RedirectToAction("Admin", "Admin");
            }

            // The fallback when no earlier check matched.
            return RedirectToAction("Mmodulos", "Mmodulos");
        }
    }
}
#pragma warning restore 1591
