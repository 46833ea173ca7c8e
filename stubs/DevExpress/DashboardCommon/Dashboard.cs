// Stand-in for DevExpress.DashboardCommon.Dashboard (DevExpress Dashboard, not available here): only the members this program calls.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace DevExpress.DashboardCommon;

public class Dashboard : IDisposable
{
    readonly List<XElement> otherElements = new List<XElement>();
    readonly List<XElement> otherDataSources = new List<XElement>();
    XElement loadedLayout;
    DashboardLayoutGroup layoutRoot;

    public DashboardTitle Title { get; } = new DashboardTitle();
    public DataSourceCollection DataSources { get; } = new DataSourceCollection();
    public DashboardItemCollection Items { get; } = new DashboardItemCollection();
    public DashboardParameterCollection Parameters { get; } = new DashboardParameterCollection();
    public CustomProperties CustomProperties { get; } = new CustomProperties();
    public DashboardLayoutGroup LayoutRoot { get => layoutRoot; set { layoutRoot = value; loadedLayout = null; } }

    /// <summary>
    /// Disposing does nothing in this stub, unlike the real Dashboard, which releases the
    /// components it owns.
    /// </summary>
    public void Dispose() { }

    public void SaveToXml(string fileName) => SaveToXDocument().Save(fileName);
    public void SaveToXml(Stream stream) => SaveToXDocument().Save(stream);
    public void LoadFromXml(string fileName) => LoadFromXDocument(XDocument.Load(fileName));
    public void LoadFromXml(Stream stream) => LoadFromXDocument(XDocument.Load(stream));

