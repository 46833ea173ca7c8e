using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;
using Microsoft.AspNetCore.Http;
using TelleNo.Architecture.Web.Controllers;

namespace AspNetCoreReportingDialogCustomization.Services
{
    /// <summary>
    /// Keeps the reports of a project as .repx files in its folder (ReportController passes
    /// {empresa}/intranet/{modulo}/ and keeps it in the context as "pastarelatorios"); the reports
    /// of ReportsFactory are offered too.
    /// </summary>
    public class CustomReportStorageWebExtension : ReportStorageWebExtension
    {
        private const string FileExtension = ".repx";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly string _reportDirectory;

        public CustomReportStorageWebExtension(IHttpContextAccessor httpContextAccessor, string reportDirectory)
        {
            _httpContextAccessor = httpContextAccessor;
            _reportDirectory = reportDirectory;
            if (!Directory.Exists(_reportDirectory))
            {
                Directory.CreateDirectory(_reportDirectory);
            }
        }

        /// <summary>
        /// The one extension registered globally serves every user, so a request with a context
        /// uses the folder ReportController kept in that context; the folder given to the
        /// constructor serves a request without one.
        /// </summary>
        private string ReportDirectory => ContextManager.GetCurrentContextId() == null ? _reportDirectory : ContextManager.GetValue("pastarelatorios") ?? "";

        private string ReportPath(string url)
        {
            string folder = Path.GetFullPath(ReportDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(folder, url + FileExtension));
            if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Relatório fora da pasta do projeto.");
            }
            return path;
        }

        public override bool CanSetData(string url) => true;

        public override bool IsValidUrl(string url) => !string.IsNullOrWhiteSpace(url) && Path.GetFileName(url) == url;

        public override byte[] GetData(string url)
        {
            string path = ReportPath(url);
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
            if (ReportsFactory.Reports.ContainsKey(url))
            {
                using var stream = new MemoryStream();
                ReportsFactory.Reports[url]().SaveLayoutToXml(stream);
                return stream.ToArray();
            }
            throw new FileNotFoundException("Relatório '" + url + "' não encontrado.");
        }

        public override Dictionary<string, string> GetUrls()
        {
            return Directory.GetFiles(ReportDirectory, "*" + FileExtension)
                .Select(Path.GetFileNameWithoutExtension)
                .Union(ReportsFactory.Reports.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(name => name, name => name);
        }

        public override void SetData(XtraReport report, string url)
        {
            report.SaveLayoutToXml(ReportPath(url));
        }

        public override string SetNewData(XtraReport report, string defaultUrl)
        {
            SetData(report, defaultUrl);
            return defaultUrl;
        }
    }
}
