/*
 * Reads paged GET JSON APIs into DataTables, driven by a JsonApiOptions JSON blob stored in each
 * connection row. A row with a non-blank json_cron column is served from a per-connection offline
 * table unless online reading is forced. Otherwise parameters have their #HOJE# macros expanded
 * and the mask substituted, and ReadAsync does the fetch. Read returns the whole result and
 * ReadBatches streams it to a sink. Validate should run before an options object drives a read,
 * since it normalizes DateFormat and enforces the limits.
 */
using TelleNo.Architecture.Web.Controllers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Linq;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Paging, date-window, variant and detail settings, deserialized from the row's json_options text;
/// the ranges below are enforced only by Validate.
/// </summary>
public sealed class JsonApiOptions
{
    public bool Enabled { get; set; }
    public string ItemsPath { get; set; } = "";
    public string TotalPath { get; set; } = "";
    public string PageParameter { get; set; } = "";
    public int FirstPage { get; set; } = 1;
    public string PageSizeParameter { get; set; } = "";
    public int PageSize { get; set; } = 100;
    public string KeyField { get; set; } = "";
    public string StartDateParameter { get; set; } = "";
    public string EndDateParameter { get; set; } = "";
    public int WindowDays { get; set; } = 7;
    public string DateFormat { get; set; } = "yyyy-MM-dd";
    /// <summary>
    /// Comma-separated parameter names; EndOfDayParameters must be a subset of this list, compared
    /// case-insensitively.
    /// </summary>
    public string UnixMillisecondsParameters { get; set; } = "";
    public string EndOfDayParameters { get; set; } = "";
    public bool ReadOffline { get; set; }
    public bool ReconcilePeriod { get; set; }
    public bool DetailEnabled { get; set; }
    public string DetailUrl { get; set; } = "";
    public string DetailIdField { get; set; } = "";
    public string DetailPlaceholder { get; set; } = "";
    public string DetailDataPath { get; set; } = "";
    public string VariantParameter { get; set; } = "";
    public string[] Variants { get; set; } = Array.Empty<string>();
    public int DelayMilliseconds { get; set; } = 1500;
    public int WindowDelayMilliseconds { get; set; } = 2500;
    public int Retries { get; set; } = 4;

    /// <summary>
    /// Blank or whitespace text yields all defaults; the JSON literal null deserializes to null and
    /// becomes a LoadException. Parse does not call Validate.
    /// </summary>
    public static JsonApiOptions Parse(string? text) =>
        string.IsNullOrWhiteSpace(text) ? new JsonApiOptions()
        : (JsonConvert.DeserializeObject<JsonApiOptions>(text)
            ?? throw new JsonApiConnectionReader.LoadException("Configuração JSON inválida."));

    public void Validate()
    {
        // A blank format falls back to the default and any other is trimmed, so later formatting
        // and parsing use the same string.
        DateFormat = string.IsNullOrWhiteSpace(DateFormat) ? "yyyy-MM-dd" : DateFormat.Trim();
        try
        {
            // Round-trips a fixed sample date through the format, which rejects formats that drop
            // year, month or day. A format using mm (minutes) instead of MM writes the sample's
            // zero minutes and parses back with a default month, so the dates differ.
            var sample = new DateTime(2026, 11, 23);
            if (!DateTime.TryParseExact(sample.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture),
                    DateFormat, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var parsed) || parsed.Date != sample)
                throw new FormatException();
        }
        catch (FormatException)
        {
            // A format string that ToString itself rejects raises FormatException too, and lands
            // here.
            throw new JsonApiConnectionReader.LoadException(
                "Formato de data inválido. Informe ano, mês e dia, por exemplo yyyy-MM-dd ou dd/MM/yyyy (MM = mês).");
        }
        // Allowed ranges are PageSize 1 to 10000, FirstPage 0 or more, WindowDays 1 to 3660, both
        // delays 0 to 60000 ms, and Retries 0 to 8.
        if (PageSize < 1 || PageSize > 10000 || FirstPage < 0 || WindowDays < 1 || WindowDays > 3660
            || DelayMilliseconds < 0 || DelayMilliseconds > 60000 || WindowDelayMilliseconds < 0 || WindowDelayMilliseconds > 60000
            || Retries < 0 || Retries > 8)
            throw new JsonApiConnectionReader.LoadException("Confira os limites de paginação, datas e tentativas.");
        // Date windowing needs both parameter names or neither; exactly one is rejected.
        if (string.IsNullOrWhiteSpace(StartDateParameter) != string.IsNullOrWhiteSpace(EndDateParameter))
            throw new JsonApiConnectionReader.LoadException("Informe os dois parâmetros de data.");
        if ((Variants?.Length ?? 0) > 0 && string.IsNullOrWhiteSpace(VariantParameter))
            throw new JsonApiConnectionReader.LoadException("Informe o parâmetro das variações.");
        if ((Variants?.Length ?? 0) > 30) throw new JsonApiConnectionReader.LoadException("Máximo de 30 variações.");
        // With EndOfDayParameters "fim" and UnixMillisecondsParameters "inicio, fim" this passes,
        // but with only "inicio" it throws.
        if ((EndOfDayParameters ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Any(name => !(UnixMillisecondsParameters ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Contains(name, StringComparer.OrdinalIgnoreCase)))
            throw new JsonApiConnectionReader.LoadException("Os parâmetros de fim do dia também devem constar na lista de conversão para Unix em milissegundos.");
        // Detail lookups need an absolute https URL that contains the trimmed placeholder in
        // braces, for example {id}, and an ID field that is a plain top-level name with no '.' or
        // '[' path syntax.
        if (DetailEnabled && (string.IsNullOrWhiteSpace(DetailIdField) || string.IsNullOrWhiteSpace(DetailPlaceholder)
            || !Uri.TryCreate(DetailUrl, UriKind.Absolute, out var u) || u.Scheme != "https"
            || !DetailUrl.Contains("{" + DetailPlaceholder.Trim() + "}", StringComparison.Ordinal)
            || DetailIdField.Contains('.') || DetailIdField.Contains('[')))
            throw new JsonApiConnectionReader.LoadException("Em Detalhes, informe URL HTTPS, campo ID e marcador {nome} presente na URL.");
    }
}

public static partial class JsonApiConnectionReader
{
    /// <summary>
    /// A missing json_options column gives an empty string, which Parse turns into default options.
    /// </summary>
    public static string OptionsText(DataRow row) =>
        row.Table.Columns.Contains("json_options") ? row["json_options"].ToString() ?? "" : "";
    public static bool ScheduleActive(DataRow row) =>
        row.Table.Columns.Contains("json_cron") && !string.IsNullOrWhiteSpace(row["json_cron"].ToString());
    /// <summary>
    /// A connection counts as JSON-enabled if it has a schedule or its options set Enabled.
    /// </summary>
    public static bool Enabled(DataRow row) => ScheduleActive(row) || JsonApiOptions.Parse(OptionsText(row)).Enabled;

