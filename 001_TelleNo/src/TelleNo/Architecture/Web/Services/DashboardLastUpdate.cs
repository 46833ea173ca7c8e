/*
 * Replaces the #ultimaatualizacao# text macro with the time a dashboard's data was last refreshed.
 * Read loads the dashboard XML named by the context and picks the data sources served from offline
 * storage. A source qualifies if the module ini file lists it or if its connection row enables
 * offline sync, and Read collects a timestamp for each. Format reduces these to the earliest time
 * per name, plus an overall value under the empty key. Expand then puts those values into the
 * text.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using TelleNo.Architecture.Web.Controllers;
using DevExpress.DashboardCommon;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Services;

public static class DashboardLastUpdate
{
    /// <summary>
    /// Group 1 captures an optional suffix. For example, "#ultimaatualizacao_Vendas#" captures
    /// "Vendas", while the bare form captures an empty string and maps to the overall entry.
    /// </summary>
    private static readonly Regex Macro = new(@"#ultimaatualizacao(?:_([^#]+))?#", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Expand(BaseController controller, string? text, string? dashboardId = null)
    {
        if (string.IsNullOrEmpty(text) || !Macro.IsMatch(text)) return text!;
        Dictionary<string, string> values;
        // A failure while reading is logged by exception type only, and every macro is removed, so
        // the text never shows a raw macro.
        try { values = Read(controller, dashboardId); }
        catch (Exception ex) { controller.grava_log("Falha ao resolver macro de última atualização", ex.GetType().Name, "", 1); return Macro.Replace(text, ""); }
        // Lookups ignore case because Format builds a case-insensitive dictionary. An unknown name
        // becomes an empty string.
        return Macro.Replace(text, match => values.TryGetValue(match.Groups[1].Value.Trim(), out var value) ? value : "");
    }

    public static Dictionary<string, string> Format(IEnumerable<KeyValuePair<string, DateTimeOffset?>> sources)
    {
        var invalid = new Dictionary<string, DateTimeOffset?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in sources)
        {
            if (string.IsNullOrWhiteSpace(pair.Key)) continue;
            // Keeps the earliest time per key, and null overrides any date. Example: A at 10:00
            // followed by A at 09:00 keeps 09:00, and a later null for A replaces it.
            if (invalid.TryGetValue(pair.Key, out var current) && current is null || pair.Value is not null && current is not null && pair.Value.Value >= current.Value) continue;
            invalid[pair.Key] = pair.Value;
        }
        var result = invalid.ToDictionary(pair => pair.Key, pair => Describe(pair.Value), StringComparer.OrdinalIgnoreCase);
        // The overall value is empty when nothing was collected. It is the not-updated text if any
        // source is null, and otherwise the earliest date.
        result[""] = invalid.Count == 0 ? "" : invalid.Values.Any(value => value is null) ? "Ainda não atualizada" : Describe(invalid.Values.Min());
        return result;
    }
    public static Dictionary<string, string> Read(BaseController controller, string? dashboardId = null)
    {
        var sources = new List<KeyValuePair<string, DateTimeOffset?>>();
        var company = ContextManager.GetValue("lempresa") ?? "";
        var module = ContextManager.GetValue("modulo") ?? "";
        dashboardId ??= ContextManager.GetValue("dashboardid") ?? "";
        // If any context value is blank, or the id holds path separators or dot segments, only an
        // empty overall value is returned.
        if (string.IsNullOrWhiteSpace(company) || string.IsNullOrWhiteSpace(module) || string.IsNullOrWhiteSpace(dashboardId) || dashboardId is "." or ".." || dashboardId.IndexOfAny(new[] { '/', '\\' }) >= 0) return Format(sources);
        var dashboardRoot = Path.Combine(controller.mpathr(), company, "intranet", module);
        var dashboardPath = Path.Combine(dashboardRoot, "DashboardWeb", dashboardId + ".xml");
        if (!File.Exists(dashboardPath)) return Format(sources);
        var dashboard = new DevExpress.DashboardCommon.Dashboard();
        dashboard.LoadFromXml(dashboardPath);
        // This ini key lists the data source names that are served from offline .dat files.
        var offlineSources = controller.read(Path.Combine(controller.mpathr(), company, "modulos.ini"), module + "_" + dashboardId + "_offline", "", company).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        foreach (IDashboardDataSource ds in dashboard.DataSources)
        {
            var name = ds.Name;
            var connectionName = ds is DashboardSqlDataSource sqlSource ? sqlSource.ConnectionName : name;
            DateTimeOffset? updated = null;
            var included = offlineSources.Contains(name, StringComparer.OrdinalIgnoreCase);
            if (included)
            {
                var offlineName = name + "_" + dashboardId;
                if (ds is DashboardSqlDataSource sql && sql.Queries.Count > 0)
                    offlineName = name + controller.temustring(sql.Queries[0].Name, ContextManager.GetValue("login") ?? "", company, module).extr + "_" + dashboardId;
                // The prefix check, with its trailing separator, keeps the resolved .dat file
                // inside dados_offline. The file's last write time becomes the update time.
                var offlineDirectory = Path.GetFullPath(Path.Combine(dashboardRoot, "dados_offline")) + Path.DirectorySeparatorChar;
                var offlinePath = Path.GetFullPath(Path.Combine(offlineDirectory, offlineName + ".dat"));
                if (offlinePath.StartsWith(offlineDirectory, StringComparison.OrdinalIgnoreCase) && File.Exists(offlinePath)) updated = File.GetLastWriteTime(offlinePath);
            }
            else if (!string.IsNullOrWhiteSpace(connectionName))
            {
                // For example, "Vendas_net||x" becomes "Vendas".
                connectionName = connectionName.Replace("_net", "", StringComparison.OrdinalIgnoreCase).Split("||", StringSplitOptions.None)[0].Trim();
                var sqlite = new SqliteConnectionStringBuilder(controller.fconexaocon())
                {
                    Mode = SqliteOpenMode.ReadOnly
                };
                using var conn = new SqliteConnection(sqlite.ToString());
                conn.Open();
                using var cmd = conn.CreateCommand();
                // A row for the logged-in user is preferred over the shared row whose usuario is
                // blank.
                cmd.CommandText = "SELECT * FROM conexoes WHERE empresa=$company AND nome=$name AND coalesce(usuario,'') IN ($user,'') ORDER BY CASE WHEN coalesce(usuario,'')=$user THEN 0 ELSE 1 END LIMIT 1";
                cmd.Parameters.AddWithValue("$company", company);
                cmd.Parameters.AddWithValue("$name", connectionName);
                cmd.Parameters.AddWithValue("$user", ContextManager.GetValue("login") ?? "");
                using var reader = cmd.ExecuteReader();
                var cn = new DataTable();
                cn.Load(reader);
                if (cn.Rows.Count > 0)
                {
                    var row = cn.Rows[0];
                    var type = controller.snull(row["tipo"], "");
                    var offlineName = "";
                    // A JSON connection counts only when its schedule is active. The other types
                    // count only when their decrypted settings mark them as offline.
                    if (type.Equals("json", StringComparison.OrdinalIgnoreCase) && JsonApiConnectionReader.ScheduleActive(row))
                        offlineName = JsonApiConnectionReader.TableName(controller.snull(row["nome"], ""), controller.snull(row["usuario"], ""));
                    else if (MarketingIntegrationApiService.IsMarketingConnection(type) || type.Equals("Beltaro - Fendatra", StringComparison.OrdinalIgnoreCase))
                    {
                        var settings = controller.decifrar(controller.snull(row["cstring"], ""), false, false, "");
                        if (ErpConnectionReader.IsOffline(settings, out var offline)) offlineName = offline;
                    }
                    if (!string.IsNullOrEmpty(offlineName))
                    {
                        included = true;
                        // A missing or unparsable LastSync leaves updated null, so the source
                        // shows as not yet updated.
                        if (DateTimeOffset.TryParse(ErpOfflineService.GetTableSyncStatus(controller, company, offlineName)?.LastSync, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)) updated = value;
                    }
                }
            }
            if (included)
            {
                // An included source is registered under its name, its component name and its
                // connection name, so a macro suffix may use any of them.
                sources.Add(new KeyValuePair<string, DateTimeOffset?>(name, updated));
                sources.Add(new KeyValuePair<string, DateTimeOffset?>(((IDashboardComponent)ds).ComponentName, updated));
                if (!string.IsNullOrWhiteSpace(connectionName)) sources.Add(new KeyValuePair<string, DateTimeOffset?>(connectionName, updated));
            }
        }
        return Format(sources);
    }
    internal static string Describe(DateTimeOffset? date) => date is null ? "Ainda não atualizada" : date.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
}
