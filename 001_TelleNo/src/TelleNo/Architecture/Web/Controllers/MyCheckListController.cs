/*
 * Serves the MyCheckList pages under the "MyCheckList" route, with every query scoped to the
 * current company and module. Index picks the module from the query string or stored context,
 * checks access, and prepares the database. It then runs optional setup, turns on the IoT feature
 * flag, seeds demo data, and fills ViewBag for the view. RecentActivity returns a paged JSON list
 * of checklist executions for administrators. The identity properties read the context first, then
 * the session, and fall back to an empty string.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
namespace TelleNo.Architecture.Web.Controllers
{
    [Route("MyCheckList")]
    public partial class MyCheckListController : MyCheckListModuleController
    {
        /// <summary>
        /// An empty company still runs every query, matching rows whose tenant is the empty string.
        /// </summary>
        string Empresa => ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? "";
        string Usuario => ContextManager.GetValue("login") ?? Session("login") ?? User?.Identity?.Name ?? "";
        /// <summary>
        /// A missing query key gives an empty string here, not null, so callers test with
        /// IsNullOrWhiteSpace.
        /// </summary>
        string Modulo { get { var m = ContextManager.GetValue("modulo"); if (m == null) m = Request.Query["modulo"].ToString(); return m; } }
        string DatabasePath => fmychecklistpath();
        bool IsAdmin => MyCheckCanManageApplication;
        bool IsGlobalAdmin => MyCheckIsAdmin;
        string UserGroups => ContextManager.GetValue("grupousuario") ?? Session("grupousuario") ?? "";

        [HttpGet("")]
        public IActionResult Index()
        {
            var requestedMenu = Request.Query["modulo"].ToString();
            // A module in the query replaces the stored one and is saved to the context, so later
            // requests without the parameter keep it.
            if (!string.IsNullOrWhiteSpace(requestedMenu)) ContextManager.SetValue("modulo", requestedMenu);
            if (string.IsNullOrWhiteSpace(Modulo))
                return RedirectToAction("ViewAplicativos", "ViewAplicativos", new { ctx = ContextManager.GetCurrentCtx() });

            if (!HasApplicationAccess()) return Forbid();

            // The database is ensured first because the optional steps and the queries below
            // depend on its tables.
            EnsureDatabase();
            // Optional demo/package/connection maintenance must never break navigation or downloads.
            TryOptionalInitialization("aplicativo de demonstração", EnsureOperationalDemoApplication);
            TryOptionalInitialization("pacote de inteligência", () => EnsureIntelligencePackage());
            TryOptionalInitialization("conexão BancoMyBI_Checklist", EnsureChecklistDashboardConnection);
            ViewBag.ctx = ContextManager.GetValue("ctx") ?? Request.Query["ctx"].ToString();
            ViewBag.Empresa = Empresa; ViewBag.Usuario = Usuario; ViewBag.Modulo = Modulo;
            ViewBag.NomeAmigavel = GetApplicationFriendlyName();
            ViewBag.Titulo = $"MyCheckList · {ViewBag.NomeAmigavel}";
            ViewBag.MyCheckCompactHeader = true; ViewBag.IsAdmin = IsAdmin; ViewBag.IsGlobalAdmin = IsGlobalAdmin; ViewBag.MyCheckClientShell = !IsGlobalAdmin;
        using (var cx = Open()) {
            // A funcionalidade é ligada apenas nos registros ainda não
            // configurados por um usuário administrador (updated_by nulo).
            var updatedFeature = Execute(cx, @"UPDATE mc_feature_flags SET enabled=CASE WHEN updated_by IS NULL THEN 1 ELSE enabled END,updated_at=CURRENT_TIMESTAMP
WHERE tenant=@tenant AND module=@module AND flag_name='ChecklistV21.IoT'", ("@tenant", Empresa), ("@module", Modulo));
            // When the update touched no row, the flag is inserted, so each tenant and module ends
            // up with one IoT flag row.
            if (updatedFeature==0) Execute(cx, @"INSERT INTO mc_feature_flags(tenant,module,flag_name,enabled,updated_at)
VALUES(@tenant,@module,'ChecklistV21.IoT',1,CURRENT_TIMESTAMP)", ("@tenant", Empresa), ("@module", Modulo));
            // The flag is read back after the write, so a value an administrator set to off is
            // reported as it is stored.
            ViewBag.IotEnabled = FeatureEnabledExplicit(cx, "ChecklistV21.IoT");
            MyCheckListDemoSeeder.Ensure(cx, HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(), Empresa, Modulo, Convert.ToString(ViewBag.NomeAmigavel) ?? Modulo, Usuario);
        }
            var asm = typeof(MyCheckListController).Assembly;
            var version = asm.GetName().Version?.ToString() ?? "0.0.0.0";
            ViewBag.MyCheckVersion = version.EndsWith(".0", StringComparison.Ordinal) ? version[..^2] : version;
            var info = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "";
            // Only the build metadata after '+' is kept, so "1.4.0+abc123" gives "abc123"; a value
            // without '+' is kept whole.
            ViewBag.MyCheckBuild = info.Contains('+') ? info[(info.IndexOf('+') + 1)..] : info;
            return View();
        }
        [HttpGet("api/recent-activity")]
        public IActionResult RecentActivity(int page = 1)
        {
            // Administrator rights are required in addition to application access.
            if (!HasApplicationAccess() || !IsAdmin) return Forbid();
            EnsureDatabase(); const int size = 10;
            using var cx = Open();
            var total = Convert.ToInt32(ExecuteScalar(cx, "SELECT COUNT(*) FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id WHERE e.tenant=@tenant AND c.module=@module", ("@tenant", Empresa), ("@module", Modulo)));
            // With 25 executions the result is 3 pages, and page 7 is clamped to 3 (offset 20).
            // With none there is still 1 page, with offset 0.
            var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)size)); page = Math.Clamp(page, 1, totalPages);
            // Each row counts its nonconforming answers in a subquery, and rows are ordered newest
            // id first.
            var rows = Query(cx, @"SELECT e.id,e.checklist_id,c.name checklist_name,e.status,e.score,e.started_at,e.completed_at,e.executor,c.report_enabled,
            (SELECT COUNT(*) FROM mc_answers a WHERE a.execution_id=e.id AND a.is_nonconformity=1) nonconformities
            FROM mc_executions e JOIN mc_checklists c ON c.id=e.checklist_id
            WHERE e.tenant=@tenant AND c.module=@module ORDER BY e.id DESC LIMIT @limit OFFSET @offset", ("@tenant", Empresa), ("@module", Modulo), ("@limit", size), ("@offset", (page - 1) * size));
            // The page returned is the clamped value, which may differ from the one requested.
            return Json(new { items = rows, total, page, pageSize = size, totalPages });
        }
    }
}