    public static DataTable Read(BaseController controller, DataRow row, string company, bool forceOnline = false,
        Action<string, int>? progress = null, CancellationToken cancellationToken = default,
        Func<string, string, string>? substitute = null)
    {
        var options = JsonApiOptions.Parse(OptionsText(row));
        // Scheduled connections read the offline copy unless forceOnline is set. The table is
        // created first if it is not listed yet, so the read gets an empty table instead of
        // failing.
        if (!forceOnline && ScheduleActive(row))
        {
            var table = TableName(row["nome"].ToString() ?? "", row["usuario"].ToString());
            if (!ErpOfflineService.ListTables(controller, company, "json").Contains(
                    table, StringComparer.OrdinalIgnoreCase))
                ErpOfflineService.EnsureJsonTable(controller, company, table);
            return ErpOfflineService.ReadTable(controller, company, table, false);
        }
        // Only rows whose bget column reads "True" in any letter case may be fetched online.
        if (!string.Equals(row["bget"].ToString(), "True", StringComparison.OrdinalIgnoreCase))
            throw new LoadException("A extração paginada está disponível para consultas GET.");
        // GetAwaiter().GetResult() blocks the caller until every page is read and rethrows the
        // original exception rather than an AggregateException.
        var data = ReadAsync(row["servidor"].ToString() ?? "", row["pheader"].ToString() ?? "",
                PrepareParameters(controller, row["parameters"].ToString() ?? "", row["mask_data"].ToString() ?? "", options.DateFormat, substitute), options, cancellationToken, false, progress).GetAwaiter().GetResult();
        // Forced online reads return the fetched table unchanged; other reads pass it through
        // JsonRateioProjection.Expand.
        return forceOnline ? data : JsonRateioProjection.Expand(data);
    }

    /// <summary>
    /// Same GET check and parameter preparation as Read, but pages go to batchSink and nothing is
    /// returned. The caller supplies options, and no substitute callback is used here, so
    /// controller.repc always applies the mask.
    /// </summary>
    public static void ReadBatches(BaseController controller, DataRow row, JsonApiOptions options,
        Func<DataTable, CancellationToken, Task> batchSink,
        Action<string, int>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!string.Equals(row["bget"].ToString(), "True", StringComparison.OrdinalIgnoreCase))
            throw new LoadException("A extração paginada está disponível para consultas GET.");
        ReadAsync(
            row["servidor"].ToString() ?? "", row["pheader"].ToString() ?? "",
            PrepareParameters(controller, row["parameters"].ToString() ?? "", row["mask_data"].ToString() ?? "", options.DateFormat)
            , options, cancellationToken, false, progress, null, false, batchSink).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Name "vendas" with user "u1" becomes "json_vendas_u1" before SafeName; a null or empty user
    /// adds no suffix.
    /// </summary>
    public static string TableName(string name, string? user)
        => ErpOfflineService.SafeName("json_" + name + (string.IsNullOrEmpty(user) ? "" : "_" + user));

