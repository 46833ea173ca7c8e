using System.Collections.Generic;

namespace TelleNo.Architecture.Web.Controllers
{
	/// <summary>
	/// One cell of the V8 grid (12 columns by 48 logical rows): the item it holds and its place.
	/// </summary>
	public sealed class DashboardCellV8
	{
		public string Id { get; set; } = string.Empty;
		public double X { get; set; }
		public double Y { get; set; }
		public double W { get; set; }
		public double H { get; set; }
	}

	public sealed class DashboardParameterV8
	{
		public string Name { get; set; } = string.Empty;
		public string Type { get; set; } = string.Empty;
		public string Value { get; set; } = string.Empty;
	}

	public sealed class DashboardColorEntryV8
	{
		public string DataSource { get; set; } = string.Empty;
		public string DataMember { get; set; } = string.Empty;
		public string Color { get; set; } = string.Empty;
		public List<string> Values { get; } = new List<string>();
	}

	public sealed class DashboardImportReportV8
	{
		public List<string> Warnings { get; } = new List<string>();
	}

	public sealed class DashboardQueryParameterV8
	{
		public string Name { get; set; } = string.Empty;
		public string Type { get; set; } = string.Empty;
		public string Value { get; set; } = string.Empty;
	}

	public sealed class DashboardCalculatedFieldV8
	{
		public string Name { get; set; } = string.Empty;
		public string Expression { get; set; } = string.Empty;
		public string DataType { get; set; } = string.Empty;
		/// <summary>
		/// True when the expression aggregates (Sum(...), Count(...)...): it is computed per group in
		/// Slice, not per row.
		/// </summary>
		public bool Aggregated { get; set; }
	}

	public sealed class DashboardSelectTableV8
	{
		public string Name { get; set; } = string.Empty;
		public string Schema { get; set; } = string.Empty;
	}

	public sealed class DashboardDateTimePeriodV8
	{
		public string Name { get; set; } = string.Empty;
		public string Argument { get; set; } = string.Empty;
		public string Start { get; set; } = string.Empty;
		public string End { get; set; } = string.Empty;
	}

	/// <summary>
	/// A slice table of a custom item: the ids of its dimension and measure data items.
	/// </summary>
	public sealed class DashboardSliceTableV8
	{
		public string Name { get; set; } = string.Empty;
		public List<string> Dimensions { get; } = new List<string>();
		public List<string> Measures { get; } = new List<string>();
	}
}
