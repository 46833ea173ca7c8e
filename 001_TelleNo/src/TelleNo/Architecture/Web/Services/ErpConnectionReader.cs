using System.Data;
using Newtonsoft.Json.Linq;
using TelleNo.Architecture.Web.Controllers;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Reads an ERP connection (Bling, Omie, Conta Azul, Nuvemshop, Olist Tiny, Cobli, Beltaro -
/// Fendatra). Its settings (column cstring) are JSON: "parametros", "mapeamento", "detalhes",
/// "timestamp" (Beltaro), and "origem" = "offline" with "tabelaOffline" naming the table of the
/// local offline database that is read instead of the API.
/// </summary>
public static class ErpConnectionReader
{
    static JObject Settings(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JObject();
        try { return JToken.Parse(json) as JObject ?? new JObject(); }
        catch (Newtonsoft.Json.JsonException) { return new JObject(); }
    }

    /// <summary>True when the settings choose the offline origin and name its table.</summary>
    public static bool IsOffline(string json, out string tableName)
    {
        var settings = Settings(json);
        tableName = (settings["tabelaOffline"]?.ToString() ?? "").Trim();
        var offline = string.Equals(settings["origem"]?.ToString()?.Trim(), "offline", StringComparison.OrdinalIgnoreCase);
        if (!offline || tableName.Length == 0)
        {
            tableName = "";
            return false;
        }
        tableName = ErpOfflineService.SafeName(tableName);
        return true;
    }

    /// <summary>
    /// The connection's rows: the offline table when the settings say so, else the provider's API
    /// (servidor = resource or Beltaro method, datasource = selector/operation or Beltaro CNPJ).
    /// </summary>
    public static DataTable Consultar(string tipo, string empresa, BaseController controller, string servidor, string datasource, string cstring)
    {
        if (IsOffline(cstring, out var table))
            return ErpOfflineService.ReadTable(controller, empresa, table, false);
        if (string.Equals(ErpOfflineService.NormalizeProvider(tipo), "beltaro", StringComparison.Ordinal))
            return ConsultarBeltaro(empresa, controller, servidor, datasource, cstring);
        if (!MarketingIntegrationApiService.IsMarketingConnection(tipo))
            throw new InvalidOperationException("Tipo de conexão ERP não suportado: " + tipo);
        return new MarketingIntegrationApiService(tipo, empresa, controller).Consultar(servidor ?? "", datasource ?? "", cstring ?? "");
    }

    /// <summary>
    /// The columns of the connection, without rows: the offline table's columns, else those of
    /// one API answer. An unreachable source gives an empty table, so a dashboard still opens.
    /// </summary>
    public static DataTable CatalogSchema(string tipo, string empresa, BaseController controller, string servidor, string datasource, string cstring)
    {
        try
        {
            if (IsOffline(cstring, out var table))
            {
                var offline = ErpOfflineService.ReadTable(controller, empresa, table, true);
                if (string.IsNullOrWhiteSpace(offline.TableName)) offline.TableName = table;
                return offline;
            }
            var schema = Consultar(tipo, empresa, controller, servidor, datasource, cstring).Clone();
            if (string.IsNullOrWhiteSpace(schema.TableName)) schema.TableName = "Dados";
            return schema;
        }
        catch (Exception ex)
        {
            controller.grava_log("Esquema ERP indisponível", tipo + " " + servidor + ": " + ex.Message);
            return new DataTable("Dados");
        }
    }

    /// <summary>
    /// Beltaro's access data (endpoint, user, password, portal, key, group) come from the company's
    /// config_EMPRESA.ini, as for the offline sync; the settings carry timestamp and parametros.
    /// </summary>
    static DataTable ConsultarBeltaro(string empresa, BaseController controller, string metodo, string cnpj, string cstring)
    {
        var settings = Settings(cstring);
        var config = controller.mpath(empresa) + "/TXTs/config_" + empresa + ".ini";
        string Setting(string key) => controller.decifrar(controller.cread(config, key, "", 0), false, false);
        var service = new BeltaroFendatraService(Setting("beltaro-endpoint"), Setting("beltaro-usuario"), Setting("beltaro-senha"),
            Setting("beltaro-portal"), Setting("beltaro-chave"), Setting("beltaro-grupo"));
        var timestamp = settings["timestamp"]?.ToString();
        var parametros = settings["parametros"] switch
        {
            null => "",
            JValue { Type: JTokenType.String } text => text.ToString(),
            JToken other => other.ToString(Newtonsoft.Json.Formatting.None)
        };
        return service.Consultar(metodo, cnpj, string.IsNullOrWhiteSpace(timestamp) ? "0" : timestamp, parametros);
    }
}
