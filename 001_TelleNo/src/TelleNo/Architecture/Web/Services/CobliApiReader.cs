/*
 * Reads data from the Cobli REST API. QueryAsync finds the requested resource in an endpoint
 * catalog built from Cobli's public documentation, fills path placeholders from the parameters,
 * and turns date parameters into Unix milliseconds. It then fetches every page and appends each
 * later page's items to the first response. When details are enabled, each listed row is enriched
 * by a call to a detail endpoint. CobliEndpointCatalog downloads the docs index, parses the
 * OpenAPI JSON in each reference page into endpoint definitions with an inferred pagination mode,
 * and caches the list for an hour behind a semaphore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Services
{
    public sealed class CobliApiReader
    {
        /// <summary>
        /// Shared by every reader instance; the 60-second timeout applies to each request
        /// separately, including each 429 retry.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        private readonly string apiKey;

        public CobliApiReader(string apiKey)
        {
            // Rejects a null or blank key when the reader is constructed, so no request is built
            // without the cobli-api-key header.
            this.apiKey = string.IsNullOrWhiteSpace(apiKey)
                ? throw new InvalidOperationException("Configure a chave API da Cobli na tela Integrações.")
                : apiKey;
        }

        /// <summary>
        /// Returns compact JSON: the first response, with the rows of all later pages appended and
        /// optional detail objects attached to each row.
        /// </summary>
        public async Task<string> QueryAsync(string resource, JObject originalParameters,
            JObject details)
        {
            var catalog = await CobliEndpointCatalog.ReadAsync();
            // FillPath, NormalizeDates and the paging loop all remove or overwrite keys, so they
            // work on a clone and the caller's object stays unchanged.
            var parameters = (JObject)originalParameters.DeepClone();
            var catalogResource = resource.Trim('/');
            // The catalog is matched on the raw template such as "x/{id}", while the request uses
            // the filled path; placeholder keys leave the parameters so they are not also sent as
            // query strings.
            var path = FillPath(catalogResource, parameters);
            var endpoint = catalog.FirstOrDefault(x =>
                string.Equals(x.Resource.Trim('/'), catalogResource, StringComparison.OrdinalIgnoreCase));
            // An unknown resource or an endpoint without a recognised mode gets an empty mode,
            // which makes the loop below issue a single request.
            var pagination = endpoint?.PaginationKind ?? "";
            NormalizeDates(parameters);
            var root = await QueryAllPagesAsync(path, parameters, pagination);
            // Detail lookups run only when "ativo" converts to true; a missing or false flag skips
            // them.
            if (details != null && (bool?)details["ativo"] == true)
            {
                await AddDetailsAsync(root, details, catalog);
            }

            return root.ToString(Formatting.None);
        }

        /// <summary>
        /// Only the three known modes page; any other mode sends one request. For example,
        /// page-limit with "pagina" 3 and no "limit" sends page=3&amp;limit=200, while page-size
        /// with "pagina" 3 sends page=2&amp;size=100 because that mode counts from zero.
        /// </summary>
        private async Task<JToken> QueryAllPagesAsync(string resource, JObject parameters,
            string mode)
        {
            int page = 0, size = 0;
            var pageKey = "";
            var sizeKey = "";
            if (mode == "page-limit" || mode == "page-size" || mode == "offset-limit")
            {
                pageKey = mode == "offset-limit" ? "offset" : "page";
                sizeKey = mode == "page-size" ? "size" : "limit";
                // Size comes from the mode's own key, then from the alias ("limit" for page-size,
                // "limite" otherwise), then defaults to 100 or 200; zero or negative values fall
                // through to the next choice.
                size = ReadPositive(parameters[sizeKey])
                    ?? ReadPositive(parameters[mode == "page-size" ? "limit" : "limite"])
                    ?? (mode == "page-size" ? 100 : 200);
                if (mode == "page-limit") size = Math.Min(size, 2000);
                // A missing or negative page falls back to 1 for page-limit and to 0 otherwise;
                // for offset-limit this value is the item offset.
                page = ReadNonNegative(parameters[pageKey])
                    ?? (mode == "page-limit" ? 1 : 0);
                // "pagina" is read only when the native key is absent, and it is clamped so it
                // never goes below zero.
                if (parameters["pagina"] != null && parameters[pageKey] == null)
                {
                    page = Math.Max(0, (ReadPositive(parameters["pagina"]) ?? 1) - (mode == "page-limit" ? 0 : 1));
                }
                // Alias keys are dropped so they are not sent alongside the native paging keys.
                parameters.Remove("pagina");
                parameters.Remove("limite");
                if (mode == "page-size") parameters.Remove("limit");
                if (mode == "offset-limit") parameters.Remove("page");
            }
            // combined holds a clone of the first response, and all points at the item array
            // inside it, so adding rows to all grows the response that is returned.
            JToken combined = null;
            JArray all = null;
            JArray previous = null;
            var requests = 0;
            while (true)
            {
                // Hard stop after 100,000 follow-up requests, so a server that keeps reporting
                // more pages cannot loop forever.
                if (requests >= 100_000)
                {
                    throw new InvalidOperationException("A paginação Cobli não terminou após 100000 páginas.");
                }
                if (pageKey.Length > 0)
                {
                    parameters[pageKey] = page;
                    parameters[sizeKey] = size;
                }
                var root = await GetJsonAsync(resource, parameters);
                var items = Items(root);
                if (combined == null)
                {
                    combined = root.DeepClone();
                    all = Items(combined);
                }
                else if (items != null && all != null)
                {
                    // A page identical to the one before means the server ignored the paging keys;
                    // the loop throws instead of appending duplicates until the request cap is
                    // reached.
                    if (previous != null && JToken.DeepEquals(previous, items))
                        throw new InvalidOperationException("A Cobli repetiu uma página; confira os parâmetros de paginação.");
                    foreach (var row in items) all.Add(row.DeepClone());
                }

                // Stops when paging is off, when the response has no recognisable item array, or
                // when a page comes back empty.
                if (pageKey.Length == 0 || items == null || items.Count == 0) break;
                previous = (JArray)items.DeepClone();
                if (!HasNext(root, items.Count, size, page, mode))
                    break;
                // A huge offset throws OverflowException here instead of wrapping to a negative
                // value.
                checked
                {
                    page = mode == "offset-limit" ? page + size : page + 1;
                }

                requests++;
            }

            return combined ?? new JArray();
        }

        /// <summary>
        /// The template must contain exactly one {placeholder} and must itself be a catalog
        /// resource. Rows are fetched eight at a time; each row's id fills the placeholder, and the
        /// detail response (its "data" object when present) is stored under "detalhe" on that row,
        /// inside root.
        /// </summary>
        private async Task AddDetailsAsync(JToken root, JObject settings, IReadOnlyList<ErpEndpointDefinition> catalog)
        {
            var template = settings["recurso"]?.ToString().Trim('/') ?? "";
            var idField = settings["campoId"]?.ToString().Trim() ?? "id";
            var placeholder = System.Text.RegularExpressions.Regex.Match(template, "\\{([^{}]+)\\}");
            if (!placeholder.Success ||
                System.Text.RegularExpressions.Regex.Matches(template, "\\{([^{}]+)\\}").Count != 1 ||
                !catalog.Any(x => string.Equals(x.Resource.Trim('/'), template, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Escolha um endpoint de detalhe com um identificador no catálogo Cobli.");
            }
            var rows = Items(root) ?? throw new InvalidOperationException("O endpoint principal não retornou uma lista para consultar detalhes.");
            // Non-object rows are skipped. Within a batch, a missing id or a failed request makes
            // Task.WhenAll throw, so the whole query fails.
            foreach (var rowBatch in rows.OfType<JObject>().Chunk(8))
            {
                await Task.WhenAll(rowBatch.Select(async row =>
                {
                    // SelectToken treats idField as a JSON path, so a nested field such as
                    // "vehicle.id" also works.
                    var id = row.SelectToken(idField)?.ToString().Trim() ?? "";
                    if (id.Length == 0)
                    {
                        throw new InvalidOperationException($"Campo de identificação '{idField}' ausente em uma linha da listagem.");
                    }
                    var path = template.Replace(placeholder.Value, Uri.EscapeDataString(id), StringComparison.Ordinal);
                    var detail = await GetJsonAsync(path, new JObject());
                    row["detalhe"] = ((detail["data"] as JObject) ?? detail).DeepClone();
                }));
            }
        }

        /// <summary>
        /// Array and object values are sent as compact JSON text; other values use their plain
        /// string form.
        /// </summary>
        private async Task<JToken> GetJsonAsync(string resource, JObject parameters)
        {
            var url = "https://api.cobli.co/" + resource.TrimStart('/');
            if (parameters.HasValues)
            {
                url += "?" + string.Join("&", parameters.Properties().Select(p =>
                    Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(
                        p.Value.Type is JTokenType.Array or JTokenType.Object ? p.Value.ToString(Formatting.None) : p.Value.ToString())));
            }
            // Exits only by returning parsed JSON or by throwing.
            for (var attempt = 0;;)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("cobli-api-key", apiKey);
                using var response = await Client.SendAsync(request);
                var text = await response.Content.ReadAsStringAsync();
                // On HTTP 429 it waits 300, 600 and then 1200 ms between attempts; a fourth 429
                // falls through to the error below.
                if ((int)response.StatusCode == 429 && attempt < 3)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(300 * (1 << attempt)));
                    attempt++;
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                {
                    // The response body is cut to 800 characters so error messages stay bounded.
                    throw new InvalidOperationException($"A Cobli recusou a consulta (HTTP {(int)response.StatusCode}): {(text.Length <= 800 ? text : text.Substring(0, 800))}");
                }
                try
                {
                    return JToken.Parse(text);
                }
                catch (JsonException ex)
                {
                    throw new InvalidOperationException("A Cobli retornou dados que não são JSON.", ex);
                }
            }
        }

        /// <summary>
        /// Each {key} is replaced with the trimmed, URL-escaped parameter value and the key is
        /// removed from the parameters. For example, "vehicles/{id}" with id "A 1" becomes
        /// "vehicles/A%201". A missing or blank value throws.
        /// </summary>
        private static string FillPath(string resource, JObject parameters)
        {
            foreach (System.Text.RegularExpressions.Match match in
                     System.Text.RegularExpressions.Regex.Matches(resource, "\\{([^{}]+)\\}"))
            {
                var key = match.Groups[1].Value;
                var value = parameters[key]?.ToString().Trim() ?? "";
                if (value.Length == 0)
                    throw new InvalidOperationException($"Informe o identificador '{key}' nos parâmetros da consulta.");
                resource = resource.Replace(match.Value, Uri.EscapeDataString(value), StringComparison.Ordinal);
                parameters.Remove(key);
            }
            return resource;
        }

        /// <summary>
        /// Accepts a bare array or an array under "data" or "content"; anything else yields null.
        /// The returned array is the live token inside root, not a copy.
        /// </summary>
        private static JArray Items(JToken root)
        {
            return root as JArray ?? root["data"] as JArray ?? root["content"] as JArray;
        }

        /// <summary>
        /// Checks run in a fixed order: a bare array continues only on a full page; an explicit
        /// pagination.next wins; then a boolean "last"; then total pages; otherwise a full page
        /// means continue. For example, size 200 with 200 rows continues and 150 rows stops.
        /// </summary>
        private static bool HasNext(JToken root, int count, int size, int page,
            string mode)
        {
            if (root is JArray) return count >= size;
            if (root["pagination"] is JObject pagination && pagination.ContainsKey("next"))
                return !string.IsNullOrWhiteSpace(pagination["next"]?.ToString());
            if (root["last"]?.Type == JTokenType.Boolean) return !(bool)root["last"];
            var totalPages = ReadPositive(root["total_pages"] ?? root["totalPages"]);
            // Page is converted to a zero-based page index (offsets divided by size, page-limit
            // shifted down by one), so with total_pages 3 indexes 0 and 1 continue and 2 stops.
            var current = mode == "offset-limit" ? page / size : mode == "page-limit" ? page - 1 : page;
            if (totalPages.HasValue) return current + 1 < totalPages.Value;
            return count >= size;
        }

        /// <summary>
        /// Parses the token's string form with invariant culture; non-integers, zero and negatives
        /// give null.
        /// </summary>
        private static int? ReadPositive(JToken token)
        {
            return int.TryParse(token?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var value) && value > 0 ? value : null;
        }

        /// <summary>
        /// Like ReadPositive, but also accepts zero, which zero-based page indexes need.
        /// </summary>
        private static int? ReadNonNegative(JToken token)
        {
            return int.TryParse(token?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var value) && value >= 0 ? value : null;
        }

        /// <summary>
        /// Only properties ending in "_in_millis" are changed; values that already parse as
        /// integers are left as they are.
        /// </summary>
        private static void NormalizeDates(JObject parameters)
        {
            foreach (var prop in parameters.Properties().ToArray())
            {
                if (!prop.Name.EndsWith("_in_millis", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (long.TryParse(prop.Value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    continue;
                var text = prop.Value.ToString().Trim();
                // A '#' means a dashboard parameter placeholder was never substituted, so it fails
                // with a specific message instead of a parse error.
                if (text.Contains('#'))
                    throw new InvalidOperationException($"Data '{prop.Name}' não resolvida. Use #Nome do parâmetro# no dashboard.");
                // Day-first Brazilian formats are tried before invariant formats.
                if (!DateTime.TryParse(text, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None,
                        out var date) &&
                    !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    throw new InvalidOperationException($"Data inválida em '{prop.Name}'.");
                }
                // Text without a colon is treated as a date with no time.
                var dateOnly = !text.Contains(':');
                if (dateOnly && (prop.Name.StartsWith("end", StringComparison.OrdinalIgnoreCase) ||
                                 prop.Name.Contains("_end", StringComparison.OrdinalIgnoreCase)))
                {
                    // A date-only end bound is widened to the last millisecond of that day
                    // (23:59:59.999), so the whole final day is included.
                    date = date.Date.AddDays(1).AddMilliseconds(-1);
                }

                var zone = TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo");
                // The São Paulo offset is taken for that particular date and applied to the parsed
                // local value before converting to milliseconds.
                prop.Value = new DateTimeOffset(date, zone.GetUtcOffset(date)).ToUnixTimeMilliseconds();
            }
        }
    }

    public static class CobliEndpointCatalog
    {
        private static readonly HttpClient Client = new HttpClient
        {
            BaseAddress = new Uri("https://docs.cobli.co/"),
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Only one caller refreshes at a time; callers waiting here reuse the fresh cache once the
        /// gate is released.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        private static IReadOnlyList<ErpEndpointDefinition> cached;
        private static DateTime expires;

        public static async Task<IReadOnlyList<ErpEndpointDefinition>> ReadAsync()
        {
            await Gate.WaitAsync();
            try
            {
                // The cache is stored only after a successful refresh, so when a refresh throws,
                // the next call tries again.
                if (cached != null && DateTime.UtcNow < expires) return cached;
                // The docs index is scanned for reference page links, which are de-duplicated
                // ignoring case.
                var index = await Client.GetStringAsync("llms.txt");
                var pages = System.Text.RegularExpressions.Regex
                    .Matches(index, @"https://docs\.cobli\.co/reference/([a-zA-Z0-9_-]+)\.md")
                    .Select(m => "reference/" + m.Groups[1].Value + ".md")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (pages.Length == 0)
                    throw new InvalidOperationException("Índice oficial de endpoints Cobli indisponível.");
                var endpoints = new List<ErpEndpointDefinition>();
                // Pages are downloaded twelve at a time. A page that fails with a network error, a
                // timeout or bad JSON adds no endpoints instead of failing the whole catalog.
                foreach (var group in pages.Chunk(12))
                {
                    var results = await Task.WhenAll(group.Select(async page =>
                    {
                        try
                        {
                            return Parse(await Client.GetStringAsync(page)).ToArray();
                        }
                        catch (HttpRequestException)
                        {
                            return new ErpEndpointDefinition[0];
                        }
                        catch (TaskCanceledException)
                        {
                            return new ErpEndpointDefinition[0];
                        }
                        catch (JsonException)
                        {
                            return new ErpEndpointDefinition[0];
                        }
                    }));
                    foreach (var page in results) endpoints.AddRange(page);
                }
                // The first definition found for each route is kept, ignoring case, and the list
                // is sorted by label.
                var result = endpoints.DistinctBy(x => x.Resource, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x.Label).ToArray();
                if (result.Length == 0)
                    throw new InvalidOperationException("A documentação Cobli não retornou endpoints de consulta.");
                cached = result;
                expires = DateTime.UtcNow.AddHours(1);
                return result;
            }
            finally
            {
                Gate.Release();
            }
        }

        /// <summary>
        /// Reads the fenced JSON block under an "# OpenAPI definition" heading; malformed JSON
        /// throws a JsonException, which ReadAsync treats as an empty page.
        /// </summary>
        public static IReadOnlyList<ErpEndpointDefinition> Parse(string markdown)
        {
            var match = System.Text.RegularExpressions.Regex.Match(markdown,
                "(?s)# OpenAPI definition\\s*`{3,}json\\s*(\\{.*?\\})\\s*`{3,}");
            if (!match.Success) return new ErpEndpointDefinition[0];
            var document = JObject.Parse(match.Groups[1].Value);
            var paths = document["paths"] as JObject;
            if (paths == null) return new ErpEndpointDefinition[0];
            var result = new List<ErpEndpointDefinition>();
            foreach (var path in paths.Properties())
            {
                var get = path.Value["get"] as JObject;
                // Only GET operations that are not marked deprecated become endpoints.
                if (get == null || (bool?)get["deprecated"] == true)
                    continue;
                var route = path.Name.TrimStart('/');
                // Empty routes and absolute URLs are skipped, so every resource stays relative to
                // the API host.
                if (string.IsNullOrWhiteSpace(route) || route.Contains("://"))
                    continue;
                var name = (string)get["summary"] ?? route;
                var query = ((get["parameters"] as JArray) ?? new JArray()).OfType<JObject>()
                    .Where(p => string.Equals((string)p["in"], "query", StringComparison.OrdinalIgnoreCase))
                    .Select(p => (string)p["name"] ?? "")
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // A "pageable" parameter, or both page and size, selects page-size; page with
                // limit selects page-limit; offset with limit selects offset-limit; any other
                // combination means no paging.
                var pagination = query.Contains("pageable") ? "page-size" :
                    query.Contains("page") && query.Contains("size") ? "page-size" :
                    query.Contains("page") && query.Contains("limit") ? "page-limit" :
                    query.Contains("offset") && query.Contains("limit") ? "offset-limit" :
                    "";
                // The key is derived only from the route (the first 24 hex characters of its
                // SHA-256, lowercased, prefixed "api_"), so it stays the same across catalog
                // refreshes.
                var key = "api_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(route))).Substring(0, 24).ToLowerInvariant();
                result.Add(new ErpEndpointDefinition("cobli", key, name, route, "", ["id"], [], pagination));
            }
            return result;
        }
    }
}
