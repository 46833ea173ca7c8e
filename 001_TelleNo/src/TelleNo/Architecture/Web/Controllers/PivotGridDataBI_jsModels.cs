using System.Globalization;

namespace TelleNo.Architecture.Web.Controllers;

// Requests, results and helpers of the pivot engine of PivotGridDataBI_jsController (DefaultBI_js
// screen). Property names are those the controller reads and writes; JSON keeps them as written
// (Program.cs sets no naming policy and binds case-insensitively).

public sealed class PivotScenarioRequestBI_js
{
	public string? Name { get; set; }
}

public sealed class PivotScenarioUpdateRequestBI_js
{
	public string? Name { get; set; }
	/// <summary>"default" (favourite), "public" (toggle visibility) or "chart" (toggle chart).</summary>
	public string? Action { get; set; }
}

public sealed class PivotStateRequestBI_js
{
	public string? State { get; set; }
	public bool? IsPublic { get; set; }
	public bool? HideChart { get; set; }
	public bool? ManualSave { get; set; }
}

public sealed class PivotFieldSelectorRequestBI_js
{
	public List<string>? HiddenFields { get; set; }
}

public sealed class PivotFieldsRequestBI_js
{
	public string? UserData { get; set; }
}

public sealed class PivotMembersRequestBI_js
{
	public string? Field { get; set; }
	public string? Search { get; set; }
	public int Take { get; set; }
	public string? UserData { get; set; }
}

public sealed class PivotCalculatedRowBI_js
{
	public int Id { get; set; }
	public string Field { get; set; } = string.Empty;
	public string Description { get; set; } = string.Empty;
	public string Formula { get; set; } = string.Empty;
	public string InsertBefore { get; set; } = string.Empty;
}

public sealed class PivotCalculatedRowSaveBI_js
{
	public int Id { get; set; }
	public string? Field { get; set; }
	public string? Description { get; set; }
	public string? Formula { get; set; }
	public string? InsertBefore { get; set; }
}

public sealed class PivotCalculatedRowDeleteBI_js
{
	public int Id { get; set; }
}

/// <summary>A dictionary (dicionario table) entry of a source column.</summary>
public sealed class PivotDictionaryFieldBI_js
{
	public string Caption { get; set; } = string.Empty;
	public bool Visible { get; set; } = true;
	public int Width { get; set; }
	public string Format { get; set; } = string.Empty;
	public string HeaderTextMode { get; set; } = "cut";
	public string Variation { get; set; } = string.Empty;
	public bool? NoTotals { get; set; }
}

/// <summary>A calculated field (CamposCalculados table).</summary>
public sealed class PivotCalculatedFieldBI_js
{
	public string Name { get; set; } = string.Empty;
	public string Caption { get; set; } = string.Empty;
	public string Formula { get; set; } = string.Empty;
	public string Format { get; set; } = string.Empty;
	public string Variation { get; set; } = string.Empty;
	public string HiddenScopes { get; set; } = string.Empty;
}

/// <summary>A conditional formatting rule (FormatacaoCondicional table).</summary>
public sealed class PivotConditionalRuleBI_js
{
	public string Condition { get; set; } = string.Empty;
	public string Value1 { get; set; } = string.Empty;
	public string Value2 { get; set; } = string.Empty;
	public bool Cell { get; set; }
	public bool TotalCell { get; set; }
	public bool GrandTotal { get; set; }
	public bool WholeRow { get; set; }
	public string BackgroundColor { get; set; } = string.Empty;
	public string ForegroundColor { get; set; } = string.Empty;
	public string FontSize { get; set; } = string.Empty;
	public string FontName { get; set; } = string.Empty;

	public PivotConditionalRuleBI_js CloneBI_js() => (PivotConditionalRuleBI_js)MemberwiseClone();
}

/// <summary>A field offered to the field list (FieldsBI_js).</summary>
public sealed class PivotFieldBI_js
{
	public string Name { get; set; } = string.Empty;
	public string Caption { get; set; } = string.Empty;
	public string Type { get; set; } = "string";
	public bool Numeric { get; set; }
	public string Format { get; set; } = string.Empty;
	public int Width { get; set; }
	public string HeaderTextMode { get; set; } = "cut";
	/// <summary>"source", "variation" or "calculated".</summary>
	public string Kind { get; set; } = "source";
	public string BaseField { get; set; } = string.Empty;
	public string Formula { get; set; } = string.Empty;
	public string Variation { get; set; } = string.Empty;
	public string HiddenScopes { get; set; } = string.Empty;
	public bool? NoTotals { get; set; }
	public List<PivotConditionalRuleBI_js> ConditionalRules { get; set; } = [];
}

/// <summary>A field placed on the row or column axis; SortOrder "desc" reverses its members.</summary>
public sealed class PivotAxisFieldBI_js
{
	public string Field { get; set; } = string.Empty;
	public string? SortOrder { get; set; }
}

