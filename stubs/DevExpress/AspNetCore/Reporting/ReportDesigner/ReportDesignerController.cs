// Stand-in for DevExpress.AspNetCore.Reporting.ReportDesigner.ReportDesignerController (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.
using Microsoft.AspNetCore.Mvc;
using DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;

namespace DevExpress.AspNetCore.Reporting.ReportDesigner;

public abstract class ReportDesignerController : Controller
{
    public ReportDesignerController(IReportDesignerMvcControllerService controllerService) { ControllerService = controllerService; }
    protected IReportDesignerMvcControllerService ControllerService { get; }

    /// <summary>The client UI is not here: the route answers the layout of a report of the registered report storage.</summary>
    [HttpGet("DXXRD")]
    public virtual IActionResult Invoke(string reportUrl)
    {
        var storage = ReportStorageWebExtension.Global;
        if (storage == null || !storage.IsValidUrl(reportUrl)) return BadRequest();
        return File(storage.GetData(reportUrl), "application/xml");
    }

    /// <summary>Saves the layout posted as the body under reportUrl in the registered report storage.</summary>
    [HttpPost("DXXRD")]
    public virtual IActionResult Save(string reportUrl)
    {
        var storage = ReportStorageWebExtension.Global;
        if (storage == null || !storage.IsValidUrl(reportUrl) || !storage.CanSetData(reportUrl)) return BadRequest();
        using var body = new MemoryStream();
        Request.Body.CopyToAsync(body).GetAwaiter().GetResult();
        body.Position = 0;
        storage.SetData(XtraReport.FromStream(body, true), reportUrl);
        return Ok();
    }
}