    public XDocument SaveToXDocument()
    {
        // This stub writes only the title, custom properties, data sources, parameters, items and
        // layout tree it models, plus the root elements it kept unread at load. The real Dashboard
        // serializes its full object model.
        var root = new XElement("Dashboard");
        root.Add(new XElement("Title", new XAttribute("Text", Title.Text ?? "")));
        var props = CustomProperties.Names.Where(IsXmlName).Select(n => new XElement(n, CustomProperties.GetValue(n) ?? "")).ToList();
        if (props.Count > 0) root.Add(new XElement("CustomProperties", props));
        var ds = new XElement("DataSources");
        foreach (var source in DataSources) ds.Add(DataSourceToXml(source));
        foreach (var raw in otherDataSources) ds.Add(new XElement(raw));
        root.Add(ds);
        if (Parameters.Count > 0)
            root.Add(new XElement("Parameters", Parameters.Select(p => new XElement("Parameter",
                new XAttribute("Name", p.Name ?? ""),
                new XAttribute("Type", p.Type?.FullName ?? "System.String"),
                p.Value == null ? null : new XAttribute("Value", ValueToString(p.Value)),
                p.Description == null ? null : new XAttribute("Description", p.Description),
                p.Visible ? null : new XAttribute("Visible", "false"),
                p.AllowMultiselect ? new XAttribute("AllowMultiselect", "true") : null))));
        root.Add(new XElement("Items", Items.Select(ItemToXml)));
        foreach (var other in otherElements) root.Add(new XElement(other));
        if (layoutRoot != null) root.Add(new XElement("LayoutTree", LayoutToXml(layoutRoot)));
        else if (loadedLayout != null) root.Add(new XElement(loadedLayout));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    public void LoadFromXDocument(XDocument document)
    {
        var root = document?.Root ?? throw new ArgumentException("The dashboard XML has no root element.");
        DataSources.Clear(); Items.Clear(); Parameters.Clear(); otherElements.Clear(); otherDataSources.Clear();
        layoutRoot = null; loadedLayout = null;
        Title.Text = (string)root.Element("Title")?.Attribute("Text");
        foreach (var p in root.Element("CustomProperties")?.Elements() ?? Enumerable.Empty<XElement>())
            CustomProperties.SetValue(p.Name.LocalName, p.Value);
        foreach (var e in root.Element("DataSources")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            var source = DataSourceFromXml(e);
            if (source != null) DataSources.Add(source); else otherDataSources.Add(new XElement(e));
        }
        foreach (var e in root.Element("Parameters")?.Elements("Parameter") ?? Enumerable.Empty<XElement>())
        {
            var type = Type.GetType((string)e.Attribute("Type") ?? "System.String") ?? typeof(string);
            Parameters.Add(new DashboardParameter((string)e.Attribute("Name"), type, StringToValue((string)e.Attribute("Value"), type))
            {
                Description = (string)e.Attribute("Description"),
                Visible = !string.Equals((string)e.Attribute("Visible"), "false", StringComparison.OrdinalIgnoreCase),
                AllowMultiselect = string.Equals((string)e.Attribute("AllowMultiselect"), "true", StringComparison.OrdinalIgnoreCase)
            });
        }
        foreach (var e in root.Element("Items")?.Elements() ?? Enumerable.Empty<XElement>())
            Items.Add(ItemFromXml(e));
        loadedLayout = root.Element("LayoutTree") is XElement lt ? new XElement(lt) : null;
        if (loadedLayout?.Element("LayoutGroup") is XElement lg) { layoutRoot = LayoutFromXml(lg); }
        foreach (var e in root.Elements())
        {
            string n = e.Name.LocalName;
            if (n is "Title" or "CustomProperties" or "DataSources" or "Parameters" or "Items" or "LayoutTree") continue;
            otherElements.Add(new XElement(e));
        }
    }

    static bool IsXmlName(string name) { try { XmlConvert.VerifyName(name); return true; } catch { return false; } }

    static string ValueToString(object value) => value switch
    {
        DateTime d => d.ToString("s", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    static object StringToValue(string text, Type type)
    {
        if (text == null) return null;
        try { return type == typeof(string) ? text : Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture); }
        catch { return text; }
    }

    static void CalculatedFieldsToXml(IDashboardDataSource source, XElement e)
    {
        if (source.CalculatedFields.Count == 0) return;
        e.Add(new XElement("CalculatedFields", source.CalculatedFields.Select(f => new XElement("CalculatedField",
            new XAttribute("Name", f.Name ?? ""), new XAttribute("Expression", f.Expression ?? ""),
            new XAttribute("DataType", f.DataType.ToString()), new XAttribute("DataMember", f.DataMember ?? "")))));
    }

    static void CalculatedFieldsFromXml(IDashboardDataSource source, XElement e)
    {
        foreach (var f in e.Element("CalculatedFields")?.Elements("CalculatedField") ?? Enumerable.Empty<XElement>())
        {
            Enum.TryParse((string)f.Attribute("DataType"), out CalculatedFieldType t);
            source.CalculatedFields.Add(new CalculatedField { Name = (string)f.Attribute("Name"), Expression = (string)f.Attribute("Expression"), DataMember = (string)f.Attribute("DataMember"), DataType = t });
        }
    }

    static XElement DataSourceToXml(IDashboardDataSource source)
    {
        XElement e = source switch
        {
            DashboardSqlDataSource s => s.SaveToXml(),
            DashboardObjectDataSource o => o.SaveToXml(),
            DashboardExcelDataSource x => x.SaveToXml(),
            DashboardExtractDataSource x => x.SaveToXml(),
            DashboardFederationDataSource f => f.SaveToXml(),
            DashboardMongoDBDataSource m => m.SaveToXml(),
            _ => new XElement("DataSource", new XAttribute("Name", source.Name ?? ""))
        };
        e.SetAttributeValue("ComponentName", source.ComponentName);
        e.Element("CalculatedFields")?.Remove();
        CalculatedFieldsToXml(source, e);
        return e;
    }

    static IDashboardDataSource DataSourceFromXml(XElement e)
    {
        IDashboardDataSource source;
        switch (e.Name.LocalName)
        {
            case "SqlDataSource": { var s = new DashboardSqlDataSource(); s.LoadFromXml(e); source = s; break; }
            case "ObjectDataSource": { var o = new DashboardObjectDataSource(); o.LoadFromXml(e); source = o; break; }
            case "ExcelDataSource": { var x = new DashboardExcelDataSource(); x.LoadFromXml(e); source = x; break; }
            case "ExtractFileDataSource": { var x = new DashboardExtractDataSource(); x.LoadFromXml(e); source = x; break; }
            // Only the name, component name and calculated fields are read back for federation and
            // MongoDB sources. Their queries and connection are not restored here, unlike
            // DevExpress, which rebuilds them from the saved XML.
            case "FederationDataSource": source = new DashboardFederationDataSource { Name = (string)e.Attribute("Name") }; break;
            case "MongoDBDataSource": source = new DashboardMongoDBDataSource { Name = (string)e.Attribute("Name") }; break;
            default: return null;
        }
        source.ComponentName = (string)e.Attribute("ComponentName");
        CalculatedFieldsFromXml(source, e);
        return source;
    }

    static DashboardItem CreateItem(string elementName, bool hasDataSource) => elementName switch
    {
        "Grid" => new GridDashboardItem(),
        "Chart" => new ChartDashboardItem(),
        "Pivot" => new PivotDashboardItem(),
        "Card" => new CardDashboardItem(),
        "CustomItem" => new CustomDashboardItem(),
        "ChoroplethMap" => new ChoroplethMapDashboardItem(),
        "TabContainer" => new TabContainerDashboardItem(),
        _ => hasDataSource ? new DataDashboardItem() : new DashboardItem()
    };

    DashboardItem ItemFromXml(XElement e)
    {
        var item = CreateItem(e.Name.LocalName, e.Attribute("DataSource") != null);
        item.SourceElement = new XElement(e);
        item.ComponentName = (string)e.Attribute("ComponentName");
        item.Name = (string)e.Attribute("Name");
        item.ShowCaption = !string.Equals((string)e.Attribute("ShowCaption"), "false", StringComparison.OrdinalIgnoreCase);
        if (item is CustomDashboardItem custom) custom.CustomItemType = (string)e.Attribute("CustomItemType");
        foreach (var p in e.Element("CustomProperties")?.Elements() ?? Enumerable.Empty<XElement>())
            item.CustomProperties.SetValue(p.Name.LocalName, p.Value);
        if (item is DataDashboardItem data)
        {
            data.DataSourceComponentName = (string)e.Attribute("DataSource");
            data.DataSource = DataSources[data.DataSourceComponentName];
            data.DataMember = (string)e.Attribute("DataMember");
            foreach (var d in e.Element("DataItems")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                DataItem di = d.Name.LocalName == "Measure" ? new Measure() : d.Name.LocalName == "Dimension" ? new Dimension() : null;
                if (di == null) continue;
                di.DataMember = (string)d.Attribute("DataMember");
                di.UniqueId = (string)d.Attribute("UniqueName") ?? (string)d.Attribute("DefaultId");
                di.Name = (string)d.Attribute("Name");
                if (di is Measure m && Enum.TryParse((string)d.Attribute("SummaryType"), out SummaryType st)) m.SummaryType = st;
                var nf = d.Element("NumericFormat");
                if (nf != null)
                {
                    if (Enum.TryParse((string)nf.Attribute("FormatType"), out DataItemNumericFormatType ft)) di.NumericFormat.FormatType = ft;
                    if (Enum.TryParse((string)nf.Attribute("Unit"), out DataItemNumericUnit u)) di.NumericFormat.Unit = u;
                    if (int.TryParse((string)nf.Attribute("Precision"), out int pr)) di.NumericFormat.Precision = pr;
                    di.NumericFormat.IncludeGroupSeparator = string.Equals((string)nf.Attribute("IncludeGroupSeparator"), "true", StringComparison.OrdinalIgnoreCase);
                }
                data.DataItems.Add(di);
            }
        }
        return item;
    }

    static XElement DataItemToXml(DataItem di)
    {
        var e = new XElement(di is Measure ? "Measure" : "Dimension",
            new XAttribute("DataMember", di.DataMember ?? ""),
            di.Name == null ? null : new XAttribute("Name", di.Name),
            new XAttribute("UniqueName", di.UniqueId ?? ""));
        if (di is Measure m) e.Add(new XAttribute("SummaryType", m.SummaryType.ToString()));
        if (di.NumericFormat.FormatType != DataItemNumericFormatType.Auto)
            e.Add(new XElement("NumericFormat", new XAttribute("FormatType", di.NumericFormat.FormatType.ToString()),
                new XAttribute("Precision", di.NumericFormat.Precision), new XAttribute("Unit", di.NumericFormat.Unit.ToString()),
                new XAttribute("IncludeGroupSeparator", di.NumericFormat.IncludeGroupSeparator ? "true" : "false")));
        return e;
    }

    XElement ItemToXml(DashboardItem item)
    {
        var e = item.SourceElement != null ? new XElement(item.SourceElement) : new XElement(item.XmlName);
        e.SetAttributeValue("ComponentName", item.ComponentName);
        e.SetAttributeValue("Name", item.Name);
        e.SetAttributeValue("ShowCaption", item.ShowCaption ? null : "false");
        if (item is CustomDashboardItem custom) e.SetAttributeValue("CustomItemType", custom.CustomItemType);
        var props = item.CustomProperties.Names.Where(IsXmlName).Select(n => new XElement(n, item.CustomProperties.GetValue(n) ?? "")).ToList();
        e.Element("CustomProperties")?.Remove();
        if (props.Count > 0) e.AddFirst(new XElement("CustomProperties", props));
        if (item is DataDashboardItem data)
        {
            e.SetAttributeValue("DataSource", data.DataSource?.ComponentName ?? data.DataSourceComponentName);
            e.SetAttributeValue("DataMember", data.DataMember);
            var all = data.GetDimensions().Cast<DataItem>().Concat(data.GetMeasures()).Distinct().ToList();
            int n = 0;
            foreach (var di in all) if (string.IsNullOrEmpty(di.UniqueId)) di.UniqueId = (di is Measure ? "DataItem_m" : "DataItem_d") + (n++);
            e.Element("DataItems")?.Remove();
            if (all.Count > 0) e.Add(new XElement("DataItems", all.Select(DataItemToXml)));
        }
        return e;
    }

    XElement LayoutToXml(DashboardLayoutNode node)
    {
        if (node is DashboardLayoutGroup g)
            return new XElement("LayoutGroup", new XAttribute("Orientation", g.Orientation.ToString()), new XAttribute("Weight", g.Weight.ToString(CultureInfo.InvariantCulture)),
                g.ChildNodes.Select(LayoutToXml));
        var i = (DashboardLayoutItem)node;
        return new XElement("LayoutItem", new XAttribute("DashboardItem", i.DashboardItem?.ComponentName ?? ""), new XAttribute("Weight", i.Weight.ToString(CultureInfo.InvariantCulture)));
    }

    DashboardLayoutGroup LayoutFromXml(XElement e)
    {
        Enum.TryParse((string)e.Attribute("Orientation") ?? "Horizontal", out DashboardLayoutGroupOrientation o);
        var g = new DashboardLayoutGroup { Orientation = o, Weight = ParseWeight(e) };
        foreach (var c in e.Elements())
        {
            if (c.Name.LocalName == "LayoutGroup") g.ChildNodes.Add(LayoutFromXml(c));
            else if (c.Name.LocalName == "LayoutItem") g.ChildNodes.Add(new DashboardLayoutItem(Items[(string)c.Attribute("DashboardItem")], ParseWeight(c)));
        }
        return g;
    }

    static double ParseWeight(XElement e) => double.TryParse((string)e.Attribute("Weight"), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 1;
}
