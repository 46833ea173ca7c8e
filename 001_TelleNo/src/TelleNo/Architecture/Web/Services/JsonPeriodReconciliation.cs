using System.Data;
using System.Globalization;

namespace TelleNo.Architecture.Web.Services;

/// <summary>
/// "Remover registros do período" of a JSON schedule (BomControle Financeiro/PesquisaDetalhada
/// only): a read covering the period [Start, End] is the complete set of records of that period, so
/// stored rows whose period dates fall inside it and that did not come back were removed at the
/// source. The reader marks the period on the table (extended properties); the date fields are the
/// result's columns whose every value lies inside the period, stored under their SQLite names.
/// </summary>
public sealed class JsonPeriodReconciliation
{
    public const string StartProperty = "MyBI_JsonPeriodStart";
    public const string EndProperty = "MyBI_JsonPeriodEnd";

    public DateTime Start { get; private init; }
    /// <summary>Last day of the period (inclusive, whole day).</summary>
    public DateTime End { get; private init; }
    public string[] DateFields { get; private init; } = Array.Empty<string>();

    public static bool Supports(Uri endpoint) =>
        endpoint != null && endpoint.AbsolutePath.TrimEnd('/').EndsWith("/Financeiro/PesquisaDetalhada", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null when the table carries no period, or when no column can be told to be the period's
    /// date (for example a page with no rows): nothing is then removed.
    /// </summary>
    public static JsonPeriodReconciliation? From(DataTable data)
    {
        if (data is null || !TryDate(data.ExtendedProperties[StartProperty], out var start) ||
            !TryDate(data.ExtendedProperties[EndProperty], out var end) || end < start || data.Rows.Count == 0)
            return null;
        var fields = data.Columns.Cast<DataColumn>()
            .Where(column => !column.ColumnName.StartsWith("_", StringComparison.Ordinal) &&
                data.Rows.Cast<DataRow>().All(row => TryDate(row[column], out var date) && date.Date >= start.Date && date.Date <= end.Date))
            .Select(column => ErpOfflineService.SafeName(column.ColumnName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return fields.Length == 0 ? null : new JsonPeriodReconciliation { Start = start.Date, End = end.Date, DateFields = fields };
    }

    /// <summary>
    /// True when the stored row's values of DateFields (same order) all are dates inside the
    /// period; a missing or unreadable date keeps the row.
    /// </summary>
    public bool Includes(IEnumerable<object> dates)
    {
        var values = dates?.ToArray() ?? Array.Empty<object>();
        return values.Length > 0 && values.All(value => TryDate(value, out var date) && date.Date >= Start && date.Date <= End);
    }

    static bool TryDate(object? value, out DateTime date)
    {
        date = default;
        switch (value)
        {
            case null or DBNull: return false;
            case DateTime dt: date = dt; return true;
            case DateTimeOffset dto: date = dto.DateTime; return true;
        }
        var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        // Only text shaped as a date counts, so numbers and codes never match.
        if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"^(\d{4}-\d{2}-\d{2}|\d{2}/\d{2}/\d{4})")) return false;
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ||
               DateTime.TryParse(text, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out date);
    }
}
