/*
 * Serves as the exception handler for both the report designer and the document viewer. It masks
 * credential and server values in the full exception text, logs that masked text, and returns only
 * the plain exception message.
 */
using System;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.Web.ReportDesigner.Services;
using DevExpress.XtraReports.Web.WebDocumentViewer;

namespace TelleNo.Architecture.Web.Controllers
{
    public class SafeReportPreviewExceptionHandler :
        IReportDesignerExceptionHandler,
        IWebDocumentViewerExceptionHandler
    {
        public string GetExceptionMessage(Exception ex)
        {
            string detalhe = Regex.Replace(
                ex.ToString(),
                @"(?i)(password|pwd|user id|uid|server|data source)\s*=\s*[^;']*",
                "$1=***"
            );

            new TelleNo.Architecture.Web.Controllers.BaseController().grava_log("Erro Preview Relatorio seguro", detalhe, "", 1);

            // The caller receives ex.Message as is, not the masked detail that was logged.
            return ex.Message;
        }
    }
}
