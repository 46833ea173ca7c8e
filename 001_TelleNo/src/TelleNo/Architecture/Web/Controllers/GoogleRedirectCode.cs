/*
 * Completes the Google Drive OAuth callback. The pipe-separated state is split into a nonce, a
 * company, a code value and a context, and the nonce must equal the one held in ContextManager
 * under "google_oauth_state". The company must match the session's "lempresa" or is taken from it
 * when absent. The returned code is then exchanged using client settings from that company's
 * config ini, and the tokens are saved and published. Each outcome ends in a respwrite message or
 * a redirect.
 */
using TelleNo.Architecture.Web.Services;
using GoogleApi;
using BIWeb7.Architecture.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers;

public class GoogleRedirectCode : BaseController
{
    [HttpGet]
    public void Index()
    {
        // The expected layout is "nonce|company|code|…|ctx", and missing segments become empty.
        // For example, "n|E" gives nonce "n", company "E", and an empty code and ctx.
        var state = Request.Query["state"].ToString();
        var parts = state.Split('|');
        var oauthNonce = parts.Length > 0 ? parts[0] : string.Empty;
        var hdType = parts.Length > 1 ? parts[1] : string.Empty;
        var hdCode = parts.Length > 2 ? parts[2] : string.Empty;
        var ctx = parts.Length > 4 ? parts[4] : string.Empty;

        // The context is published before validation, so error responses below also carry it.
        if (!string.IsNullOrEmpty(ctx))
        {
            ViewBag.ctx = ctx;
            HttpContext.Items["ctx"] = ctx;
            Response.Headers["X-Ctx"] = ctx;
        }

        // An empty or non-matching nonce stops the request here, before the state is used for
        // anything else.
        if (!ValidaState(state, oauthNonce))
        {
            GoogleTokenService.Log("callback_state_invalido", hdType, state);
            respwrite("Não foi possível concluir o login do Google Drive (sessão de autorização expirada). " +
                      "Feche esta aba e clique em \"Login Google Drive\" novamente.", false);
            return;
        }

        // If neither the state nor the session has a company, the user is sent to modulos_sair
        // with a non-permanent redirect.
        if (string.IsNullOrEmpty(hdType))
        {
            hdType = Session("lempresa");
            if (string.IsNullOrEmpty(hdType))
            {
                Response.Redirect("modulos_sair?pass=default", false);
                return;
            }
        }
        else if (!string.Equals(hdType, Session("lempresa"), System.StringComparison.Ordinal))
        {
            // A state company that differs from the session company (ordinal, case-sensitive) is
            // logged with the full state and rejected.
            GoogleTokenService.Log("callback_empresa_invalida", hdType, state);
            respwrite("Não foi possível concluir o login do Google Drive (empresa da autorização não corresponde à sessão). " +
                      "Feche esta aba e clique em \"Login Google Drive\" novamente.", false);
            return;
        }

        // The third state segment must be non-empty. Only then is the query's own "code" parameter
        // exchanged below.
        if (string.IsNullOrEmpty(hdCode))
        {
            Response.Redirect("modulos_sair");
            return;
        }

        try
        {
            // The full state is passed with the three config values into BuildClientInfo.
            var configFile = GoogleTokenService.ConfigIniPath(hdType);
            var googleClientId = decifrar(cread(configFile, "google-clientid", "", 0), false, false, "");
            var googleClientSecret = decifrar(cread(configFile, "google-clientsecret", "", 0), false, false, "");
            var googleRedirectUri = decifrar(cread(configFile, "google-urlredirect", "", 0), false, false, "");
            var clientInfo = GoogleTokenService.BuildClientInfo(googleClientId, googleClientSecret, googleRedirectUri, state);

            var authRes = GoogleOAuth.ExchangeCode(Request.Query["code"], clientInfo);
            if (authRes == null || string.IsNullOrWhiteSpace(authRes.AccessToken))
            {
                GoogleTokenService.Log("callback_sem_token", hdType, "ExchangeCode não devolveu access_token");
                respwrite("O Google não devolveu um token de acesso. Verifique as configurações do Google Drive e tente novamente.", false);
                return;
            }

            // Persiste os tokens (access + refresh) no servidor local.
            var saved = GoogleTokenService.SaveTokens(hdType, authRes.AccessToken, authRes.RefreshToken);
            if (!saved)
            {
                respwrite("Erro ao gravar a autorização do Google Drive no servidor (config_" + hdType +
                          ".ini). Verifique as permissões da pasta e tente novamente.", false);
                return;
            }

            // The tokens are published before the refresh-token check, so the access token is
            // already set even when that check stops the request. Clearing "google_oauth_state"
            // makes ValidaState reject any later callback carrying this nonce.
            ContextManager.SetValue("google_access_token", authRes.AccessToken);
            ContextManager.SetValue("google_refresh_token", GoogleTokenService.GetRefreshToken(hdType));
            ContextManager.SetValue("google_oauth_state", string.Empty);
            DashboardConfig.AccessToken = authRes.AccessToken;
            DashboardConfig.RefreshToken = GoogleTokenService.GetRefreshToken(hdType);

            // Sem refresh token não há renovação automática; interrompe o acesso aqui.
            if (!GoogleTokenService.HasRefreshToken(hdType))
            {
                GoogleTokenService.Log("callback_sem_refresh", hdType,
                    "Google não devolveu refresh_token e não havia nenhum guardado");
                respwrite(
                    "Login concluído, mas o Google não devolveu a autorização de longa duração. " +
                    "Faça \"Logout Google Drive\" e entre novamente para reautorizar o acesso.", false);
                return;
            }

            GoogleTokenService.Log("callback_ok", hdType, "login concluído");

            // The return path is cleared as it is read, so it is followed at most once. Only
            // values starting with "/" are redirected to.
            var reconnectReturn = ContextManager.GetValue("integration_reconnect_return") ?? string.Empty;
            ContextManager.SetValue("integration_reconnect_return", null);
            if (!string.IsNullOrWhiteSpace(reconnectReturn) && reconnectReturn.StartsWith("/"))
            {
                Response.Redirect(reconnectReturn);
            }
            else
            {
                respwrite("Esta aba pode ser fechada.", false);
            }
        }
        catch (System.Exception ex)
        {
            GoogleTokenService.Log("callback_erro", hdType, ex.ToString());
            respwrite("Erro ao concluir o login do Google Drive: " + ex.Message, false);
        }
    }

    // Valida o state do retorno do Google. Exige o nonce por-sessão guardado no início do login.
    private bool ValidaState(string state, string nonce)
    {
        // This returns true only when the state is non-blank, both nonces are non-empty and they
        // match ordinally. Only the nonce segment is compared, so stored "n" accepts state
        // "n|E|c".
        if (string.IsNullOrWhiteSpace(state))
        {
            return false;
        }

        var stored = ContextManager.GetValue("google_oauth_state") ?? string.Empty;
        if (!string.IsNullOrEmpty(stored) && !string.IsNullOrEmpty(nonce))
        {
            return string.Equals(stored, nonce, System.StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// Builds the URL from the given context's scheme and host, with the session id in a "(S(id))"
    /// segment. For session "abc" the path is "/(S(abc))/cadastroconexoes".
    /// </summary>
    public string CreateUrl(HttpContext httpContext, string sessionId)
    {
        var host = httpContext.Request;
        var baseUrl = $"{host.Scheme}://{host.Host.Value}";
        var redirectUrl = $"{baseUrl}/(S({sessionId}))/cadastroconexoes";
        return redirectUrl;
    }
}
