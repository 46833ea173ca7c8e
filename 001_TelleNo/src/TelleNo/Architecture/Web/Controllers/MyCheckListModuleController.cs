/*
 * Gates the MyCheckList web modules. A base controller works out tenant, user and module from the
 * context values, with fallbacks to the session, the query string or the signed-in identity.
 * Before each action it returns a Forbid result unless the user is an admin or a row in the
 * autorizados table matches all three values. A controller convention, inherited by derived
 * controllers, removes every action declared outside the MyCheckListModuleController hierarchy, so
 * actions inherited from BaseController are not routed. The remaining classes are plain input
 * shapes for IoT rules, connections, statuses, rule actions and catalog entries.
 */
using System;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Filters;

namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// Base centralizada para os modulos web do MyCheckList.
    /// Derivar daqui mantem apenas as actions declaradas nos modulos e aplica autorizados.
    /// </summary>
    [MyCheckApiActionsOnly]
    public abstract class MyCheckListModuleController : BaseController
    {
        protected string MyCheckTenant
        {
            // Tries the context value first, then the session, and falls back to an empty string
            // so callers never get null.
            get { return ContextManager.GetValue("lempresa") ?? Session("lempresa") ?? ""; }
        }

        protected string MyCheckUser
        {
            // Uses the authenticated identity name only when neither the context nor the session
            // holds a login.
            get { return ContextManager.GetValue("login") ?? Session("login") ?? User?.Identity?.Name ?? ""; }
        }

        protected string MyCheckModule
        {
            // Reads the query string only when the context has no module; a missing query key
            // yields an empty string.
            get { return ContextManager.GetValue("modulo") ?? Request.Query["modulo"].ToString(); }
        }

        protected bool MyCheckIsAdmin
        {
            get
            {
                // Admin status comes from an adm flag equal to "sim" in any case, or from a login
                // of adm or master; a login of "Master" passes even with no flag set.
                return string.Equals(ContextManager.GetValue("adm") ?? Session("adm"), "sim", StringComparison.OrdinalIgnoreCase)
                    || MyCheckUser.Equals("adm", StringComparison.OrdinalIgnoreCase)
                    || MyCheckUser.Equals("master", StringComparison.OrdinalIgnoreCase);
            }
        }

        protected bool MyCheckIsCreator
        {
            // Only the value "sim", in any case, counts; an absent flag gives false.
            get { return string.Equals(ContextManager.GetValue("criador") ?? Session("criador"), "sim", StringComparison.OrdinalIgnoreCase); }
        }

        protected bool MyCheckCanManageApplication
        {
            get { return MyCheckIsAdmin || MyCheckIsCreator; }
        }

        protected bool HasCentralApplicationAccess()
        {
            // Admins skip the table lookup, even when tenant or module is blank.
            if (MyCheckIsAdmin) return true;
            // Any blank identifying value denies access without running a query.
            if (string.IsNullOrWhiteSpace(MyCheckTenant) || string.IsNullOrWhiteSpace(MyCheckModule) || string.IsNullOrWhiteSpace(MyCheckUser))
                return false;

            // Each single quote is doubled so the value stays inside its SQL literal, for example
            // O'Neil becomes O''Neil.
            string tenant = MyCheckTenant.Replace("'", "''");
            string user = MyCheckUser.Replace("'", "''");
            string module = MyCheckModule.Replace("'", "''");
            // Both sides are trimmed and lower-cased, so a stored " Joao " matches the login
            // "joao"; LIMIT 1 is used because only the existence of a row matters.
            DataTable authorized = ExecutaSQLDataTable(
                "SELECT 1 FROM autorizados WHERE lower(trim(usuario))=lower(trim('" + user +
                "')) AND lower(trim(empresa))=lower(trim('" + tenant + "')) AND lower(trim(projeto))=lower(trim('" + module + "')) LIMIT 1",
                fconexaoup(), "sqlite", "", "", 0, null, "", false);
            // A null result is treated as a denial, the same as an empty result.
            return authorized != null && authorized.Rows.Count > 0;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            // The base check runs first. If it has already set a result, that result is kept and
            // no authorization query is run.
            base.OnActionExecuting(context);
            if (context.Result == null && !HasCentralApplicationAccess())
                context.Result = new ForbidResult();
        }
    }

    /// <summary>
    /// Convencao MVC que remove, em tempo de inicializacao, as actions declaradas fora dos modulos MyCheckList.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class MyCheckApiActionsOnlyAttribute : Attribute, IControllerModelConvention
    {
        public void Apply(ControllerModel controller)
        {
            // Walking backward keeps RemoveAt from shifting the indices of actions not yet
            // visited.
            for (int i = controller.Actions.Count - 1; i >= 0; i--)
            {
                Type declaringType = controller.Actions[i].ActionMethod.DeclaringType;
                // An action whose declaring type is null is removed as well.
                if (declaringType == null || !typeof(MyCheckListModuleController).IsAssignableFrom(declaringType))
                    controller.Actions.RemoveAt(i);
            }
        }
    }

    public sealed class IoTRuleInput
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long DeviceId { get; set; }
        public long MetricId { get; set; }
        public string RuleType { get; set; }
        /// <summary>
        /// The rule configuration stays a raw JSON string and is not parsed here.
        /// </summary>
        public string ConfigurationJson { get; set; }
        public string Severity { get; set; }
        public string Timezone { get; set; }
        public int CooldownSeconds { get; set; }
    }

    public sealed class IoTConnectionInput
    {
        public string Name { get; set; }
        public string Protocol { get; set; }
        public string Mode { get; set; }
        public string ConfigurationJson { get; set; }
        public string SecretReference { get; set; }
    }

    public sealed class IoTRulePreviewInput
    {
        public string Description { get; set; }
    }

    public sealed class IoTStatusInput
    {
        public string Status { get; set; }
    }

    public sealed class IoTRuleActionInput
    {
        public string ActionType { get; set; }
        public string Channel { get; set; }
        public string ConfigurationJson { get; set; }
    }

    public sealed class IoTCatalogInput
    {
        public string Key { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Category { get; set; }
        public string Connectivity { get; set; }
        public string Protocols { get; set; }
        public string Variables { get; set; }
        public string PowerSupply { get; set; }
        public string EnvironmentRating { get; set; }
        public string CompatibilityStatus { get; set; }
        public string Notes { get; set; }
        public string ImageUrl { get; set; }
        public string VendorUrl { get; set; }
        public string DatasheetUrl { get; set; }
    }

    public sealed class IoTCatalogVerificationInput
    {
        /// <summary>
        /// Separate verification flags, each of which can be set on its own, with free-text notes.
        /// </summary>
        public bool ProtocolVerified { get; set; }
        public bool ConnectivityVerified { get; set; }
        public bool TestedByFenraVel { get; set; }
        public bool PlugAndPlayFenraVel { get; set; }
        public string Notes { get; set; }
    }

    public sealed class IoTCatalogImportInput
    {
        public string Source { get; set; }
        public string Provider { get; set; }
        public string Notes { get; set; }
    }
}
