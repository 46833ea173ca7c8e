/*
 * Builds a list of read-only API endpoints by scraping the vendor's public developer
 * documentation, and reads required query parameters from its financial OpenAPI document.
 * ReadAsync takes topic pages from the docs sidebar and follows each page's link to a JSON data
 * file. Each file goes through Parse, and the result is cached for an hour behind a single-slot
 * semaphore. ReadOfflineAsync filters that list and gives each entry a hashed key.
 */
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Services
{
    public static class ContaAzulEndpointCatalog
    {
        private static readonly HttpClient Client = new()
        {
            BaseAddress = new Uri("https://developers.contaazul.com/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static IReadOnlyList<ErpEndpointDefinition>? cached;
        private static DateTime expires;
        private static JObject? financialSchema;
        public static async Task<JArray?> RequiredFinancialParametersAsync(string resource)
        {
            // The OpenAPI document is downloaded on first use and kept for the life of the
            // process, with no expiry. The resource gets exactly one leading slash, so "v1/x" and
            // "/v1/x" look up the same path.
            financialSchema ??= JObject.Parse(await Client.GetStringAsync("_bundle/docs/financial-apis-openapi.json"));
            if (financialSchema["paths"]?["/" + resource.TrimStart('/')]?["get"] is not JObject definition)
                return null;
            // Keeps only required query parameters. The example falls back to the schema's
            // example. A missing parameters array gives an empty JArray, while a path without a
            // GET operation returns null.
            return new JArray((definition["parameters"] as JArray ?? new JArray()).OfType<JObject>().Where(p => (string?)p["in"] == "query" && (bool?)p["required"] == true)
                .Select(p => new JObject { ["name"] = p["name"], ["description"] = p["description"], ["format"] = p["schema"]?["format"], ["type"] = p["schema"]?["type"], ["example"] = p["example"] ?? p["schema"]?["example"] }));
        }
        public static async Task<IReadOnlyList<ErpEndpointDefinition>> ReadAsync()
        {
            await Gate.WaitAsync();
            try
            {
                // The check runs inside the gate, so concurrent callers wait for one fetch and
                // then reuse its result.
                if (cached is not null && DateTime.UtcNow < expires) return cached;
                var sidebar = await Client.GetStringAsync("page-data/shared/sidebar-sidebars.yaml.json");
                // Slicing from index 6 drops the "/docs/" prefix. Topics are deduplicated and
                // capped at 40.
                var topics = Regex.Matches(sidebar, "/docs/[a-zA-Z0-9_-]+").Select(m => m.Value[6..]).Distinct().Take(40).ToArray();
                if (topics.Length == 0) throw new InvalidOperationException("Índice oficial de endpoints não disponível.");
                var results = new List<ErpEndpointDefinition>();
                // Pages are fetched four at a time. Any failed request or bad link escapes through
                // Task.WhenAll, which aborts the whole read and leaves the cache unchanged.
                foreach (var group in topics.Chunk(4))
                {
                    var pages = await Task.WhenAll(group.Select(async name =>
                    {
                        var html = await Client.GetStringAsync("docs/" + name);
                        var data = Regex.Match(html, "href=\"(/page-data/shared/api-docs-[^\"]+\\.json)\"");
                        if (!data.Success) throw new InvalidOperationException("Catálogo oficial sem referência de dados.");
                        var path = data.Groups[1].Value;
                        if (path.Contains("..")) throw new InvalidOperationException("Referência de catálogo inválida.");
                        var json = await Client.GetStringAsync(path);
                        return JObject.Parse(json);
                    }));
                    foreach (var catalog in pages) results.AddRange(Parse(catalog));
                }
                // DistinctBy keeps the first definition seen for each resource, so earlier sidebar
                // topics win. The list is then sorted by label.
                var items = results.DistinctBy(x => x.Resource).OrderBy(x => x.Label).ToArray();
                if (items.Length == 0) throw new InvalidOperationException("O catálogo oficial não retornou endpoints de consulta.");
                cached = items; expires = DateTime.UtcNow.AddHours(1);
                return cached;
            }
            finally { Gate.Release(); }
        }
        public static async Task<IReadOnlyList<ErpEndpointDefinition>> ReadOfflineAsync()
        {
            var all = await ReadAsync();
            // Resources containing '{' are excluded. Each key is "api_" plus the first 24
            // lowercase hex digits of the resource's SHA-256, so the same resource always gets the
            // same key.
            return all
                .Where(x => !x.Resource.Contains('{'))
                .Select(x => x with { Key = "api_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(x.Resource))).Substring(0, 24).ToLowerInvariant() })
                .ToArray();
        }
        public static IEnumerable<ErpEndpointDefinition> Parse(JObject catalog)
        {
            // Scans items at any depth, keeping only non-deprecated GET operations under /v1/. The
            // label falls back to the path.
            foreach (var item in catalog.SelectTokens("$..items[*]").OfType<JObject>())
            {
                var path = (string?)item["httpPath"];
                if ((string?)item["httpVerb"] != "get") continue;
                if ((bool?)item["deprecated"] == true || string.IsNullOrWhiteSpace(path) || !path.StartsWith("/v1/")) continue;
                yield return new ErpEndpointDefinition("contaazul", path, (string?)item["label"] ?? path, path.TrimStart('/'), "", new[] { "id" }, Array.Empty<string>(), "");
            }
        }
    }
}
