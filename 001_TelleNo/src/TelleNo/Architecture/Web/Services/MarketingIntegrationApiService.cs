/*
 * Runs a read query against one of several commerce and ERP web APIs and returns the result as a
 * DataTable. ConsultarAsync either returns a stored offline table or parses the connection JSON,
 * sends the request through the provider's Execute method, validates the JSON reply, picks the
 * data array, flattens it into typed columns and applies an optional column mapping. Most
 * providers go through ExecuteAllPagesAsync, which requests page after page and merges the item
 * arrays into the first page's JSON. Tokens, keys and a reauthrequired flag are read from and
 * written to the company's config ini through ReadSecret and WriteSecret. Each HTTP send stores
 * its status in _lastStatusCode, which the checks after it read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using TelleNo.Architecture.Web.Controllers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Executes configured marketing/commercial API connections and returns the selected result as a DataTable.
/// </summary>
public sealed class MarketingIntegrationApiService
{
    /// <summary>
    /// Normalized provider key from ProviderFromConnectionType; it picks the Execute method, the
    /// auth header style and the prefix of every stored setting key.
    /// </summary>
    private readonly string _provider;
    private readonly string _company;
    private readonly BaseController _base;
    private readonly string _configPath;
    /// <summary>
    /// Status of the most recent response, set by SendAsync; EnsureSuccess and the 401 checks read
    /// it, so they must run right after the send they refer to.
    /// </summary>
    private System.Net.HttpStatusCode _lastStatusCode;

    public MarketingIntegrationApiService(string connectionType, string company, BaseController baseController)
    {
        _provider = ProviderFromConnectionType(connectionType);
        _company = company ?? string.Empty;
        _base = baseController;
        // The path depends only on the company, so all providers of one company share one ini
        // file, kept apart by the key prefix.
        _configPath = _base.mpath(_company) + "/TXTs/config_" + _company + ".ini";
        if (string.IsNullOrEmpty(_provider))
            throw new ArgumentException("Tipo de integração não suportado.", nameof(connectionType));
    }

    /// <summary>
    /// True for any type that ProviderFromConnectionType maps to a non-empty key.
    /// </summary>
    public static bool IsMarketingConnection(string connectionType) =>
        !string.IsNullOrEmpty(ProviderFromConnectionType(connectionType));

    public static string ProviderFromConnectionType(string connectionType)
    {
        // Trimming, lower-casing and removing hyphens, underscores and spaces lets spellings
        // match: "Olist-Tiny" becomes "olisttiny" and maps to "olist"; anything unknown gives an
        // empty string.
        switch ((connectionType ?? string.Empty).Trim().ToLowerInvariant().Replace("-", string.Empty)
                    .Replace("_", string.Empty).Replace(" ", string.Empty))
        {
            case "bling": return "bling";
            case "omie": return "omie";
            case "contaazul": return "contaazul";
            case "nuvemshop": return "nuvemshop";
            case "olist":
            case "tiny":
            case "olisttiny": return "olist";
            case "cobli": return "cobli";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Blocks the calling thread until ConsultarAsync finishes; GetResult rethrows its exceptions
    /// unwrapped.
    /// </summary>
    public DataTable Consultar(string resource, string selectorOrOperation, string connectionJson) =>
        ConsultarAsync(resource, selectorOrOperation, connectionJson).GetAwaiter().GetResult();

    public async Task<DataTable> ConsultarAsync(string resource, string selectorOrOperation, string connectionJson)
    {
        // An offline connection is answered from the stored table alone, with no HTTP call and no
        // mapping step.
        string offlineName;
        if (ErpConnectionReader.IsOffline(connectionJson, out offlineName))
            return ErpOfflineService.ReadTable(_base, _company, offlineName, false);

        resource = NormalizeResource(resource);
        var config = ParseConnectionConfig(connectionJson);
        // config["parametros"] may be missing, an object or JSON text; ParseParameters turns each
        // into a JObject.
        var parameters = ParseParameters(config["parametros"]);
        string selector = selectorOrOperation?.Trim() ?? string.Empty;

        string json;
        switch (_provider)
        {
            case "contaazul": json = await ExecuteContaAzulAsync(resource, parameters); break;
            case "nuvemshop": json = await ExecuteNuvemshopAsync(resource, parameters); break;
            case "omie": json = await ExecuteOmieAsync(resource, selector, parameters); break;
            case "olist": json = await ExecuteOlistAsync(resource, parameters); break;
            // The cobli reader gets the stored token and the connection's detalhes object and does
            // not go through ExecuteAllPagesAsync.
            case "cobli": json = await new CobliApiReader(ReadSecret("token")).QueryAsync(resource, parameters,
                (config["detalhes"] as JObject)); break;
            case "bling": json = await ExecuteBlingAsync(resource, parameters); break;
            default: throw new InvalidOperationException("Integração não suportada.");
        }

        JToken root;
        // Parsed and validated here as well because the cobli result has passed no check yet; for
        // paged providers this repeats the per-page checks on the merged JSON.
        try { root = JToken.Parse(json); }
        catch (Exception ex) { throw new InvalidOperationException("A API retornou um conteúdo que não é JSON.", ex); }
        ValidateProviderResponse(root);

        // For the omie key the selector was used as the API operation name, so it must not be
        // reused as a JSON path.
        string selectedPath = _provider == "omie" ? string.Empty : selector;
        JToken data = SelectResult(root, selectedPath);
        // Only cobli replies get epoch-millisecond time fields turned into DateTime columns.
        DataTable table = ToDataTable(data, _provider == "cobli");
        return ApplyMapping(table, config["mapeamento"] as JObject);
    }

    /// <summary>
    /// Pages through pagina/limite capped at 100 with items under data; no total count is read, so
    /// paging stops on a short, missing or repeated page, waiting 350 ms between requests.
    /// </summary>
    private Task<string> ExecuteBlingAsync(string resource, JObject parameters) =>
        ExecuteAllPagesAsync(parameters, "pagina", "limite", 100, 100,
            page => ExecuteOAuthGetAsync("https://api.bling.com.br/Api/v3/", resource, page),
            root => JsonProperty(root, "data") as JArray,
            _ => null, 350);

    /// <summary>
    /// Total pages come from paginacao.total_paginas when positive; otherwise the short-page rule
    /// of ExecuteAllPagesAsync applies.
    /// </summary>
    private Task<string> ExecuteContaAzulAsync(string resource, JObject parameters) =>
        ExecuteAllPagesAsync(parameters, "pagina", "tamanho_pagina", 100, 100,
            page => ExecuteOAuthGetAsync("https://api-v2.contaazul.com/", resource, page),
            FindContaAzulItems,
            root => PositiveInt(JsonProperty(JsonProperty(root, "paginacao"), "total_paginas")));

    private async Task<string> ExecuteOAuthGetAsync(string baseUrl, string resource, JObject parameters)
    {
        // The stored token is refreshed first if it is missing or about to expire; a 401 for the
        // bling or contaazul key triggers one more refresh and one retry of the same URL.
        var token = await EnsureAccessTokenAsync();
        var url = BuildUrl(baseUrl + resource, parameters);
        var json = await SendGetAsync(url, token, false);
        if (_lastStatusCode == System.Net.HttpStatusCode.Unauthorized &&
            (_provider == "bling" || _provider == "contaazul"))
        {
            token = await RefreshAccessTokenAsync();
            json = await SendGetAsync(url, token, false);
        }
        // Any non-2xx status left after the retry throws; only a successful call clears
        // reauthrequired.
        EnsureSuccess(json, resource);
        WriteSecret("reauthrequired", "false");
        return json;
    }

    private async Task<string> ExecuteNuvemshopAsync(string resource, JObject parameters)
    {
        // This path never refreshes the token: a 401 marks reauthrequired and throws, and the
        // store id read from accountid is escaped into the URL path.
        var token = ReadSecret("accesstoken");
        var storeId = ReadSecret("accountid");
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(storeId))
            throw new InvalidOperationException("Faça o login da Nuvemshop na tela Integrações.");
        // The reply is a bare array, so items are the root itself, and with no total count paging
        // stops once fewer than per_page items (at most 200) come back.
        return await ExecuteAllPagesAsync(parameters, "page", "per_page", 200, 200, async page =>
        {
            var url = BuildUrl("https://api.nuvemshop.com.br/v1/" + Uri.EscapeDataString(storeId) + "/" + resource, page);
            var json = await SendGetAsync(url, token, true);
            if (_lastStatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                WriteSecret("reauthrequired", "true");
                throw new InvalidOperationException("A autorização da Nuvemshop expirou ou foi revogada. Faça o login novamente.");
            }
            EnsureSuccess(json, resource);
            WriteSecret("reauthrequired", "false");
            return json;
        }, root => root as JArray, _ => null);
    }

    private async Task<string> ExecuteOmieAsync(string resource, string operation, JObject parameters)
    {
        var appKey = ReadSecret("clientid");
        var appSecret = ReadSecret("clientsecret");
        if (string.IsNullOrWhiteSpace(appKey) || string.IsNullOrWhiteSpace(appSecret))
            throw new InvalidOperationException("Configure App Key e App Secret do Omie na tela Integrações.");
        if (string.IsNullOrWhiteSpace(operation))
            throw new InvalidOperationException("Informe a operação Omie, por exemplo ListarClientes.");

        return await ExecuteAllPagesAsync(parameters, "pagina", "registros_por_pagina", 100, 100, async page =>
        {
            // Each call is a POST of JSON naming the operation and the credentials, with the page
            // parameters wrapped as the single element of the param array.
            var body = new JObject
            {
                ["call"] = operation,
                ["app_key"] = appKey,
                ["app_secret"] = appSecret,
                ["param"] = new JArray(page)
            };
            using (var request = new HttpRequestMessage(HttpMethod.Post, "https://app.omie.com.br/api/v1/" + resource))
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                // SendAsync throws on non-2xx statuses here, unlike the GET paths that inspect the
                // status themselves.
                return await SendAsync(request);
            }
        }, FindFirstArray, root => PositiveInt(JsonProperty(root, "total_de_paginas")));
    }

    private async Task<string> ExecuteOlistAsync(string resource, JObject parameters)
    {
        var token = ReadSecret("token");
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Configure o Token API do Olist Tiny na tela Integrações.");

        // There is no page-size parameter, so the 100 default only serves the short-page test when
        // retorno.numero_paginas is absent.
        return await ExecuteAllPagesAsync(parameters, "pagina", null, 100, 100, async page =>
        {
            var form = ToDictionary(page);
            form["token"] = token;
            // The form dictionary ignores case, so a caller's formato in any letter case is kept
            // and JSON is only the default.
            if (!form.ContainsKey("formato")) form["formato"] = "JSON";
            using (var request = new HttpRequestMessage(HttpMethod.Post, "https://api.tiny.com.br/api2/" + resource))
            {
                request.Content = new FormUrlEncodedContent(form);
                return await SendAsync(request);
            }
        }, root => FindFirstArray(JsonProperty(root, "retorno")),
        root => PositiveInt(JsonProperty(JsonProperty(root, "retorno"), "numero_paginas")));
    }

    /// <summary>
    /// Sends requests until the last page and returns one JSON text: the first page's root with
    /// later pages' items appended to its item array. Example: parameters {"pagina":3,"limite":500}
    /// with default and maximum 100 start at page 3 with limite 100; with 5 total pages it fetches
    /// pages 3, 4 and 5, and without a total it goes on while each page returns at least 100 items.
    /// </summary>
    private async Task<string> ExecuteAllPagesAsync(
        JObject originalParameters,
        string pageParameter,
        string pageSizeParameter,
        int defaultPageSize,
        int maximumPageSize,
        Func<JObject, Task<string>> requestPage,
        Func<JToken, JArray> selectItems,
        Func<JToken, int?> selectTotalPages,
        int delayBetweenPagesMilliseconds = 0)
    {
        // Paging writes into a clone so the caller's parameter object, which can be the connection
        // config itself, stays unchanged.
        var parameters = (JObject)originalParameters.DeepClone();
        // A missing, zero, negative or non-numeric page value starts at page 1.
        int page = PositiveInt(parameters[pageParameter]) ?? 1;
        int pageSize = pageSizeParameter == null ? defaultPageSize : PositiveInt(parameters[pageSizeParameter]) ?? defaultPageSize;
        pageSize = Math.Min(pageSize, maximumPageSize);
        parameters[pageParameter] = page;
        if (pageSizeParameter != null) parameters[pageSizeParameter] = pageSize;

        JToken combinedRoot = null;
        // combinedItems points into combinedRoot, so adding to it grows the array inside the JSON
        // that is finally returned.
        JArray combinedItems = null, previousItems = null;
        while (true)
        {
            string json = await requestPage(parameters);
            JToken root;
            try { root = JToken.Parse(json); }
            catch (Exception ex) { throw new InvalidOperationException("A API retornou um conteúdo que não é JSON.", ex); }
            ValidateProviderResponse(root);

            JArray items = selectItems(root);
            if (combinedRoot == null)
            {
                // The first page is kept whole, including wrapper properties such as totals.
                combinedRoot = root.DeepClone();
                combinedItems = selectItems(combinedRoot);
            }
            else if (items != null)
            {
                // Some APIs can repeat the last page indefinitely if the requested page exceeds the
                // real limit. Stop when the returned records did not change.
                if (previousItems != null && JToken.DeepEquals(previousItems, items)) break;
                // If the first page had no item array there is nowhere to merge, so the first page
                // is returned as it is.
                if (combinedItems == null)
                    return combinedRoot.ToString(Formatting.None);
                foreach (var item in items) combinedItems.Add(item.DeepClone());
            }
            // A page with no item array ends paging; on the first page that leaves just that page.
            if (items == null) break;
            previousItems = (JArray)items.DeepClone();

            int? totalPages = selectTotalPages(root);
            // Without a total, a full page means more may follow: 100 items at size 100 asks for
            // the next page, 40 items stop.
            bool hasNextPage = totalPages != null ? page < totalPages.Value : items.Count >= pageSize;
            if (!hasNextPage) break;
            parameters[pageParameter] = ++page;
            if (delayBetweenPagesMilliseconds > 0)
                await Task.Delay(delayBetweenPagesMilliseconds);
        }
        // The empty-array fallback is reached only when no page was kept.
        return (combinedRoot ?? new JArray()).ToString(Formatting.None);
    }

    /// <summary>
    /// Accepts a bare array, then an items property, then an itens property, in that order.
    /// </summary>
    private static JArray FindContaAzulItems(JToken root) =>
        root as JArray ?? JsonProperty(root, "items") as JArray ?? JsonProperty(root, "itens") as JArray;

    private static JToken JsonProperty(JToken token, string name)
    {
        var obj = token as JObject;
        return obj == null ? null : obj[name];
    }

    /// <summary>
    /// Returns the first property, in document order, whose value is an array; a non-object root is
    /// returned only if it is itself an array.
    /// </summary>
    private static JArray FindFirstArray(JToken root)
    {
        var obj = root as JObject;
        if (obj == null) return root as JArray;
        return obj.Properties().FirstOrDefault(property => property.Value is JArray)?.Value as JArray;
    }

    /// <summary>
    /// Parses the token's text as an invariant integer and keeps it only if above zero, so "0",
    /// "-1", "1.5" and null all give null.
    /// </summary>
    private static int? PositiveInt(JToken token)
    {
        int value;
        return int.TryParse(token?.ToString(), System.Globalization.NumberStyles.Integer,
            CultureInfo.InvariantCulture, out value) && value > 0 ? value : (int?)null;
    }

    /// <summary>
    /// Returns the body without throwing on status, so callers can check _lastStatusCode for 401
    /// and react.
    /// </summary>
    private async Task<string> SendGetAsync(string url, string token, bool nuvemshop)
    {
        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
        {
            if (nuvemshop)
            {
                // The nuvemshop key sends its token in an Authentication header with lowercase
                // bearer plus a User-Agent; the other providers use the standard Authorization
                // Bearer header.
                request.Headers.TryAddWithoutValidation("Authentication", "bearer " + token);
                request.Headers.UserAgent.ParseAdd("MyBI/1.0");
            }
            else
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (_provider == "bling") request.Headers.TryAddWithoutValidation("enable-jwt", "1");
            }
            return await SendAsync(request, false);
        }
    }

    private async Task<string> SendAsync(HttpRequestMessage request, bool throwOnStatus = true)
    {
        // A new HttpClient with a 60-second timeout serves each request and is disposed with it.
        using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
        using (var response = await client.SendAsync(request))
        {
            // Recorded before the body is read, so the status is set even when the caller chooses
            // not to throw.
            _lastStatusCode = response.StatusCode;
            string body = await response.Content.ReadAsStringAsync();
            if (throwOnStatus && !response.IsSuccessStatusCode)
                throw new InvalidOperationException("A API recusou a consulta (HTTP " + (int)response.StatusCode + "): " + Limit(body));
            return body;
        }
    }

    private void EnsureSuccess(string content, string resource = "")
    {
        // A 403 from the bling key naming insufficient_scope gets a message telling the user to
        // enable read permission for that module and log in again.
        if (_provider == "bling" && _lastStatusCode == System.Net.HttpStatusCode.Forbidden &&
            content.Contains("insufficient_scope", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "O Bling negou acesso à consulta '" + resource + "' porque o aplicativo não possui o escopo necessário. " +
                "Na Área do Integrador do Bling, habilite a permissão de leitura desse módulo, salve o aplicativo e faça Logout/Login novamente no MyBI.");
        }
        // Any status outside 200 to 299 throws, with the reply cut by Limit.
        if ((int)_lastStatusCode < 200 || (int)_lastStatusCode >= 300)
            throw new InvalidOperationException("A API recusou a consulta (HTTP " + (int)_lastStatusCode + "): " + Limit(content));
    }

    private async Task<string> EnsureAccessTokenAsync()
    {
        var token = ReadSecret("accesstoken");
        DateTimeOffset expiresAt;
        // Counts as expired one minute before expiresat; an empty or unparsable value counts as
        // not expired, so a present token is used until a 401 forces a refresh.
        bool expired = DateTimeOffset.TryParse(ReadSecret("expiresat"), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out expiresAt) && expiresAt <= DateTimeOffset.UtcNow.AddMinutes(1);
        if (!string.IsNullOrWhiteSpace(token) && !expired) return token;
        return await RefreshAccessTokenAsync();
    }

    private async Task<string> RefreshAccessTokenAsync()
    {
        var refreshToken = ReadSecret("refreshtoken");
        // Without a refresh token the user must log in again, so the flag is set before throwing.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            WriteSecret("reauthrequired", "true");
            throw new InvalidOperationException("Faça o login de " + ProviderLabel() + " na tela Integrações.");
        }
        var oauth = new MarketingIntegrationOAuthService(_provider, ReadSecret("clientid"), ReadSecret("clientsecret"), ReadSecret("redirecturi"));
        MarketingOAuthToken token;
        // A failed refresh also sets reauthrequired and rethrows the original exception.
        try { token = await oauth.RefreshAsync(refreshToken); }
        catch { WriteSecret("reauthrequired", "true"); throw; }
        WriteSecret("reauthrequired", "false");
        WriteSecret("accesstoken", token.AccessToken);
        // The returned refresh token replaces the one just used.
        WriteSecret("refreshtoken", token.RefreshToken);
        // Stored in round-trip "O" format, matching the parse in EnsureAccessTokenAsync; a
        // non-positive ExpiresIn stores an empty value, which that method treats as not expired.
        WriteSecret("expiresat", token.ExpiresIn <= 0 ? string.Empty : DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn).ToString("O"));
        return token.AccessToken;
    }

    /// <summary>
    /// Reads the key mkt-{provider}-{suffix} from the company ini and passes the stored value
    /// through decifrar.
    /// </summary>
    private string ReadSecret(string suffix) =>
        _base.decifrar(_base.cread(_configPath, "mkt-" + _provider + "-" + suffix, "", 0), false, false, "");

    private void WriteSecret(string suffix, string value)
    {
        string path = _base.mpath(_company) + "/TXTs/";
        // The TXTs folder is created first so the ini can be written on first use; values go
        // through Cifra, with null written as empty.
        if (!System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);
        _base.cwrite(_configPath, "mkt-" + _provider + "-" + suffix, _base.Cifra(value ?? string.Empty, ""), path);
    }

    private string ProviderLabel()
    {
        switch (_provider)
        {
            case "bling": return "Bling";
            case "contaazul": return "Conta Azul";
            case "nuvemshop": return "Nuvemshop";
            case "omie": return "Omie";
            case "olist": return "Olist Tiny";
            case "cobli": return "Cobli";
            default: return _provider;
        }
    }

    private static JObject ParseConnectionConfig(string text)
    {
        // Empty or whitespace config yields an empty object, so every config[...] lookup in
        // ConsultarAsync returns null.
        if (string.IsNullOrWhiteSpace(text)) return new JObject();
        try { return ParseRequestObject(text); }
        catch (Exception ex) { throw new InvalidOperationException("Configuração JSON da conexão inválida.", ex); }
    }

    private static JObject ParseParameters(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null) return new JObject();
        // An object token is returned as is, not copied; text is parsed as a JSON object, and null
        // or blank gives an empty object.
        if (token.Type == JTokenType.Object) return (JObject)token;
        string text = token.ToString().Trim();
        if (string.IsNullOrEmpty(text)) return new JObject();
        try { return ParseRequestObject(text); }
        catch (Exception ex) { throw new InvalidOperationException("Parâmetros devem ser um objeto JSON, por exemplo {\"pagina\":1}.", ex); }
    }

    private static JObject ParseRequestObject(string text)
    {
        // DateParseHandling.None keeps date-like strings as plain strings, so they reach the query
        // unchanged.
        using (var reader = new JsonTextReader(new System.IO.StringReader(text)) { DateParseHandling = DateParseHandling.None })
            return JObject.Load(reader);
    }

    private static string NormalizeResource(string resource)
    {
        // Leading slashes are removed because every base URL already ends with one.
        string value = (resource ?? string.Empty).Trim().TrimStart('/');
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Informe o recurso/endpoint da API.");
        // Only a relative path under the provider's base URL is accepted; text holding a scheme or
        // a parent segment is rejected.
        if (value.Contains("://", StringComparison.Ordinal) || value.Contains("..", StringComparison.Ordinal))
            throw new InvalidOperationException("Informe somente o caminho relativo do recurso.");
        return value;
    }

    private static string BuildUrl(string url, JObject parameters)
    {
        // Appends the parameters as an escaped query string, using & when the URL already has a ?;
        // an empty object leaves the URL unchanged.
        var values = ToDictionary(parameters);
        if (values.Count == 0) return url;
        return url + (url.Contains('?') ? "&" : "?") + string.Join("&",
            values.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)));
    }

    private static Dictionary<string, string> ToDictionary(JObject parameters) =>
        parameters.Properties().ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Object || p.Value.Type == JTokenType.Array ?
            p.Value.ToString(Formatting.None) : QueryValue(p.Value), StringComparer.OrdinalIgnoreCase);

    private static string QueryValue(JToken token)
    {
        // DateTime values keep up to seven fraction digits with trailing zeros dropped plus the
        // kind's offset marker, and DateTimeOffset values keep their own offset; everything else
        // uses ToString.
        if (token is JValue value && value.Value is DateTime local)
            return local.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture);
        if (token is JValue offsetValue && offsetValue.Value is DateTimeOffset offset)
            return offset.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture);
        return token.ToString();
    }

    private void ValidateProviderResponse(JToken root)
    {
        // A successful HTTP status can still carry an error: retorno.status "Erro" for the olist
        // key, or a faultstring or error_description property for any provider, and each is thrown
        // as an exception.
        var retorno = JsonProperty(root, "retorno");
        if (_provider == "olist" && string.Equals((JsonProperty(retorno, "status"))?.ToString(), "Erro", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Olist Tiny: " + (JsonProperty(retorno, "erros")?.ToString(Formatting.None) ?? "consulta recusada."));
        string message = JsonProperty(root, "faultstring")?.ToString() ?? JsonProperty(root, "error_description")?.ToString();
        if (!string.IsNullOrWhiteSpace(message)) throw new InvalidOperationException(ProviderLabel() + ": " + message);
    }

    private JToken SelectResult(JToken root, string path)
    {
        // An explicit path is read with SelectToken and must exist; without one, bling returns
        // data, olist looks inside retorno, and otherwise an object's first array property is
        // used, falling back to the root.
        if (!string.IsNullOrWhiteSpace(path))
        {
            var selected = root.SelectToken(path, false);
            if (selected == null) throw new InvalidOperationException("O caminho de dados '" + path + "' não existe na resposta.");
            return selected;
        }
        if (_provider == "bling")
        {
            var data = JsonProperty(root, "data");
            if (data != null) return data;
        }
        if (_provider == "olist")
        {
            var retorno = JsonProperty(root, "retorno");
            if (retorno != null) root = retorno;
        }
        if (root is JObject obj)
        {
            var firstArray = obj.Properties().FirstOrDefault(p => p.Value.Type == JTokenType.Array);
            if (firstArray != null) return firstArray.Value;
        }
        return root;
    }

    private static DataTable ApplyMapping(DataTable source, JObject mapping)
    {
        // Keeps only mapped columns, in mapping order, renamed to the given alias; a blank alias
        // or "Campo adicional" keeps the source name, and source names not in the table are
        // skipped.
        if (mapping == null || !mapping.Properties().Any()) return source;
        var output = new DataTable();
        var columns = new List<(DataColumn source, string alias)>();
        foreach (var property in mapping.Properties())
        {
            DataColumn column = source.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName, property.Name, StringComparison.OrdinalIgnoreCase));
            if (column == null) continue;
            string alias = property.Value?.ToString()?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(alias) || string.Equals(alias, "Campo adicional", StringComparison.OrdinalIgnoreCase))
                alias = column.ColumnName;
            string newName = alias;
            int suffix = 2;
            while (output.Columns.Contains(newName)) newName = alias + "_" + suffix++;
            output.Columns.Add(newName, column.DataType);
            columns.Add((column, newName));
        }
        foreach (DataRow sourceRow in source.Rows)
        {
            DataRow target = output.NewRow();
            foreach (var item in columns) target[item.alias] = sourceRow[item.source];
            output.Rows.Add(target);
        }
        return output;
    }

    private static DataTable ToDataTable(JToken token, bool cobliDates)
    {
        // An array becomes one row per element and any other token a single row; columns are the
        // union of all flattened property names, compared without case.
        var items = token.Type == JTokenType.Array ? token.Children().ToList() : new List<JToken> { token };
        var table = new DataTable();
        var objects = items.Select(ToFlatObject).ToList();
        foreach (string name in objects.SelectMany(x => x.Properties()).Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each column's type comes from the first row with a non-null value. A later value of
            // another type falls into ConvertValue's catch and is stored as text. When a later
            // value cannot be read as that type, the whole column is made text instead.
            var first = objects.Select(x => x.GetValue(name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault(x => x != null && x.Type != JTokenType.Null);
            var type = ColumnType(name, first, cobliDates);
            if (type != typeof(string) && objects.Select(x => ConvertValue(x.GetValue(name, StringComparison.OrdinalIgnoreCase), type)).Any(v => v is string))
                type = typeof(string);
            table.Columns.Add(name, type);
        }
        foreach (JObject item in objects)
        {
            DataRow row = table.NewRow();
            foreach (DataColumn column in table.Columns)
            {
                var token2 = item.GetValue(column.ColumnName, StringComparison.OrdinalIgnoreCase);
                row[column] = ConvertValue(token2, column.DataType);
            }
            table.Rows.Add(row);
        }
        return table;
    }

    private static JObject ToFlatObject(JToken token)
    {
        if (token is JObject obj)
        {
            var flat = new JObject();
            FlattenObject(obj, string.Empty, flat);
            return flat;
        }
        // Non-object items such as numbers or strings go into a single Valor column.
        return new JObject { ["Valor"] = token };
    }

    private static void FlattenObject(JObject source, string prefix, JObject target)
    {
        foreach (var property in source.Properties())
        {
            // A nested object adds its compact JSON under the parent name and its fields under
            // parent_child names: {"a":{"b":1}} gives a = {"b":1} and a_b = 1; arrays stay whole
            // and become JSON text later.
            string name = string.IsNullOrEmpty(prefix) ? property.Name : prefix + "_" + property.Name;
            if (property.Value is JObject child)
            {
                target[name] = child.ToString(Formatting.None);
                FlattenObject(child, name, target);
            }
            else target[name] = property.Value.DeepClone();
        }
    }

    private static Type ColumnType(string name, JToken token, bool cobliDates)
    {
        // In cobli mode a field ending in _at, _time or _timestamp becomes DateTime when its first
        // value is a date or an integer inside the millisecond range checked here; other fields
        // map by JSON type, with strings, dates and unknowns as text.
        if (cobliDates && IsCobliTimeField(name) && token != null &&
            (token.Type == JTokenType.Date || long.TryParse(token.ToString(), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out long epoch) &&
            epoch >= 946684800000L && epoch <= 253402300799999L)) return typeof(DateTime);
        switch (token?.Type)
        {
            case JTokenType.Integer: return typeof(long);
            case JTokenType.Float: return typeof(decimal);
            case JTokenType.Boolean: return typeof(bool);
            default: return typeof(string);
        }
    }

    private static bool IsCobliTimeField(string name) =>
        name.EndsWith("_at", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("_time", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("_timestamp", StringComparison.OrdinalIgnoreCase);

    private static object ConvertValue(JToken token, Type type)
    {
        // Null or missing values become DBNull; on a conversion error the raw text is returned,
        // which ToDataTable takes as the signal to make the column text.
        if (token == null || token.Type == JTokenType.Null) return DBNull.Value;
        try
        {
            if (type == typeof(long)) return token.Value<long>();
            if (type == typeof(decimal)) return token.Value<decimal>();
            if (type == typeof(bool)) return token.Value<bool>();
            if (type == typeof(DateTime))
            {
                long milliseconds;
                // Integer text is read as Unix milliseconds in UTC; other text is parsed as a date
                // assumed to be UTC, and unparsable text gives DBNull.
                if (long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out milliseconds))
                    return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
                DateTime value;
                return DateTime.TryParse(QueryValue(token), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value)
                    ? value : DBNull.Value;
            }
            return token.Type == JTokenType.Object || token.Type == JTokenType.Array ? token.ToString(Formatting.None) : token.ToString();
        }
        catch { return token.ToString(); }
    }

    /// <summary>
    /// Cuts long error bodies to 1200 characters plus an ellipsis.
    /// </summary>
    private static string Limit(string text) =>
        string.IsNullOrEmpty(text) || text.Length <= 1200 ? text : text.Substring(0, 1200) + "...";
}
