/*
 * Serves a dashboard page and the JSON endpoints its client calls. The GET action requires a
 * session login, redirects unless modo=cliente, picks a dashboard file in the module's
 * DashboardWeb folder, loads its model and fills ViewBag with theme, AI, flag, application and
 * e-mail lists. The POST endpoints reuse the private LoadModelV8, which imports the XML, adds the
 * pivot option from config.ini and overlays the .v8.json layout sidecar. SliceV8 resolves an
 * item's source and fields, loads a table, narrows it by cross-item filters and the item's filter
 * string, then aggregates. Session values the GET action writes (modulo, modo, dashboardid) steer
 * later role checks and defaults.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Primitives;
using static TelleNo.Architecture.Web.Controllers.BaseController;
using System.Data;

namespace TelleNo.Architecture.Web.Controllers;

/// <summary>
/// Versão V8 do dashboard. Converte o XML do DevExpress em um modelo JSON renderizável
/// sem alterar o XML original; o layout salvo no designer é gravado em sidecar.
/// Itens cujos campos ainda não são resolvidos recebem o aviso 'pendente'.
/// </summary>
public sealed class DefaultWebV8Controller : BaseController
{
    /// <summary>
    /// Shared camelCase options: the sidecar is both written and read with them, so its property
    /// names round-trip. Dictionary keys are not renamed by PropertyNamingPolicy, so keys such as
    /// "isAdmin" or the provider names reach the view exactly as written here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptionsV8 = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    [HttpGet("DefaultWebV8")]
    public IActionResult DefaultWebV8()
    {
        // Without a session login the page is never built; the user is sent to the exit action.
        string login = ContextManager.GetValue("login") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(login))
        {
            return RedirectToAction("modulos_sair", "modulos_sair");
        }

        // Clears the DataTable cache on every page load (the same call ClearCacheV8 makes), so
        // slices requested afterwards start from fresh data.
        DashboardDataV8.InvalidateV8();

        // The query string wins over the session, and the result is stored back in the session.
        // Later POSTs that omit Modulo, and those that read only the session (timers, theme),
        // therefore act on the module shown by the most recent page load.
        string modulo = Request.Query["modulo"].ToString();
        if (string.IsNullOrWhiteSpace(modulo))
        {
            modulo = ContextManager.GetValue("modulo") ?? string.Empty;
        }
        ContextManager.SetValue("modulo", modulo);

        // Unlike modulo, ctx is taken from the query or session but is not written back to the
        // session here.
        string context = Request.Query["ctx"].ToString();
        if (string.IsNullOrWhiteSpace(context))
        {
            context = ContextManager.GetValue("ctx") ?? string.Empty;
        }

        string clientMode = Request.Query["modo"].ToString();
        // Only modo=cliente renders this view; any other value, including none, is sent to
        // /DefaultWeb with modulo and, when present, ctx, both URL-escaped.
        if (!string.Equals(clientMode, "cliente", StringComparison.OrdinalIgnoreCase))
        {
            string target = "/DefaultWeb?modulo=" + Uri.EscapeDataString(modulo);
            if (!string.IsNullOrWhiteSpace(context))
            {
                target += "&ctx=" + Uri.EscapeDataString(context);
            }
            return Redirect(target);
        }

        string lang = ContextManager.GetValue("_lnav") ?? string.Empty;

        // The dashboard comes from the query, then from the session value saved by a previous
        // visit.
        string dashboard = Request.Query["dashboard"].ToString();
        if (string.IsNullOrWhiteSpace(dashboard))
        {
            dashboard = ContextManager.GetValue("dashboardid") ?? string.Empty;
        }
        List<string> dashboards = ListDashboardsV8(modulo);
        // An empty choice, or one not in the listed files, is replaced. Snapshot files are left
        // out of the list, so a "__snapshot__" name is kept only when it was asked for in the
        // query and its XML exists; otherwise the first name in the sorted list is used, or empty
        // when the folder has none.
        if (string.IsNullOrWhiteSpace(dashboard) ||
            !dashboards.Contains(dashboard, StringComparer.OrdinalIgnoreCase))
        {
            string requestedDashboard = Request.Query["dashboard"].ToString();
            string requestedSnapshotPath = string.IsNullOrWhiteSpace(requestedDashboard) ? string.Empty : DashboardPathV8(modulo, requestedDashboard);
            dashboard = requestedDashboard.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase) &&
                System.IO.File.Exists(requestedSnapshotPath)
                ? requestedDashboard
                : dashboards.FirstOrDefault() ?? string.Empty;
        }
        // Saving the resolved name makes a later visit without ?dashboard= reopen the same
        // dashboard.
        ContextManager.SetValue("dashboardid", dashboard);
        bool snapshotMode = dashboard.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase);
        // Only read from the session here and passed to the view unchanged.
        string snapshotOriginal = ContextManager.GetValue("snapshot_dashboard_original") ?? string.Empty;

        // Cultura do dashboard.
        try
        {
            // An unusable culture name makes CreateSpecificCulture or the CultureInfo constructor
            // throw; both cultures then fall back to pt-BR together.
            string idioma = this.idioma();
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(idioma);
            System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo(idioma);
        }
        catch
        {
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
            System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("pt-BR");
        }

        // Carrega o modelo inicial (a mesma carga que o cliente usará em LoadModelV8).
        DashboardModelV8? model = null;
        string loadError = string.Empty;
        // A load failure does not stop the page: its message goes to ErrorV8 and the model is
        // serialized as null further down.
        if (!string.IsNullOrWhiteSpace(dashboard))
        {
            try
            {
                model = LoadModelV8(modulo, dashboard);
            }
            catch (Exception ex)
            {
                loadError = ex.Message;
            }
        }
        else
        {
            // Reached when the module folder has no XML files, or when no module is known at all.
            loadError = "Nenhum dashboard encontrado para este projeto.";
        }

        // Roles (adm/criador; designer nunca em modo cliente).
        string requestMode = Request.Query["modo"].ToString();
        // IsDesignerRequestV8 reads this session value, so the modo of the latest page load
        // decides designer rights for later POSTs.
        ContextManager.SetValue("modo", requestMode);
        bool isAdm = string.Equals(ContextManager.GetValue("adm"), "sim", StringComparison.OrdinalIgnoreCase);
        bool isCreator = string.Equals(ContextManager.GetValue("criador"), "sim", StringComparison.OrdinalIgnoreCase);
        bool clientModeRequest = string.Equals(requestMode, "cliente", StringComparison.OrdinalIgnoreCase);
        bool baseDesignerManager = isCreator || isAdm;
        // Because only modo=cliente reaches this point, clientModeRequest is true here and
        // isDesigner comes out false; isAdmUi still follows the adm and criador session flags.
        bool isDesigner = baseDesignerManager && !clientModeRequest;
        bool isAdmUi = baseDesignerManager;

        ViewBag.ModuloV8 = modulo;
        ViewBag.CtxV8 = context;
        ViewBag.DashboardV8 = dashboard;
        ViewBag.DashboardsV8 = dashboards;
        ViewBag.DashboardNamesV8 = DashboardNamesV8(modulo, dashboards);
        ViewBag.ErrorV8 = loadError;
        ViewBag.IsAdmV8 = isAdmUi;
        ViewBag.IsDesignerV8 = isDesigner;
        string skinMode = Path.Combine(mpath(""), "intranet", modulo);
        // Theme lookup order: the per-user key "{modulo}_{login}_skin", then, for admins and
        // creators only, the module-wide "{modulo}_adm_skin" that SaveThemeV8 writes, then "light"
        // after normalization.
        string skin = read(Path.Combine(skinMode, "configWeb.ini"), modulo + "_" + login + "_skin", "");
        if (string.IsNullOrWhiteSpace(skin) && isAdmUi)
        {
            skin = read(Path.Combine(skinMode, "configWeb.ini"), modulo + "_adm_skin", "");
        }
        skin = NormalizeThemeV8(skin);
        ViewBag.ThemeV8 = string.IsNullOrWhiteSpace(skin) ? "light" : skin;
        ViewBag.SnapshotModeV8 = snapshotMode;
        ViewBag.SnapshotOriginalV8 = snapshotOriginal;
        // Links to the settings page with the module and login escaped as query values.
        ViewBag.SettingsUrlV8 = Url.Content("~/ConfiguracoesDashboardWeb?modulo=" + Uri.EscapeDataString(modulo) + "&login=" + Uri.EscapeDataString(login));
        ViewBag.LnavV8 = lang;
        // Help and ticket links are the url1 and url2 keys of the root config.ini, trimmed.
        ViewBag.UrlAjudaV8 = cread(mpathr() + "/config.ini", "url1", "").Trim();
        ViewBag.UrlChamadoV8 = cread(mpathr() + "/config.ini", "url2", "").Trim();

        // Each AI provider is offered only when its key helper returns a non-empty string for this
        // company and login; the list order is fixed by the four checks below.
        var aiModels = new List<SelectListItem>();
        string aiIdempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
        if (!string.IsNullOrEmpty(fgptkey(aiIdempresa, login)))
        {
            aiModels.Add(new SelectListItem { Value = "ChatGPT", Text = "ChatGPT" });
        }
        if (!string.IsNullOrEmpty(fgeminikey(aiIdempresa, login)))
        {
            aiModels.Add(new SelectListItem { Value = "Gemini", Text = "Gemini" });
        }
        if (!string.IsNullOrEmpty(fantkey(aiIdempresa, login)))
        {
            aiModels.Add(new SelectListItem { Value = "Anthropic", Text = "Anthropic" });
        }
        if (!string.IsNullOrEmpty(fdeepkey(aiIdempresa, login)))
        {
            aiModels.Add(new SelectListItem { Value = "Deepseek", Text = "Deepseek" });
        }

        // The saved choice for this login marks at most one entry as selected, compared without
        // regard to case; an unknown value selects none.
        string aiSelectedModel = cread(mpathr() + "/config.ini", "iamodeloselecionado_" + login, "").Trim();
        foreach (var aiModel in aiModels)
        {
            aiModel.Selected = string.Equals(aiModel.Value, aiSelectedModel, StringComparison.OrdinalIgnoreCase);
        }

        // With no provider configured, a single selected placeholder with an empty value stands
        // in, so the view never gets an empty list.
        if (aiModels.Count == 0)
        {
            aiModels.Add(new SelectListItem { Value = string.Empty, Text = "Nenhum modelo IA configurado", Selected = true });
        }

        ViewBag.AiModelsV8 = aiModels;
        string sessionAiModelV8 = ContextManager.GetValue("modelochaveia") ?? string.Empty;
        // A session model value overrides every provider at once, so all four entries get the same
        // name; otherwise each provider's own config key is used, and the literal fallback only
        // when that key is blank.
        string EffectiveModelV8(string key, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(sessionAiModelV8))
            {
                return sessionAiModelV8.Trim();
            }

            string configured = cread(mpathr() + "/config.ini", key, "").Trim();
            return string.IsNullOrWhiteSpace(configured) ? fallback : configured;
        }

        ViewBag.AiEffectiveModelsJsonV8 = JsonSerializer.Serialize(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ChatGPT"] = EffectiveModelV8("modelogpt", "gpt-5.6-luna"),
            ["Gemini"] = EffectiveModelV8("modelogemini", "gemini-3.6-flash"),
            ["Anthropic"] = EffectiveModelV8("modeloant", "claude-sonnet-5"),
            ["Deepseek"] = EffectiveModelV8("modelodeepseek", "deepseek-v4-flash")
        }, JsonOptionsV8);

        // Sinalizadores de ação carregados da configuração do projeto (aplicativos).
        var actionFlagsV8 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Reads the app row for this module and company; only the first row is used, and only
            // when at least one row exists.
            DataTable appFlagsTable = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + modulo.Replace("'", "''") + "' and empresa='" + aiIdempresa.Replace("'", "''") + "'", fconexaoap(), "sqlite", "", "");
            // ReadFlag gives an empty string for a column the table lacks, so each of the eight
            // names below gets an entry whenever a row was found.
            string ReadFlag(string name) =>
                appFlagsTable is not null && appFlagsTable.Columns.Contains(name) ? (snull(appFlagsTable.Rows[0][name], "")) : string.Empty;
            if (appFlagsTable is not null && appFlagsTable.Rows.Count > 0)
            {
                foreach (var flag in new[] { "ogerenciarpainel", "oenviarporemail", "ovisualizar", "oabrirprojeto", "omaximizar", "removerfiltro", "ltema", "exportar" })
                {
                    actionFlagsV8[flag] = ReadFlag(flag);
                }
            }
        }
        catch
        {
            // Sem configuração: os sinalizadores do projeto ficam ausentes.
        }
        // These three entries are always present, whatever happened above. ohabilitar comes from
        // the config.ini under mpath(""), not the root one, and defaults to "true"; the two role
        // flags are the strings "true" or "false".
        actionFlagsV8["ohabilitar"] = cread(mpath("") + "/config.ini", "habilitar", "true").Trim();
        actionFlagsV8["isAdmin"] = isAdmUi ? "true" : "false";
        actionFlagsV8["isDesigner"] = isDesigner ? "true" : "false";
        ViewBag.ActionFlagsJsonV8 = JsonSerializer.Serialize(actionFlagsV8, JsonOptionsV8);

        // Applications: lista de aplicativos (dashboards) disponíveis para o usuário.
        var applications = new List<SelectListItem>();
        try
        {
            var modulesAllowed = new List<string>();
            // Collects the projects this login may open for the company, each quoted with single
            // quotes doubled so it can sit inside the IN list.
            var autoTable = ExecutaSQLDataTable("Select * from autorizados where usuario='" + login.Replace("'", "''") + "' and empresa='" + aiIdempresa.Replace("'", "''") + "'", fconexaoup(), "sqlite", "", "");
            if (autoTable is not null)
            {
                foreach (DataRow row in autoTable.Rows)
                {
                    string projeto = snull(row["projeto"], "").Trim();
                    if (!string.IsNullOrWhiteSpace(projeto))
                    {
                        modulesAllowed.Add("'" + projeto.Replace("'", "''") + "'");
                    }
                }
            }

            // With no authorized projects, no module filter is added, so every app of the company
            // is listed.
            string modulesFilter = modulesAllowed.Count > 0 ? " and modulo in (" + string.Join(",", modulesAllowed) + ")" : string.Empty;
            var appTable = ExecutaSQLDataTable("Select * from aplicativos where empresa='" + aiIdempresa.Replace("'", "''") + "'" + modulesFilter + " order by modulo", fconexaoap(), "sqlite", "", "");
            if (appTable is not null)
            {
                foreach (DataRow row in appTable.Rows)
                {
                    string value = snull(row["modulo"], "").Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        string friendlyName = snull(row["amigavel"], "").Trim();
                        // The friendly name is shown when present, otherwise the module name; the
                        // module name is always the value sent back.
                        applications.Add(new SelectListItem { Value = value, Text = string.IsNullOrWhiteSpace(friendlyName) ? value : friendlyName });
                    }
                }
            }
        }
        catch
        {
            // Falha ao ler a lista de aplicativos não derruba a renderização do dashboard.
        }
        ViewBag.AccessibleApplicationsV8 = applications;

        // E-mail users: receptores possíveis quando enviar dashboard por e-mail.
        var emailUsers = new List<SelectListItem>();
        try
        {
            // Only rows with a non-empty Email become recipients; Nome is the shown text and may
            // be empty.
            var users = ObtenhaClientesDatatableUsuariosAdministradores(aiIdempresa);
            if (users is not null)
            {
                foreach (DataRow row in users.Rows)
                {
                    string email = snull(row["Email"], "").Trim();
                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        emailUsers.Add(new SelectListItem { Value = email, Text = snull(row["Nome"], "").Trim() });
                    }
                }
            }
        }
        catch
        {
            // Sem usuários cadastrados: lista de e-mail fica vazia.
        }
        ViewBag.EmailUsersV8 = emailUsers;

        ViewBag.BasePathV8 = mpath("");
        ViewBag.RootPathV8 = mpathr();
        ViewBag.LoginV8 = login;
        ViewBag.CompanyV8 = aiIdempresa;
        // The same camelCase JSON that the client would get from the LoadModelV8 endpoint,
        // embedded so the first render needs no extra request.
        ViewBag.ModelJsonV8 = model != null ? JsonSerializer.Serialize(model, JsonOptionsV8) : "null";
        // Title order: the model title, else the module, else "Dashboard". Spaces and hyphens are
        // trimmed from both ends, so " - Vendas - " becomes "Vendas".
        ViewBag.TitleV8 = string.IsNullOrWhiteSpace(model?.Title) ? (string.IsNullOrWhiteSpace(modulo) ? "Dashboard" : modulo) : model.Title.Trim(' ', '-');

        return View("~/Views/DefaultWebV8/DefaultWebV8.cshtml");
    }

    /// <summary>
    /// Devolve o modelo JSON do dashboard a partir do XML.
    /// Dashboard ausente ou ilegível devolve BadRequest com a mensagem de erro.
    /// </summary>
    [HttpPost("DefaultWebV8/LoadModelV8")]
    public IActionResult LoadModelV8([FromBody] DashboardRequestV8 request)
    {
        // The body's module wins; an empty one falls back to the session value written by the page
        // load.
        string modulo = !string.IsNullOrWhiteSpace(request.Modulo) ? request.Modulo : ContextManager.GetValue("modulo") ?? string.Empty;
        string dashboard = request.Dashboard ?? string.Empty;
        if (string.IsNullOrWhiteSpace(dashboard))
        {
            return BadRequest(new { erro = "Dashboard não informado." });
        }

        try
        {
            // Checked inside the try so a failing lookup or an invalid path lands in the 400
            // response rather than escaping.
            if (!IsModuloAllowedV8(modulo))
            {
                return Forbid();
            }

            // A missing file, a name that resolves outside the module folder or an import error
            // all throw and become a 400 with the exception message.
            DashboardModelV8 model = LoadModelV8(modulo, dashboard);
            return Ok(model);
        }
        catch (Exception ex)
        {
            return BadRequest(new { erro = ex.Message });
        }
    }

    /// <summary>
    /// Persiste o layout (sidecar) salvo pelo modo designer sem mexer no XML original.
    /// </summary>
    [HttpPost("DefaultWebV8/SaveLayoutV8")]
    public IActionResult SaveLayoutV8([FromBody] DashboardLayoutStateV8 request)
    {
        // Designer rights need adm or criador and a session modo other than cliente.
        if (!IsDesignerRequestV8())
        {
            return Forbid();
        }

        string modulo = !string.IsNullOrWhiteSpace(request.Modulo) ? request.Modulo : ContextManager.GetValue("modulo") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(request.Dashboard))
        {
            return BadRequest(new { erro = "Dashboard não informado." });
        }

        try
        {
            string xmlPath = DashboardPathV8(modulo, request.Dashboard);
            if (!System.IO.File.Exists(xmlPath))
            {
                return NotFound(new { erro = "Dashboard não encontrado." });
            }

            // Only cells with an id and a positive width and height are kept, and only X, Y, W and
            // H are copied. Hidden ids drop blanks and duplicates that differ only in case, so "A"
            // and "a" keep the first seen.
            var sidecar = new DashboardLayoutSidecarV8
            {
                UpdatedAt = DateTimeOffset.Now,
                UpdatedBy = ContextManager.GetValue("login") ?? string.Empty,
                Layout = request.Layout
                    .Where(cell => !string.IsNullOrWhiteSpace(cell.Id) && cell.W > 0 && cell.H > 0)
                    .Select(cell => new DashboardCellV8 { Id = cell.Id, X = cell.X, Y = cell.Y, W = cell.W, H = cell.H })
                    .ToList(),
                HiddenItems = request.HiddenItems
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            };

            // Replaces the whole sidecar next to the XML ("x.xml" gives "x.xml.v8.json"); the XML
            // itself is never written. LoadModelV8 reads this file on every later load.
            System.IO.File.WriteAllText(LayoutSidecarPathV8(xmlPath), JsonSerializer.Serialize(sidecar, JsonOptionsV8));

            return Ok(new { ok = true, updatedAt = sidecar.UpdatedAt });
        }
        catch (Exception ex)
        {
            return BadRequest(new { erro = ex.Message });
        }
    }

    /// <summary>
    /// Stores the alphabetical-order flag for one module and dashboard. The key and the
    /// "//config.ini" path match the ones LoadModelV8 reads, so the option applies from the next
    /// model load.
    /// </summary>
    [HttpPost("DefaultWebV8/SavePivotSettingsV8")]
    public IActionResult SavePivotSettingsV8([FromBody] DashboardPivotSettingsRequestV8 request)
    {
        if (!IsDesignerRequestV8())
        {
            return Forbid();
        }

        string modulo = !string.IsNullOrWhiteSpace(request.Modulo) ? request.Modulo : ContextManager.GetValue("modulo") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(request.Dashboard))
        {
            return BadRequest(new { erro = "Dashboard não informado." });
        }

        try
        {
            // Building the path first also rejects dashboard names that resolve outside the module
            // folder, which throws into the 400 branch.
            string xmlPath = DashboardPathV8(modulo, request.Dashboard);
            if (!System.IO.File.Exists(xmlPath))
            {
                return NotFound(new { erro = "Dashboard não encontrado." });
            }

            string keepAlphabeticalOption = "v8_pivot_keepalphabetical_" + modulo + "_" + request.Dashboard;
            cwrite(mpathr() + "//config.ini", keepAlphabeticalOption, request.KeepAlphabetical ? "true" : "false");

            return Ok(new { ok = true });
        }
        catch (Exception ex)
        {
            return BadRequest(new { erro = ex.Message });
        }
    }

    /// <summary>
    /// Returns this login's refresh and rotation seconds for the session module; admins and
    /// creators only, whatever the modo.
    /// </summary>
    [HttpPost("DefaultWebV8/PanelTimersV8")]
    public IActionResult PanelTimersV8()
    {
        if (!IsAdminRequestV8())
        {
            return Forbid();
        }

        string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
        string login = ContextManager.GetValue("login") ?? string.Empty;
        string configFolder = Path.Combine(mpath(""), "intranet", modulo);
        string timerFile = Path.Combine(configFolder, "configtimer.ini");
        // A missing, blank or non-numeric value reads as 0.
        int Parse(string key)
        {
            return int.TryParse((rread(timerFile, key, "") ?? string.Empty).Trim(), out int value) ? value : 0;
        }

        return Ok(new
        {
            refreshSeconds = Parse("atualizacaoTimer_" + login),
            rotationSeconds = Parse("rodizioTimer_" + login)
        });
    }

    [HttpPost("DefaultWebV8/SavePanelTimersV8")]
    public IActionResult SavePanelTimersV8([FromBody] DashboardPanelTimersV8 request)
    {
        if (!IsAdminRequestV8())
        {
            return Forbid();
        }

        string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
        string login = ContextManager.GetValue("login") ?? string.Empty;
        string configFolder = Path.Combine(mpath(""), "intranet", modulo);
        string timerFile = Path.Combine(configFolder, "configtimer.ini");
        // Negative inputs are clamped, so -5 is stored as 0.
        int refreshSeconds = Math.Max(0, request.RefreshSeconds);
        int rotationSeconds = Math.Max(0, request.RotationSeconds);

        // Each timer is written only when its session lock ("_ltempoatualizacao" or
        // "_ltemporodizio") is not "sim"; the response still echoes the clamped values even when
        // nothing was written.
        if (!string.Equals(ContextManager.GetValue("_ltempoatualizacao"), "sim", StringComparison.OrdinalIgnoreCase))
        {
            wwrite(timerFile, modulo, "atualizacaoTimer_" + login, refreshSeconds.ToString(CultureInfo.InvariantCulture), configFolder);
        }

        if (!string.Equals(ContextManager.GetValue("_ltemporodizio"), "sim", StringComparison.OrdinalIgnoreCase))
        {
            wwrite(timerFile, modulo, "rodizioTimer_" + login, rotationSeconds.ToString(CultureInfo.InvariantCulture), configFolder);
        }

        return Ok(new { ok = true, refreshSeconds, rotationSeconds });
    }

    [HttpPost("DefaultWebV8/SaveThemeV8")]
    public IActionResult SaveThemeV8([FromBody] DashboardThemeV8 request)
    {
        // Normalization maps any unknown theme to "light", so only the seven known names are ever
        // stored.
        string theme = NormalizeThemeV8(request.Theme);
        string modulo = ContextManager.GetValue("modulo") ?? string.Empty;
        string login = ContextManager.GetValue("login") ?? string.Empty;
        string idempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
        string config_folder = Path.Combine(mpath(""), "intranet", modulo);
        string config_file = Path.Combine(config_folder, "configWeb.ini");

        // The per-user key is written for any session; only admins and creators also overwrite the
        // module-wide key that the page falls back to.
        write(config_file, modulo + "_" + login + "_skin", theme, config_folder, idempresa);
        if (IsAdminRequestV8())
        {
            write(config_file, modulo + "_adm_skin", theme, config_folder, idempresa);
        }

        return Ok(new { ok = true, theme });
    }

    /// <summary>
    /// Calcula o slice de um item: carrega a tabela da fonte do componente, aplica os
    /// filtros recebidos e o filtro do item e agrega pelos campos do bind.
    /// Itens sem campos resolvidos devolvem o aviso 'pendente'.
    /// </summary>
    [HttpPost("DefaultWebV8/SliceV8")]
    public IActionResult SliceV8([FromBody] DashboardSliceRequestV8 request)
    {
        // Module falls back to the session value, as in the other endpoints.
        string modulo = !string.IsNullOrWhiteSpace(request.Modulo) ? request.Modulo : ContextManager.GetValue("modulo") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(request.Dashboard) || string.IsNullOrWhiteSpace(request.Item))
        {
            return BadRequest(new { erro = "Dashboard ou item não informado." });
        }

        try
        {
            if (!IsModuloAllowedV8(modulo))
            {
                return Forbid();
            }

            // The model is loaded fresh, sidecar included, so an item hidden in the designer is no
            // longer found and yields 404.
            DashboardModelV8 model = LoadModelV8(modulo, request.Dashboard);
            DashboardItemV8? item = model.Items.FirstOrDefault(candidate => string.Equals(candidate.Id, request.Item, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                return NotFound(new { erro = "Item não encontrado no dashboard." });
            }

            // A null source means no unique data source could be chosen; see ResolveDataSourceV8.
            DashboardDataSourceV8? source = ResolveDataSourceV8(model, item);
            if (source is null)
            {
                return BadRequest(new { erro = $"A fonte '{item.DataSource}' / consulta '{item.DataMember}' do item não foi encontrada." });
            }

            // The pivot layout sent by the client, when present, overrides the XML bindings for
            // Pivot items only.
            var (dimensionFields, measureFields) = ResolveSliceFieldsV8(item, request.PivotLayout);
            // Types with no field mapping, or items whose bound ids don't resolve, end here with a
            // 200 carrying the "pendente" notice instead of data.
            if (dimensionFields.Count == 0 && measureFields.Count == 0)
            {
                return Ok(new { ok = true, pendente = "Este tipo de item ainda depende da fase 3 (shim de compatibilidade)." });
            }

            var data = new DashboardDataV8(this);
            // Joins everything that can change the loaded rows: module, dashboard, component,
            // query, login, company, pick1, pick2 and the parameters. Parameters are sorted by
            // key, so {b=2, a=1} and {a=1, b=2} both give "a=1;b=2".
            string contextFingerprint = string.Join('|',
            [modulo, request.Dashboard, source.ComponentName, source.QueryName,
             ContextManager.GetValue("login"), ContextManager.GetValue("lempresa"),
             ContextManager.GetValue("pick1"), ContextManager.GetValue("pick2"),
             string.Join(';', (request.Parameters ?? new Dictionary<string, string>()).OrderBy(entry => entry.Key).Select(entry => entry.Key + "=" + entry.Value))]);
            // SQL errors are collected rather than thrown, and are returned beside the slice under
            // "erros".
            List<string> sqlErrors = new List<string>();
            DataTable raw = data.Load(model, source, contextFingerprint, sqlErrors, request.Parameters);
            // Cross-item filters run first, then the item's own FilterString, so both narrow the
            // same rows before aggregation.
            raw = ApplyFiltersV8(raw, model, item, request.Filters);
            raw = ApplyItemFilterV8(raw, item);

            DashboardSliceResultV8 result = data.Slice(raw, item, dimensionFields, measureFields, source, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), sqlErrors);
            return new JsonResult(new { slice = result, erros = sqlErrors }, JsonOptionsV8);
        }
        catch (Exception ex)
        {
            return BadRequest(new { erro = ex.Message });
        }
    }

    /// <summary>
    /// Candidates are the sources whose component matches the item's DataSource, or all sources
    /// when the item names none. An exact DataMember match wins; otherwise a single candidate is
    /// used; otherwise the model's only source; otherwise null. For example, an item on component
    /// "ds1" with no DataMember, where ds1 has two queries, gets null unless the model has exactly
    /// one source.
    /// </summary>
    private static DashboardDataSourceV8? ResolveDataSourceV8(DashboardModelV8 model, DashboardItemV8 item)
    {
        List<DashboardDataSourceV8> sourcesByComponent = model.DataSources
            .Where(source => string.IsNullOrWhiteSpace(item.DataSource)
                || string.Equals(source.ComponentName, item.DataSource, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (!string.IsNullOrWhiteSpace(item.DataMember))
        {
            DashboardDataSourceV8? queryMatch = sourcesByComponent.FirstOrDefault(source => string.Equals(source.QueryName, item.DataMember, StringComparison.OrdinalIgnoreCase));
            if (queryMatch is not null)
            {
                return queryMatch;
            }
        }

        if (sourcesByComponent.Count == 1)
        {
            return sourcesByComponent[0];
        }

        return model.DataSources.Count == 1 ? model.DataSources[0] : null;
    }

    private static (List<DashboardDataItemV8> dimensions, List<DashboardDataItemV8> measures) ResolveSliceFieldsV8(DashboardItemV8 item, DashboardPivotLayoutRequestV8? pivotLayout = null)
    {
        // Duplicate data item ids, compared without case, make ToDictionary throw, which SliceV8
        // turns into a 400.
        var byId = item.DataItems.ToDictionary(dataItem => dataItem.Id, StringComparer.OrdinalIgnoreCase);
        // Unknown ids are dropped silently and the binding order is kept.
        List<DashboardDataItemV8> Resolve(IEnumerable<string> ids) => ids
            .Select(id => byId.TryGetValue(id, out DashboardDataItemV8? value) ? value : null)
            .Where(value => value is not null)
            .Select(value => value!)
            .ToList();
        List<string> Bindings(string name) => item.Bindings.TryGetValue(name, out List<string>? value) ? value : new List<string>();

        switch (item.Type)
        {
            case "Card":
                // Cards and gauges aggregate with no dimensions, and only ids whose Kind is
                // "measure" are kept.
                return (new List<DashboardDataItemV8>(), Resolve(Bindings("card")).Where(field => field.Kind == "measure").ToList());
            case "Gauge":
                return (new List<DashboardDataItemV8>(), Resolve(Bindings("gaugeElement")).Where(field => field.Kind == "measure").ToList());
            case "Pie":
                // Pie, Chart and ChoroplethMap take bindings as they are, without checking Kind.
                return (Resolve(Bindings("arguments")), Resolve(Bindings("values")));
            case "Chart":
                return (Resolve(Bindings("arguments")), Resolve(Bindings("panes")));
            case "ChoroplethMap":
                return (Resolve(Bindings("attributeDimension")), Resolve(Bindings("maps")));
            case "Grid":
            {
                List<DashboardDataItemV8> columns = Resolve(Bindings("gridColumns"));
                // Grid columns mix both kinds, so they are split by Kind; a column of any other
                // Kind is dropped.
                return (columns.Where(field => field.Kind == "dimension").ToList(), columns.Where(field => field.Kind == "measure").ToList());
            }
            case "Pivot":
            {
                if (pivotLayout is not null)
                {
                    // Client rows come before columns, and only dimensions are kept there and only
                    // measures among the values; the XML bindings below are not filtered by Kind.
                    List<DashboardDataItemV8> layoutDimensions = Resolve((pivotLayout.Rows ?? new List<string>()).Concat(pivotLayout.Columns ?? new List<string>())).Where(field => field.Kind == "dimension").ToList();
                    List<DashboardDataItemV8> layoutMeasures = Resolve(pivotLayout.Values ?? new List<string>()).Where(field => field.Kind == "measure").ToList();
                    return (layoutDimensions, layoutMeasures);
                }

                List<DashboardDataItemV8> allPivot = Resolve(Bindings("rows").Concat(Bindings("columns")).ToList());
                return (allPivot, Resolve(Bindings("values")));
            }
            case "CustomItem":
            {
                // SliceTable do XML, quando presente, é a definição correta de dimensões/medidas para
                // widgets customizados que compartilham o tipo CustomItem.
                var sliceTable = item.SliceTables.FirstOrDefault();
                if (sliceTable is not null && (sliceTable.Dimensions.Count > 0 || sliceTable.Measures.Count > 0))
                {
                    // The first slice table is used only if it lists at least one dimension or
                    // measure; otherwise the custom type decides.
                    return (Resolve(sliceTable.Dimensions), Resolve(sliceTable.Measures));
                }

                return item.CustomType switch
                {
                    // EChartsGradientBar: 'arguments' = eixo categórico, 'values' = barras.
                    "EChartsGradientBar" => (Resolve(Bindings("arguments")), Resolve(Bindings("values"))),
                    _ => (new List<DashboardDataItemV8>(), new List<DashboardDataItemV8>())
                };
            }
            case "ComboBox":
            case "TreeView":
            case "ListBox":
                // Filter widgets slice on dimensions only, giving the distinct values the widget
                // shows.
                return (Resolve(Bindings("filterDimensions")), new List<DashboardDataItemV8>());
            case "DateFilter":
                return (Resolve(Bindings("dimension")), new List<DashboardDataItemV8>());
            default:
                // Unknown types get no fields, which SliceV8 reports as "pendente".
                return (new List<DashboardDataItemV8>(), new List<DashboardDataItemV8>());
        }
    }

    [HttpPost("DefaultWebV8/ListDashboardsV8")]
    public IActionResult ListDashboardsV8([FromBody] DashboardRequestV8 request)
    {
        string modulo = !string.IsNullOrWhiteSpace(request.Modulo) ? request.Modulo : ContextManager.GetValue("modulo") ?? string.Empty;
        // Returns the same sorted, snapshot-free list the page uses.
        return Ok(new { dashboards = ListDashboardsV8(modulo) });
    }

    /// <summary>
    /// Limpa o cache de DataTables V8, forçando recarga no próximo SliceV8.
    /// Útil após alteração de dados no banco ou na configuração.
    /// </summary>
    [HttpPost("DefaultWebV8/ClearCacheV8")]
    public IActionResult ClearCacheV8()
    {
        DashboardDataV8.InvalidateV8();
        return Ok(new { ok = true });
    }

    /// <summary>
    /// Devolve a lista de itens que possuem arquivo de formatação ({pasta de formatação}/{item}.ini)
    /// com mais de três linhas e pelo menos um valor preenchido. Os arquivos são apenas lidos.
    /// </summary>
    [HttpPost("DefaultWebV8/FormattingItemsV8")]
    public IActionResult FormattingItemsV8([FromBody] DashboardFormattingItemsRequestV8 request)
    {
        string dashboard = request.Dashboard ?? string.Empty;
        // pathformat picks the formatting folder for the dashboard; an empty result resolves
        // against the process's current directory.
        string folder = pathformat(dashboard);
        string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        // The trailing separator stops a sibling folder such as "fmt2" from passing as inside
        // "fmt".
        string baseFolderPrefix = Path.EndsInDirectorySeparator(baseFolder) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;
        var withFormatting = new List<string>();
        foreach (string itemId in request.Items ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(itemId))
            {
                continue;
            }

            // An id such as "../x" resolves outside the folder and is skipped, never read.
            string filePath = Path.GetFullPath(Path.Combine(baseFolder, itemId + ".ini"));
            if (!filePath.StartsWith(baseFolderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (System.IO.File.Exists(filePath))
            {
                // Both conditions are needed: more than three lines, and at least one line with
                // non-blank text after its first '='. A four-line file where every value is empty
                // is not reported.
                string[] lines = System.IO.File.ReadAllLines(filePath);
                if (lines.Length > 3)
                {
                    // Existe pelo menos uma linha com valor não vazio após o '='.
                    bool hasValue = lines.Any(line => line.Contains('=') && !string.IsNullOrWhiteSpace(line.Substring(line.IndexOf('=') + 1)));
                    if (hasValue)
                    {
                        withFormatting.Add(itemId);
                    }
                }
            }
        }

        return Ok(new { items = withFormatting });
    }

    /// <summary>
    /// Turns the client's filter list into criteria and keeps the rows matching all of them. Empty
    /// input, an empty table or no usable criterion returns the table itself untouched.
    /// </summary>
    private static DataTable ApplyFiltersV8(DataTable table, DashboardModelV8 model, DashboardItemV8 targetItem, List<DashboardFilterRequestV8>? filters)
    {
        if (filters is null || filters.Count == 0)
        {
            return table;
        }
        if (table.Rows.Count == 0)
        {
            return table;
        }

        var filterableCriteria = new List<(string Field, List<string>? Values, string Start, string End)>();
        foreach (var filter in filters)
        {
            var filterItem = model.Items.FirstOrDefault(candidate => string.Equals(candidate.Id, filter.ItemId, StringComparison.OrdinalIgnoreCase));
            // A filter counts only when its item reads the same DataSource and DataMember as the
            // target, since its field names are only meaningful in that table.
            if (filterItem is null || !string.Equals(filterItem.DataSource, targetItem.DataSource, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(filterItem.DataMember, targetItem.DataMember, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The filter column is the filter item's first dimension; a field missing from this
            // table skips the filter.
            string field = filterItem.DataItems.FirstOrDefault(dataItem => dataItem.Kind == "dimension")?.Field ?? string.Empty;
            if (string.IsNullOrWhiteSpace(field) || !table.Columns.Contains(field))
            {
                continue;
            }

            // A filter with only blank values and no range adds nothing. When at least one value
            // is non-blank the whole list is kept, blanks included.
            bool hasValues = filter.Values is not null && filter.Values.Any(value => !string.IsNullOrWhiteSpace(value));
            bool hasRange = !string.IsNullOrWhiteSpace(filter.Start) || !string.IsNullOrWhiteSpace(filter.End);
            if (hasValues || hasRange)
            {
                filterableCriteria.Add((field, hasValues ? filter.Values : null, filter.Start, filter.End));
            }
        }

        if (filterableCriteria.Count == 0)
        {
            return table;
        }

        DataTable? filtered = null;
        foreach (DataRow row in table.Rows)
        {
            bool matches = true;
            foreach (var criterion in filterableCriteria)
            {
                // The cell is turned to text in the current culture, so value matches are against
                // the formatted text, not the raw type.
                string cell = Convert.ToString(row[criterion.Field], CultureInfo.CurrentCulture) ?? string.Empty;
                if (criterion.Values is not null && criterion.Values.Count > 0 && !criterion.Values.Contains(cell, StringComparer.OrdinalIgnoreCase))
                {
                    matches = false;
                    break;
                }
                if (!string.IsNullOrWhiteSpace(criterion.Start) || !string.IsNullOrWhiteSpace(criterion.End))
                {
                    // Any range bound excludes rows whose cell does not parse as a date. A bound
                    // that itself fails to parse is ignored, so a bad End still leaves the Start
                    // check active.
                    if (!DateTime.TryParse(cell, CultureInfo.CurrentCulture, DateTimeStyles.None, out var cellDate))
                    {
                        matches = false;
                        break;
                    }
                    if (!string.IsNullOrWhiteSpace(criterion.Start) && DateTime.TryParse(criterion.Start, CultureInfo.CurrentCulture, DateTimeStyles.None, out var start) && cellDate < start)
                    {
                        matches = false;
                        break;
                    }
                    if (!string.IsNullOrWhiteSpace(criterion.End) && DateTime.TryParse(criterion.End, CultureInfo.CurrentCulture, DateTimeStyles.None, out var end) && cellDate > end)
                    {
                        matches = false;
                        break;
                    }
                }
            }

            if (matches)
            {
                (filtered ??= table.Clone()).ImportRow(row);
            }
        }

        // No matching row gives an empty table with the same columns, never the original rows.
        return filtered ?? table.Clone();
    }

    private static DataTable ApplyItemFilterV8(DataTable table, DashboardItemV8 item)
    {
        // Only the FilterString option is honored; a missing or blank value, or an empty table,
        // returns the table unchanged.
        if (!item.Options.TryGetValue("FilterString", out string? filterString) || string.IsNullOrWhiteSpace(filterString) || table.Rows.Count == 0)
        {
            return table;
        }

        // Suporte a fórmula binária simples de item: [DataItemN] =/!=/>/</<=/>= ("valor" | número).
        Match match = Regex.Match(filterString.Trim(), @"^\[(?<id>DataItem\d+)\]\s*(?<op>>=|<=|<>|!=|=|>|<)\s*(?<value>.+?)\s*$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return table;
        }

        // The id must name one of this item's data items whose Field is a column of the table;
        // otherwise nothing is filtered.
        var dataItem = item.DataItems.FirstOrDefault(candidate => string.Equals(candidate.Id, match.Groups["id"].Value, StringComparison.OrdinalIgnoreCase));
        if (dataItem is null || string.IsNullOrWhiteSpace(dataItem.Field) || !table.Columns.Contains(dataItem.Field))
        {
            return table;
        }

        // Surrounding quotes are removed, so "[DataItem2] <> 'Sul'" compares each cell against Sul
        // with op "<>".
        string expectedText = match.Groups["value"].Value.Trim().Trim('\'', '\"');
        string op = match.Groups["op"].Value;
        // Unlike ApplyFiltersV8, this always returns a new table, empty when no row matches.
        DataTable filtered = table.Clone();
        foreach (DataRow row in table.Rows)
        {
            object? raw = row[dataItem.Field];
            bool matches = CompareForFormatV8(Convert.ToString(raw, CultureInfo.CurrentCulture) ?? string.Empty, expectedText, op);
            if (matches)
            {
                filtered.ImportRow(row);
            }
        }

        return filtered;
    }

    /// <summary>
    /// Compares as numbers when both sides parse as decimals, else as dates when both parse as
    /// dates, else as text ignoring case. So "10" &gt; "9" is true as numbers, where text order
    /// would put "10" first.
    /// </summary>
    private static bool CompareForFormatV8(string text, string expectedText, string op)
    {
        int comparison;
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal number)
            && decimal.TryParse(expectedText, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal expectedNumber))
        {
            comparison = number.CompareTo(expectedNumber);
        }
        else if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date)
            && DateTime.TryParse(expectedText, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime expectedDate))
        {
            comparison = date.CompareTo(expectedDate);
        }
        else
        {
            comparison = string.Compare(text, expectedText, StringComparison.CurrentCultureIgnoreCase);
        }

        // Any operator not listed, which here means "=", tests equality.
        return op switch
        {
            ">" => comparison > 0,
            "<" => comparison < 0,
            ">=" => comparison >= 0,
            "<=" => comparison <= 0,
            "<>" or "!=" => comparison != 0,
            _ => comparison == 0
        };
    }

    /// <summary>
    /// Order matters: import the XML, set the pivot option, then overlay the sidecar. A missing XML
    /// throws FileNotFoundException, which the endpoints turn into 400 and the page into ErrorV8.
    /// </summary>
    private DashboardModelV8 LoadModelV8(string modulo, string dashboard)
    {
        string path = DashboardPathV8(modulo, dashboard);
        if (!System.IO.File.Exists(path))
        {
            throw new System.IO.FileNotFoundException("Dashboard '" + dashboard + "' não encontrado.");
        }

        string xml = System.IO.File.ReadAllText(path);
        DashboardModelV8 model = DashboardImporterV8.Import(xml);

        // Opção de ordenação alfabética do pivot, por projeto/dashboard.
        string keepAlphabeticalOption = "v8_pivot_keepalphabetical_" + modulo + "_" + dashboard;
        // Only the text "true", ignoring case and spaces, turns the option on; a missing key reads
        // as false.
        model.KeepAlphabetical = string.Equals(cread(mpathr() + "//config.ini", keepAlphabeticalOption, "false").Trim(), "true", StringComparison.OrdinalIgnoreCase);

        // Sidecar (layout/escondidos salvos no designer) tem prioridade sobre o layout do XML.
        string sidecarPath = LayoutSidecarPathV8(path);
        if (!System.IO.File.Exists(sidecarPath)) { return model; }

        try
        {
            var sidecar = JsonSerializer.Deserialize<DashboardLayoutSidecarV8>(System.IO.File.ReadAllText(sidecarPath), JsonOptionsV8);
            if (sidecar is null) { return model; }

            // Known ids are taken before hidden items are removed; hidden ids are still excluded
            // separately below.
            var known = model.Items.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var hidden = sidecar.HiddenItems.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Hidden items leave both the item list and the XML layout.
            model.Items.RemoveAll(item => hidden.Contains(item.Id));
            model.Layout.RemoveAll(cell => hidden.Contains(cell.Id));
            if (sidecar.Layout.Count > 0)
            {
                // A non-empty sidecar layout replaces the whole layout; cells for ids no longer in
                // the XML are dropped, and items without a cell in the sidecar end up with no cell
                // at all.
                model.Layout.Clear();
                model.Layout.AddRange(sidecar.Layout.Where(cell => known.Contains(cell.Id) && !hidden.Contains(cell.Id)));
            }
        }
        catch (JsonException)
        {
            // Malformed JSON throws before any change is made, so the XML layout and items stay
            // intact and only this warning is added; other read errors still propagate.
            model.Report.Warnings.Add("O layout lateral V8 está inválido; foi usado o layout original do XML.");
        }

        return model;
    }

    private bool IsDesignerRequestV8()
    {
        bool isAdminOrCreator = string.Equals(ContextManager.GetValue("adm"), "sim", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ContextManager.GetValue("criador"), "sim", StringComparison.OrdinalIgnoreCase);
        // modo is the session value written by the page load, so a designer page opened with
        // modo=cliente loses save rights until the next load with another modo.
        return isAdminOrCreator && !string.Equals(ContextManager.GetValue("modo"), "cliente", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsAdminRequestV8()
    {
        // Unlike the designer check, the session modo does not matter here.
        return string.Equals(ContextManager.GetValue("adm"), "sim", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ContextManager.GetValue("criador"), "sim", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "painel.xml" gives "painel.xml.v8.json", beside the XML.
    /// </summary>
    private static string LayoutSidecarPathV8(string xmlPath) => xmlPath + ".v8.json";

    private bool IsModuloAllowedV8(string modulo)
    {
        // An empty module is allowed here; building its paths is left to the caller.
        if (string.IsNullOrEmpty(modulo)) { return true; }
        // Rejects names that could leave the intranet folder: ".", "..", either slash, or any
        // character invalid in file names.
        if (modulo == "." || modulo == ".." || modulo.IndexOfAny(new[] { '/', '\\' }) >= 0 || modulo.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return false;
        }

        string login = ContextManager.GetValue("login") ?? string.Empty;
        string empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
        var allowed = new List<string>();
        try
        {
            using var connection = new System.Data.SQLite.SQLiteConnection(fconexaoup());
            // The same rights table as the application list, read with bound parameters.
            using var command = new System.Data.SQLite.SQLiteCommand("Select projeto from autorizados where usuario=@usuario and empresa=@empresa", connection);
            command.Parameters.AddWithValue("@usuario", login);
            command.Parameters.AddWithValue("@empresa", empresa);
            connection.Open();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                string projeto = snull(reader["projeto"], "").Trim();
                if (!string.IsNullOrWhiteSpace(projeto)) { allowed.Add(projeto); }
            }
        }
        catch (Exception err)
        {
            // As in the application list: an unreadable rights table leaves no module list.
            grava_log("erro autorizados V8", modulo, err.Message, 1);
        }

        // An empty list, from no rows or a failed query, allows every module; otherwise the module
        // must be listed, ignoring case.
        return allowed.Count == 0 || allowed.Contains(modulo, StringComparer.OrdinalIgnoreCase);
    }

    private static string NormalizeThemeV8(string theme)
    {
        // Null is treated as an empty string, which ends as "light".
        string normalized = (theme ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.StartsWith("generic."))
        {
            // Strips the 8-character "generic." prefix and any ".compact", so
            // "generic.dark.compact" becomes "dark".
            normalized = normalized[8..].Replace(".compact", string.Empty);
        }
        if (normalized.StartsWith("material.") || normalized.StartsWith("fluent."))
        {
            var parts = normalized.Split('.', StringSplitOptions.None);
            // For material or fluent names, "dark" anywhere wins; else the first known color part;
            // else "light". "material.blue.light" gives "blue", "fluent.saas.dark" gives "dark".
            normalized = parts.Contains("dark")
                ? "dark"
                : parts.FirstOrDefault(part => part is "blue" or "teal" or "orange" or "purple") ?? "light";
        }

        // Anything outside the seven names, such as "carmine" left over from "generic.carmine",
        // becomes "light".
        return normalized is "light" or "dark" or "blue" or "teal" or "contrast" or "orange" or "purple"
            ? normalized
            : "light";
    }

    private List<string> ListDashboardsV8(string modulo)
    {
        string folder = DashboardFolderV8(modulo);
        // No module, or no folder for it, means no dashboards; the page then shows its empty-list
        // error.
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder))
        {
            return new List<string>();
        }

        // Only XML files directly in the folder count, listed by file name without the extension;
        // snapshot files are excluded and the rest sorted ignoring case in the current culture.
        return System.IO.Directory.GetFiles(folder, "*.xml", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Where(name => !name.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase))
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private Dictionary<string, string> DashboardNamesV8(string modulo, IEnumerable<string> dashboards)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dashboard in dashboards)
        {
            string friendlyName = string.Empty;
            try
            {
                // Loads each file just for its Title/@Text; an unreadable or malformed file simply
                // keeps its file name as the label.
                var document = System.Xml.Linq.XDocument.Load(DashboardPathV8(modulo, dashboard));
                friendlyName = document.Root?.Element("Title")?.Attribute("Text")?.Value?.Trim() ?? string.Empty;
            }
            catch
            {
                // O modelo completo reportará erro caso realmente não seja possível abrir o XML.
            }

            // Friendly names are trimmed of spaces and hyphens, as the page title is.
            names[dashboard] = string.IsNullOrWhiteSpace(friendlyName) ? dashboard : friendlyName.Trim(' ', '-');
        }

        return names;
    }

    private string DashboardFolderV8(string modulo)
    {
        if (string.IsNullOrWhiteSpace(modulo)) { return string.Empty; }
        // An empty module gives an empty string instead of a path under intranet.
        return Path.Combine(this.mpath(""), "intranet", modulo, "DashboardWeb");
    }

    private string DashboardPathV8(string modulo, string dashboard)
    {
        string folder = Path.GetFullPath(DashboardFolderV8(modulo));
        // Names are resolved to full paths before checking, so "../outro/x" escapes the folder and
        // throws InvalidOperationException instead of returning a path.
        string path = Path.GetFullPath(Path.Combine(folder, dashboard + ".xml"));
        if (!path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Nome de dashboard inválido.");
        }

        return path;
    }
}
