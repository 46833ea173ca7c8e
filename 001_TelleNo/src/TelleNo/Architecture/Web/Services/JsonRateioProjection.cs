using System.Data;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// The cost allocation (rateio) of JSON records: a column named Rateio/Rateios (any case) holding
/// a JSON list of allocations is projected into one row per allocation, with fixed columns
/// COLUMN_Indice, COLUMN_Nome, COLUMN_Percentual and COLUMN_Valor, so that an empty table (schema
/// only) gets the same columns as a loaded one. A record with no allocation keeps one row with
/// those columns empty. COLUMN_Valor is the allocation's value, or the record's Valor times its
/// percentage when only the percentage is given.
/// </summary>
public static class JsonRateioProjection
{
    public static DataTable Expand(DataTable source)
    {
        if (source is null) return source!;
        var rateio = source.Columns.Cast<DataColumn>().FirstOrDefault(column =>
            column.DataType == typeof(string) &&
            (column.ColumnName.Equals("Rateio", StringComparison.OrdinalIgnoreCase) || column.ColumnName.Equals("Rateios", StringComparison.OrdinalIgnoreCase)));
        if (rateio is null) return source;
        string prefix = rateio.ColumnName;
        if (source.Columns.Contains(prefix + "_Indice")) return source;

        var result = source.Clone();
        result.Columns.Add(prefix + "_Indice", typeof(int));
        result.Columns.Add(prefix + "_Nome", typeof(string));
        result.Columns.Add(prefix + "_Percentual", typeof(decimal));
        result.Columns.Add(prefix + "_Valor", typeof(decimal));
        var valueColumn = source.Columns.Cast<DataColumn>().FirstOrDefault(c => c.ColumnName.Equals("Valor", StringComparison.OrdinalIgnoreCase));

        foreach (DataRow row in source.Rows)
        {
            var items = Items(row[rateio]);
            if (items.Count == 0)
            {
                result.Rows.Add(row.ItemArray.Concat(new object[] { DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value }).ToArray());
                continue;
            }
            decimal? total = valueColumn is null ? null : Number(row[valueColumn]);
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                var name = Property(item, "Nome", "Descricao", "Departamento", "CentroCusto", "Categoria")?.ToString();
                var percent = Number(Property(item, "Percentual", "Porcentagem", "Percent"));
                var value = Number(Property(item, "Valor", "Value"));
                if (value is null && percent is not null && total is not null) value = Math.Round(total.Value * percent.Value / 100m, 2);
                result.Rows.Add(row.ItemArray.Concat(new object[]
                {
                    index, (object?)name ?? DBNull.Value, (object?)percent ?? DBNull.Value, (object?)value ?? DBNull.Value
                }).ToArray());
            }
        }
        foreach (System.Collections.DictionaryEntry pair in source.ExtendedProperties)
            result.ExtendedProperties[pair.Key] = pair.Value;
        return result;
    }

    static List<JObject> Items(object value)
    {
        var text = value as string;
        if (string.IsNullOrWhiteSpace(text)) return new List<JObject>();
        try
        {
            return JToken.Parse(text) switch
            {
                JArray array => array.OfType<JObject>().ToList(),
                JObject single => new List<JObject> { single },
                _ => new List<JObject>()
            };
        }
        catch (Newtonsoft.Json.JsonException) { return new List<JObject>(); }
    }

    /// <summary>The first property whose name contains one of the hints (any case).</summary>
    static JToken? Property(JObject item, params string[] hints)
    {
        foreach (var hint in hints)
        {
            var property = item.Properties().FirstOrDefault(p => p.Name.Contains(hint, StringComparison.OrdinalIgnoreCase) &&
                p.Value.Type is not JTokenType.Object and not JTokenType.Array and not JTokenType.Null);
            if (property is not null) return property.Value;
        }
        return null;
    }

    static decimal? Number(object? value)
    {
        switch (value)
        {
            case null or DBNull: return null;
            case JValue jv: return Number(jv.Value);
            case decimal d: return d;
            case double or float or int or long or short: return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
        var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) return number;
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out number)) return number;
        return null;
    }
}