/// <summary>A field placed in the data area.</summary>
public sealed class PivotValueFieldBI_js
{
	public string Field { get; set; } = string.Empty;
	public string? BaseField { get; set; }
	public string? Caption { get; set; }
	/// <summary>sum, avg, min, max, count, countDistinct (Portuguese names accepted).</summary>
	public string? Aggregation { get; set; }
	/// <summary>"calculated" for formula fields; anything else reads BaseField (or Field).</summary>
	public string? Kind { get; set; }
	public string? Formula { get; set; }
	public string? Format { get; set; }
	public int Width { get; set; }
	public string? HeaderTextMode { get; set; }
	public string? HiddenScopes { get; set; }
	public string? Variation { get; set; }
	/// <summary>Sent back by the client on child requests of a percentOfFirstRow measure.</summary>
	public Dictionary<string, decimal?>? FirstRowBaseline { get; set; }
}

public sealed class PivotFilterBI_js
{
	public string? Field { get; set; }
	public List<string>? Values { get; set; }
	/// <summary>True: the values are excluded; false: only the values are kept.</summary>
	public bool Exclude { get; set; }
}

public sealed class PivotQueryRequestBI_js
{
	public List<PivotAxisFieldBI_js>? Rows { get; set; }
	public List<PivotAxisFieldBI_js>? Columns { get; set; }
	public List<PivotValueFieldBI_js>? Values { get; set; }
	public List<PivotFilterBI_js>? Filters { get; set; }
	/// <summary>Labels of the row being expanded; empty for the top level.</summary>
	public List<string>? ParentPath { get; set; }
	public int Page { get; set; }
	public int PageSize { get; set; }
	public string? UserData { get; set; }
}

public sealed class PivotColumnPathBI_js
{
	public string Key { get; set; } = string.Empty;
	public string[] Labels { get; set; } = [];
	public int Index { get; set; }
}

public sealed class PivotMeasureResultBI_js
{
	public string Field { get; set; } = string.Empty;
	public string Caption { get; set; } = string.Empty;
	public string Aggregation { get; set; } = "sum";
	public int Index { get; set; }
	public string Format { get; set; } = string.Empty;
	public int Width { get; set; }
	public string HeaderTextMode { get; set; } = "cut";
	public string HiddenScopes { get; set; } = string.Empty;
	public string Variation { get; set; } = string.Empty;
	public Dictionary<string, decimal?>? FirstRowBaseline { get; set; }
}

/// <summary>
/// One result row. Values keys: v_{column}_{measure} (leaf column cells), s_{subtotal}_{measure}
/// (column subtotals) and total_{measure} (row total).
/// </summary>
public sealed class PivotResultRowBI_js
{
	public string Id { get; set; } = string.Empty;
	public string Label { get; set; } = string.Empty;
	public int Level { get; set; }
	public string[] Path { get; set; } = [];
	public bool HasChildren { get; set; }
	public bool IsGrandTotal { get; set; }
	public bool IsCalculated { get; set; }
	public int CalculatedRowId { get; set; }
	public string? CalculatedInsertBefore { get; set; }
	public Dictionary<string, object?> Values { get; set; } = new(StringComparer.Ordinal);
	public List<PivotResultRowBI_js> Children { get; set; } = [];
}

public sealed class PivotQueryResultBI_js
{
	public List<PivotResultRowBI_js> Rows { get; set; } = [];
	public List<PivotColumnPathBI_js> ColumnPaths { get; set; } = [];
	public List<PivotColumnPathBI_js> ColumnSubtotals { get; set; } = [];
	public List<PivotMeasureResultBI_js> Measures { get; set; } = [];
	public bool ColumnsTruncated { get; set; }
	public int SourceRows { get; set; }
	public int FilteredRows { get; set; }
	public int TotalCount { get; set; }
	public int Page { get; set; }
	public int PageSize { get; set; }
	public bool FromCache { get; set; }
	public long LoadElapsedMs { get; set; }
	public long AggregationElapsedMs { get; set; }
	public long ElapsedMs { get; set; }
	public string Message { get; set; } = string.Empty;

	/// <summary>An empty result that only carries a message for the user.</summary>
	public static PivotQueryResultBI_js Empty(string message) => new() { Message = message };
}

/// <summary>
/// Aggregates the values of one cell. Only numeric values feed sum, avg, min and max; count counts
/// the non-empty values and countDistinct the distinct non-empty ones.
/// </summary>
public sealed class PivotAccumulatorBI_js
{
	private decimal _sum;
	private long _numericCount;
	private long _count;
	private decimal? _min;
	private decimal? _max;
	private HashSet<string>? _distinct;

