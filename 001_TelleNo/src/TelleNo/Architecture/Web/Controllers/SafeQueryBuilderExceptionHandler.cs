/*
 * Handles query builder exceptions by logging a masked copy of the full exception text and
 * returning only the exception message.
 */
using DevExpress.XtraReports.Web.QueryBuilder.Services;
using System;
using System.Text.RegularExpressions;

namespace TelleNo.Architecture.Web.Controllers
{
    public class SafeQueryBuilderExceptionHandler : IQueryBuilderExceptionHandler
    {
        public string GetExceptionMessage(Exception ex)
        {
            // Replaces each credential or server value, up to the next semicolon or quote, with
            // asterisks. For example, "Pwd = abc;" becomes "Pwd=***;".
            string detalhe = Regex.Replace(
                ex.ToString(),
                @"(?i)(password|pwd|user id|uid|server|data source)\s*=\s*[^;']*",
                "$1=***"
            );

            new TelleNo.Architecture.Web.Controllers.BaseController().grava_log("Erro Query Builder seguro", detalhe, "", 1);

            return ex.Message;
        }
    }
}
