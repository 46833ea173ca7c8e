// Stand-in for DevExpress.DashboardCommon.DashboardExtractDataSource (DevExpress Dashboard, not available here): only the members this program calls.
using System.Data;
using System.Xml.Linq;

namespace DevExpress.DashboardCommon;

public class DashboardExtractDataSource : DevExpress.DataAccess.DataComponentBase, IDashboardDataSource
{
    public DashboardExtractDataSource() { }
    public DashboardExtractDataSource(string name) { Name = name; }
    public string ComponentName { get; set; }
    public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
    public string FileName { get; set; }
    public string ConnectionName { get; set; }
    public ExtractSourceOptions ExtractSourceOptions { get; } = new ExtractSourceOptions();
    public void UpdateExtractFile()
    {
        if (string.IsNullOrEmpty(FileName)) return;
        var dir = Path.GetDirectoryName(FileName);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var table = ReadSource();
        var fields = ExtractSourceOptions.DataFields ?? table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
        // The extract is written as DataTable XML with its schema, which ReadExtractFile reads
        // back. DevExpress writes its own extract file format instead.
        table.DefaultView.ToTable(Name ?? "Extract", false, fields).WriteXml(FileName, XmlWriteMode.WriteSchema);
    }

    /// <summary>
    /// The rows of the extract's source, filled as the source fills itself (a SQL source raises its
    /// ConfigureDataConnection): the table of its DataMember.
    /// </summary>
    DataTable ReadSource()
    {
        switch (ExtractSourceOptions.DataSource)
        {
            case DevExpress.DataAccess.Sql.SqlDataSource sql:
                sql.Fill();
                return sql.Result.Table(ExtractSourceOptions.DataMember);
            case DashboardExcelDataSource excel:
                excel.Fill();
                return excel.Data;
            case DashboardObjectDataSource { DataSource: DataTable table }:
                return table;
            default:
                throw new NotSupportedException("The DevExpress stand-in extracts SQL, Excel and DataTable sources only.");
        }
    }

    /// <summary>The rows the extract file keeps (as UpdateExtractFile wrote them).</summary>
    internal DataTable ReadExtractFile()
    {
        var table = new DataTable();
        table.ReadXml(FileName);
        return table;
    }
    public static Task UpdateFile(DashboardExtractDataSource extractDataSource, Action<string, ExtractUpdateResult> onFileUpdated, Action<string, ExtractUpdateResult> onDataSourceUpdated)
    {
        // The update runs synchronously and the returned task is already complete, unlike
        // DevExpress, which updates the file asynchronously.
        extractDataSource.UpdateExtractFile();
        var result = new ExtractUpdateResult();
        onFileUpdated?.Invoke(extractDataSource.FileName, result);
        onDataSourceUpdated?.Invoke(extractDataSource.FileName, result);
        return Task.CompletedTask;
    }
    public XElement SaveToXml() => new XElement("ExtractFileDataSource", new XAttribute("Name", Name ?? ""), new XAttribute("ComponentName", ComponentName ?? ""),
        new XElement("FileName", FileName ?? ""), ConnectionName == null ? null : new XAttribute("ConnectionName", ConnectionName));
    public void LoadFromXml(XElement element)
    {
        Name = (string)element.Attribute("Name") ?? Name;
        ComponentName = (string)element.Attribute("ComponentName") ?? ComponentName;
        ConnectionName = (string)element.Attribute("ConnectionName") ?? ConnectionName;
        FileName = (string)element.Element("FileName") ?? (string)element.Attribute("FileName") ?? FileName;
    }
}
