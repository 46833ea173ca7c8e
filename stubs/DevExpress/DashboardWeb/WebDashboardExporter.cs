// Stand-in for DevExpress.DashboardWeb.WebDashboardExporter (DevExpress Dashboard, not available here): only the members this program calls.
using System.Drawing;
using DevExpress.DashboardCommon;
using DevExpress.Utils;

namespace DevExpress.DashboardWeb;

/// <summary>
/// Unlike DevExpress, which renders the dashboard or item, these methods ignore the size, state and
/// most options. Each passes only the stream and an id, component name or the PDF options' Title to
/// ExportPlaceholders. Only the item PDF overload with options raises CustomExport.
/// </summary>
public class WebDashboardExporter
{
    public WebDashboardExporter(DashboardConfigurator configurator) { Configurator = configurator; }
    protected DashboardConfigurator Configurator { get; }

    public void ExportToPdf(string dashboardId, Stream stream) => ExportPlaceholders.WritePdf(stream, dashboardId);
    public void ExportToPdf(string dashboardId, Stream stream, Size dashboardSize, DashboardState state) => ExportPlaceholders.WritePdf(stream, dashboardId);
    public void ExportToPdf(string dashboardId, Stream stream, Size dashboardSize, DashboardState state, DashboardPdfExportOptions options) => ExportPlaceholders.WritePdf(stream, options?.Title ?? dashboardId);
    public void ExportToImage(string dashboardId, Stream stream) => ExportPlaceholders.WritePng(stream);
    public void ExportToImage(string dashboardId, Stream stream, Size dashboardSize, DashboardState state) => ExportPlaceholders.WritePng(stream);
    public void ExportToImage(string dashboardId, Stream stream, Size dashboardSize, DashboardState state, DashboardImageExportOptions options) => ExportPlaceholders.WritePng(stream);
    public void ExportToExcel(string dashboardId, Stream stream) => ExportPlaceholders.WriteXlsx(stream, dashboardId);
    public void ExportToExcel(string dashboardId, Stream stream, DashboardState state) => ExportPlaceholders.WriteXlsx(stream, dashboardId);
    public void ExportToExcel(string dashboardId, Stream stream, DashboardState state, DashboardExcelExportOptions options) => ExportPlaceholders.WriteXlsx(stream, dashboardId);
    public void ExportDashboardItemToExcel(string dashboardId, string itemComponentName, Stream stream) => ExportPlaceholders.WriteXlsx(stream, itemComponentName);
    public void ExportDashboardItemToExcel(string dashboardId, string itemComponentName, Stream stream, DashboardState state) => ExportPlaceholders.WriteXlsx(stream, itemComponentName);
    public void ExportDashboardItemToImage(string dashboardId, string itemComponentName, Stream stream) => ExportPlaceholders.WritePng(stream);
    public void ExportDashboardItemToPdf(string dashboardId, string itemComponentName, Stream stream) => ExportPlaceholders.WritePdf(stream, itemComponentName);
    public void ExportDashboardItemToPdf(string dashboardId, string itemComponentName, Stream stream, Size itemSize, DashboardState state, DashboardPdfExportOptions options)
    {
        // As DevExpress does, the export raises CustomExport, where the item's data can be read.
        if (Configurator != null && Configurator.HasCustomExport)
            Configurator.OnCustomExport(new CustomExportWebEventArgs { DashboardId = dashboardId, ItemDataReader = name => DashboardItemDataReader.Read(Configurator, dashboardId, name) });
        ExportPlaceholders.WritePdf(stream, itemComponentName);
    }
}
