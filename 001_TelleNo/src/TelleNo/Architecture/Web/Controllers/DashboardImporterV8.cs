/*
 * Turns dashboard XML into a DashboardModelV8 in one Import pass. It reads the title, the data
 * sources, the parameters and the items, then places the layout tree, and finally reads the color
 * scheme. Items must be read before the layout, because PlaceV8 gives a group its own cell only
 * when an item with that id exists, and Import then stacks every item left without a cell. Parts
 * the V8 cannot handle are still imported but add a warning to model.Report.Warnings. Missing
 * sections read as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace TelleNo.Architecture.Web.Controllers
{
	/// <summary>
	/// Reads a DevExpress dashboard XML into the V8 model (DashboardModelV8) without changing the XML:
	/// title, SQL data sources (one entry per query), parameters, items with their data items and
	/// bindings, the layout tree as cells of the 12 x 48 grid, and the color scheme.
	/// </summary>
	public static class DashboardImporterV8
	{
		// Elements of an item that are not bindings.
		private static readonly HashSet<string> NotBindingsV8 = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"DataItems", "InteractivityOptions", "FormatRules", "SliceTables", "CustomMetadata", "CustomProperties",
			"DateTimePeriods", "ColorSheme", "ColorScheme", "HiddenDimensions", "HiddenMeasures", "FilterString"
		};

		/// <summary>
		/// Each call builds a fresh model; malformed XML makes XDocument.Parse throw before any
		/// model exists.
		/// </summary>
		public static DashboardModelV8 Import(string xml)
		{
			XDocument document = XDocument.Parse(xml ?? string.Empty);
			XElement root = document.Root ?? throw new InvalidOperationException("XML do dashboard vazio.");
			var model = new DashboardModelV8();
			model.Title = (string)root.Element("Title")?.Attribute("Text") ?? string.Empty;
			// The title image prefers embedded ImageData text over the Url attribute, and is empty
			// otherwise.
			model.TitleImage = root.Element("Title")?.Element("ImageData")?.Value ?? (string)root.Element("Title")?.Attribute("Url") ?? string.Empty;

			// Every child of DataSources is passed on, whatever its element name;
			// ImportDataSourceV8 then sorts them by their Query children.
			foreach (XElement source in root.Element("DataSources")?.Elements() ?? Enumerable.Empty<XElement>())
			{
				ImportDataSourceV8(model, source);
			}

			// A parameter's Value attribute wins over a Value child element.
			foreach (XElement parameter in root.Element("Parameters")?.Elements("Parameter") ?? Enumerable.Empty<XElement>())
			{
				model.Parameters.Add(new DashboardParameterV8
				{
					Name = (string)parameter.Attribute("Name") ?? string.Empty,
					Type = (string)parameter.Attribute("Type") ?? string.Empty,
					Value = (string)parameter.Attribute("Value") ?? parameter.Element("Value")?.Value ?? string.Empty
				});
			}

			// Document order matters here: an item without ComponentName is named from the count
			// of items read so far.
			foreach (XElement element in root.Element("Items")?.Elements() ?? Enumerable.Empty<XElement>())
			{
				ImportItemV8(model, element);
			}

			// Only the first child of LayoutTree is laid out, over the model's whole Columns by
			// LogicalRows area.
			XElement layoutRoot = root.Element("LayoutTree")?.Elements().FirstOrDefault();
			if (layoutRoot != null)
			{
				PlaceV8(model, layoutRoot, 0, 0, model.Columns, model.LogicalRows, "Horizontal");
			}
			// Items the layout tree does not place are stacked below, full width.
			double next = model.Layout.Count == 0 ? 0 : model.Layout.Max(cell => cell.Y + cell.H);
			// Ids match ignoring case. Example: when existing cells reach down to 30 and two items
			// are unplaced, they get cells at Y 30 and Y 42, each 12 rows high.
			foreach (DashboardItemV8 item in model.Items.Where(item => model.Layout.All(cell => !string.Equals(cell.Id, item.Id, StringComparison.OrdinalIgnoreCase))))
			{
				// A model whose only item has no cell gives that item the full LogicalRows height
				// instead of 12.
				double height = model.Items.Count == 1 ? model.LogicalRows : 12;
				model.Layout.Add(new DashboardCellV8 { Id = item.Id, X = 0, Y = next, W = model.Columns, H = height });
				next += height;
			}

			foreach (XElement entry in root.Element("ColorScheme")?.Elements("Entry") ?? Enumerable.Empty<XElement>())
			{
				// The color comes from the ARGB attribute of a Color child, else from a Color
				// attribute on the entry.
				var color = new DashboardColorEntryV8
				{
					DataSource = (string)entry.Attribute("DataSource") ?? string.Empty,
					DataMember = (string)entry.Attribute("DataMember") ?? string.Empty,
					Color = (string)entry.Element("Color")?.Attribute("ARGB") ?? (string)entry.Attribute("Color") ?? string.Empty
				};
				// Values gathers every Value descendant at any depth, using its Value attribute
				// or, without one, its text.
				color.Values.AddRange(entry.Descendants("Value").Select(value => (string)value.Attribute("Value") ?? value.Value));
				model.ColorScheme.Add(color);
			}

			return model;
		}

		/// <summary>
		/// ComponentName falls back on Name, and Name falls back on the component name. A missing
		/// or non-integer CommandTimeout leaves 0, and the processing mode defaults to Client.
		/// </summary>
		private static void ImportDataSourceV8(DashboardModelV8 model, XElement source)
		{
			string componentName = (string)source.Attribute("ComponentName") ?? (string)source.Attribute("Name") ?? string.Empty;
			string name = (string)source.Attribute("Name") ?? componentName;
			string processingMode = (string)source.Attribute("DataProcessingMode") ?? "Client";
			string connection = (string)source.Element("Connection")?.Attribute("Name") ?? string.Empty;
			int.TryParse((string)source.Element("ConnectionOptions")?.Attribute("CommandTimeout"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int timeout);
			// The calculated fields are read once for the whole source and filtered per query by
			// AddCalculatedV8.
			var calculated = (source.Element("CalculatedFields")?.Elements("CalculatedField") ?? Enumerable.Empty<XElement>()).ToList();

			var queries = source.Elements("Query").ToList();
			// A source without Query elements still yields one entry with no query or SQL; it
			// warns only when its element name does not start with Sql.
			if (queries.Count == 0)
			{
				// Excel, object, extract, JSON... sources: no query the V8 can run.
				var other = new DashboardDataSourceV8 { ComponentName = componentName, Name = name, Connection = connection, ProcessingMode = processingMode, CommandTimeout = timeout };
				AddCalculatedV8(other, calculated, string.Empty);
				model.DataSources.Add(other);
				if (!source.Name.LocalName.StartsWith("Sql", StringComparison.OrdinalIgnoreCase))
				{
					model.Report.Warnings.Add("Fonte '" + name + "' (" + source.Name.LocalName + ") pendente na V8.");
				}
				return;
			}

			// One entry per query, all sharing the source's names, connection, mode and timeout.
			foreach (XElement query in queries)
			{
				var entry = new DashboardDataSourceV8
				{
					ComponentName = componentName,
					Name = name,
					QueryName = (string)query.Attribute("Name") ?? string.Empty,
					Connection = connection,
					ProcessingMode = processingMode,
					Sql = query.Element("Sql")?.Value ?? string.Empty,
					CommandTimeout = timeout
				};
				// A query parameter's value is its element text, not an attribute.
				foreach (XElement parameter in query.Elements("Parameter"))
				{
					entry.Parameters.Add(new DashboardQueryParameterV8
					{
						Name = (string)parameter.Attribute("Name") ?? string.Empty,
						Type = (string)parameter.Attribute("Type") ?? string.Empty,
						Value = parameter.Value
					});
				}
				foreach (XElement table in query.Element("Tables")?.Elements("Table") ?? Enumerable.Empty<XElement>())
				{
					string tableName = (string)table.Attribute("Name") ?? string.Empty;
					string schema = string.Empty;
					// The schema is everything before the last dot: "dbo.Vendas" gives schema dbo
					// and name Vendas, and "a.b.c" gives a.b and c. A dot at position 0 keeps the
					// whole name.
					int dot = tableName.LastIndexOf('.');
					if (dot > 0)
					{
						schema = tableName.Substring(0, dot);
						tableName = tableName.Substring(dot + 1);
					}
					entry.SelectTables.Add(new DashboardSelectTableV8 { Name = tableName, Schema = schema });
				}
				// A relation without a Type is Inner. Its Parent and Nested names keep only their
				// last dotted part, while key columns are kept as written.
				foreach (XElement relation in query.Element("Relations")?.Elements("Relation") ?? Enumerable.Empty<XElement>())
				{
					var select = new DashboardSelectRelationV8
					{
						Type = (string)relation.Attribute("Type") ?? "Inner",
						Parent = LastPartV8((string)relation.Attribute("Parent")),
						Nested = LastPartV8((string)relation.Attribute("Nested"))
					};
					foreach (XElement key in relation.Elements("KeyColumn"))
					{
						select.Keys.Add(new DashboardSelectKeyV8 { Parent = (string)key.Attribute("Parent") ?? string.Empty, Nested = (string)key.Attribute("Nested") ?? string.Empty });
					}
					entry.SelectRelations.Add(select);
				}
				// With neither SQL text nor tables, the entry is still added, but a warning is
				// recorded.
				if (string.IsNullOrWhiteSpace(entry.Sql) && entry.SelectTables.Count == 0)
				{
					model.Report.Warnings.Add("Consulta '" + entry.QueryName + "' da fonte '" + name + "' pendente na V8.");
				}
				AddCalculatedV8(entry, calculated, entry.QueryName);
				model.DataSources.Add(entry);
			}
		}

		/// <summary>
		/// Null becomes empty; "dbo.Clientes" gives "Clientes", and a name with no dot, or starting
		/// with one, is returned whole.
		/// </summary>
		private static string LastPartV8(string name)
		{
			name ??= string.Empty;
			int dot = name.LastIndexOf('.');
			return dot > 0 ? name.Substring(dot + 1) : name;
		}

		/// <summary>
		/// A field is added when it has no DataMember, when the entry has no query name, or when
		/// its DataMember equals the query name ignoring case. With queries Q1 and Q2, a field on
		/// Q2 is skipped for Q1.
		/// </summary>
		private static void AddCalculatedV8(DashboardDataSourceV8 entry, List<XElement> calculated, string queryName)
		{
			foreach (XElement field in calculated)
			{
				string member = (string)field.Attribute("DataMember") ?? string.Empty;
				if (!string.IsNullOrEmpty(member) && !string.IsNullOrEmpty(queryName) && !string.Equals(member, queryName, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				string expression = (string)field.Attribute("Expression") ?? string.Empty;
				bool aggregated;
				// Any exception while parsing marks the field not aggregated, so an expression
				// that fails to parse is still kept.
				try
				{
					aggregated = DashboardExpressionV8.Parse(expression).ContainsAggregate();
				}
				catch (Exception)
				{
					aggregated = false;
				}
				entry.CalculatedFields.Add(new DashboardCalculatedFieldV8
				{
					Name = (string)field.Attribute("Name") ?? string.Empty,
					Expression = expression,
					DataType = (string)field.Attribute("DataType") ?? string.Empty,
					Aggregated = aggregated
				});
			}
		}

		/// <summary>
		/// Builds one DashboardItemV8 with its options, data items, bindings, periods, slice tables
		/// and custom data, and appends it to model.Items even when it warns.
		/// </summary>
		private static void ImportItemV8(DashboardModelV8 model, XElement element)
		{
			// ShowCaption is true unless the attribute reads "false" in any case. MasterFilterMode
			// and drill-down read InteractivityOptions first, then a flat attribute, defaulting to
			// None and false.
			var item = new DashboardItemV8
			{
				Id = (string)element.Attribute("ComponentName") ?? string.Empty,
				Type = element.Name.LocalName,
				Name = (string)element.Attribute("Name") ?? string.Empty,
				CustomType = (string)element.Attribute("CustomItemType") ?? string.Empty,
				DataSource = (string)element.Attribute("DataSource") ?? string.Empty,
				DataMember = (string)element.Attribute("DataMember") ?? string.Empty,
				ShowCaption = !string.Equals((string)element.Attribute("ShowCaption"), "false", StringComparison.OrdinalIgnoreCase),
				MasterFilterMode = (string)element.Element("InteractivityOptions")?.Attribute("MasterFilterMode") ?? (string)element.Attribute("MasterFilterMode") ?? "None",
				DrillDownEnabled = string.Equals((string)element.Element("InteractivityOptions")?.Attribute("IsDrillDownEnabled") ?? (string)element.Attribute("DrillDownEnabled"), "true", StringComparison.OrdinalIgnoreCase)
			};
			if (string.IsNullOrEmpty(item.Id))
			{
				// Example: a Chart without ComponentName, read after two items, becomes Chart3.
				item.Id = item.Type + (model.Items.Count + 1).ToString(CultureInfo.InvariantCulture);
			}
			// Every attribute is copied raw into Options by local name; a FilterString child
			// element then overrides an attribute of that name.
			foreach (XAttribute attribute in element.Attributes())
			{
				item.Options[attribute.Name.LocalName] = attribute.Value;
			}
			XElement filter = element.Element("FilterString");
			if (filter != null)
			{
				item.Options["FilterString"] = filter.Value;
			}
			// The first AppearanceColor found anywhere inside the item supplies the card color.
			item.CardAppearanceColor = (string)element.Descendants("AppearanceColor").FirstOrDefault()?.Attribute("Color") ?? string.Empty;

			foreach (XElement dataItem in element.Element("DataItems")?.Elements() ?? Enumerable.Empty<XElement>())
			{
				item.DataItems.Add(ImportDataItemV8(dataItem));
			}

			// A child outside NotBindingsV8 becomes a binding when it or any descendant holds a
			// DefaultId. The key is its name with a lower-case first letter, so Values becomes
			// values and SparklineArgument becomes sparklineArgument.
			foreach (XElement child in element.Elements())
			{
				string name = child.Name.LocalName;
				if (NotBindingsV8.Contains(name))
				{
					continue;
				}
				var ids = child.DescendantsAndSelf()
					.Select(descendant => (string)descendant.Attribute("DefaultId"))
					.Where(id => !string.IsNullOrEmpty(id))
					.ToList();
				if (ids.Count == 0)
				{
					continue;
				}
				string key = char.ToLowerInvariant(name[0]) + name.Substring(1);
				if (!item.Bindings.TryGetValue(key, out List<string> list))
				{
					list = new List<string>();
					item.Bindings[key] = list;
				}
				// Ids already listed under the key are not added again, so repeated children of
				// one name merge into a single list.
				list.AddRange(ids.Where(id => !list.Contains(id)));
			}

			// Argument reads ArgumentId before Argument. Start and End take the Offset of the
			// first element inside StartLimit or EndLimit, then a flat attribute, then empty.
			foreach (XElement period in element.Element("DateTimePeriods")?.Elements() ?? Enumerable.Empty<XElement>())
			{
				item.DateTimePeriods.Add(new DashboardDateTimePeriodV8
				{
					Name = (string)period.Attribute("Name") ?? string.Empty,
					Argument = (string)period.Attribute("ArgumentId") ?? (string)period.Attribute("Argument") ?? string.Empty,
					Start = (string)period.Element("StartLimit")?.Descendants().FirstOrDefault()?.Attribute("Offset") ?? (string)period.Attribute("Start") ?? string.Empty,
					End = (string)period.Element("EndLimit")?.Descendants().FirstOrDefault()?.Attribute("Offset") ?? (string)period.Attribute("End") ?? string.Empty
				});
			}

			foreach (XElement slice in element.Element("SliceTables")?.Elements() ?? Enumerable.Empty<XElement>())
			{
				var table = new DashboardSliceTableV8 { Name = (string)slice.Attribute("Name") ?? string.Empty };
				// Dimensions and measures without a DefaultId are dropped.
				table.Dimensions.AddRange((slice.Element("Dimensions")?.Elements() ?? Enumerable.Empty<XElement>()).Select(d => (string)d.Attribute("DefaultId")).Where(id => !string.IsNullOrEmpty(id)));
				table.Measures.AddRange((slice.Element("Measures")?.Elements() ?? Enumerable.Empty<XElement>()).Select(m => (string)m.Attribute("DefaultId")).Where(id => !string.IsNullOrEmpty(id)));
				item.SliceTables.Add(table);
			}

			foreach (XElement metadata in element.Element("CustomMetadata")?.Elements() ?? Enumerable.Empty<XElement>())
			{
				// Metadata is keyed by element name, so a repeated name keeps only the last
				// element.
				item.CustomMetadata[metadata.Name.LocalName] = ImportMetadataV8(metadata);
			}
			foreach (XElement property in element.Element("CustomProperties")?.Elements() ?? Enumerable.Empty<XElement>())
			{
				item.CustomProperties[property.Name.LocalName] = property.Value;
			}

			// Only types outside this list that have data items add a warning; the item is kept
			// either way.
			bool bindable = item.Type is "Card" or "Gauge" or "Pie" or "Chart" or "ChoroplethMap" or "Grid" or "Pivot" or "CustomItem" or "ComboBox" or "TreeView" or "ListBox" or "DateFilter";
			if (!bindable && item.DataItems.Count > 0)
			{
				model.Report.Warnings.Add("Item '" + item.Id + "' (" + item.Type + ") pendente na V8.");
			}
			model.Items.Add(item);
		}

		/// <summary>
		/// Recursive: each child element becomes a nested binding, so the tree is copied to any
		/// depth. ItemType falls back on the element name, and DataItem uses DefaultId before
		/// DataItem.
		/// </summary>
		private static DashboardMetadataBindingV8 ImportMetadataV8(XElement element)
		{
			var binding = new DashboardMetadataBindingV8
			{
				ItemType = (string)element.Attribute("ItemType") ?? element.Name.LocalName,
				DataItem = (string)element.Attribute("DefaultId") ?? (string)element.Attribute("DataItem") ?? string.Empty
			};
			foreach (XElement child in element.Elements())
			{
				binding.Items.Add(ImportMetadataV8(child));
			}
			return binding;
		}

		private static DashboardDataItemV8 ImportDataItemV8(XElement element)
		{
			// Only an element named Measure, in any case, is a measure, with Sum as its default
			// summary; every other element is a dimension with no default.
			bool measure = element.Name.LocalName.Equals("Measure", StringComparison.OrdinalIgnoreCase);
			var dataItem = new DashboardDataItemV8
			{
				Id = (string)element.Attribute("DefaultId") ?? (string)element.Attribute("UniqueName") ?? string.Empty,
				Kind = measure ? "measure" : "dimension",
				Field = (string)element.Attribute("DataMember") ?? string.Empty,
				Caption = (string)element.Attribute("Name") ?? string.Empty,
				Summary = (string)element.Attribute("SummaryType") ?? (measure ? "Sum" : string.Empty),
				DateTimeGroupInterval = (string)element.Attribute("DateTimeGroupInterval") ?? string.Empty,
				ColoringMode = (string)element.Attribute("ColoringMode") ?? string.Empty
			};
			XElement topN = element.Element("TopN");
			// The TopN child's attributes win over the flat TopN attributes; a missing or
			// non-integer count is 0.
			dataItem.TopNEnabled = string.Equals((string)topN?.Attribute("Enabled") ?? (string)element.Attribute("TopNEnabled"), "true", StringComparison.OrdinalIgnoreCase);
			int.TryParse((string)topN?.Attribute("Count") ?? (string)element.Attribute("TopNCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int count);
			dataItem.TopNCount = count;
			dataItem.TopNMeasure = (string)topN?.Attribute("Measure") ?? (string)element.Attribute("TopNMeasure") ?? string.Empty;

			XElement format = element.Element("NumericFormat");
			if (format != null)
			{
				// A missing Precision counts as 2, but one that is not an integer parses to 0.
				int.TryParse((string)format.Attribute("Precision") ?? "2", NumberStyles.Integer, CultureInfo.InvariantCulture, out int precision);
				dataItem.Format = new DashboardNumericFormatV8
				{
					FormatType = (string)format.Attribute("FormatType") ?? "General",
					Unit = (string)format.Attribute("Unit") ?? "Ones",
					Precision = precision,
					IncludeGroupSeparator = string.Equals((string)format.Attribute("IncludeGroupSeparator"), "true", StringComparison.OrdinalIgnoreCase),
					Currency = (string)format.Attribute("CurrencyCultureName") ?? string.Empty
				};
			}

			XElement calculation = element.Element("Calculation")?.Elements().FirstOrDefault();
			if (calculation != null)
			{
				// Only the first child of Calculation counts, and its name without "Calculation"
				// is the type, so DifferenceCalculation gives Difference. Missing attributes keep
				// DashboardCalculationV8's own defaults.
				var calc = new DashboardCalculationV8 { Type = calculation.Name.LocalName.Replace("Calculation", string.Empty) };
				calc.DifferenceType = (string)calculation.Attribute("DifferenceType") ?? calc.DifferenceType;
				calc.Target = (string)calculation.Attribute("Target") ?? calc.Target;
				calc.SummaryType = (string)calculation.Attribute("SummaryType") ?? calc.SummaryType;
				calc.RankOrder = (string)calculation.Attribute("RankOrder") ?? calc.RankOrder;
				calc.RankType = (string)calculation.Attribute("RankType") ?? calc.RankType;
				calc.Expression = (string)calculation.Attribute("Expression") ?? string.Empty;
				// The value counts keep the class defaults unless the attribute parses as an
				// integer.
				if (int.TryParse((string)calculation.Attribute("PreviousValuesCount"), out int previous)) calc.PreviousValuesCount = previous;
				if (int.TryParse((string)calculation.Attribute("NextValuesCount"), out int nextCount)) calc.NextValuesCount = nextCount;
				dataItem.Calculation = calc;
			}
			return dataItem;
		}

		/// <summary>
		/// Places a layout node in the rectangle given, splitting a group's space among its children
		/// in proportion to their Weight, along the group's orientation (DevExpress default: horizontal).
		/// </summary>
		private static void PlaceV8(DashboardModelV8 model, XElement node, double x, double y, double w, double h, string parentOrientation)
		{
			// A LayoutItem ends the descent, getting a cell only when it names an item.
			// Coordinates are rounded to two decimals only in the cells, while the offsets below
			// keep full precision so rounding does not build up.
			string kind = node.Name.LocalName;
			string id = (string)node.Attribute("DashboardItem");
			if (kind == "LayoutItem")
			{
				if (!string.IsNullOrEmpty(id))
				{
					model.Layout.Add(new DashboardCellV8 { Id = id, X = Math.Round(x, 2), Y = Math.Round(y, 2), W = Math.Round(w, 2), H = Math.Round(h, 2) });
				}
				return;
			}

			// A group or tab container that is itself an item (Group, TabContainer) gets its cell too.
			if (!string.IsNullOrEmpty(id) && model.Items.Any(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase)))
			{
				model.Layout.Add(new DashboardCellV8 { Id = id, X = Math.Round(x, 2), Y = Math.Round(y, 2), W = Math.Round(w, 2), H = Math.Round(h, 2) });
			}
			// Only these four kinds of child are laid out; other elements inside a group are
			// ignored.
			var children = node.Elements().Where(child => child.Name.LocalName is "LayoutItem" or "LayoutGroup" or "LayoutTabContainer" or "LayoutTabPage").ToList();
			if (children.Count == 0)
			{
				return;
			}
			string orientation = (string)node.Attribute("Orientation") ?? "Horizontal";
			// Because only the first tab page is placed, items on the other pages get no cell here
			// and are stacked below by Import.
			if (kind is "LayoutTabContainer")
			{
				// Tab pages share the whole space; the first one is shown.
				PlaceV8(model, children[0], x, y, w, h, orientation);
				return;
			}
			// A missing, unparsable, zero or negative Weight counts as 1.
			double Weight(XElement child) => double.TryParse((string)child.Attribute("Weight"), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > 0 ? value : 1;
			double total = children.Sum(Weight);
			double offset = 0;
			foreach (XElement child in children)
			{
				// Example: a horizontal group 12 wide with weights 1, 2, 1 has a total of 4, so
				// its children get widths 3, 6 and 3 at x 0, 3 and 9. Three equal children of a
				// width of 10 get 3.33 each at 0, 3.33 and 6.67.
				double share = Weight(child) / total;
				// A vertical group splits the height and moves down in y; any other orientation
				// value splits the width.
				if (orientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase))
				{
					PlaceV8(model, child, x, y + offset, w, h * share, orientation);
					offset += h * share;
				}
				else
				{
					PlaceV8(model, child, x + offset, y, w * share, h, orientation);
					offset += w * share;
				}
			}
		}
	}
}