    public static string PrepareParameters(BaseController controller, string? parameters, string? mask,
        string dateFormat = "yyyy-MM-dd", Func<string, string, string>? substitute = null)
    {
        // A throwaway options object is used only so Validate can normalize the format and throw
        // LoadException on a bad one before any expansion.
        var options = new JsonApiOptions { DateFormat = dateFormat };
        options.Validate();
        // Macros are expanded against DateTime.Today before mask substitution, so the substitute
        // step sees concrete dates.
        var expanded = ExpandDateMacros(parameters ?? "", DateTime.Today, options.DateFormat);
        return substitute is null ? controller.repc(expanded, "", mask ?? "", "", "", "")
            : substitute(expanded, mask ?? "");
    }

    public sealed class OfflineUnavailableException : InvalidOperationException
    {
        public OfflineUnavailableException() : base(
            "Agendamento JSON ativo, mas o SQLite desta conexão ainda não foi carregado. Execute a carga na aba Agendamento e aguarde a conclusão. A API não será consultada pelo dashboard.") { }
    }

    public sealed class LoadException : InvalidOperationException
    {
        public LoadException(string message) : base(message) { }
    }

    /// <summary>
    /// Requires exactly one non-blank value that parses exactly in the given format; a missing,
    /// repeated or blank value gets its own message.
    /// </summary>
    private static DateTime ReadDateParameter(System.Collections.Specialized.NameValueCollection query,
        string name, string format)
    {
        var values = query.GetValues(name);
        if (values is null || values.Length == 0)
            throw new LoadException($"Parâmetro de data '{name}' ausente. Confira o nome na aba Paginação e nos Parâmetros.");
        if (values.Length != 1)
            throw new LoadException($"Parâmetro de data '{name}' repetido. Informe somente um valor.");

        var raw = (values[0] ?? "").Trim();
        if (raw.Length == 0)
            throw new LoadException($"Parâmetro de data '{name}' vazio após processar as macros.");
        if (DateTime.TryParseExact(raw, format, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
            return parsed;
        // The message says why parsing failed. A leftover '#' means an unexpanded macro, a value
        // of at most 32 digits and date separators is echoed back, and anything else is not
        // echoed.
        var why = raw.Contains('#') ? "contém macro não resolvida"
            : System.Text.RegularExpressions.Regex.IsMatch(raw, @"^[0-9/.: +\-]+$") && raw.Length <= 32
                ? $"valor recebido: {raw}" : "valor em formato inválido";
        throw new LoadException($"Parâmetro de data '{name}': {why}. Esperado {format}. Use #HOJE# ou #HOJE#-15.");
    }

    /// <summary>
    /// Matching ignores case, so "#hoje#" also expands. With today T, "#HOJE# - 15" becomes T minus
    /// 15 days in the format, and bare "#HOJE#" becomes T. A sign without digits, as in "#HOJE#-",
    /// expands only the macro and leaves the "-" in place.
    /// </summary>
    public static string ExpandDateMacros(string value, DateTime today,
        string format = "yyyy-MM-dd") =>
        System.Text.RegularExpressions.Regex.Replace(value ?? "", @"#HOJE#(?:\s*([+\-\u2212\u2010\u2011\u2012\u2013\u2014])\s*([0-9]+))?",
            match =>
            {
                var offset = 0;
                if (match.Groups[2].Success)
                {
                    // Digit runs too large for int or above 36500 raise LoadException instead of
                    // overflowing AddDays.
                    if (!int.TryParse(match.Groups[2].Value, out offset) || offset > 36500)
                        throw new LoadException("Deslocamento de #HOJE# inválido. Use até 36500 dias.");
                    // The Unicode minus and dash characters in the pattern all count as
                    // subtraction; only ASCII '+' adds.
                    if (match.Groups[1].Value != "+") offset = -offset;
                }
                return today.Date.AddDays(offset).ToString(
                    string.IsNullOrWhiteSpace(format) ? "yyyy-MM-dd" : format,
                    System.Globalization.CultureInfo.InvariantCulture);
            }, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Clones each record so the caller's objects stay unchanged. Nested objects and arrays become
    /// compact JSON strings, so every property maps to a scalar column.
    /// </summary>
    private static DataTable ToTable(IEnumerable<Newtonsoft.Json.Linq.JObject> records)
    {
        var source = new Newtonsoft.Json.Linq.JArray(records.Select(item =>
        {
            var clone = (Newtonsoft.Json.Linq.JObject)item.DeepClone();
            foreach (var property in clone.Properties())
                if (property.Value is Newtonsoft.Json.Linq.JContainer value)
                    property.Value = value.ToString(Newtonsoft.Json.Formatting.None);
            return clone;
        }));
        // A null deserialization result falls back to an empty table, and the table then goes
        // through date-column detection.
        return JsonApiDateSupport.DetectDateColumns(Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(source.ToString()) ?? new DataTable());
    }
}

/// <summary>
/// Raw HTTP result of one request, tagged with its page number, attempt number, date-window start
/// and variant value.
/// </summary>
public sealed record JsonApiRawResponse(Uri Url, int Status, byte[] Body,
    int Page, int Attempt, DateTime WindowStart, string Variant);
