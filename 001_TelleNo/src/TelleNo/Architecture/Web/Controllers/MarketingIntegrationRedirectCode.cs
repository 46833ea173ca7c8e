/*
 * Finishes the OAuth login for a marketing integration provider. The provider comes from the
 * "provider" query value, else from the first segment of the returned state, else from the first
 * segment of the expected state. The expected state is read from ContextManager, falling back to
 * the config ini of the company named in the state's third segment. After an exact state match,
 * the code is exchanged through MarketingIntegrationOAuthService. The tokens and expiry are
 * written to config_<empresa>.ini through Cifra and cwrite, then read back to confirm. The session
 * keys are then cleared and an HTML page records completion in localStorage, while any exception
 * becomes a plain-text error.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TelleNo.Architecture.Web.Services;

namespace TelleNo.Architecture.Web.Controllers;

[AllowAnonymous]
[Route("MarketingIntegrationRedirectCode")]
public sealed class MarketingIntegrationRedirectCode : BaseController
{
    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        var queryProvider = Request.Query["provider"].ToString();
        var returnedState = Request.Query["state"].ToString();
        var code = Request.Query["code"].ToString();
        // Only the presence of state and code is logged, never their values.
        grava_log("OAuth marketing: callback recebido", $"provider={queryProvider}; state={(string.IsNullOrWhiteSpace(returnedState) ? "não" : "sim")}; code={(string.IsNullOrWhiteSpace(code) ? "não" : "sim")}", $"host={Request.Host}; path={Request.Path}");
        try
        {
            // The context is the sixth segment (index 5). An empty state splits into one empty
            // part, leaving the context empty.
            var parts = returnedState.Split('|');
            var ctx = parts.Length > 5 ? parts[5] : string.Empty;
            if (!string.IsNullOrWhiteSpace(ctx))
            {
                HttpContext.Items["ctx"] = ctx;
                Response.Headers["X-Ctx"] = ctx;
            }

            var provider = MarketingIntegrationOAuthService.NormalizeProvider(queryProvider);
            if (string.IsNullOrEmpty(provider) && !string.IsNullOrEmpty(returnedState))
            {
                provider = MarketingIntegrationOAuthService.NormalizeProvider(returnedState.Split('|')[0]);
            }
            // With no provider known yet, the generic "mkt_oauth_pending" key is used instead of
            // the per-provider key.
            var expectedState = string.IsNullOrEmpty(provider)
                ? (ContextManager.GetValue("mkt_oauth_pending") ?? string.Empty)
                : (ContextManager.GetValue("mkt_oauth_state_" + provider) ?? string.Empty);

            var expectedEmpresa = parts.Length > 2 ? parts[2] : string.Empty;
            // The ini fallback runs only when a provider is known and the state's company has no
            // slash, backslash or "..". This matters because that value becomes part of the file
            // path.
            if (string.IsNullOrWhiteSpace(expectedState) && !string.IsNullOrWhiteSpace(provider) && !string.IsNullOrWhiteSpace(expectedEmpresa)
                && expectedEmpresa.IndexOfAny(new[] { '/', '\\' }) < 0 && !expectedEmpresa.Contains(".."))
            {
                var iniPath = mpath(expectedEmpresa) + "/TXTs/config_" + expectedEmpresa + ".ini";
                expectedState = decifrar(cread(iniPath, "mkt-" + provider + "-oauthstate", "", 0), false, false, "");
            }

            // When neither the query nor the returned state names a provider, the first segment of
            // the expected state is tried before throwing.
            if (string.IsNullOrEmpty(provider) && !string.IsNullOrEmpty(expectedState))
            {
                provider = MarketingIntegrationOAuthService.NormalizeProvider(expectedState.Split('|')[0]);
            }
            if (string.IsNullOrEmpty(provider))
            {
                throw new InvalidOperationException("Provedor OAuth não identificado.");
            }

            var state = returnedState;

            // The whole returned state must equal a non-empty expected state ordinally, so an
            // empty stored state always fails.
            if (string.IsNullOrEmpty(expectedState) || string.IsNullOrEmpty(state) || !string.Equals(state, expectedState, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("State OAuth inválido ou expirado. Inicie o login novamente.");
            }
            // A missing code reports the provider's error_description, then its error, then a
            // generic message.
            if (string.IsNullOrWhiteSpace(code))
            {
                var error = Request.Query["error_description"].ToString();
                if (string.IsNullOrEmpty(error))
                {
                    error = Request.Query["error"].ToString();
                }
                throw new InvalidOperationException(string.IsNullOrEmpty(error) ? "Código OAuth não retornado." : error);
            }

            // The company and context are re-read from the validated state, which now equals the
            // expected one.
            var stateParts = state.Split('|');
            var empresa = stateParts.Length > 2 ? stateParts[2] : string.Empty;
            var stateCtx = stateParts.Length > 5 ? stateParts[5] : string.Empty;
            if (!string.IsNullOrEmpty(stateCtx))
            {
                HttpContext.Items["ctx"] = stateCtx;
                Response.Headers["X-Ctx"] = stateCtx;
            }
            if (string.IsNullOrWhiteSpace(empresa))
            {
                throw new InvalidOperationException("Empresa não identificada no retorno OAuth.");
            }
            grava_log("OAuth marketing: state validado", "provider=" + provider + "; empresa=" + empresa);

            var dir = mpath(empresa) + "/TXTs/";
            var path = dir + "config_" + empresa + ".ini";
            var clientId = decifrar(cread(path, "mkt-" + provider + "-clientid", "", 0), false, false, "");
            var clientSecret = decifrar(cread(path, "mkt-" + provider + "-clientsecret", "", 0), false, false, "");
            var redirectUri = decifrar(cread(path, "mkt-" + provider + "-redirecturi", "", 0), false, false, "");
            var service = new MarketingIntegrationOAuthService(provider, clientId, clientSecret, redirectUri);
            var token = await service.ExchangeCodeAsync(code);
            grava_log("OAuth marketing: token recebido", $"provider={provider}; access={(string.IsNullOrWhiteSpace(token.AccessToken) ? "não" : "sim")}; refresh={(string.IsNullOrWhiteSpace(token.RefreshToken) ? "não" : "sim")}", "empresa=" + empresa);
            // For this one provider a refresh token is mandatory, and its absence stops the flow
            // before anything is written.
            if (provider == "bling" && string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                throw new InvalidOperationException("O Bling não devolveu o refresh_token. Revogue o usuário do aplicativo e autorize novamente.");
            }
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            cwrite(path, "mkt-" + provider + "-accesstoken", Cifra(token.AccessToken, ""), dir);
            cwrite(path, "mkt-" + provider + "-refreshtoken", Cifra(token.RefreshToken, ""), dir);
            cwrite(path, "mkt-" + provider + "-accountid", Cifra(token.AccountId, ""), dir);
            // The expiry is stored as an absolute UTC time in round-trip "O" format. ExpiresIn
            // 3600 gives now plus one hour, while zero or a negative value stores an empty string.
            var expiresAt = token.ExpiresIn > 0 ? DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn).ToString("O") : string.Empty;
            cwrite(path, "mkt-" + provider + "-expiresat", Cifra(expiresAt, ""), dir);
            cwrite(path, "mkt-" + provider + "-reauthrequired", Cifra("false", ""), dir);
            // Blanking the saved oauthstate stops the ini fallback from validating this state
            // again.
            cwrite(path, "mkt-" + provider + "-oauthstate", string.Empty, dir);

            // The values are read back through cread and decifrar to confirm the write. A missing
            // access token, or a missing refresh token for that same provider, raises IOException.
            var savedAccess = !string.IsNullOrWhiteSpace(decifrar(cread(path, "mkt-" + provider + "-accesstoken", "", 0), false, false, ""));
            var savedRefresh = !string.IsNullOrWhiteSpace(decifrar(cread(path, "mkt-" + provider + "-refreshtoken", "", 0), false, false, ""));
            if (!savedAccess || (provider == "bling" && !savedRefresh))
            {
                throw new IOException("Os tokens foram obtidos, mas não puderam ser confirmados em config_" + empresa + ".ini.");
            }
            grava_log("OAuth marketing: tokens gravados", $"provider={provider}; empresa={empresa}; access={savedAccess}; refresh={savedRefresh}");

            // Clearing these keys makes the state and the return path single-use within the
            // session.
            ContextManager.SetValue("mkt_oauth_state_" + provider, null);
            ContextManager.SetValue("mkt_oauth_pending", null);
            ContextManager.SetValue("integration_reconnect_return", null);
            // The payload is serialized twice. The first pass gives object text such as
            // {"provider":"x","ts":…}, and the second wraps it as a quoted string that the script
            // uses as a JavaScript literal, so localStorage stores the object text.
            var completion = JsonSerializer.Serialize(new { provider, ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            var completionJson = JsonSerializer.Serialize(completion);
            // The try/catch in the script keeps the page working when localStorage is unavailable.
            var html = "<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Autenticação concluída</title><style>body{margin:0;background:#f4f6f8;font-family:Segoe UI,Arial,sans-serif;color:#263640}.box{max-width:520px;margin:12vh auto;background:#fff;border:1px solid #dfe5ea;border-radius:10px;padding:32px;text-align:center;box-shadow:0 4px 18px #0001}.ok{font-size:42px;color:#15966b}.box h1{font-size:22px;margin:8px 0}.box p{color:#60717b}.box button{margin-top:12px;border:0;border-radius:6px;background:#1597ad;color:#fff;padding:10px 18px;font-weight:600;cursor:pointer}</style></head><body><main class=\"box\"><div class=\"ok\">&#10003;</div><h1>Autenticação concluída</h1><p>Os tokens foram gravados com sucesso. Esta aba pode ser fechada.</p><button type=\"button\" onclick=\"window.close()\">Fechar esta aba</button></main><script>try{localStorage.setItem('mybi-oauth-complete'," + completionJson + ");}catch(e){}</script></body></html>";
            return Content(html, "text/html; charset=utf-8");
        }
        catch (Exception ex)
        {
            // The error is logged with the raw query provider, and only its Message is returned,
            // as plain text.
            grava_log("Erro callback integração marketing", ex.ToString(), queryProvider);
            return Content("Erro na autenticação: " + ex.Message);
        }
    }
}
