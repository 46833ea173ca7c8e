/*
 * Plain data classes describe a versioned dashboard definition and hold no logic. A
 * DashboardModelV8 is the root: it owns data sources, parameters, items, layout cells, colour
 * entries and an import report. Each data source holds its SQL and join description, and each item
 * holds data items, which may carry a numeric format and a calculation. Every collection property
 * is get-only and created with its instance, so callers fill it with Add rather than assigning a
 * new one. String properties start empty or at a fixed default value, while the two nested objects
 * on a data item start null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TelleNo.Architecture.Web.Controllers
{
	public sealed class DashboardModelV8
	{
		public string Title { get; set; } = string.Empty;
		public int Height { get; set; }
		/// <summary>
		/// Defaults to "AutoFit". Height stays 0 until it is set.
		/// </summary>
		public string HeightMode { get; set; } = "AutoFit";
		public bool KeepAlphabetical { get; set; }
		public string TitleImage { get; set; } = string.Empty;
		/// <summary>
		/// Columns and LogicalRows have no setter, so every model reports 12 and 48, and even an
		/// object initializer cannot change them.
		/// </summary>
		public int Columns { get; } = 12;
		public int LogicalRows { get; } = 48;
		/// <summary>
		/// Starts empty and never null. Because the property has no setter, assigning a new list is
		/// a compile error.
		/// </summary>
		public List<DashboardDataSourceV8> DataSources { get; } = new List<DashboardDataSourceV8>();
		public List<DashboardParameterV8> Parameters { get; } = new List<DashboardParameterV8>();
		public List<DashboardItemV8> Items { get; } = new List<DashboardItemV8>();
		public List<DashboardCellV8> Layout { get; } = new List<DashboardCellV8>();
		public List<DashboardColorEntryV8> ColorScheme { get; } = new List<DashboardColorEntryV8>();
		public Dictionary<string, string> CustomProperties { get; } = new Dictionary<string, string>();
		/// <summary>
		/// Each model creates its own report object, so reports are not shared between models.
		/// </summary>
		public DashboardImportReportV8 Report { get; } = new DashboardImportReportV8();
	}

	public sealed class DashboardDataSourceV8
	{
		public string ComponentName { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string QueryName { get; set; } = string.Empty;
		public string Connection { get; set; } = string.Empty;
		/// <summary>
		/// Defaults to "Client". CommandTimeout defaults to 0 until it is assigned.
		/// </summary>
		public string ProcessingMode { get; set; } = "Client";
		public string Sql { get; set; } = string.Empty;
		public int CommandTimeout { get; set; }
		public List<DashboardQueryParameterV8> Parameters { get; } = new List<DashboardQueryParameterV8>();
		public List<DashboardCalculatedFieldV8> CalculatedFields { get; } = new List<DashboardCalculatedFieldV8>();
		public List<DashboardSelectTableV8> SelectTables { get; } = new List<DashboardSelectTableV8>();
		public List<DashboardSelectRelationV8> SelectRelations { get; } = new List<DashboardSelectRelationV8>();
	}

	/// <summary>
	/// Describes one link between two tables named by Parent and Nested. Type defaults to "Inner",
	/// and Keys holds the column pairs that join them.
	/// </summary>
	public sealed class DashboardSelectRelationV8
	{
		public string Type { get; set; } = "Inner";
		public string Parent { get; set; } = string.Empty;
		public string Nested { get; set; } = string.Empty;
		public List<DashboardSelectKeyV8> Keys { get; } = new List<DashboardSelectKeyV8>();
	}

	/// <summary>
	/// One column pair in a relation: the Parent column is matched with the Nested column.
	/// </summary>
	public sealed class DashboardSelectKeyV8
	{
		public string Parent { get; set; } = string.Empty;
		public string Nested { get; set; } = string.Empty;
	}

	public sealed class DashboardItemV8
	{
		public string Id { get; set; } = string.Empty;
		public string Type { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string CustomType { get; set; } = string.Empty;
		public string DataSource { get; set; } = string.Empty;
		public string DataMember { get; set; } = string.Empty;
		public bool ShowCaption { get; set; } = true;
		public bool DrillDownEnabled { get; set; }
		/// <summary>
		/// Defaults to "None". ShowCaption is the only boolean here that starts true.
		/// </summary>
		public string MasterFilterMode { get; set; } = "None";
		public string CardAppearanceColor { get; set; } = string.Empty;
		public List<DashboardDataItemV8> DataItems { get; } = new List<DashboardDataItemV8>();
		public List<DashboardDateTimePeriodV8> DateTimePeriods { get; } = new List<DashboardDateTimePeriodV8>();
		public List<DashboardSliceTableV8> SliceTables { get; } = new List<DashboardSliceTableV8>();
		/// <summary>
		/// The dictionary starts empty, but each list value must be created by the caller before
		/// strings can be added under a key.
		/// </summary>
		public Dictionary<string, List<string>> Bindings { get; } = new Dictionary<string, List<string>>();
		public Dictionary<string, DashboardMetadataBindingV8> CustomMetadata { get; } = new Dictionary<string, DashboardMetadataBindingV8>();
		public Dictionary<string, string> CustomProperties { get; } = new Dictionary<string, string>();
		public Dictionary<string, string> Options { get; } = new Dictionary<string, string>();
	}

	public sealed class DashboardDataItemV8
	{
		public string Id { get; set; } = string.Empty;
		public string Kind { get; set; } = "dimension";
		public string Field { get; set; } = string.Empty;
		public string Caption { get; set; } = string.Empty;
		public string Summary { get; set; } = string.Empty;
		public string DateTimeGroupInterval { get; set; } = string.Empty;
		public bool TopNEnabled { get; set; }
		public int TopNCount { get; set; }
		public string TopNMeasure { get; set; } = string.Empty;
		public string ColoringMode { get; set; } = string.Empty;
		/// <summary>
		/// Format and Calculation are null unless assigned, unlike the string fields, which start
		/// empty. Readers must check them for null.
		/// </summary>
		public DashboardNumericFormatV8 Format { get; set; }
		public DashboardCalculationV8 Calculation { get; set; }
	}

	public sealed class DashboardCalculationV8
	{
		public string Type { get; set; } = string.Empty;
		public string DifferenceType { get; set; } = "Absolute";
		public string Target { get; set; } = "Previous";
		public string SummaryType { get; set; } = "Average";
		/// <summary>
		/// Defaults give a window of 1 previous value and 0 next values, with SummaryType
		/// "Average".
		/// </summary>
		public int PreviousValuesCount { get; set; } = 1;
		public int NextValuesCount { get; set; }
		public string RankOrder { get; set; } = "Descending";
		public string RankType { get; set; } = "Competition";
		public string Expression { get; set; } = string.Empty;
	}

	public sealed class DashboardNumericFormatV8
	{
		public string FormatType { get; set; } = "General";
		public string Unit { get; set; } = "Ones";
		/// <summary>
		/// Defaults to 2. With FormatType "General" and Unit "Ones", an unset format has these
		/// values.
		/// </summary>
		public int Precision { get; set; } = 2;
		public bool IncludeGroupSeparator { get; set; }
		public string Currency { get; set; } = string.Empty;
	}

	public sealed class DashboardMetadataBindingV8
	{
		public string ItemType { get; set; } = string.Empty;
		public string DataItem { get; set; } = string.Empty;
		/// <summary>
		/// Each binding can hold child bindings of the same type, so a metadata entry forms a tree
		/// of any depth.
		/// </summary>
		public List<DashboardMetadataBindingV8> Items { get; } = new List<DashboardMetadataBindingV8>();
	}
}
