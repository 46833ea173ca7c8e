/*
 * Handles the OAuth redirect for the personal OneDrive integration. It reads the code and the
 * pipe-separated state from the query string and checks that the state's company matches the
 * session's company. It then loads the client settings from that company's config file and
 * exchanges the code for tokens. The tokens are written back to the file through Cifra and also
 * placed in ContextManager, and the user sees a plain-text result.
 */
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Controle para gerenciamento da integração com OneDrive Pessoal (Personal)
    /// </summary>
    public class OneDrivePersonalRedirectCode : BaseController
    {
        /// <summary>
        /// Every outcome is either plain text or a redirect to modulos_sair; an exception anywhere
        /// is logged and its message shown.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Index()
        {
            try
            {
                var query = Request.Query;
                string state = query["state"].ToString();
                string code = query["code"].ToString();

                // With no code, the provider's error and error_description are shown instead.
                if (string.IsNullOrEmpty(code))
                {
                    var error = query["error"].ToString();
                    var errorDescription = query["error_description"].ToString();
                    return Content("Erro na autenticação: " + error + " - " + errorDescription);
                }

                // Recupera empresa e usuário salvos no state
                string[] stateParts = state.Split('|');
                // Index 1 is the company and index 2 the user; for example "x|acme|42" gives
                // company acme and user 42. Missing parts become empty.
                string vempresa = stateParts.Length > 1 ? stateParts[1] : string.Empty;
                string userId = stateParts.Length > 2 ? stateParts[2] : string.Empty;
                // An optional fifth part is put into HttpContext.Items under "ctx" before the
                // config and ContextManager calls below.
                if (stateParts.Length > 4 && !string.IsNullOrEmpty(stateParts[4])) HttpContext.Items["ctx"] = stateParts[4];

                if (string.IsNullOrEmpty(vempresa))
                {
                    vempresa = Session("lempresa");
                    if (string.IsNullOrEmpty(vempresa))
                    {
                        return Redirect($"modulos_sair?pass=default");
                    }
                }

                // vempresa becomes part of a file path below, so names like "." or "..", invalid
                // filename characters, or slashes are refused.
                if (vempresa == "." || vempresa == ".." || vempresa.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || vempresa.IndexOfAny(new[] { '/', '\\' }) >= 0)
                {
                    return Redirect($"modulos_sair?pass=default");
                }

                string sessionEmpresa = Session("lempresa");
                // The state's company must equal the session's company exactly (ordinal
                // comparison), so a callback cannot write tokens for another company.
                if (string.IsNullOrEmpty(sessionEmpresa) || !string.Equals(vempresa, sessionEmpresa, StringComparison.Ordinal))
                {
                    return Redirect($"modulos_sair?pass=default");
                }

                if (string.IsNullOrEmpty(userId))
                {
                    return Redirect($"modulos_sair");
                }

                // The client id, secret and redirect URI all come from the company's ini file and
                // pass through decifrar.
                string configPath = mpath(vempresa) + "/TXTs/config_" + vempresa + ".ini";
                string clientId = decifrar(cread(configPath, "odpessoal-clientid"), false, false);
                string clientSecret = decifrar(cread(configPath, "odpessoal-clientsecret"), false, false);
                string redirectUrl = decifrar(cread(configPath, "odpessoal-redirecturi"), false, false);

                var oneDriveService = new OneDrivePersonalService(clientId, clientSecret, redirectUrl);
                var (accessToken, refreshToken) = await oneDriveService.ExchangeCodeForTokenAsync(code);

                // The last argument gives the company's TXTs directory alongside the file path.
                cwrite(configPath, "odpessoal-accesstoken", Cifra(accessToken, ""), mpath(vempresa) + "/TXTs/");
                cwrite(configPath, "odpessoal-refreshtoken", Cifra(refreshToken, ""), mpath(vempresa) + "/TXTs/");

                ContextManager.SetValue("odpessoal_access_token", accessToken);
                ContextManager.SetValue("odpessoal_refresh_token", refreshToken);

                return Content("Autenticação OneDrive Pessoal concluída com sucesso. Esta aba pode ser fechada.");
            }
            catch (Exception ex)
            {
                grava_log("Erro OneDrive Personal callback", ex.Message);
                return Content("Erro na autenticação: " + ex.Message);
            }
        }
    }
}
