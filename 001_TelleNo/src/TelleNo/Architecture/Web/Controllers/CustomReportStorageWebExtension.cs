using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;
using Microsoft.AspNetCore.Http;

namespace AspNetCoreReportingDialogCustomization.Services
{
    /// <summary>
    /// Keeps the reports of a project as .repx files in its folder (ReportController passes
    /// {empresa}/intranet/{modulo}/); the reports of ReportsFactory are offered too.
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

        private string ReportPath(string url)
        {
            // The trailing separator keeps a sibling folder that shares the prefix (reports2 next
            // to reports) from passing the StartsWith check. GetFullPath resolves "..", so a url
            // that climbs out of the folder throws.
            string folder = Path.GetFullPath(_reportDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(folder, url + FileExtension));
            if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Relatório fora da pasta do projeto.");
            }
            return path;
        }

        public override bool CanSetData(string url) => true;

        /// <summary>
        /// Only a bare file name is accepted. A url with any directory part is rejected.
        /// </summary>
        public override bool IsValidUrl(string url) => !string.IsNullOrWhiteSpace(url) && Path.GetFileName(url) == url;

        public override byte[] GetData(string url)
        {
            string path = ReportPath(url);
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
            // A saved file takes precedence over the ReportsFactory report of the same name.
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
            // Names that differ only in case appear once. The file on disk is listed first, so its
            // spelling is the one kept.
            return Directory.GetFiles(_reportDirectory, "*" + FileExtension)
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
            // The report is stored under the name given, and that name is returned as its url.
            SetData(report, defaultUrl);
            return defaultUrl;
        }
    }
}
