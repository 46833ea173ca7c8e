using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Services;

public static partial class JsonApiConnectionReader
{
    const int MaxPages = 100000;

    /// <summary>
    /// Reads a paged JSON API with GET. The connection's parameters (a query string, or a JSON
    /// object of name/value pairs) are added to the URL's own query. With the two date parameters
    /// set, the period they give is read in windows of WindowDays days (WindowDelayMilliseconds
    /// apart); with Variants, once per variant in VariantParameter (a column of that name is added to
    /// records lacking it); with PageParameter, page after page from FirstPage, PageSize asked in
    /// PageSizeParameter, until a page brings fewer than PageSize items, none, the same answer as
    /// the page before, or TotalPath's total (records, or pages when its name speaks of pages) is
    /// reached. UnixMillisecondsParameters/EndOfDayParameters are converted per request
    /// (JsonApiDateSupport). Items are found at ItemsPath (the whole answer when blank), detailed by
    /// JsonApiDetailReader when enabled, and flattened into one row each (nested values as JSON
    /// text). 429 and 5xx answers, network errors and timeouts are retried up to Retries times
    /// (Retry-After, else DelayMilliseconds times the attempt); other errors stop the read with the
    /// status. testOnly reads the first window, variant and page only. Each answer used (not the retried ones) goes to
    /// rawResponse (its API page; WindowStart DateTime.MinValue without windows);
    /// rawOnly builds no rows. With batchSink each page's rows go to it and an empty table is
    /// returned. A read of a reconcilable endpoint (JsonPeriodReconciliation) with ReconcilePeriod
    /// marks the whole period on the table.
    /// </summary>
    public static async Task<DataTable> ReadAsync(string url, string headers, string parameters, JsonApiOptions options,
        CancellationToken cancellationToken, bool testOnly = true, Action<string, int>? progress = null,
        Action<JsonApiRawResponse>? rawResponse = null, bool rawOnly = false,
        Func<DataTable, CancellationToken, Task>? batchSink = null)
    {
        options ??= new JsonApiOptions();
        options.Validate();
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var baseUri) || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            throw new LoadException("Informe no servidor uma URL HTTP ou HTTPS válida.");

        var merged = HttpUtility.ParseQueryString(baseUri.Query);
        var extra = ParseParameters(parameters);
        foreach (var key in extra.AllKeys.Where(k => k != null).Distinct())
        {
            merged.Remove(key);
            foreach (var value in extra.GetValues(key) ?? Array.Empty<string>()) merged.Add(key, value);
        }

        // The date windows: none, or the period split in WindowDays-day pieces.
        var windows = new List<(DateTime Start, DateTime End)?>();
        DateTime periodStart = default, periodEnd = default;
        var startName = options.StartDateParameter?.Trim() ?? "";
        var endName = options.EndDateParameter?.Trim() ?? "";
        if (startName.Length > 0)
        {
            periodStart = ReadDateParameter(merged, startName, options.DateFormat);
            periodEnd = ReadDateParameter(merged, endName, options.DateFormat);
            if (periodEnd < periodStart)
                throw new LoadException($"A data final ('{endName}') é anterior à data inicial ('{startName}').");
            for (var day = periodStart.Date; day <= periodEnd.Date; day = day.AddDays(options.WindowDays))
            {
                var last = day.AddDays(options.WindowDays - 1);
                windows.Add((day == periodStart.Date ? periodStart : day, last >= periodEnd.Date ? periodEnd : last));
                if (testOnly) break;
            }
        }
        else windows.Add(null);

        var variants = (options.Variants?.Length ?? 0) > 0 ? options.Variants.Select(v => (string?)v).ToArray() : new string?[] { null };
        if (testOnly) variants = variants.Take(1).ToArray();
        var paged = !string.IsNullOrWhiteSpace(options.PageParameter);

