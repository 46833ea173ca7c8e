/*
 * Converts configured query parameters from date text into Unix-millisecond strings read as São
 * Paulo time, and retypes DataTable columns whose names look like timestamps into DateTime
 * columns. ConvertQueryParameters rewrites the query collection in place.
 * DescribeConvertedParameters reads values back through TryDate, so it can summarise the
 * millisecond strings that conversion writes. Both paths treat only instants in [2000-01-01,
 * 2100-01-01) UTC as epoch values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Services;

public static class JsonApiDateSupport
{
    private static readonly TimeZoneInfo SaoPaulo = TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo");
    /// <summary>
    /// Half-open epoch window: integers outside it are not taken as timestamps, which also lets
    /// TryDate tell milliseconds from seconds.
    /// </summary>
    private static readonly long MinMilliseconds = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
    private static readonly long MaxMilliseconds = new DateTimeOffset(2100, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    /// <summary>
    /// A null list gives an empty set, and names differing only in case collapse to one entry.
    /// </summary>
    private static HashSet<string> Names(string? value) =>
        (value ?? "").Split([',', ';', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static void ConvertQueryParameters(System.Collections.Specialized.NameValueCollection query, JsonApiOptions options)
    {
        var dates = Names(options.UnixMillisecondsParameters);
        var ends = Names(options.EndOfDayParameters);
        // Every listed name must be present and non-blank, so listing a parameter the request does
        // not send makes the load fail.
        foreach (var name in dates)
        {
            var value = query[name];
            if (string.IsNullOrWhiteSpace(value))
                throw new JsonApiConnectionReader.LoadException($"Parâmetro '{name}' ausente ou vazio para conversão de data.");
            if (value.Contains('#'))
                throw new JsonApiConnectionReader.LoadException($"O parâmetro '{name}' contém um marcador de painel não resolvido.");
            // Integers already in the window pass unchanged, so values written here for in-range
            // dates are left alone on a second pass.
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds) && milliseconds >= MinMilliseconds && milliseconds < MaxMilliseconds)
                continue;

            // Parsing tries the configured exact format first, then pt-BR, then invariant culture;
            // "05/03/2024" that misses the format is read by pt-BR as 5 March.
            if (!DateTime.TryParseExact(value, options.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) &&
                !DateTime.TryParse(value, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out date) &&
                !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                throw new JsonApiConnectionReader.LoadException($"O parâmetro '{name}' não contém uma data válida.");
            // Zoned input (parsed as Local or Utc) is shifted to São Paulo wall time; the kind is
            // then forced to Unspecified, because the DateTimeOffset constructor below rejects a
            // Local date paired with a different offset.
            date = DateTime.SpecifyKind(date.Kind == DateTimeKind.Unspecified ? date : TimeZoneInfo.ConvertTime(date, SaoPaulo), DateTimeKind.Unspecified);
            // Only an exact midnight is stretched, so 2024-03-05 00:00 becomes 2024-03-05
            // 23:59:59.999 while an explicit time is kept.
            if (ends.Contains(name) && date.TimeOfDay == TimeSpan.Zero) date = date.AddDays(1).AddMilliseconds(-1);
            // The offset is the São Paulo offset at that wall time; at -03:00, local 00:00 is
            // stored as 03:00 UTC.
            query[name] = new DateTimeOffset(date, SaoPaulo.GetUtcOffset(date)).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        }
    }

    public static string DescribeConvertedParameters(System.Collections.Specialized.NameValueCollection query, JsonApiOptions options)
    {
        var names = (options.UnixMillisecondsParameters ?? "")
            .Split([',', ';', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Unreadable or absent values are dropped rather than shown, and no readable value yields
        // an empty string.
        return string.Join(", ", names.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => TryDate(query[name] ?? "", out var date) ? $"{name}={date:yyyy-MM-dd}" : "")
            .Where(description => description.Length > 0));
    }

    /// <summary>
    /// A column qualifies when its name looks like a date, it is not already DateTime, at least one
    /// value parses, and every value is DBNull, blank, "0" or parseable; blanks and "0" become
    /// DBNull in the copy.
    /// </summary>
    public static DataTable DetectDateColumns(DataTable source)
    {
        var names = source.Columns.Cast<DataColumn>()
            .Where(column => IsDateName(column.ColumnName) && column.DataType != typeof(DateTime) &&
                source.Rows.Cast<DataRow>().Any(row => row[column] != DBNull.Value && TryDate(row[column], out _)) &&
                source.Rows.Cast<DataRow>().All(row => row[column] == DBNull.Value || IsMissingDate(row[column]) || TryDate(row[column], out _)))
            .Select(column => column.ColumnName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With nothing to convert the caller gets the same instance back, not a copy.
        if (names.Count == 0) return source;

        // A new table is built because a column's DataType cannot be changed once it holds data;
        // only names, types, rows and extended properties carry over.
        var result = new DataTable(source.TableName);
        foreach (DataColumn column in source.Columns)
            result.Columns.Add(column.ColumnName, names.Contains(column.ColumnName) ? typeof(DateTime) : column.DataType);
        foreach (DataRow row in source.Rows)
        {
            var values = new object[source.Columns.Count];
            for (var index = 0; index < values.Length; index++)
                values[index] = names.Contains(source.Columns[index].ColumnName) && row[index] != DBNull.Value
                    ? TryDate(row[index], out var date) ? date : DBNull.Value : row[index];
            result.Rows.Add(values);
        }
        foreach (System.Collections.DictionaryEntry pair in source.ExtendedProperties)
            result.ExtendedProperties[pair.Key] = pair.Value;
        return result;
    }

    /// <summary>
    /// Matches names such as created_at, start_time or event_timestamp, plus a column named exactly
    /// timestamp.
    /// </summary>
    private static bool IsDateName(string name) =>
        name.EndsWith("_at", StringComparison.OrdinalIgnoreCase) || name.EndsWith("_time", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith("_timestamp", StringComparison.OrdinalIgnoreCase) || name.Equals("timestamp", StringComparison.OrdinalIgnoreCase);

    private static bool IsMissingDate(object value) =>
        string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture)) ||
        Convert.ToString(value, CultureInfo.InvariantCulture) == "0";

    /// <summary>
    /// Integers in the millisecond window are used as is, integers in the same window measured in
    /// seconds are multiplied by 1000 (1700000000 becomes 1700000000000), and anything else fails;
    /// the result is São Paulo wall-clock time.
    /// </summary>
    private static bool TryDate(object value, out DateTime date)
    {
        date = default;
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            var milliseconds = number >= MinMilliseconds && number < MaxMilliseconds ? number 
                : number >= MinMilliseconds / 1000 && number < MaxMilliseconds / 1000 ? number * 1000 : -1;
            if (milliseconds < 0) return false;
            date = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(milliseconds), SaoPaulo).DateTime;
            return true;
        }
        // Text must start with yyyy-MM-dd followed by T or a space, so a bare date such as
        // 2024-03-05 is rejected.
        if (!Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}[T ]")) return false;
        // Without a Z or ±hh:mm suffix the text is taken as already being local wall time and is
        // not shifted.
        if (!Regex.IsMatch(text, @"(?:Z|[+\-]\d{2}:\d{2})$", RegexOptions.IgnoreCase))
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var offset)) return false;
        date = TimeZoneInfo.ConvertTime(offset, SaoPaulo).DateTime;
        return true;
    }
}
