/*
 * Stores dashboards as XML files in one working directory, mapping each dashboard ID to
 * "<id>.xml". Each dashboard file path is built by ResolveFileName, which throws for IDs that
 * resolve outside that directory. Loading rewrites SQL data sources to server-side processing and
 * returns the re-serialized XML. Saving, and checking new IDs, both depend on whether the target
 * file already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using DevExpress.DashboardWeb;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.Utils;
using TelleNo.Architecture.Web.Controllers;
using DevExpress.DataAccess.Sql;

public class UserSpecificDataSourceStorageExported : DevExpress.DashboardWeb.DashboardStorageBase
{
    public string WorkingDirectory { get; set; }
    public string Empresa { get; set; }
    public string Modulo { get; set; }

    protected virtual DirectoryInfo Directory
    {
        // Reading this property creates the folder when it is absent, so listing dashboards works
        // on a fresh directory.
        get
        {
            string directoryPath = Path.IsPathRooted(WorkingDirectory) ? WorkingDirectory : WorkingDirectory;
            var directoryInfo = new DirectoryInfo(directoryPath);
            if (!directoryInfo.Exists)
                directoryInfo.Create();
            return directoryInfo;
        }
    }
    private BaseController bc = new BaseController();
    public UserSpecificDataSourceStorageExported(string _workingDirectory, string _empresa, string _modulo)
    {
        WorkingDirectory = _workingDirectory;
        Empresa = _empresa;
        Modulo = _modulo;
    }

    protected override XDocument LoadDashboard(string dashboardID)
    {

        string sourceFileName = ResolveFileName(dashboardID);
        if (File.Exists(sourceFileName))
        {
            XDocument xml = XDocument.Load(sourceFileName);
            Dashboard DashTest = new Dashboard();
            // The XML is loaded into a Dashboard object so that its data sources can be changed
            // before it is saved back to XML.
            DashTest.LoadFromXDocument(xml);
            try
            {
                foreach (var ditem in DashTest.DataSources)
                {
                    if (ditem is DevExpress.DashboardCommon.DashboardSqlDataSource)
                    {
                        var ditem2 = (DevExpress.DashboardCommon.DashboardSqlDataSource)ditem;
                        ditem2.DataProcessingMode = DataProcessingMode.Server;

                    }
                }
            }
            catch 
            {
            }
            
            var xml2 = DashTest.SaveToXDocument();
            return xml2;
        }
        // A missing file yields null instead of an exception.
        return null;
    }

    /// <summary>
    /// Returns the last day of the date's month as a string by trying 31, then 30, 29 and 28. It
    /// keeps the first "day/month/year" string that IsDate accepts. Each later check runs only when
    /// the previous string was rejected. For February 2024, "31/2/2024" and "30/2/2024" fail and
    /// "29/2/2024" passes, so the result is "29". If all four are rejected, the result is "28".
    /// </summary>
    public string ultimo_dia(DateTime data)
    {
        string ret = null;
        ret = "31";
        string data_str = "31/" + data.Month.ToString() + "/" + data.Year.ToString();
        if (!Microsoft.VisualBasic.Information.IsDate(data_str))
        {
            data_str = "30/" + data.Month.ToString() + "/" + data.Year.ToString();
            ret = "30";
        }
        if (!Microsoft.VisualBasic.Information.IsDate(data_str))
        {
            data_str = "29/" + data.Month.ToString() + "/" + data.Year.ToString();
            ret = "29";
        }
        if (!Microsoft.VisualBasic.Information.IsDate(data_str))
        {
            data_str = "28/" + data.Month.ToString() + "/" + data.Year.ToString();
            ret = "28";
        }

        return ret;
    }

    protected override bool IsDashboardIdValid(string newDashboardId, IEnumerable<string> avaliableDashboardId)
    {
        // An ID is accepted only if no file exists for it yet. An ID that escapes the working
        // directory throws from ResolveFileName instead.
        return !File.Exists(ResolveFileName(newDashboardId));
    }

    protected override void SaveDashboard(string dashboardID, XDocument dashboard, bool createNew)
    {

        string destFileName = ResolveFileName(dashboardID);
        // Writes only when creating a file that does not exist yet, or when updating one that
        // already exists. Any other combination is silently skipped.
        if (createNew ^ File.Exists(destFileName))
            dashboard.Save(destFileName);
    }
    protected virtual string ResolveFileName(string dashboardID)
    {
        string fileName = WorkingDirectory + "/" + dashboardID + ".xml";
        // The trailing "/" makes a sibling folder whose name starts with the working directory's
        // name fail the prefix test. For example, an ID of "../x" resolves outside the folder and
        // throws.
        string baseDirectory = Path.GetFullPath(WorkingDirectory + "/");
        string fullFileName = Path.GetFullPath(fileName);
        if (!fullFileName.StartsWith(baseDirectory, StringComparison.Ordinal))
            throw new ArgumentException("Invalid dashboard ID '" + dashboardID + "'.", nameof(dashboardID));
        // The unnormalized path is returned; the normalized one is used only for the check.
        return fileName;
    }
    protected override IEnumerable<string> GetAvailableDashboardsID()
    {
        // Dashboard IDs are the XML file names without their extension.
        return Directory.GetFiles("*.xml").Select(file => Path.GetFileNameWithoutExtension(file.Name));
    }

}
