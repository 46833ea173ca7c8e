// Stand-in for DevExpress.AspNetCore.Reporting.WebDocumentViewer.WebDocumentViewerController (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc;
using DevExpress.AspNetCore.Reporting.WebDocumentViewer.Native.Services;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;

namespace DevExpress.AspNetCore.Reporting.WebDocumentViewer;

public abstract class WebDocumentViewerController : Controller
{
    public WebDocumentViewerController(IWebDocumentViewerMvcControllerService controllerService) { ControllerService = controllerService; }
    protected IWebDocumentViewerMvcControllerService ControllerService { get; }

    /// <summary>The client UI is not here: the route answers the document of a report of the registered storage, exported as a placeholder of the asked format (pdf, xlsx, png).</summary>
    [HttpGet("DXXRDV")]
    public virtual IActionResult Invoke(string reportUrl, string format = "pdf")
    {
        var storage = ReportStorageWebExtension.Global;
        if (storage == null || !storage.IsValidUrl(reportUrl)) return BadRequest();
        XtraReport report;
        using (var layout = new MemoryStream(storage.GetData(reportUrl))) report = XtraReport.FromStream(layout, true);
        using var document = new MemoryStream();
        switch ((format ?? "pdf").ToLowerInvariant())
        {
            case "xlsx": report.ExportToXlsx(document); return File(document.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", reportUrl + ".xlsx");
            case "png": report.ExportToImage(document); return File(document.ToArray(), "image/png", reportUrl + ".png");
            default: report.ExportToPdf(document); return File(document.ToArray(), "application/pdf", reportUrl + ".pdf");
        }
    }
}
