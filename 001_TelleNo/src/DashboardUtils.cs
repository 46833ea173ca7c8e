/*
 * Builds a DashboardConfigurator whose storage is a UserSpecificDataSourceStorage, with its
 * arguments read from BaseController session values.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json.Linq;
using DevExpress.DashboardWeb;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.Excel;
using DevExpress.Utils;
using System.IO;
using DevExpress.DashboardAspNetCore;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess;
using TelleNo.Architecture.Web.Controllers;

public static class DashboardUtils {
    public static DashboardConfigurator CreateDashboardConfigurator(IConfiguration configuration, IFileProvider fileProvider) {
        var configurator = new DashboardConfigurator();
        BaseController bc = new BaseController();
        // The folder is the current directory, then the "lempresa" session value, "/intranet/",
        // the "modulo" session value, and "/DashboardWeb". The same session values are also passed
        // to the storage.
        configurator.SetDashboardStorage(new UserSpecificDataSourceStorage(System.IO.Directory.GetCurrentDirectory() + "/" + bc.Session("lempresa") + "/intranet/" + bc.Session("modulo") + "/DashboardWeb", bc.Session("lempresa"), bc.Session("login"), bc.Session("modulo"), bc.Session("dashboardCurrentId"), bc.Session("AtivarOcultarModoCliente"), bc.Session("adm")));

        return configurator;
    }
}