	public void AddBI_js(object? value, string normalizedAggregation)
	{
		if (value is null || value == DBNull.Value) return;
		_count++;
		if (normalizedAggregation == "countDistinct")
		{
			_distinct ??= new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
			_distinct.Add(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
			return;
		}
		decimal number;
		switch (value)
		{
			case bool or DateTime or DateTimeOffset:
				return;
			case string text:
				if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number) &&
					!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out number))
					return;
				break;
			default:
				try { number = Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
				catch { return; }
				break;
		}
		_sum += number;
		_numericCount++;
		if (_min is null || number < _min) _min = number;
		if (_max is null || number > _max) _max = number;
	}

	public object? ValueBI_js(string aggregation)
	{
		return aggregation switch
		{
			"count" => _count,
			"countDistinct" => (long)(_distinct?.Count ?? 0),
			"avg" => _numericCount == 0 ? null : _sum / _numericCount,
			"min" => _min,
			"max" => _max,
			_ => _numericCount == 0 ? null : _sum
		};
	}
}

/// <summary>
/// Orders axis members the way a reader expects: numbers by value, dd/MM/yyyy dates by date, the
/// rest as text ignoring case, "(vazio)" last; a level whose axis field has SortOrder "desc" is
/// reversed. Compares whole paths level by level, a shorter prefix first.
/// </summary>
public sealed class PivotPathComparerBI_js : IComparer<string[]>
{
	private readonly IReadOnlyList<PivotAxisFieldBI_js>? _axis;

	public PivotPathComparerBI_js(IReadOnlyList<PivotAxisFieldBI_js>? axis) => _axis = axis;

	public int Compare(string[]? x, string[]? y)
	{
		if (ReferenceEquals(x, y)) return 0;
		if (x is null) return -1;
		if (y is null) return 1;
		for (var level = 0; level < Math.Min(x.Length, y.Length); level++)
		{
			var comparison = CompareMembers(x[level], y[level]);
			if (comparison != 0)
				return IsDescending(_axis, level) ? -comparison : comparison;
		}
		return x.Length.CompareTo(y.Length);
	}

	internal static bool IsDescending(IReadOnlyList<PivotAxisFieldBI_js>? axis, int level)
		=> axis is not null && level < axis.Count &&
			string.Equals(axis[level]?.SortOrder?.Trim(), "desc", StringComparison.OrdinalIgnoreCase);

	internal static int CompareMembers(string? a, string? b)
	{
		a ??= string.Empty;
		b ??= string.Empty;
		var aEmpty = a == "(vazio)";
		var bEmpty = b == "(vazio)";
		if (aEmpty || bEmpty) return aEmpty == bEmpty ? 0 : aEmpty ? 1 : -1;
		if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.CurrentCulture, out var na) &&
			decimal.TryParse(b, NumberStyles.Number, CultureInfo.CurrentCulture, out var nb))
			return na.CompareTo(nb);
		if (DateTime.TryParseExact(a, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var da) &&
			DateTime.TryParseExact(b, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var db))
			return da.CompareTo(db);
		var text = string.Compare(a, b, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
		return text != 0 ? text : string.CompareOrdinal(a, b);
	}
}

/// <summary>A node of the row tree built while aggregating; Path holds the labels from the root.</summary>
public sealed class PivotBuildNodeBI_js
{
	private readonly Dictionary<string, PivotBuildNodeBI_js> _children = new(StringComparer.Ordinal);

	public PivotBuildNodeBI_js(string label, string[] path)
	{
		Label = label;
		Path = path;
	}

	public string Label { get; }
	public string[] Path { get; }

	public void AddPathBI_js(string[] path)
	{
		var node = this;
		for (var index = 0; index < path.Length; index++)
		{
			if (!node._children.TryGetValue(path[index], out var child))
			{
				child = new PivotBuildNodeBI_js(path[index], path.Take(index + 1).ToArray());
				node._children[path[index]] = child;
			}
			node = child;
		}
	}

	/// <summary>The node at the given labels (matched ignoring case, as the row filter does), or null.</summary>
	public PivotBuildNodeBI_js? FindPathBI_js(string[] path)
	{
		var node = this;
		foreach (var label in path)
		{
			if (!node._children.TryGetValue(label, out var child))
				child = node._children.Values.FirstOrDefault(item =>
					string.Equals(item.Label, label, StringComparison.CurrentCultureIgnoreCase));
			if (child is null) return null;
			node = child;
		}
		return node;
	}

	public IEnumerable<PivotBuildNodeBI_js> OrderedChildrenBI_js(PivotAxisFieldBI_js? axisField)
	{
		var descending = string.Equals(axisField?.SortOrder?.Trim(), "desc", StringComparison.OrdinalIgnoreCase);
		var ordered = _children.Values.ToList();
		ordered.Sort((a, b) => PivotPathComparerBI_js.CompareMembers(a.Label, b.Label) * (descending ? -1 : 1));
		return ordered;
	}
}