        using var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(2) };
        // Headers go on the client, so the detail requests carry them too.
        foreach (var header in JsonApiHeaders.Split(headers))
        {
            var parts = header.Split(new[] { ',' }, 2);
            if (parts.Length == 2) client.DefaultRequestHeaders.TryAddWithoutValidation(parts[0].Trim(), parts[1].Trim());
        }

        var all = new List<JObject>();
        var rows = 0;
        var firstAnswer = true;
        for (var w = 0; w < windows.Count; w++)
        {
            var window = windows[w];
            if (w > 0 && options.WindowDelayMilliseconds > 0) await Task.Delay(options.WindowDelayMilliseconds, cancellationToken);
            for (var v = 0; v < variants.Length; v++)
            {
                var variant = variants[v];
                if (v > 0 && options.DelayMilliseconds > 0) await Task.Delay(options.DelayMilliseconds, cancellationToken);
                var page = options.FirstPage;
                long readHere = 0;
                string? previous = null;
                for (var pageCount = 1; pageCount <= MaxPages; pageCount++, page++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (pageCount > 1 && options.DelayMilliseconds > 0) await Task.Delay(options.DelayMilliseconds, cancellationToken);
                    var query = HttpUtility.ParseQueryString("");
                    foreach (var key in merged.AllKeys)
                        foreach (var value in merged.GetValues(key) ?? Array.Empty<string>()) query.Add(key, value);
                    if (window is { } range)
                    {
                        query[startName] = range.Start.ToString(options.DateFormat, CultureInfo.InvariantCulture);
                        query[endName] = range.End.ToString(options.DateFormat, CultureInfo.InvariantCulture);
                    }
                    if (variant != null) query[options.VariantParameter.Trim()] = variant;
                    if (paged) query[options.PageParameter.Trim()] = page.ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(options.PageSizeParameter))
                        query[options.PageSizeParameter.Trim()] = options.PageSize.ToString(CultureInfo.InvariantCulture);
                    JsonApiDateSupport.ConvertQueryParameters(query, options);
                    var uri = new UriBuilder(baseUri) { Query = query.ToString() }.Uri;

                    var body = await GetAsync(client, uri, options, pageCount, page, window?.Start ?? DateTime.MinValue, variant ?? "", rawResponse, cancellationToken);
                    var text = Encoding.UTF8.GetString(body).TrimStart('\uFEFF');
                    JToken root;
                    try { root = JToken.Parse(text); }
                    catch (Newtonsoft.Json.JsonException)
                    {
                        throw new LoadException($"A API não devolveu JSON na página {pageCount}.");
                    }
                    var items = string.IsNullOrWhiteSpace(options.ItemsPath) ? root : root.SelectToken(options.ItemsPath.Trim(), false);
                    if (items is null && firstAnswer && !rawOnly)
                        throw new LoadException($"O caminho '{options.ItemsPath}' não foi encontrado na resposta da API. Confira a aba Paginação.");
                    firstAnswer = false;
                    var records = items switch
                    {
                        JArray array => array.Select(item => item as JObject ?? new JObject { ["value"] = item.DeepClone() }).ToList(),
                        JObject single => new List<JObject> { single },
                        null or { Type: JTokenType.Null or JTokenType.Undefined } => new List<JObject>(),
                        _ => new List<JObject> { new JObject { ["value"] = items.DeepClone() } }
                    };
                    var count = records.Count;
                    if (!rawOnly && count > 0)
                    {
                        if (variant != null)
                            foreach (var record in records)
                                if (record.Property(options.VariantParameter.Trim(), StringComparison.OrdinalIgnoreCase) is null)
                                    record[options.VariantParameter.Trim()] = variant;
                        records = await JsonApiDetailReader.EnrichAsync(records, client, uri, options, testOnly, progress, cancellationToken);
                        rows += records.Count;
                        if (batchSink != null) await batchSink(ToTable(records), cancellationToken);
                        else all.AddRange(records);
                    }
                    progress?.Invoke(Describe(window, variant, pageCount, count), rows);

                    if (!paged || testOnly || count == 0) break;
                    readHere += count;
                    var total = string.IsNullOrWhiteSpace(options.TotalPath) ? null : root.SelectToken(options.TotalPath.Trim(), false);
                    if (total != null && long.TryParse(total.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var totalValue))
                    {
                        var inPages = options.TotalPath.Contains("page", StringComparison.OrdinalIgnoreCase) || options.TotalPath.Contains("pagina", StringComparison.OrdinalIgnoreCase);
                        if (inPages ? pageCount >= totalValue : readHere >= totalValue) break;
                    }
                    else if (count < options.PageSize) break;
                    // An API that ignores the page parameter answers the same page forever.
                    if (previous == text) break;
                    previous = text;
                }
            }
        }

        var table = batchSink != null || rawOnly ? new DataTable() : ToTable(all);
        if (options.ReconcilePeriod && startName.Length > 0 && !testOnly && JsonPeriodReconciliation.Supports(baseUri))
        {
            table.ExtendedProperties[JsonPeriodReconciliation.StartProperty] = periodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            table.ExtendedProperties[JsonPeriodReconciliation.EndProperty] = periodEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return table;
    }

    static string Describe((DateTime Start, DateTime End)? window, string? variant, int page, int count) =>
        (window is { } w ? $"Período {w.Start:dd/MM/yyyy} a {w.End:dd/MM/yyyy}, " : "") +
        (variant != null ? $"variação {variant}, " : "") + $"página {page}: {count} registros";

    static async Task<byte[]> GetAsync(HttpClient client, Uri uri, JsonApiOptions options, int page, int apiPage, DateTime windowStart, string variant,
        Action<JsonApiRawResponse>? rawResponse, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            HttpResponseMessage response;
            try
            {
                response = await client.GetAsync(uri, cancellationToken);
            }
            catch (Exception ex) when (attempt < options.Retries && !cancellationToken.IsCancellationRequested &&
                                       (ex is HttpRequestException || ex is TaskCanceledException))
            {
                await Task.Delay(RetryDelay(options, attempt, null), cancellationToken);
                continue;
            }
            using (response)
            {
                var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                var status = (int)response.StatusCode;
                if ((status == 429 || status >= 500) && attempt < options.Retries)
                {
                    await Task.Delay(RetryDelay(options, attempt, response.Headers.RetryAfter), cancellationToken);
                    continue;
                }
                // The answer used (or the last refusal) goes to the raw sink; retried ones do not.
                rawResponse?.Invoke(new JsonApiRawResponse(uri, status, body, apiPage, attempt, windowStart, variant));
                if (!response.IsSuccessStatusCode)
                {
                    var snippet = Encoding.UTF8.GetString(body);
                    if (snippet.Length > 300) snippet = snippet.Substring(0, 300) + "…";
                    throw new HttpRequestException($"Página {page}: {snippet}".Trim(), null, response.StatusCode);
                }
                return body;
            }
        }
    }

    static TimeSpan RetryDelay(JsonApiOptions options, int attempt, System.Net.Http.Headers.RetryConditionHeaderValue? retryAfter)
    {
        if (retryAfter?.Delta is { } delta) return delta > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60) : delta;
        if (retryAfter?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60) : wait;
        }
        return TimeSpan.FromMilliseconds(Math.Min(30000, (long)options.DelayMilliseconds * (attempt + 1)));
    }

    /// <summary>A query string ("a=1&b=2", with or without '?') or a JSON object of values.</summary>
    static NameValueCollection ParseParameters(string? parameters)
    {
        var text = (parameters ?? "").Trim();
        if (text.StartsWith("{"))
        {
            var result = HttpUtility.ParseQueryString("");
            JObject json;
            try { json = JObject.Parse(text); }
            catch (Newtonsoft.Json.JsonException) { throw new LoadException("Os parâmetros devem ser uma query string (a=1&b=2) ou um objeto JSON."); }
            foreach (var property in json.Properties())
            {
                if (property.Value is JArray list)
                    foreach (var item in list) result.Add(property.Name, item.ToString());
                else result.Add(property.Name, property.Value.Type == JTokenType.Null ? "" : property.Value.ToString());
            }
            return result;
        }
        return HttpUtility.ParseQueryString(text.TrimStart('?').Replace("\r", "").Replace("\n", "&"));
    }
}
