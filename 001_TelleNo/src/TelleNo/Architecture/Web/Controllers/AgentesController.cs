/*
 * Runs one agent for a company and module as a background job. Each call opens its own
 * dependency-injection scope, resolves the runner from that scope and awaits it, so any scoped
 * services it uses live only for that single run.
 */
using DevExpress.DataAccess.Sql;
using DevExpress.Xpo.DB;
using DevExpress.XtraReports.UI;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace TelleNo.Architecture.Web.Controllers
{
    public class MyBIAgenteHangfireJob
    {
        private readonly IServiceScopeFactory _scopeFactory;

        public MyBIAgenteHangfireJob(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public async Task Executar(string empresa, string modulo, string agenteId)
        {
            // The using declaration disposes the scope when Executar returns, which is after the
            // awaited run has finished, so scoped services are never disposed mid-run.
            using var scope = _scopeFactory.CreateScope();
            var runner = scope.ServiceProvider.GetRequiredService<MyBIAgenteRunner>();

            await runner.Executar(empresa, modulo, agenteId);
        }
    }

    public class MyBIAgenteRunner
    {
        public Task Executar(string empresa, string modulo, string agenteId)
        {
            return Task.CompletedTask;
        }
    }
}
