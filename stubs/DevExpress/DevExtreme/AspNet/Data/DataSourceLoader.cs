// Stand-in for DevExtreme.AspNet.Data.DataSourceLoader (DevExtreme ASP.NET Data, not available here): only the members this program calls.
using System.Collections;
using System.Globalization;
using System.Reflection;
using DevExtreme.AspNet.Data.ResponseModel;

namespace DevExtreme.AspNet.Data;

public static class DataSourceLoader
{
    /// <summary>
    /// This stub ignores Select and each grouping's GroupInterval, so rows come back whole and are
    /// grouped by exact value, while DevExtreme's loader projects to the selected fields and groups
    /// dates and numbers by interval.
    /// </summary>
    public static LoadResult Load<T>(IEnumerable<T> source, DataSourceLoadOptionsBase options)
    {
        options ??= new DataSourceLoadOptionsBase();
        var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        object Get(T item, string selector) => selector != null && props.TryGetValue(selector, out var p) ? p.GetValue(item) : null;
        var rows = source.Where(r => Matches(r, options.Filter, Get)).ToList();
        var result = new LoadResult();
        if (options.TotalSummary?.Length > 0) result.summary = Summaries(rows, options.TotalSummary, Get);
        if (options.RequireTotalCount) result.totalCount = rows.Count;
        if (options.Group?.Length > 0)
        {
            var groups = GroupRows(rows, options.Group, 0, options.GroupSummary, Get);
            if (options.RequireGroupCount) result.groupCount = groups.Count;
            result.data = Page(groups, options);
            return result;
        }
        IEnumerable<T> ordered = rows;
        foreach (var s in (options.Sort ?? Array.Empty<SortingInfo>()).Reverse())
            ordered = s.Desc ? ordered.OrderByDescending(r => Get(r, s.Selector), Comparer<object>.Default) : ordered.OrderBy(r => Get(r, s.Selector), Comparer<object>.Default);
        result.data = Page(ordered.ToList(), options);
        return result;
    }

    /// <summary>
    /// Whether the row passes the DevExtreme filter: [field, op, value] (or [field, value] for "="),
    /// conditions joined by "and"/"or" (side by side, by "and"), and ["!", condition].
    /// </summary>
    static bool Matches<T>(T row, IList filter, Func<T, string, object> get)
    {
        if (filter == null || filter.Count == 0) return true;
        if (filter[0] is "!") return !Matches(row, (IList)filter[1], get);
        if (filter[0] is string field) return Test(get(row, field), filter.Count > 2 ? ((string)filter[1]).ToLowerInvariant() : "=", filter[filter.Count - 1]);
        bool result = Matches(row, (IList)filter[0], get), or = false;
        for (int i = 1; i < filter.Count; i++)
        {
            if (filter[i] is string join) or = join.Equals("or", StringComparison.OrdinalIgnoreCase);
            else result = or ? result || Matches(row, (IList)filter[i], get) : result && Matches(row, (IList)filter[i], get);
        }
        return result;
    }

    static bool Test(object value, string op, object operand)
    {
        if (value is DBNull) value = null;
        if (op is "contains" or "startswith")
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", part = Convert.ToString(operand, CultureInfo.InvariantCulture) ?? "";
            return op == "contains" ? text.Contains(part, StringComparison.OrdinalIgnoreCase) : text.StartsWith(part, StringComparison.OrdinalIgnoreCase);
        }
        int? c = Compare(value, operand);
        // Operators other than =, <>, <, >, <=, >=, contains and startswith throw here, while
        // DevExtreme's loader also filters with endswith and notcontains.
        return op switch
        {
            "=" => c == 0, "<>" => c != 0, "<" => c < 0, ">" => c > 0, "<=" => c <= 0, ">=" => c >= 0,
            _ => throw new NotSupportedException("The DevExtreme stand-in does not filter with '" + op + "'.")
        };
    }

    // Numbers by value, dates and like values by their order, the rest as text without case; null equals only null.
    static int? Compare(object a, object b)
    {
        if (a == null || b == null) return a == b ? 0 : null;
        if (a is DateTime && b is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) b = date;
        if (IsNumber(a) && IsNumber(b)) return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
        if (a.GetType() == b.GetType() && a is IComparable comparable) return comparable.CompareTo(b);
        return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    static bool IsNumber(object v) => v is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;

    static IList Page<TItem>(List<TItem> items, DataSourceLoadOptionsBase options)
    {
        IEnumerable<TItem> q = items;
        if (options.Skip > 0) q = q.Skip(options.Skip);
        if (options.Take > 0) q = q.Take(options.Take);
        return q.ToList();
    }

    static List<Group> GroupRows<T>(List<T> rows, GroupingInfo[] group, int level, SummaryInfo[] summaries, Func<T, string, object> get)
    {
        var g = group[level];
        var grouped = rows.GroupBy(r => get(r, g.Selector));
        grouped = g.Desc ? grouped.OrderByDescending(x => x.Key, Comparer<object>.Default) : grouped.OrderBy(x => x.Key, Comparer<object>.Default);
        var result = new List<Group>();
        foreach (var x in grouped)
        {
            var list = x.ToList();
            var item = new Group { key = x.Key, count = list.Count };
            if (summaries?.Length > 0) item.summary = Summaries(list, summaries, get);
            bool expanded = g.IsExpanded ?? true;
            if (level + 1 < group.Length) item.items = expanded ? GroupRows(list, group, level + 1, summaries, get) : null;
            else item.items = expanded ? list : null;
            result.Add(item);
        }
        return result;
    }

    static object[] Summaries<T>(List<T> rows, SummaryInfo[] summaries, Func<T, string, object> get)
    {
        return summaries.Select(s =>
        {
            string type = (s.SummaryType ?? "count").ToLowerInvariant();
            if (type == "count") return (object)rows.Count;
            var values = rows.Select(r => get(r, s.Selector)).Where(v => v != null && v is not DBNull).ToList();
            if (values.Count == 0) return null;
            if (type == "min") return values.OrderBy(v => v, Comparer<object>.Default).First();
            if (type == "max") return values.OrderBy(v => v, Comparer<object>.Default).Last();
            var numbers = values.Select(v => Convert.ToDecimal(v)).ToList();
            return type switch { "sum" => numbers.Sum(), "avg" => (object)numbers.Average(), _ => null };
        }).ToArray();
    }
}
