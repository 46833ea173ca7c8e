// Stand-in for DevExpress.XtraReports.UI.XtraReport (DevExpress Reporting, not available here): only the members this program calls.
using System.Xml.Linq;
using DevExpress.XtraReports.Parameters;

namespace DevExpress.XtraReports.UI;

public class XtraReport : Band
{
    public string DisplayName { get; set; }
    public object DataSource { get; set; }
    public string DataMember { get; set; }
    public ParameterCollection Parameters { get; } = new ParameterCollection();
    public BandCollection Bands { get; } = new BandCollection();
    public DevExpress.Drawing.DXFont Font { get; set; }
    internal XElement LoadedLayout { get; set; }

    public void SaveLayoutToXml(string fileName) => ToXml().Save(fileName);
    public void SaveLayoutToXml(Stream stream) => ToXml().Save(stream);

    /// <summary>
    /// Only name, display name, data member and parameters are rewritten over the loaded XML, so
    /// bands, controls and data sources set in code are not saved, unlike XtraReport.
    /// </summary>
    XDocument ToXml()
    {
        var root = LoadedLayout != null ? new XElement(LoadedLayout) : new XElement("XtraReportsLayoutSerializer");
        root.SetAttributeValue("Name", Name);
        root.SetAttributeValue("DisplayName", DisplayName);
        root.SetAttributeValue("DataMember", DataMember);
        root.Element("Parameters")?.Remove();
        root.Add(new XElement("Parameters", Parameters.Select(p => new XElement("Item", new XAttribute("Name", p.Name ?? ""), new XAttribute("Type", p.Type?.FullName ?? "System.String"), new XAttribute("ValueInfo", p.Value?.ToString() ?? "")))));
        return new XDocument(root);
    }

    public static XtraReport FromFile(string path, bool loadState)
    {
        using var stream = File.OpenRead(path);
        return FromStream(stream, loadState);
    }

    public static XtraReport FromStream(Stream stream, bool loadState)
    {
        var report = new XtraReport();
        var root = XDocument.Load(stream).Root;
        report.LoadedLayout = new XElement(root);
        report.Name = (string)root.Attribute("Name");
        report.DisplayName = (string)root.Attribute("DisplayName");
        report.DataMember = (string)root.Attribute("DataMember");
        foreach (var p in root.Element("Parameters")?.Elements() ?? Enumerable.Empty<XElement>())
            report.Parameters.Add(new Parameter { Name = (string)p.Attribute("Name"), Type = Type.GetType((string)p.Attribute("Type") ?? "System.String") ?? typeof(string), Value = (string)p.Attribute("ValueInfo") });
        return report;
    }

    /// <summary>
    /// These exports hold only the title, not rendered report pages.
    /// </summary>
    public void ExportToPdf(Stream stream) => DevExpress.Utils.ExportPlaceholders.WritePdf(stream, DisplayName ?? Name);
    public void ExportToPdf(string path) { using var f = File.Create(path); ExportToPdf(f); }
    public void ExportToXlsx(Stream stream) => DevExpress.Utils.ExportPlaceholders.WriteXlsx(stream, DisplayName ?? Name);
    public void ExportToImage(Stream stream) => DevExpress.Utils.ExportPlaceholders.WritePng(stream);
}
