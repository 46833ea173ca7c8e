using System.Collections.Concurrent;
using System.Data;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using TelleNo.Architecture.Web.Controllers;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// Writes into a dashboard document the schema of each object data source that reads a paged JSON
/// connection (JsonApiConnectionReader): its columns as an XML schema in DataSchema and the table
/// name in DataMember, so the designer lists the fields. The connection is the company's json row
/// named like the data source (text before the first space, without "_net" and "||..."), the
/// user's own row first. While a schedule is active the local copy gives the columns; otherwise
/// the API is read, at most once per connection and configuration every ten minutes. A source that
/// cannot be read is left as it was.
/// </summary>
public static class JsonDashboardSchema
{
    static readonly ConcurrentDictionary<string, (string Schema, string Member, DateTime Expires)> Cache = new();
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    public static void Refresh(XDocument document, BaseController bc, string empresa, string login)
    {
        var sources = document?.Root?.Element("DataSources")?.Elements("ObjectDataSource").ToList();
        if (sources is null || sources.Count == 0 || string.IsNullOrWhiteSpace(empresa)) return;
        foreach (var source in sources)
        {
            var name = ConnectionName((string?)source.Attribute("Name") ?? "");
            if (name.Length == 0) continue;
            try
            {
                var row = FindConnection(bc, empresa, name, login ?? "");
                if (row is null || !JsonApiConnectionReader.Enabled(row)) continue;
                var key = string.Join("|", empresa, row["nome"], row["usuario"], row["servidor"], row["parameters"],
                    JsonApiConnectionReader.OptionsText(row), JsonApiConnectionReader.ScheduleActive(row));
                string schema, member;
                if (Cache.TryGetValue(key, out var cached) && cached.Expires > DateTime.UtcNow)
                    (schema, member) = (cached.Schema, cached.Member);
                else
                {
                    var data = JsonApiConnectionReader.ScheduleActive(row)
                        ? SchemaOffline(bc, empresa, row)
                        : JsonApiConnectionReader.Read(bc, row, empresa).Clone();
                    if (data.Columns.Count == 0) continue;
                    member = string.IsNullOrWhiteSpace(data.TableName) ? "Dados" : data.TableName;
                    data.TableName = member;
                    using var writer = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
                    data.WriteXmlSchema(writer);
                    schema = writer.ToString();
                    Cache[key] = (schema, member, DateTime.UtcNow + Lifetime);
                }
                source.Element("DataSchema")?.Remove();
                source.Element("DataMember")?.Remove();
                source.Add(new XElement("DataMember", member), new XElement("DataSchema", schema));
            }
            catch (Exception ex)
            {
                bc.grava_log("Esquema JSON do painel", name + ": " + ex.Message);
            }
        }
    }

    static DataTable SchemaOffline(BaseController bc, string empresa, DataRow row)
    {
        var table = JsonApiConnectionReader.TableName(row["nome"].ToString() ?? "", row["usuario"].ToString());
        if (!ErpOfflineService.ListTables(bc, empresa, "json").Contains(table, StringComparer.OrdinalIgnoreCase))
            return new DataTable(table);
        var data = ErpOfflineService.ReadTable(bc, empresa, table, true);
        data.TableName = table;
        return data;
    }

    static string ConnectionName(string name)
    {
        var cut = name.IndexOf("||", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        var space = name.IndexOf(' ');
        if (space > 0) name = name.Substring(0, space);
        return name.Replace("_net", "").Trim();
    }

    static DataRow? FindConnection(BaseController bc, string empresa, string name, string login)
    {
        using var connection = new SqliteConnection(bc.fconexaocon());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM conexoes WHERE empresa=$company AND nome=$name AND tipo='json' AND coalesce(usuario,'') IN ($user,'') " +
                              "ORDER BY CASE WHEN coalesce(usuario,'')=$user THEN 0 ELSE 1 END LIMIT 1";
        command.Parameters.AddWithValue("$company", empresa);
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$user", login);
        using var reader = command.ExecuteReader();
        var table = new DataTable();
        table.Load(reader);
        return table.Rows.Count > 0 ? table.Rows[0] : null;
    }
}
