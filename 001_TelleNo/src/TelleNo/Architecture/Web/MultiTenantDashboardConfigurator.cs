/*
 * Configures DevExpress dashboards from request context values read once in the constructor.
 * Dashboards are stored under a folder built from the company and module. The storage also
 * receives the login, client-mode and admin values. Custom SQL is enabled, but a query is refused
 * when its text contains DROP or DELETE in any case. Every client is granted full trust level.
 */
using System;
using System.Data.SQLite;
using System.Data;
using System.IO;
using System.Net.Mail;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

using TelleNo.Architecture.Web.Controllers;
namespace TelleNo.Architecture.Web
{
    public class MultiTenantDashboardConfigurator : DashboardConfigurator
    {
        IFileProvider fileProvider { get; }

        public MultiTenantDashboardConfigurator(IWebHostEnvironment hostingEnvironment, IHttpContextAccessor contextAccessor)
        {
            this.fileProvider = hostingEnvironment.ContentRootFileProvider;

            String Modulo = ContextManager.GetValue("modulo");
            String dashboardID = ContextManager.GetValue("dashboardid");
            String login = ContextManager.GetValue("login");
            String empresa = ContextManager.GetValue("lempresa");
            string adm = ContextManager.GetValue("adm");

            string modocliente = ContextManager.GetValue("ativarocultarmodocliente");

            // For example, empresa "e1" and module "m1" give <cwd>/e1/intranet/m1/DashboardWeb,
            // with backslashes in the working directory turned into slashes.
            String storagePath = Directory.GetCurrentDirectory().Replace("\\", "/") + "/" + empresa + "/intranet/" + Modulo + "/DashboardWeb";

            SetDashboardStorage(new UserSpecificDataSourceStorage(storagePath, empresa, login, Modulo, "", modocliente, adm));

            AllowExecutingCustomSql = true;

            ValidateCustomSqlQuery += (s, e) =>
            {
                // A plain substring test, so a column named LAST_DELETED also causes the query to
                // be refused.
                if (e.CustomSqlQuery.Sql.Contains("DROP", StringComparison.OrdinalIgnoreCase) || e.CustomSqlQuery.Sql.Contains("DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    e.Valid = false;
                    e.ExceptionMessage = "Comandos perigosos não são permitidos.";
                }
            };

            VerifyClientTrustLevel += MultiTenantDashboardConfigurator_VerifyClientTrustLevel;
        }

        private void MultiTenantDashboardConfigurator_VerifyClientTrustLevel(object sender, VerifyClientTrustLevelEventArgs e)
        {
            e.ClientTrustLevel = ClientTrustLevel.Full;
        }
    }

}
