using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Services;

// The paged reader of a JSON connection, written from its callers (Read, ReadBatches, the
// connection test) and its options: date windows, variants, pages, details, retries and delays.
public static partial class JsonApiConnectionReader
{
    /// <summary>
    /// Reads every page of a GET JSON API into one table (or hands each page to batchSink, then
    /// returns an empty table). testOnly reads just the first page of the first window and
    /// variant, as a connection test does; rawResponse gets each answer as it came and rawOnly
    /// skips building rows (for the raw export).
    /// </summary>
    public static async Task<DataTable> ReadAsync(string url, string headers, string parameters, JsonApiOptions options,
        CancellationToken cancellationToken, bool testOnly = true, Action<string, int>? progress = null,
        Action<JsonApiRawResponse>? rawResponse = null, bool rawOnly = false, Func<DataTable, CancellationToken, Task>? batchSink = null)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var baseUri))
            throw new LoadException("URL da API inválida.");
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        {
            var baseQuery = HttpUtility.ParseQueryString(baseUri.Query);
            var extra = HttpUtility.ParseQueryString(parameters ?? "");
            foreach (string key in extra.AllKeys.Where(k => k != null)) baseQuery[key] = extra[key];

            // The period is split in windows of WindowDays when both date parameters are named.
            var windows = new List<(DateTime From, DateTime To)?>();
            if (!string.IsNullOrWhiteSpace(options.StartDateParameter) && !string.IsNullOrWhiteSpace(options.EndDateParameter))
            {
                var from = ReadDateParameter(baseQuery, options.StartDateParameter.Trim(), options.DateFormat);
                var to = ReadDateParameter(baseQuery, options.EndDateParameter.Trim(), options.DateFormat);
                if (to < from) throw new LoadException("A data final deve ser igual ou posterior à inicial.");
                for (var start = from; start <= to; start = start.AddDays(options.WindowDays))
                {
                    var end = start.AddDays(options.WindowDays - 1);
                    windows.Add((start, end > to ? to : end));
                }
            }
            if (windows.Count == 0) windows.Add(null);
            var variants = (options.Variants?.Length ?? 0) > 0 ? options.Variants.Select(v => (string?)v).ToArray() : new string?[] { null };

            var result = new DataTable("json");
            int rows = 0;
            bool firstWindow = true;
            foreach (var window in windows)
            {
                if (!firstWindow && options.WindowDelayMilliseconds > 0) await Task.Delay(options.WindowDelayMilliseconds, cancellationToken);
                firstWindow = false;
                foreach (var variant in variants)
                {
                    int page = options.FirstPage, read = 0;
                    for (int n = 0; ; n++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var query = new NameValueCollection(baseQuery);
                        if (window is { } w)
                        {
                            query[options.StartDateParameter.Trim()] = w.From.ToString(options.DateFormat, CultureInfo.InvariantCulture);
                            query[options.EndDateParameter.Trim()] = w.To.ToString(options.DateFormat, CultureInfo.InvariantCulture);
                        }
                        if (variant != null) query[options.VariantParameter.Trim()] = variant;
                        bool paged = !string.IsNullOrWhiteSpace(options.PageParameter);
                        if (paged) query[options.PageParameter.Trim()] = page.ToString(CultureInfo.InvariantCulture);
                        if (paged && !string.IsNullOrWhiteSpace(options.PageSizeParameter)) query[options.PageSizeParameter.Trim()] = options.PageSize.ToString(CultureInfo.InvariantCulture);
                        JsonApiDateSupport.ConvertQueryParameters(query, options);
                        var pageUri = new UriBuilder(baseUri) { Query = ToQuery(query) }.Uri;

                        var (body, status, attempt) = await GetWithRetries(client, pageUri, headers, options, cancellationToken);
                        rawResponse?.Invoke(new JsonApiRawResponse(pageUri, status, System.Text.Encoding.UTF8.GetBytes(body), page, attempt,
                            window?.From ?? DateTime.MinValue, variant ?? ""));
                        var token = ParseBody(body);
                        var items = Items(token, options.ItemsPath);
                        if (options.DetailEnabled && items.Count > 0)
                            items = await JsonApiDetailReader.EnrichAsync(items, client, pageUri, options, testOnly, progress, cancellationToken);

                        var table = rawOnly ? new DataTable() : ToTable(items);
                        rows += table.Rows.Count;
                        progress?.Invoke("Página " + (n + 1) + (variant != null ? " (" + variant + ")" : "") + (window is { } ww ? " de " + ww.From.ToString("dd/MM/yyyy") : ""), rows);
                        if (batchSink != null) { if (table.Rows.Count > 0) await batchSink(JsonApiDateSupport.DetectDateColumns(table), cancellationToken); }
                        else Merge(result, table);

                        if (testOnly || !paged || items.Count == 0 || items.Count < options.PageSize) break;
                        read += items.Count;
                        if (!string.IsNullOrWhiteSpace(options.TotalPath) && long.TryParse(token.SelectToken(options.TotalPath.Trim())?.ToString(), out var total) && read >= total) break;
                        page++;
                        if (options.DelayMilliseconds > 0) await Task.Delay(options.DelayMilliseconds, cancellationToken);
                    }
                    if (testOnly) break;
                }
                if (testOnly) break;
            }
            return JsonApiDateSupport.DetectDateColumns(result);
        }
    }

    static string ToQuery(NameValueCollection query) =>
        string.Join("&", query.AllKeys.Where(k => k != null).SelectMany(k => query.GetValues(k)!.Select(v => Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(v ?? ""))));

    /// <summary>HTTP 429 and 5xx answers and network errors are retried (Retries times, waiting longer each time).</summary>
    static async Task<(string Body, int Status, int Attempt)> GetWithRetries(HttpClient client, Uri uri, string headers, JsonApiOptions options, CancellationToken cancellationToken)
    {
        for (int attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            foreach (var header in JsonApiHeaders.Split(headers))
            {
                var parts = header.Split(new[] { ',' }, 2);
                if (parts.Length == 2) request.Headers.TryAddWithoutValidation(parts[0].Trim(), parts[1].Trim());
            }
            try
            {
                using var response = await client.SendAsync(request, cancellationToken);
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                bool transient = response.StatusCode == (HttpStatusCode)429 || (int)response.StatusCode >= 500;
                if (response.IsSuccessStatusCode) return (body, (int)response.StatusCode, attempt + 1);
                if (!transient || attempt >= options.Retries)
                    throw new HttpRequestException("A API respondeu " + (int)response.StatusCode + ": " + (body.Length > 300 ? body[..300] : body), null, response.StatusCode);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == null && attempt < options.Retries) { }
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(options.DelayMilliseconds, 500) * (attempt + 1)), cancellationToken);
        }
    }

    static JToken ParseBody(string body)
    {
        try { return JToken.Parse(string.IsNullOrWhiteSpace(body) ? "[]" : body); }
        catch (JsonReaderException) { throw new LoadException("A API não respondeu JSON válido."); }
    }

    static List<JObject> Items(JToken token, string itemsPath)
    {
        if (!string.IsNullOrWhiteSpace(itemsPath)) token = token.SelectToken(itemsPath.Trim()) ?? new JArray();
        return token switch
        {
            JArray array => array.Select(x => x as JObject ?? new JObject { ["valor"] = x }).ToList(),
            JObject obj => new List<JObject> { obj },
            _ => new List<JObject>()
        };
    }

    static void Merge(DataTable target, DataTable page)
    {
        foreach (DataColumn c in page.Columns)
            if (!target.Columns.Contains(c.ColumnName)) target.Columns.Add(c.ColumnName, typeof(string));
        foreach (DataRow r in page.Rows)
        {
            var n = target.NewRow();
            foreach (DataColumn c in page.Columns) n[c.ColumnName] = r[c];
            target.Rows.Add(n);
        }
    }
}
