/*
 * Expands listing records by calling a per-record detail endpoint, with at most four requests in
 * flight, and flattens each record into one row per detail item, with the detail's fields prefixed
 * "detail_". Results go into an array slot by record index, so output order matches input order
 * whatever order the calls finish in. In test mode only the first three records are fetched and
 * the rest are copied unchanged. Completion and missing-path counts are shared across workers
 * through Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Services;

public static class JsonApiDetailReader
{
    public static async Task<List<JObject>> EnrichAsync(IReadOnlyList<JObject> records, HttpClient client, Uri parentUrl, JsonApiOptions options,
        bool testOnly, Action<string, int>? progress, CancellationToken cancellationToken)
    {
        // The returned list is new, but it holds the same JObject instances rather than clones.
        if (!options.DetailEnabled || records.Count == 0) return records.ToList();
        var detailUrl = new Uri(options.DetailUrl.Trim());
        // The detail endpoint must share scheme, host and port with the listing, because the same
        // client sends every request.
        if (detailUrl.Scheme != parentUrl.Scheme || detailUrl.Host != parentUrl.Host || detailUrl.Port != parentUrl.Port)
            throw new JsonApiConnectionReader.LoadException("O endpoint de detalhes deve usar o mesmo servidor HTTPS da listagem para proteger os headers.");
        // A placeholder "id" yields the marker "{id}"; the ID is escaped, so "a/b" is inserted as
        // "a%2Fb".
        var marker = "{" + options.DetailPlaceholder.Trim() + "}";
        var total = testOnly ? Math.Min(records.Count, 3) : records.Count;
        var expanded = new List<JObject>[records.Count];
        var completed = 0;
        var missingPath = 0;

        async ValueTask DetailAsync(int index, CancellationToken token)
        {
            var record = records[index];
            // A missing or blank ID throws, and the exception aborts the whole parallel run.
            var id = record.SelectToken(options.DetailIdField.Trim(), false)?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(id))
                throw new JsonApiConnectionReader.LoadException("Um registro da listagem não possui o campo ID configurado em Detalhes.");

            var url = options.DetailUrl.Replace(marker, Uri.EscapeDataString(id), StringComparison.Ordinal);
            JToken? body = null;
            // Only HTTP 429 is retried, waiting 2, 4, 6… seconds up to 30; a 429 on the last
            // attempt and any other failure status throw.
            for (var attempt = 0; attempt <= options.Retries; attempt++)
            {
                using var response = await client.GetAsync(url, token);
                if ((int)response.StatusCode == 429 && attempt < options.Retries)
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * (attempt + 1))), token);
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                    throw new JsonApiConnectionReader.LoadException($"Consulta de detalhes falhou (HTTP {(int)response.StatusCode}).");
                body = JToken.Parse(await response.Content.ReadAsStringAsync(token));
                break;
            }

            if (!string.IsNullOrWhiteSpace(options.DetailDataPath))
                body = body?.SelectToken(options.DetailDataPath.Trim(), false);
            if (body is null || body.Type == JTokenType.Null || body.Type == JTokenType.Undefined) Interlocked.Increment(ref missingPath);
            // An object gives one detail, array items that are not objects and bare scalars are
            // wrapped as {"value": …}, and null or missing gives none.
            var details = body switch
            {
                JObject obj => new[] { obj },
                JArray arr => arr.Select(item => item as JObject ?? new JObject { ["value"] = item.DeepClone() }).ToArray(),
                null or { Type: JTokenType.Null or JTokenType.Undefined } => Array.Empty<JObject>(),
                _ => new[] { new JObject { ["value"] = body.DeepClone() } },
            };
            // A record without details still yields one row with detail_index 0, so no listing
            // record disappears.
            expanded[index] = details.Length == 0 ? new List<JObject> { WithDetail(record, null, 0) }
                : details.Select((item, detailIndex) => WithDetail(record, item, detailIndex)).ToList();

            var current = Interlocked.Increment(ref completed);
            // Progress is reported every 25 records and at the end, with the full record count as
            // the second argument.
            if (current == total || current % 25 == 0) progress?.Invoke($"Detalhes: {current}/{total} registros consultados", records.Count);
        }

        await Parallel.ForEachAsync(Enumerable.Range(0, total),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken }, DetailAsync);
        // The error is raised only when the path was absent for every fetched record; partial
        // misses are tolerated.
        if (missingPath == total && !string.IsNullOrWhiteSpace(options.DetailDataPath))
            throw new JsonApiConnectionReader.LoadException($"O caminho '{options.DetailDataPath}' não apareceu em nenhum detalhe consultado. Deixe-o vazio para trazer o objeto inteiro da rota, ou informe uma lista existente na resposta.");
        for (var index = total; index < records.Count; index++) expanded[index] = new List<JObject> { (JObject)records[index].DeepClone() };
        return expanded.SelectMany(rows => rows).ToList();
    }

    /// <summary>
    /// Detail fields overwrite any parent property that already has the same "detail_" name.
    /// </summary>
    private static JObject WithDetail(JObject parent, JObject? detail, int index)
    {
        var result = (JObject)parent.DeepClone();
        result["detail_index"] = index;
        if (detail is not null)
            foreach (var property in detail.Properties())
                result["detail_" + property.Name] = property.Value.DeepClone();
        return result;
    }
}
