/*
 * Builds OAuth authorization URLs, exchanges authorization codes for tokens and refreshes tokens
 * for three providers, selected by a normalized provider key. The constructor normalizes the key
 * and trims the credentials. Each public operation first calls EnsureConfigured and then branches
 * on _provider. Code exchange and refresh send RestSharp form POSTs through ExecuteTokenRequest,
 * which turns the JSON reply into a MarketingOAuthToken. Two providers authenticate with an HTTP
 * Basic header, while the Nuvemshop branch sends its credentials in the form body and cannot
 * refresh.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Text;
using System.Threading.Tasks;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Token result. ExpiresIn is 0 and AccountId is empty when the reply lacks expires_in or user_id.
/// RefreshToken can be the value the caller passed to RefreshAsync.
/// </summary>
public sealed class MarketingOAuthToken {
    public string AccessToken { get; init; } = string.Empty;
    public string RefreshToken { get; init; } = string.Empty;
    public int ExpiresIn { get; init; }
    public string AccountId { get; init; } = string.Empty;
}

public sealed class MarketingIntegrationOAuthService {
    public const string Bling = "bling";
    public const string ContaAzul = "contaazul";
    public const string Nuvemshop = "nuvemshop";

    /// <summary>
    /// Holds one of the three constants, or an empty string when the constructor got an
    /// unrecognized name; empty makes every public call fail in EnsureConfigured.
    /// </summary>
    private readonly string _provider;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _redirectUri;

    public MarketingIntegrationOAuthService(string provider, string clientId, string clientSecret, string redirectUri) {
        // Null credentials become empty strings so that EnsureConfigured can report them, instead
        // of later code hitting nulls.
        _provider = NormalizeProvider(provider);
        _clientId = clientId?.Trim() ?? string.Empty;
        _clientSecret = clientSecret?.Trim() ?? string.Empty;
        _redirectUri = redirectUri?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Lowercases the input, removes hyphens, underscores and spaces, then maps it to a constant.
    /// For example, "Conta-Azul" becomes "contaazul" and matches ContaAzul, while null or an
    /// unknown name yields an empty string.
    /// </summary>
    public static string NormalizeProvider(string provider) {
        string value = (provider ?? string.Empty).Trim().ToLowerInvariant()
            .Replace("-", string.Empty)
            .Replace("_", string.Empty)
            .Replace(" ", string.Empty);

        return value switch {
            Bling => Bling,
            ContaAzul => ContaAzul,
            Nuvemshop => Nuvemshop,
            _ => string.Empty
        };
    }

    /// <summary>
    /// A null state is sent as an empty parameter. Only the ContaAzul URL carries redirect_uri and
    /// scope, which is why EnsureConfigured demands a redirect URI for that provider alone; the
    /// Nuvemshop URL puts the client id in the path.
    /// </summary>
    public string BuildAuthorizationUrl(string state) {
        EnsureConfigured();
        string encodedState = Uri.EscapeDataString(state ?? string.Empty);

        return _provider switch {
            Bling => $"https://www.bling.com.br/Api/v3/oauth/authorize?response_type=code&client_id={Uri.EscapeDataString(_clientId)}&state={encodedState}",
            ContaAzul => $"https://login.contaazul.com/#/oauth/authorize?response_type=code&client_id={Uri.EscapeDataString(_clientId)}&redirect_uri={Uri.EscapeDataString(_redirectUri)}&state={encodedState}&scope={Uri.EscapeDataString("openid profile aws.cognito.signin.user.admin")}",
            Nuvemshop => $"https://www.tiendanube.com/apps/{Uri.EscapeDataString(_clientId)}/authorize?state={encodedState}",
            _ => throw new InvalidOperationException("Provedor OAuth não suportado.")
        };
    }

    public async Task<MarketingOAuthToken> ExchangeCodeAsync(string code) {
        EnsureConfigured();
        if (string.IsNullOrWhiteSpace(code))
            throw new ArgumentException("Código de autorização não informado.");

        // The two flags of ExchangeBasicOAuthAsync differ per provider: Bling gets the enable-jwt
        // header and no redirect_uri, and ContaAzul gets redirect_uri and no header.
        return _provider switch {
            Bling => await ExchangeBasicOAuthAsync("https://api.bling.com.br/Api/v3/oauth/token", code, false, true),
            ContaAzul => await ExchangeBasicOAuthAsync("https://api-v2.contaazul.com/oauth/token", code, true, false),
            Nuvemshop => await ExchangeNuvemshopAsync(code),
            _ => throw new InvalidOperationException("Provedor OAuth não suportado.")
        };
    }

    public async Task<MarketingOAuthToken> RefreshAsync(string refreshToken) {
        EnsureConfigured();
        if (string.IsNullOrWhiteSpace(refreshToken))
            throw new ArgumentException("Refresh token não informado.");
        if (_provider == Nuvemshop)
            throw new InvalidOperationException("O token da Nuvemshop não usa renovação periódica.");

        // After EnsureConfigured and the Nuvemshop check, only Bling or ContaAzul can reach this
        // point, so any value other than Bling picks the ContaAzul endpoint.
        string endpoint = _provider == Bling
            ? "https://api.bling.com.br/Api/v3/oauth/token"
            : "https://api-v2.contaazul.com/oauth/token";
        var client = new RestClient(endpoint);
        var request = new RestRequest(string.Empty, Method.Post);
        AddBasicAuthorization(request);
        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
        if (_provider == Bling)
            request.AddHeader("enable-jwt", "1");
        request.AddParameter("grant_type", "refresh_token");
        request.AddParameter("refresh_token", refreshToken);

        // Passing the current refresh token as the fallback keeps it when the reply has no
        // refresh_token field.
        return await ExecuteTokenRequest(client, request, refreshToken);
    }

    private async Task<MarketingOAuthToken> ExchangeBasicOAuthAsync(string endpoint, string code, bool redirect, bool jwt) {
        var client = new RestClient(endpoint);
        var request = new RestRequest(string.Empty, Method.Post);
        AddBasicAuthorization(request);
        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
        if (jwt)
            request.AddHeader("enable-jwt", "1");
        request.AddParameter("grant_type", "authorization_code");
        request.AddParameter("code", code);
        if (redirect)
            request.AddParameter("redirect_uri", _redirectUri);

        return await ExecuteTokenRequest(client, request);
    }

    /// <summary>
    /// Sends client_id and client_secret as form fields rather than a Basic header, and omits
    /// redirect_uri.
    /// </summary>
    private async Task<MarketingOAuthToken> ExchangeNuvemshopAsync(string code) {
        var client = new RestClient("https://www.tiendanube.com/apps/authorize/token");
        var request = new RestRequest(string.Empty, Method.Post);
        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
        request.AddParameter("client_id", _clientId);
        request.AddParameter("client_secret", _clientSecret);
        request.AddParameter("code", code);

        return await ExecuteTokenRequest(client, request);
    }

    private void AddBasicAuthorization(RestRequest request) {
        // Joins the id and secret with a colon and Base64-encodes the UTF-8 bytes; "abc" and "xyz"
        // give "YWJjOnh5eg==".
        string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_clientId}:{_clientSecret}"));
        request.AddHeader("Authorization", $"Basic {credentials}");
    }

    /// <summary>
    /// Fails on a non-success status or a blank body, and puts the body, else the transport error,
    /// else the status code in the message. A body that is not a JSON object is wrapped in an
    /// InvalidOperationException. A missing access_token surfaces the provider's error_description
    /// or error.
    /// </summary>
    private static async Task<MarketingOAuthToken> ExecuteTokenRequest(RestClient client, RestRequest request, string fallbackRefresh = "") {
        RestResponse response = await client.ExecuteAsync(request);
        if (!response.IsSuccessful || string.IsNullOrWhiteSpace(response.Content))
            throw new InvalidOperationException("O provedor recusou a troca do token: " + (response.Content ?? response.ErrorMessage ?? response.StatusCode.ToString()));

        JObject json;
        try {
            json = JObject.Parse(response.Content);
        }
        catch (Exception ex) {
            throw new InvalidOperationException("Resposta de autenticação inválida.", ex);
        }

        string accessToken = json.Value<string>("access_token") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new InvalidOperationException(json.Value<string>("error_description") ?? json.Value<string>("error") ?? "Access token não retornado.");

        // user_id is read through the indexer and ToString, so a numeric id also becomes a string.
        return new MarketingOAuthToken {
            AccessToken = accessToken,
            RefreshToken = json.Value<string>("refresh_token") ?? fallbackRefresh,
            ExpiresIn = json.Value<int?>("expires_in") ?? 0,
            AccountId = json["user_id"]?.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// The checks run in order: provider, then client id and secret, then the redirect URI for
    /// ContaAzul. The first one that fails decides the message.
    /// </summary>
    private void EnsureConfigured() {
        if (string.IsNullOrEmpty(_provider))
            throw new InvalidOperationException("Provedor OAuth inválido.");
        if (string.IsNullOrWhiteSpace(_clientId) || string.IsNullOrWhiteSpace(_clientSecret))
            throw new InvalidOperationException("Configure o Client ID e o Client Secret primeiro.");
        if (_provider == ContaAzul && string.IsNullOrWhiteSpace(_redirectUri))
            throw new InvalidOperationException("Configure a URL de redirecionamento primeiro.");
    }
}
