using System.IO.Compression;
using System.Web;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// The raw answers of a paged JSON connection written as a zip (one entry per page and variant),
/// for Conexoes/ExportarRespostaBrutaJson. Returns false when the page limit cut the export short.
/// </summary>
public static class JsonRawExport
{
    const int MaxPages = 500;

    public static async Task<bool> WriteAsync(Stream target, string url, string headers, string parameters,
        JsonApiOptions options, CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        var variants = (options.Variants?.Length ?? 0) > 0 ? options.Variants : new string[] { null };
        bool complete = true;
        using (var zip = new ZipArchive(target, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var variant in variants)
            {
                int page = options.FirstPage;
                for (int n = 0; ; n++)
                {
                    if (n >= MaxPages) { complete = false; break; }
                    var query = HttpUtility.ParseQueryString(parameters ?? "");
                    if (variant != null) query[options.VariantParameter.Trim()] = variant;
                    bool paged = !string.IsNullOrWhiteSpace(options.PageParameter);
                    if (paged) query[options.PageParameter.Trim()] = page.ToString();
                    if (!string.IsNullOrWhiteSpace(options.PageSizeParameter)) query[options.PageSizeParameter.Trim()] = options.PageSize.ToString();
                    var builder = new UriBuilder(url);
                    var existing = HttpUtility.ParseQueryString(builder.Query);
                    foreach (string key in query.AllKeys.Where(k => k != null)) existing[key] = query[key];
                    builder.Query = existing.ToString();

                    using var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri);
                    foreach (var header in JsonApiHeaders.Split(headers))
                    {
                        var parts = header.Split(new[] { ',' }, 2);
                        if (parts.Length == 2) request.Headers.TryAddWithoutValidation(parts[0].Trim(), parts[1].Trim());
                    }
                    using var response = await http.SendAsync(request, cancellationToken);
                    response.EnsureSuccessStatusCode();
                    string body = await response.Content.ReadAsStringAsync(cancellationToken);
                    var entry = zip.CreateEntry((variant == null ? "" : Safe(variant) + "/") + "pagina-" + (n + 1).ToString("0000") + ".json");
                    await using (var w = new StreamWriter(entry.Open()))
                        await w.WriteAsync(body);

                    if (!paged) break;
                    int items = CountItems(body, options.ItemsPath);
                    if (items < options.PageSize || items == 0) break;
                    page++;
                    if (options.DelayMilliseconds > 0) await Task.Delay(options.DelayMilliseconds, cancellationToken);
                }
            }
        }
        return complete;
    }

    static int CountItems(string body, string itemsPath)
    {
        try
        {
            var token = JToken.Parse(body);
            if (!string.IsNullOrWhiteSpace(itemsPath)) token = token.SelectToken(itemsPath.Trim());
            return token is JArray a ? a.Count : 0;
        }
        catch (Newtonsoft.Json.JsonException) { return 0; }
    }

    static string Safe(string s) => string.Concat(s.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));
}
