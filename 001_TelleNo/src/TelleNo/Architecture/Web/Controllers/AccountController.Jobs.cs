/*
 * Registers and checks Hangfire recurring jobs. Lookup is by job ID in the current storage, and
 * both registrations use fixed IDs with AddOrUpdate, so repeating a call replaces that schedule.
 */
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using System;
using Hangfire;
using Hangfire.Storage;
using System.Linq;
using System.Security.Claims;
using System.IO;
using Microsoft.AspNetCore.Http;
using ExcelDataReader;

namespace TelleNo.Architecture.Web.Controllers
{
	public partial class AccountController : BaseController
	{
        /// <summary>
        /// NonAction stops these public helpers from being routed as MVC actions.
        /// </summary>
        [NonAction]
        public bool DoesRecurringJobExist(string jobName)
        {
            // The storage connection is disposed after the lookup, which is an exact,
            // case-sensitive ID match.
            using (var connection = JobStorage.Current.GetConnection())
            {
                var recurringJobs = connection.GetRecurringJobs();
                return recurringJobs.Any(job => job.Id == jobName);
            }
        }


        [NonAction]
        public void addjobBackup(string logincli, string senhacli)
        {
            // Hangfire stores the argument values, including the current directory read at
            // registration, so they stay fixed until the job is re-added.
            RecurringJob.AddOrUpdate(
                "BackupGeral",
                () => BackupGeral.executa(logincli, senhacli, Directory.GetCurrentDirectory(), ""),
                Cron.Weekly(), new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });

        }

        [NonAction]
        public void addjob(string logincli, string senhacli)
        {
            string jobname = "valida_contrato";
            // Cron.Daily(10) fires once a day at 10:00 in the server's local time zone.
            RecurringJob.AddOrUpdate(
                jobname,
                () => TelleNo.Architecture.Web.Jobs.valida_contrato.valida2(logincli, senhacli, Directory.GetCurrentDirectory()),
                Cron.Daily(10), new RecurringJobOptions
                {
                    TimeZone = TimeZoneInfo.Local
                });

        }
		
    }
}
