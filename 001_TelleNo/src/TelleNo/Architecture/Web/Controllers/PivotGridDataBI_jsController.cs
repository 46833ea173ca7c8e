/*
 * Serves the pivot grid's POST endpoints: it saves and reloads per-scenario layout state and
 * field-selector state as config.ini keys, keeps scenario records (criador, publico, ngrafico) in
 * the cenarios table, and manages administrator-defined calculated rows in LinhasCalculadasBI_js.
 * Company, module, active scenario and login come from ContextManager and the session rather than
 * from request bodies, so most endpoints act on the caller's current context. Query, field and
 * member requests load the source table through a cache keyed by the request's user data and
 * guarded by a per-signature gate. BuildPivotBI_js then filters and groups the rows into a tree,
 * accumulating each measure per row path, column-path prefix and total. Calculated rows are then
 * inserted among sibling rows, and variations (running totals, differences, percentages) rewrite
 * the accumulated values in place.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

namespace TelleNo.Architecture.Web.Controllers;

/// <summary>
/// Every action accepts POST only and is routed as api/PivotGridDataBI_js/{action}, because the
/// [controller] token drops the Controller suffix.
/// </summary>
[Route("api/[controller]/[action]")]
public sealed class PivotGridDataBI_jsController : BaseController
{
	/// <summary>
	/// Grants administrator rights when the session login is adm or master, or when the session's
	/// adm entry is sim, each compared case-insensitively. A missing session value compares unequal
	/// and so grants nothing.
	/// </summary>
	private bool IsAdministratorBI_js()
	{
		var currentLogin = Session("login");
		return
			string.Equals(currentLogin, "adm", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(currentLogin, "master", StringComparison.OrdinalIgnoreCase) ||
			string.Equals(Session("adm"), "sim", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Returns the saved layout state for a scenario by trying config.ini keys in a fixed order and
	/// stopping at the first non-blank value. It first tries per-owner keys with the _state ending,
	/// then scans the config table for any owner with that ending, then repeats both steps with the
	/// _BI_js_state ending. The reply also lists the candidate owners and every key tried, so a
	/// caller can see where the state came from or why none was found.
	/// </summary>
	[HttpPost]
	public IActionResult LoadStateBI_js([FromBody] PivotScenarioRequestBI_js request)
	{
		var login = Session("login");
		var company = ContextManager.GetValue("lempresa") ?? string.Empty;
		var module = ContextManager.GetValue("modulo") ?? string.Empty;
		// A null body or a blank name falls back to the scenario active in the context.
		var scenario = request?.Name?.Trim() ?? string.Empty;
		if (string.IsNullOrWhiteSpace(scenario))
			scenario = ContextManager.GetValue("cenario") ?? string.Empty;
		// Blank names and any casing of padrao both collapse to padrao, so the state keys built
		// below are identical for those spellings.
		scenario = NormalizeScenarioNameBI_js(scenario);
		// Runs before the permission lookup so that the padrao row exists and is public. The check
		// below also exempts padrao explicitly.
		EnsureDefaultScenarioPublicBI_js(company, module);

		const string endingBI_js = "_state";
		const string endingBI_jsV8 = "_BI_js_state";
		var operationalState = string.Empty;
		var loadedStateKey = string.Empty;
		var matchingStateKeys = new List<string>();
		// ScenarioPredicateBI_js matches names trimmed and case-insensitively, so several stored
		// rows can come back for one scenario, and all of them are used below.
		var scenarioDataBI_js = ExecutaSQLDataTable(
			"Select criador, publico from cenarios where empresa='" + SqlValueBI_js(company) + "' " +
			"and modulo='" + SqlValueBI_js(module) + "' and " + ScenarioPredicateBI_js(scenario),
			fconexaocen(), "sqlite");
		// A non-administrator may read a scenario other than padrao only if at least one matching
		// row names them as criador or has a publico that sbool reads as true. If no row matches
		// at all, access is refused.
		if (!IsAdministratorBI_js() && !scenario.Equals("padrao", StringComparison.OrdinalIgnoreCase))
		{
			var canReadScenarioBI_js = scenarioDataBI_js is not null && scenarioDataBI_js.AsEnumerable().Any(row =>
				string.Equals(snull(row["criador"], "").Trim(), login, StringComparison.OrdinalIgnoreCase) ||
				sbool(snull(row["publico"], "")));
			// A refused read still answers 200 with the same shape as a normal reply, but with an
			// empty state, zero length and empty key lists.
			if (!canReadScenarioBI_js)
				return Ok(new
				{
					state = string.Empty,
					name = scenario,
					key = string.Empty,
					length = 0,
					ownerCandidates = new List<string>(),
					matchingStateKeys
				});
		}
		// Owner candidates are tried in list order: distinct creators of the matching rows first,
		// then adm and master, then the caller. For creator u1 and caller u2 the order is u1, adm,
		// master, u2, so a creator's state wins over an administrator's, and the caller's own key
		// is the last exact guess.
		var ownerCandidatesBI_js = new List<string>();
		if (scenarioDataBI_js is not null)
			foreach (DataRow row in scenarioDataBI_js.Rows)
			{
				var owner = snull(row["criador"], "").Trim();
				if (owner.Length > 0 && !ownerCandidatesBI_js.Contains(owner, StringComparer.OrdinalIgnoreCase))
					ownerCandidatesBI_js.Add(owner);
			}

		foreach (var accessOwner in new[] { "adm", "master" })
			if (!ownerCandidatesBI_js.Contains(accessOwner, StringComparer.OrdinalIgnoreCase))
				ownerCandidatesBI_js.Add(accessOwner);

		if (!ownerCandidatesBI_js.Contains(login, StringComparer.OrdinalIgnoreCase))
			ownerCandidatesBI_js.Add(login);

		foreach (var user in ownerCandidatesBI_js)
		{
			// The key layout is company_user_module_scenario followed by the ending. Company E1,
			// user adm, module M and scenario padrao give E1_adm_M_padrao_state, which is the
			// layout SaveStateBI_js writes.
			var stateKey = $"{company}_{user}_{module}_{scenario}{endingBI_js}";
			// Every key tried is recorded, including failed ones, and returned in the reply.
			matchingStateKeys.Add(stateKey);
			operationalState = cread("config.ini", stateKey, "", 0);
			// Only a non-blank value counts as found. The loop then stops, so later candidates are
			// never read.
			if (!string.IsNullOrWhiteSpace(operationalState))
				loadedStateKey = stateKey;
			if (!string.IsNullOrWhiteSpace(operationalState))
				break;
		}

		if (string.IsNullOrWhiteSpace(operationalState))
		{
			// Scans for any owner's key with this ending, which finds state saved under a login
			// that is neither a recorded creator nor an administrator. Each key this scan meets is
			// appended to matchingStateKeys.
			var foundState = FindScenarioStateBI_js(company, module, scenario, endingBI_js, matchingStateKeys);
			operationalState = foundState.State;
			loadedStateKey = foundState.Key;
		}

		// The _BI_js_state ending is consulted only when neither the exact keys nor the scan found
		// anything under _state.
		if (string.IsNullOrWhiteSpace(operationalState))
			foreach (var user in ownerCandidatesBI_js)
			{
				var stateKey = $"{company}_{user}_{module}_{scenario}{endingBI_jsV8}";
				matchingStateKeys.Add(stateKey);
				operationalState = cread("config.ini", stateKey, "", 0);
				if (!string.IsNullOrWhiteSpace(operationalState))
					loadedStateKey = stateKey;
				if (!string.IsNullOrWhiteSpace(operationalState))
					break;
			}

		if (string.IsNullOrWhiteSpace(operationalState))
		{
			var foundState = FindScenarioStateBI_js(company, module, scenario, endingBI_jsV8, matchingStateKeys);
			operationalState = foundState.State;
			loadedStateKey = foundState.Key;
		}

		// When nothing was found, state and key are empty strings and length is 0.
		return Ok(new
		{
			state = operationalState,
			name = scenario,
			key = loadedStateKey,
			length = operationalState.Length,
			ownerCandidates = ownerCandidatesBI_js,
			matchingStateKeys
		});
	}

	/// <summary>
	/// Saves the layout state for the scenario active in the context; the request names no
	/// scenario. The state goes to config.ini under the owner's key, and the scenario's cenarios
	/// row is created or updated. Ownership is enforced for non-administrators, and scenario flags
	/// change only when the request carries them.
	/// </summary>
	[HttpPost]
	public IActionResult SaveStateBI_js([FromBody] PivotStateRequestBI_js request)
	{
		var currentLogin = Session("login");
		var company = ContextManager.GetValue("lempresa") ?? string.Empty;
		var module = ContextManager.GetValue("modulo") ?? string.Empty;
		var scenario = NormalizeScenarioNameBI_js(ContextManager.GetValue("cenario"));
		var isAdministrator = IsAdministratorBI_js();
		// ManualSave is nullable, and only an explicit true marks a user-initiated save.
		var manualSave = request.ManualSave == true;
		// When the application's padrao flag is on, automatic saves of padrao by
		// non-administrators are declined with ok=false and a 200 status. Manual saves and
		// administrators still go through.
		if (string.Equals(scenario, "padrao", StringComparison.OrdinalIgnoreCase) &&
			ApplicationFlagBI_js("padrao") &&
			!manualSave &&
			!isAdministrator)
			return Ok(new { ok = false, message = "O cenário padrão está configurado para não ser salvo." });

		// The owner comes from the first matching row. An empty string means there is no row or
		// the row's criador is blank; in both cases anyone may save and becomes the owner below.
		var existingOwner = LoadScenarioOwnerBI_js(company, module, scenario);
		var scenarioRowsBI_js = ExecutaSQLDataTable(
			"Select criador from cenarios where empresa='" + SqlValueBI_js(company) + "' " +
			"and modulo='" + SqlValueBI_js(module) + "' and " + ScenarioPredicateBI_js(scenario),
			fconexaocen(), "sqlite");
		var scenarioExistsBI_js = scenarioRowsBI_js is not null && scenarioRowsBI_js.Rows.Count > 0;

		// A non-administrator may overwrite only a scenario with no recorded owner or one they
		// own, compared case-insensitively.
		if (!isAdministrator && !string.IsNullOrWhiteSpace(existingOwner) &&
			!string.Equals(existingOwner, currentLogin, StringComparison.OrdinalIgnoreCase))
			return Ok(new { ok = false, message = "Somente o criador pode salvar este cenário." });

		var operationalState = request.State ?? string.Empty;
		// The limit counts the UTF-16 characters of the serialized state. A larger payload gets
		// 400 before anything is written.
		if (operationalState.Length > 1_000_000)
			return BadRequest(new { message = "O estado do cenário excedeu o limite permitido." });

		// State is keyed by the existing owner, not by the person saving. An administrator saving
		// someone else's scenario therefore updates the creator's key, which is the first
		// candidate LoadStateBI_js reads for that scenario.
		var ownerLogin = string.IsNullOrWhiteSpace(existingOwner) ? currentLogin : existingOwner;
		var stateKeyBI_js = $"{company}_{ownerLogin}_{module}_{scenario}_state";
		// The config.ini write comes first, so a SQL error reported afterwards returns 400
		// although this write has already taken place.
		cwrite("config.ini", stateKeyBI_js, operationalState, "");
		var loginSql = SqlValueBI_js(currentLogin);
		var companySql = SqlValueBI_js(company);
		var moduleSql = SqlValueBI_js(module);
		var scenarioSql = SqlValueBI_js(scenario);
		// True maps to sim, while false and missing both map to nao. The difference matters only
		// for inserts, because the update below skips flags the request did not carry.
		var publicSql = request.IsPublic == true ? "sim" : "nao";
		var hideChartSql = request.HideChart == true ? "sim" : "nao";
		var errorMessage = string.Empty;

		// A new row records the current login as criador, and an absent IsPublic or HideChart is
		// stored as nao.
		if (!scenarioExistsBI_js)
			errorMessage = ExecutaSQLScalar(
				"Insert into cenarios (empresa, modulo, cenario, criador, ngrafico, publico) values ('" +
				companySql + "','" + moduleSql + "','" + scenarioSql + "','" + loginSql + "','" + hideChartSql + "','" + publicSql + "')",
				fconexaocen(), "sqlite");
		else
		{
			// Only columns with a reason to change are updated: criador when it is blank, and each
			// flag the request carried. If none apply, no SQL runs and the save still succeeds.
			var updates = new List<string>();
			if (string.IsNullOrWhiteSpace(existingOwner))
				updates.Add("criador='" + loginSql + "'");
			if (request.IsPublic.HasValue)
				updates.Add("publico='" + publicSql + "'");
			if (request.HideChart.HasValue)
				updates.Add("ngrafico='" + hideChartSql + "'");
			if (updates.Count > 0)
				errorMessage = ExecutaSQLScalar(
					"Update cenarios set " + string.Join(",", updates) + " where empresa='" + companySql + "' " +
					"and modulo='" + moduleSql + "' and cenario='" + scenarioSql + "'",
					fconexaocen(), "sqlite");
		}

		// The return value of ExecutaSQLScalar is treated as error text, and any non-blank text
		// becomes the 400 message.
		if (!string.IsNullOrWhiteSpace(errorMessage))
			return BadRequest(new { message = errorMessage });

		return Ok(new { ok = true });
	}

	/// <summary>
	/// Reads the caller's hidden-field list for the active scenario. The key puts module and
	/// scenario before the login, unlike the scenario state keys. The scenario is only defaulted to
	/// padrao when blank and is not normalized, so the key must be built exactly as
	/// SaveFieldSelectorBI_js builds it.
	/// </summary>
	[HttpPost]
	public IActionResult LoadFieldSelectorBI_js()
	{
		var login = Session("login");
		var company = ContextManager.GetValue("lempresa") ?? string.Empty;
		var module = ContextManager.GetValue("modulo") ?? string.Empty;
		var scenario = ContextManager.GetValue("cenario") ?? string.Empty;
		if (string.IsNullOrWhiteSpace(scenario)) scenario = "padrao";

		// Company E1, module M, scenario S and login u1 give E1_M_S_u1_field_selector.
		var stateKeyBI_js = $"{company}_{module}_{scenario}_{login}_field_selector";

		// A selector that was never saved reads as the empty default and comes back as an empty
		// state.
		var selectorState = cread("config.ini", stateKeyBI_js, "", 0);

		return Ok(new { state = selectorState, key = stateKeyBI_js });
	}

	/// <summary>
	/// Stores the caller's hidden-field names as a JSON array under the key LoadFieldSelectorBI_js
	/// reads.
	/// </summary>
	[HttpPost]
	public IActionResult SaveFieldSelectorBI_js([FromBody] PivotFieldSelectorRequestBI_js request)
	{
		var login = Session("login");
		var company = ContextManager.GetValue("lempresa") ?? string.Empty;
		var module = ContextManager.GetValue("modulo") ?? string.Empty;
		var scenario = ContextManager.GetValue("cenario") ?? string.Empty;
		if (string.IsNullOrWhiteSpace(scenario)) scenario = "padrao";

		// Blank entries are dropped and the rest trimmed; duplicates are removed ignoring case,
		// keeping the first spelling; at most 5000 names are kept. A null list saves []. For [" a
		// ", "A", "", "b"] the stored array is ["a","b"].
		var hiddenFields = (request.HiddenFields ?? new List<string>())
			.Where(field => !string.IsNullOrWhiteSpace(field))
			.Select(field => field.Trim())
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.Take(5000)
			.ToList();
		var operationalState = System.Text.Json.JsonSerializer.Serialize(hiddenFields);

		var stateKeyBI_js = $"{company}_{module}_{scenario}_{login}_field_selector";

		cwrite("config.ini", stateKeyBI_js, operationalState, "");
		return Ok(new { ok = true, key = stateKeyBI_js });
	}

	/// <summary>
	/// Lists the scenarios the caller may see for the current company and module, with permission
	/// flags for each, plus the active scenario and the caller's favorite.
	/// </summary>
	[HttpPost]
	public IActionResult ListScenariosBI_js()
	{
		var login = Session("login");
		var companyRaw = ContextManager.GetValue("lempresa") ?? string.Empty;
		var company = SqlValueBI_js(companyRaw);
		var moduleRaw = ContextManager.GetValue("modulo") ?? string.Empty;
		var module = SqlValueBI_js(moduleRaw);
		// Makes sure the padrao row exists and is public before the query, so non-administrators
		// see it through the publico filter below.
		EnsureDefaultScenarioPublicBI_js(companyRaw, moduleRaw);

		var activeScenario = NormalizeScenarioNameBI_js(ContextManager.GetValue("cenario"));
		// The favorite is stored per login and module under login_module_padrao, the key
		// UpdateScenarioBI_js writes for its default action. A missing key yields padrao.
		var favoriteScenario = NormalizeScenarioNameBI_js(cread("config.ini", login + "_" + moduleRaw + "_padrao", "padrao", 0));
		var isAdministrator = IsAdministratorBI_js();

		var canAdminConfig = ApplicationFlagBI_js("adm");
		// Non-administrators see only rows they created, or rows whose publico, trimmed and
		// lowercased, is sim, true, on or 1. Administrators get no extra condition.
		var ownerScopeBI_js = isAdministrator ? string.Empty :
			" and (criador='" + SqlValueBI_js(login) + "' or lower(trim(coalesce(publico,''))) in ('sim','true','on','1'))";
		var scenariosBI_js = ExecutaSQLDataTable(
			"Select cenario, criador, publico, ngrafico from cenarios where empresa='" + company + "' " +
			"and modulo='" + module + "'" + ownerScopeBI_js + " order by cenario",
			fconexaocen(), "sqlite");

		var output = new List<object>();
		// Rows are deduplicated by normalized name, ignoring case, keeping the best-named row.
		// Priority is 2 when the stored name already equals its normalized form, 1 when it differs
		// only in spacing or case, and 0 when it is blank; blank names normalize to padrao.
		var uniqueRows = new Dictionary<string, (DataRow Row, int Priority)>(StringComparer.OrdinalIgnoreCase);
		if (scenariosBI_js is not null)
		{
			foreach (DataRow row in scenariosBI_js.Rows)
			{
				var storedName = snull(row["cenario"], "");
				var normalizedName = NormalizeScenarioNameBI_js(storedName);
				var exactPriority = string.IsNullOrWhiteSpace(storedName) ? 0 :
					string.Equals(storedName, normalizedName, StringComparison.Ordinal) ? 2 : 1;
				// A later row replaces the kept one only with a strictly higher priority, so ties
				// keep the first row in cenario order. For stored names ' Padrao', 'padrao' and
				// '', the row named 'padrao' wins.
				if (!uniqueRows.TryGetValue(normalizedName, out var existing) || exactPriority > existing.Priority)
					uniqueRows[normalizedName] = (row, exactPriority);
			}

			// padrao is listed first, then the others by name in current-culture, case-insensitive
			// order.
			foreach (var item in uniqueRows.OrderBy(pair => pair.Key.Equals("padrao", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
				.ThenBy(pair => pair.Key, StringComparer.CurrentCultureIgnoreCase))
			{
				var name = item.Key;
				var row = item.Value.Row;
				var owner = snull(row["criador"], "");
				var isDefaultScenario = name.Equals("padrao", StringComparison.OrdinalIgnoreCase);
				// padrao is always reported as public, whatever its stored flag says.
				var isPublic = isDefaultScenario || sbool(snull(row["publico"], ""));
				var hideChart = sbool(snull(row["ngrafico"], ""));
				var isOwner = string.Equals(owner, login, StringComparison.OrdinalIgnoreCase);
				// Visibility can be toggled only on the active scenario, and only by its owner or
				// an administrator. Chart editing is never offered for padrao; when the
				// application's adm flag is on it is limited to administrators, otherwise owners
				// qualify too. canDelete can be true for padrao, but DeleteScenarioBI_js refuses
				// padrao in every case.
				output.Add(new
				{
					name,
					owner,
					isPublic,
					isDefault = string.Equals(name, favoriteScenario, StringComparison.OrdinalIgnoreCase),
					hideChart,
					active = string.Equals(name, activeScenario, StringComparison.OrdinalIgnoreCase),
					canChangeVisibility = (isAdministrator || isOwner) && string.Equals(name, activeScenario, StringComparison.OrdinalIgnoreCase),
					canEditChart = !isDefaultScenario && (canAdminConfig ? isAdministrator : isAdministrator || isOwner),
					canDelete = isOwner || isAdministrator,
					canMakeDefault = !isDefaultScenario && (isAdministrator || isOwner)
				});
			}
		}

		// When no padrao row came back, for example when the query returned no table, a synthetic
		// padrao entry is put first. Only administrators may change its visibility or delete it,
		// and it can be neither made default nor charted.
		if (!uniqueRows.ContainsKey("padrao"))
			output.Insert(0, new
			{
				name = "padrao",
				owner = string.Empty,
				isPublic = true,
				isDefault = string.Equals(favoriteScenario, "padrao", StringComparison.OrdinalIgnoreCase),
				hideChart = false,
				active = string.Equals(activeScenario, "padrao", StringComparison.OrdinalIgnoreCase),
				canChangeVisibility = isAdministrator && string.Equals(activeScenario, "padrao", StringComparison.OrdinalIgnoreCase),
				canEditChart = false,
				canDelete = isAdministrator,
				canMakeDefault = false
			});

		return Ok(new { scenarios = output, active = activeScenario, favorite = favoriteScenario });
	}

	/// <summary>
	/// Creates a private scenario owned by the caller and makes it the active scenario.
	/// </summary>
	[HttpPost]
	public IActionResult CreateScenarioBI_js([FromBody] PivotScenarioRequestBI_js request)
	{
		var name = (request.Name ?? string.Empty).Trim();
		// The trimmed name must have 1 to 80 characters and must not be padrao in any casing. It
		// may contain only letters or digits (char.IsLetterOrDigit, so accented letters pass),
		// spaces, hyphens and underscores.
		if (name.Length < 1 || name.Length > 80 ||
			name.Equals("padrao", StringComparison.OrdinalIgnoreCase) ||
			name.Any(character => !(char.IsLetterOrDigit(character) || character is ' ' or '-' or '_')))
			return BadRequest(new { message = "Use de 1 a 80 letras, números, espaços, hífen ou sublinhado." });

		var loginSql = SqlValueBI_js(Session("login"));
		var companySql = SqlValueBI_js(ContextManager.GetValue("lempresa"));
		var moduleSql = SqlValueBI_js(ContextManager.GetValue("modulo"));
		var nameSql = SqlValueBI_js(name);
		// The duplicate check uses the trimmed, case-insensitive predicate, so a stored ' Sales'
		// blocks a new 'sales'.
		var existing = ExecutaSQLDataTable(
			"Select criador from cenarios where empresa='" + companySql + "' and modulo='" + moduleSql +
			"' and " + ScenarioPredicateBI_js(name),
			fconexaocen(), "sqlite");
		if (existing is not null && existing.Rows.Count > 0)
		{
			var owner = snull(existing.Rows[0]["criador"], "");
			// A conflict answers 409. The two messages differ only in whether the first matching
			// row belongs to the caller.
			return Conflict(new
			{
				message = string.Equals(owner, Session("login"), StringComparison.OrdinalIgnoreCase)
					? "Já existe um cenário com esse nome."
					: "Já existe um cenário com esse nome criado por outro usuário. Use outro nome."
			});
		}

		// A new scenario starts private, with the chart flag off.
		var errorMessage = ExecutaSQLScalar(
			"Insert into cenarios (empresa, modulo, cenario, criador, ngrafico, publico) values ('" +
			companySql + "','" + moduleSql + "','" + nameSql + "','" + loginSql + "','nao','nao')",
			fconexaocen(), "sqlite");
		if (!string.IsNullOrWhiteSpace(errorMessage))
		{
			// The database error is logged and replaced by a generic 400 message.
			grava_log("Erro ao criar cenário no DefaultBIV8", errorMessage, "");
			return BadRequest(new { message = "O cenário já existe ou não pôde ser criado." });
		}

		// The context switches to the new scenario only after a successful insert.
		ContextManager.SetValue("cenario", name);
		return Ok(new { ok = true, name });
	}

	/// <summary>
	/// Switches the active scenario in the context; a missing or blank name selects padrao. Nothing
	/// checks existence or permission here, because LoadStateBI_js applies the read check when the
	/// state is fetched.
	/// </summary>
	[HttpPost]
	public IActionResult OpenScenarioBI_js([FromBody] PivotScenarioRequestBI_js request)
	{
		var scenario = request.Name?.Trim() ?? "padrao";
		ContextManager.SetValue("cenario", string.IsNullOrWhiteSpace(scenario) ? "padrao" : scenario);
		return Ok(new { ok = true });
	}

	/// <summary>
	/// Deletes a scenario's cenarios rows after the permission checks. If it was the active
	/// scenario, the context falls back to padrao. This method removes only cenarios rows, not
	/// config.ini state keys.
	/// </summary>
	[HttpPost]
	public IActionResult DeleteScenarioBI_js([FromBody] PivotScenarioRequestBI_js request)
	{
		var scenario = request.Name?.Trim() ?? string.Empty;
		// padrao can never be deleted, and a blank name is rejected with the same message.
		if (string.IsNullOrWhiteSpace(scenario) || scenario.Equals("padrao", StringComparison.OrdinalIgnoreCase))
			return BadRequest(new { message = "O cenário padrão não pode ser excluído." });

		var login = Session("login");
		var isAdministrator = IsAdministratorBI_js();
		var company = ContextManager.GetValue("lempresa") ?? string.Empty;
		var module = ContextManager.GetValue("modulo") ?? string.Empty;
		// The owner comes from the first row matching the trimmed, case-insensitive predicate, or
		// is empty when no row matches.
		var owner = LoadScenarioOwnerBI_js(company, module, scenario);
		// With the application's adm flag on, only administrators may delete scenarios; otherwise
		// owners may delete their own. Both refusals answer 403.
		if (ApplicationFlagBI_js("adm") && !isAdministrator)
			return StatusCode(403, new { message = "Somente um administrador pode excluir cenários." });
		if (!isAdministrator && !string.Equals(owner, login, StringComparison.OrdinalIgnoreCase))
			return StatusCode(403, new { message = "Somente o criador pode excluir este cenário." });

		var companySql = SqlValueBI_js(company);
		var moduleSql = SqlValueBI_js(module);
		var scenarioSql = SqlValueBI_js(scenario);
		var sql = "Delete from cenarios where empresa='" + companySql + "' and modulo='" + moduleSql + "' and cenario='" + scenarioSql + "'";
		ExecutaSQLScalar(sql, fconexaocen(), "sqlite");
		// A missing context value counts as padrao, which the name here can never be, so only a
		// match with a real active scenario triggers the reset.
		var activeScenario = ContextManager.GetValue("cenario") ?? "padrao";
		if (string.Equals(activeScenario, scenario, StringComparison.OrdinalIgnoreCase))
			ContextManager.SetValue("cenario", "padrao");
		return Ok(new { ok = true });
	}

	/// <summary>
	/// Applies one of three actions to a scenario, chosen by the trimmed, lowercased Action.
	/// default stores the scenario as the caller's favorite, public toggles its visibility, and
	/// chart toggles its ngrafico flag. Any other action is a 400.
	/// </summary>
	[HttpPost]
	public IActionResult UpdateScenarioBI_js([FromBody] PivotScenarioUpdateRequestBI_js request)
	{
		var rawScenario = request.Name?.Trim() ?? string.Empty;
		var action = request.Action?.Trim().ToLowerInvariant() ?? string.Empty;
		if (string.IsNullOrWhiteSpace(rawScenario)) return BadRequest(new { message = "Cenário não informado." });
		// The name is normalized, so a blank-named stored row and padrao are handled as the same
		// scenario.
		var scenario = NormalizeScenarioNameBI_js(rawScenario);

		var login = Session("login");
		var loginSql = SqlValueBI_js(login);
		var companySql = SqlValueBI_js(ContextManager.GetValue("lempresa"));
		var module = ContextManager.GetValue("modulo") ?? string.Empty;
		var moduleSql = SqlValueBI_js(module);
		var scenarioSql = SqlValueBI_js(scenario);

		// Setting a favorite needs neither an existing row nor ownership. It only writes the
		// caller's own login_module_padrao key, which ListScenariosBI_js reads.
		if (action == "default")
		{
			cwrite("config.ini", login + "_" + module + "_padrao", scenario, "");
			return Ok(new { ok = true });
		}

		var scenarioRows = ExecutaSQLDataTable(
			"Select cenario, criador, publico, ngrafico from cenarios where empresa='" + companySql +
			"' and modulo='" + moduleSql + "' and " + ScenarioPredicateBI_js(scenario),
			fconexaocen(), "sqlite");
		var scenarioExists = scenarioRows is not null && scenarioRows.Rows.Count > 0;
		// padrao may have no row yet; the branches below insert one when needed.
		if (!scenarioExists && !scenario.Equals("padrao", StringComparison.OrdinalIgnoreCase))
			return BadRequest(new { message = "Cenário não encontrado." });

		var isAdministrator = IsAdministratorBI_js();
		// When several rows match, the one whose trimmed stored name equals the normalized name
		// exactly is preferred. OrderByDescending is a stable sort, so among equal rows the query
		// order decides.
		var scenarioRow = scenarioExists
			? scenarioRows!.AsEnumerable()
				.OrderByDescending(row => string.Equals(snull(row["cenario"], "").Trim(), scenario, StringComparison.Ordinal))
				.First()
			: null;
		// Without a row the owner is empty, so for a missing padrao row only administrators pass
		// the check below.
		var existingOwner = scenarioRow == null ? string.Empty : snull(scenarioRow["criador"], "");
		var isOwner = string.Equals(existingOwner, login, StringComparison.OrdinalIgnoreCase);
		if (!isAdministrator && !isOwner)
			return StatusCode(403, new { message = "Somente o criador pode alterar este cenário." });

		if (action == "public")
		{
			// padrao can only be made public, never private. This branch always stores sim, gives
			// ownership to the caller if criador is blank, and inserts the row if it does not
			// exist.
			if (scenario.Equals("padrao", StringComparison.OrdinalIgnoreCase))
			{
				var errorMessage = scenarioExists
					? ExecutaSQLScalar(
						"Update cenarios set publico='sim'" +
						(string.IsNullOrWhiteSpace(existingOwner) ? ", criador='" + loginSql + "'" : "") +
						" where empresa='" + companySql + "' and modulo='" + moduleSql + "' and " + ScenarioPredicateBI_js(scenario),
						fconexaocen(), "sqlite")
					: ExecutaSQLScalar(
						"Insert into cenarios (empresa, modulo, cenario, criador, ngrafico, publico) values ('" +
						companySql + "','" + moduleSql + "','" + scenarioSql + "','" + loginSql + "','nao','sim')",
						fconexaocen(), "sqlite");
				if (!string.IsNullOrWhiteSpace(errorMessage))
					return BadRequest(new { message = errorMessage });
				return Ok(new { ok = true, value = "sim" });
			}

			// For other scenarios the action toggles the stored publico value as read by sbool,
			// and the new value is returned in the reply.
			var isPublic = scenarioRow != null && sbool(snull(scenarioRow["publico"], ""));
			var newValue = isPublic ? "nao" : "sim";
			if (!scenarioExists)
			{
				var errorMessage = ExecutaSQLScalar(
					"Insert into cenarios (empresa, modulo, cenario, criador, ngrafico, publico) values ('" +
					companySql + "','" + moduleSql + "','" + scenarioSql + "','" + loginSql + "','nao','" + newValue + "')",
					fconexaocen(), "sqlite");
				if (!string.IsNullOrWhiteSpace(errorMessage))
					return BadRequest(new { message = errorMessage });
				return Ok(new { ok = true, value = newValue });
			}
			// A blank criador is filled with the caller's login while toggling, so the scenario
			// gains an owner.
			var ownerUpdate = string.IsNullOrWhiteSpace(existingOwner) ? ", criador='" + loginSql + "'" : "";
			var updateError = ExecutaSQLScalar(
				"Update cenarios set publico='" + newValue + "'" + ownerUpdate + " where empresa='" + companySql + "' " +
				"and modulo='" + moduleSql + "' and " + ScenarioPredicateBI_js(scenario),
				fconexaocen(), "sqlite");
			if (!string.IsNullOrWhiteSpace(updateError))
				return BadRequest(new { message = updateError });
			return Ok(new { ok = true, value = newValue });
		}

		if (action == "chart")
		{
			// Toggles ngrafico from its stored value, where a missing row counts as false.
			var currentValue = scenarioRow != null && sbool(snull(scenarioRow["ngrafico"], ""));
			var newValue = currentValue ? "nao" : "sim";
			// Only padrao can reach this insert, since any other missing scenario was rejected
			// above. The new row is public because it is padrao.
			if (!scenarioExists)
			{
				var errorMessage = ExecutaSQLScalar(
					"Insert into cenarios (empresa, modulo, cenario, criador, ngrafico, publico) values ('" +
					companySql + "','" + moduleSql + "','" + scenarioSql + "','" + loginSql + "','" +
					newValue + "','" + (scenario.Equals("padrao", StringComparison.OrdinalIgnoreCase) ? "sim" : "nao") + "')",
					fconexaocen(), "sqlite");
				if (!string.IsNullOrWhiteSpace(errorMessage))
					return BadRequest(new { message = errorMessage });
				return Ok(new { ok = true, value = newValue });
			}
			var updateError = ExecutaSQLScalar(
				"Update cenarios set ngrafico='" + newValue + "' where empresa='" + companySql + "' " +
				"and modulo='" + moduleSql + "' and " + ScenarioPredicateBI_js(scenario),
				fconexaocen(), "sqlite");
			if (!string.IsNullOrWhiteSpace(updateError))
				return BadRequest(new { message = updateError });
			return Ok(new { ok = true, value = newValue });
		}

		return BadRequest(new { message = "Ação de cenário inválida." });
	}

	/// <summary>
	/// Drops the current cached source table through PivotGridDataCache.InvalidateCurrent. The same
	/// call follows every successful change to calculated rows.
	/// </summary>
	[HttpPost]
	public IActionResult RefreshBI_js()
	{
		PivotGridDataCache.InvalidateCurrent();
		return Ok(new { ok = true });
	}

	/// <summary>
	/// Administrators only; returns the calculated-row definitions of the current company and
	/// module in id order.
	/// </summary>
	[HttpPost]
	public IActionResult CalculatedRowsBI_js()
	{
		if (!IsAdministratorBI_js())
			return Forbid();

		return Ok(new { rows = LoadCalculatedRowsBI_js() });
	}

	/// <summary>
	/// Validates a calculated-row definition and inserts it, or updates it when Id is above 0. It
	/// then reads the list back to confirm the write and invalidates the data cache. Calculated
	/// rows are evaluated in id order, which is why a formula may only reference rows that come
	/// earlier.
	/// </summary>
	[HttpPost]
	public IActionResult SaveCalculatedRowBI_js([FromBody] PivotCalculatedRowSaveBI_js request)
	{
		if (!IsAdministratorBI_js())
			return Forbid();

		var field = request.Field?.Trim() ?? string.Empty;
		var description = request.Description?.Trim() ?? string.Empty;
		var formula = request.Formula?.Trim() ?? string.Empty;
		var insertBefore = request.InsertBefore?.Trim() ?? string.Empty;
		if (field.Length == 0 || description.Length == 0 || formula.Length == 0)
			return BadRequest(new { message = "Informe a coluna, a descrição e a fórmula." });
		if (field.Length > 256 || description.Length > 500 || formula.Length > 4000 || insertBefore.Length > 500)
			return BadRequest(new { message = "A linha calculada excede o tamanho permitido." });
		// A formula needs at least one {reference}, because InsertCalculatedRowBI_js inserts
		// nothing for a formula without one.
		if (!Regex.IsMatch(formula, @"\{[^{}]+\}"))
			return BadRequest(new { message = "Use pelo menos uma linha entre chaves na fórmula." });

		EnsureCalculatedRowsTableBI_js();
		var existing = LoadCalculatedRowsBI_js();
		// Within one field, descriptions must be unique ignoring case, because references find
		// rows by label. The row being edited is excluded by its id.
		if (existing.Any(row => row.Id != request.Id &&
			string.Equals(row.Field, field, StringComparison.OrdinalIgnoreCase) &&
			string.Equals(row.Description, description, StringComparison.CurrentCultureIgnoreCase)))
			return BadRequest(new { message = "Já existe uma linha calculada com esta descrição para a coluna selecionada." });

		// References are the trimmed texts between braces; for "{Revenue} - {Cost}" they are
		// Revenue and Cost.
		var references = Regex.Matches(formula, @"\{([^{}]+)\}")
			.Select(match => match.Groups[1].Value.Trim())
			.Where(value => value.Length > 0)
			.ToArray();
		if (references.Contains(description, StringComparer.CurrentCultureIgnoreCase))
			return BadRequest(new { message = "Uma linha calculada não pode usar ela mesma na fórmula." });
		// Editing row 5 with a reference to row 7 of the same field is refused. Rows are inserted
		// in id order, so row 7 does not exist yet when row 5 is computed, and row 5 would be
		// skipped. A new row (Id 0) may reference any existing row, since it will receive a higher
		// id. Note that && binds tighter than || in this condition.
		var invalidReference = existing.FirstOrDefault(row =>
			string.Equals(row.Field, field, StringComparison.OrdinalIgnoreCase) &&
			references.Contains(row.Description, StringComparer.CurrentCultureIgnoreCase) &&
			(row.Id == request.Id || request.Id > 0 && row.Id > request.Id));
		if (invalidReference != null)
			return BadRequest(new
			{
				message = invalidReference.Id == request.Id
					? "Uma linha calculada não pode usar ela mesma na fórmula."
					: "A fórmula só pode usar linhas virtuais anteriores na ordem de cálculo."
			});

		var companySql = SqlValueBI_js(ContextManager.GetValue("lempresa"));
		var moduleSql = SqlValueBI_js(ContextManager.GetValue("modulo"));
		// Both statements are scoped by company and module, so an id belonging to another module
		// updates nothing.
		var idSql = request.Id > 0 ? request.Id.ToString(CultureInfo.InvariantCulture) : string.Empty;
		var sql = request.Id > 0
			? "UPDATE LinhasCalculadasBI_js SET campo='" + SqlValueBI_js(field) + "', descricao='" +
				SqlValueBI_js(description) + "', formula='" + SqlValueBI_js(formula) + "', inserirantesde='" +
				SqlValueBI_js(insertBefore) + "' WHERE id=" + idSql + " AND empresa='" + companySql + "' AND modulo='" + moduleSql + "'"
			: "INSERT INTO LinhasCalculadasBI_js (empresa, modulo, campo, descricao, formula, inserirantesde) VALUES ('" +
				companySql + "','" + moduleSql + "','" + SqlValueBI_js(field) + "','" + SqlValueBI_js(description) + "','" +
				SqlValueBI_js(formula) + "','" + SqlValueBI_js(insertBefore) + "')";
		// Calculated rows live on the dictionary connection from fconexaodic, not on the scenarios
		// connection.
		var error = rodascalar(sql, fconexaodic(), "sqlite");
		if (!string.IsNullOrWhiteSpace(error))
			return BadRequest(new { message = error });

		// The write is confirmed by reading back: by id for an update, or, for an insert, the last
		// row in id order with the same field and description. An update that matched no row in
		// this company and module ends in the 500 below.
		var rows = LoadCalculatedRowsBI_js();
		var savedRow = request.Id > 0
			? rows.FirstOrDefault(row => row.Id == request.Id)
			: rows.LastOrDefault(row =>
				string.Equals(row.Field, field, StringComparison.OrdinalIgnoreCase) &&
				string.Equals(row.Description, description, StringComparison.CurrentCultureIgnoreCase));
		if (savedRow is null)
			return StatusCode(500, new { message = "A linha calculada não foi confirmada no banco de dados." });

		// Cached pivot data is invalidated after every successful change to calculated rows.
		PivotGridDataCache.InvalidateCurrent();

		return Ok(new { ok = true, row = savedRow, rows });
	}

	/// <summary>
	/// Administrators only. Deletes a row by id within the current company and module, then
	/// invalidates the data cache; ids of 0 or below are refused before any SQL runs.
	/// </summary>
	[HttpPost]
	public IActionResult DeleteCalculatedRowBI_js([FromBody] PivotCalculatedRowDeleteBI_js request)
	{
		if (!IsAdministratorBI_js())
			return Forbid();

		if (request.Id <= 0)
			return BadRequest(new { message = "Linha calculada inválida." });

		EnsureCalculatedRowsTableBI_js();
		var companySql = SqlValueBI_js(ContextManager.GetValue("lempresa"));
		var moduleSql = SqlValueBI_js(ContextManager.GetValue("modulo"));
		var error = rodascalar("DELETE FROM LinhasCalculadasBI_js WHERE id=" + request.Id.ToString(CultureInfo.InvariantCulture) +
			" AND empresa='" + companySql + "' AND modulo='" + moduleSql + "'", fconexaodic(), "sqlite");
		if (!string.IsNullOrWhiteSpace(error))
			return BadRequest(new { message = error });

		PivotGridDataCache.InvalidateCurrent();

		return Ok(new { ok = true });
	}

	/// <summary>
	/// Creates the calculated-rows table on first use. The ALTER adds inserirantesde to tables
	/// created without it. On tables that already have the column, SQLite reports a
	/// duplicate-column error, which is discarded because the result is never read.
	/// </summary>
	private void EnsureCalculatedRowsTableBI_js()
	{
		rodascalar("CREATE TABLE IF NOT EXISTS LinhasCalculadasBI_js (id INTEGER PRIMARY KEY AUTOINCREMENT, empresa TEXT NOT NULL, modulo TEXT NOT NULL, campo TEXT NOT NULL, descricao TEXT NOT NULL, formula TEXT NOT NULL, inserirantesde TEXT)", fconexaodic(), "sqlite");
		rodascalar("ALTER TABLE LinhasCalculadasBI_js ADD COLUMN inserirantesde TEXT", fconexaodic(), "sqlite");
	}

	/// <summary>
	/// Reads the definitions for the current company and module, ordered by id. This order is the
	/// evaluation order used by ApplyCalculatedRowsBI_js and the basis of the reference rule in
	/// SaveCalculatedRowBI_js.
	/// </summary>
	private List<PivotCalculatedRowBI_js> LoadCalculatedRowsBI_js()
	{
		EnsureCalculatedRowsTableBI_js();
		var companySql = SqlValueBI_js(ContextManager.GetValue("lempresa"));
		var moduleSql = SqlValueBI_js(ContextManager.GetValue("modulo"));
		var table = ExecutaSQLDataTable("SELECT id, campo, descricao, formula, inserirantesde FROM LinhasCalculadasBI_js WHERE empresa='" + companySql + "' AND modulo='" + moduleSql + "' ORDER BY id", fconexaodic(), "sqlite");
		var rows = new List<PivotCalculatedRowBI_js>();
		if (table == null)
			return rows;

		foreach (DataRow row in table.Rows)
		{
			// An id that does not parse becomes 0.
			_ = int.TryParse(snull(row["id"], ""), out var id);
			rows.Add(new PivotCalculatedRowBI_js
			{
				Id = id,
				Field = snull(row["campo"], ""),
				Description = snull(row["descricao"], ""),
				Formula = snull(row["formula"], ""),
				InsertBefore = table.Columns.Contains("inserirantesde") ? snull(row["inserirantesde"], "") : ""
			});
		}
		return rows;
	}

	/// <summary>
	/// Describes the fields the grid can offer: one per visible source column, one per configured
	/// variation of a numeric dictionary column, and one per calculated field and each of its
	/// variations. Source data is loaded with an empty selector set, and only the table's columns
	/// and their types are used.
	/// </summary>
	[HttpPost]
	public async Task<IActionResult> FieldsBI_js([FromBody] PivotFieldsRequestBI_js request, CancellationToken cancellationToken)
	{
		var requiredFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var table = await LoadDataBI_js(request.UserData, requiredFields, cancellationToken);
		// A null table is answered with 200 and no fields. needsConfiguration separates a project
		// without a data source from a failed load.
		if (table is null)
		{
			var isConfigurationError = !HasDataSourceConfiguredBI_js();
			return Ok(new
			{
				fields = Array.Empty<PivotFieldBI_js>(),
				module = ContextManager.GetValue("modulo") ?? string.Empty,
				needsConfiguration = isConfigurationError,
				message = isConfigurationError
					? "Este projeto ainda não possui uma fonte de dados configurada."
					: "Erro ao carregar dados."
			});
		}

		var dictionary = LoadDictionaryBI_js();
		var calculated = LoadCalculatedFieldsBI_js();
		var conditionalFormatting = LoadConditionalFormattingBI_js();
		var fields = new List<PivotFieldBI_js>();
		foreach (DataColumn column in table.Columns)
		{
			// The id column is never offered, and a dictionary entry marked invisible hides its
			// column.
			if (string.Equals(column.ColumnName, "id", StringComparison.OrdinalIgnoreCase))
				continue;
			dictionary.TryGetValue(column.ColumnName, out var metadata);
			if (metadata?.Visible == false)
				continue;

			var type = column.DataType;
			var numeric = IsNumericTypeBI_js(type);
			// A calculated definition whose name equals a source column turns that column into a
			// calculated field. The field keeps the column's type and dictionary metadata.
			calculated.TryGetValue(column.ColumnName, out var calculatedField);
			fields.Add(new PivotFieldBI_js
			{
				Name = column.ColumnName,
				Caption = string.IsNullOrWhiteSpace(metadata?.Caption) ? column.ColumnName : metadata.Caption,
				Type = GetFieldTypeBI_js(type),
				Numeric = numeric,
				Format = metadata?.Format ?? string.Empty,
				Width = metadata?.Width ?? 0,
				HeaderTextMode = metadata?.HeaderTextMode ?? "cut",
				Kind = calculatedField == null ? "source" : "calculated",
				BaseField = column.ColumnName,
				Formula = calculatedField?.Formula ?? string.Empty,
				HiddenScopes = calculatedField?.HiddenScopes ?? string.Empty,
				NoTotals = metadata?.NoTotals,
				ConditionalRules = ConditionalRulesForFieldBI_js(conditionalFormatting, column.ColumnName)
			});
		}

		// definedFields prevents duplicate names across the three passes: HashSet.Add returns
		// false for a name already taken, ignoring case.
		var definedFields = new HashSet<string>(fields.Select(field => field.Name), StringComparer.OrdinalIgnoreCase);
		foreach (var item in dictionary)
		{
			var baseName = item.Key;
			var metadata = item.Value;
			// Variations are generated only for dictionary entries whose column exists in the
			// loaded table with a numeric type.
			if (!table.Columns.Contains(baseName) || !IsNumericTypeBI_js(table.Columns[baseName].DataType))
				continue;

			foreach (var variation in NormalizeVariationsBI_js(metadata.Variation))
			{
				// Variation fields are named base_Variation, so column valor with percentVariation
				// becomes valor_PercentVariation. Percent variations get the percent format, and
				// the others keep the base field's format.
				var variationName = baseName + "_" + VariationDisplayNameBI_js(variation);
				if (!definedFields.Add(variationName))
					continue;

				var baseCaption = string.IsNullOrWhiteSpace(metadata.Caption) ? baseName : metadata.Caption;
				fields.Add(new PivotFieldBI_js
				{
					Name = variationName,
					Caption = VariationFieldCaptionBI_js(baseCaption, baseName, variation),
					Type = "number",
					Numeric = true,
					Format = variation.StartsWith("percent", StringComparison.OrdinalIgnoreCase)
						? "percent" : metadata.Format,
					Width = metadata.Width,
					HeaderTextMode = metadata.HeaderTextMode,
					Kind = "variation",
					BaseField = baseName,
					Variation = variation,
					ConditionalRules = ConditionalRulesForFieldBI_js(conditionalFormatting, baseName)
				});
			}
		}

		// Calculated fields that are not source columns are added as numbers. Those sharing a
		// column's name were already added in the first pass and only get their variations here.
		foreach (var item in calculated.Values)
		{
			if (definedFields.Add(item.Name))
				fields.Add(new PivotFieldBI_js
				{
					Name = item.Name,
					Caption = string.IsNullOrWhiteSpace(item.Caption) ? item.Name : item.Caption,
					Type = "number",
					Numeric = true,
					Format = item.Format,
					Kind = "calculated",
					BaseField = item.Name,
					Formula = item.Formula,
					HiddenScopes = item.HiddenScopes,
					ConditionalRules = ConditionalRulesForFieldBI_js(conditionalFormatting, item.Name)
				});

			foreach (var variation in NormalizeVariationsBI_js(item.Variation))
			{
				var variationName = item.Name + "_" + VariationDisplayNameBI_js(variation);
				if (!definedFields.Add(variationName))
					continue;
				var baseCaption = string.IsNullOrWhiteSpace(item.Caption) ? item.Name : item.Caption;
				fields.Add(new PivotFieldBI_js
				{
					Name = variationName,
					Caption = VariationFieldCaptionBI_js(baseCaption, item.Name, variation),
					Type = "number",
					Numeric = true,
					Format = variation.StartsWith("percent", StringComparison.OrdinalIgnoreCase)
						? "percent" : item.Format,
					Kind = "calculated",
					BaseField = item.Name,
					Formula = item.Formula,
					Variation = variation,
					HiddenScopes = item.HiddenScopes,
					ConditionalRules = ConditionalRulesForFieldBI_js(conditionalFormatting, item.Name)
				});
			}
		}

		// Without the application's ordenar flag, the list is sorted by caption and then by name.
		// With the flag, the build order is kept: source columns in table order, then variations,
		// then calculated fields.
		if (!ApplicationFlagBI_js("ordenar"))
			fields = fields
				.OrderBy(field => field.Caption, StringComparer.CurrentCultureIgnoreCase)
				.ThenBy(field => field.Name, StringComparer.CurrentCultureIgnoreCase)
				.ToList();

		// needsConfiguration is also reported when a loaded table yields no fields at all.
		return Ok(new
		{
			fields,
			module = ContextManager.GetValue("modulo") ?? string.Empty,
			needsConfiguration = fields.Count == 0,
			message = fields.Count == 0 ? "A consulta não possui campos disponíveis." : string.Empty
		});
	}

	/// <summary>
	/// Only the adm, padrao and ordenar flags are read; any other name returns false without a
	/// lookup. The value comes from readap for the current module and company and is interpreted by
	/// sbool.
	/// </summary>
	private bool ApplicationFlagBI_js(string field)
	{
		if (field != "adm" && field != "padrao" && field != "ordenar") return false;
		var modulo = ContextManager.GetValue("modulo") ?? string.Empty;
		var empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
		return sbool(readap(field, modulo, empresa));
	}

	/// <summary>
	/// Lists distinct display values of one field, optionally narrowed by a case-insensitive
	/// substring. Values are deduplicated and sorted by current-culture, case-insensitive
	/// comparison.
	/// </summary>
	[HttpPost]
	public async Task<IActionResult> MembersBI_js([FromBody] PivotMembersRequestBI_js request, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(request.Field))
			return BadRequest(new { message = "Campo nao informado." });

		// Only the requested field is passed as a selector.
		var table = await LoadDataBI_js(request.UserData, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { request.Field }, cancellationToken);
		if (table is null || !table.Columns.Contains(request.Field))
			return BadRequest(new { message = "Campo inexistente na fonte atual." });

		var search = request.Search?.Trim() ?? string.Empty;
		// Take defaults to 250 when it is zero or negative, and is then clamped to 1..500.
		var take = Math.Clamp(request.Take <= 0 ? 250 : request.Take, 1, 500);
		var values = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
		var columnIndex = BuildColumnIndexBI_js(table);
		var processed = 0;
		foreach (DataRow row in table.Rows)
		{
			// Cancellation is polled every 4096 rows. The mask 0xFFF is zero for processed counts
			// 0, 4096, 8192 and so on, so the first row is always checked.
			if ((processed++ & 0b1111_1111_1111) == 0) cancellationToken.ThrowIfCancellationRequested();
			var display = DisplayValueBI_js(ReadValueBI_js(table, row, request.Field, columnIndex));
			if (search.Length > 0 && display.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0)
				continue;
			values.Add(display);
			// Scanning stops once take distinct values are collected. The result is therefore the
			// first take distinct values met in row order, then sorted, not the alphabetically
			// first values of the whole column.
			if (values.Count >= take)
				break;
		}

		// truncated is also true when exactly take distinct values exist.
		return Ok(new
		{
			values = values.ToArray(),
			truncated = values.Count >= take
		});
	}

	/// <summary>
	/// Runs a pivot query. It collects every column the layout needs, loads the source table
	/// through the cache, aggregates with BuildPivotBI_js and pages the top-level rows. Timings for
	/// the load, the aggregation and the finished response are written with grava_log.
	/// </summary>
	[HttpPost]
	public async Task<IActionResult> QueryBI_js([FromBody] PivotQueryRequestBI_js request, CancellationToken cancellationToken)
	{
		// Null collections from the body become empty, so later code can enumerate them without
		// null checks.
		request.Rows ??= [];
		request.Columns ??= [];
		request.Values ??= [];
		request.Filters ??= [];
		request.ParentPath ??= [];
		// A parent path names the row being expanded and must be shorter than the row field list.
		// With rows [A, B], a one-label path expands to B children, while a two-label path has no
		// level below and is refused.
		if (request.ParentPath.Count >= request.Rows.Count && request.ParentPath.Count > 0)
			return BadRequest(new { message = "O nível solicitado não possui filhos." });

		// A layout with no rows, columns or values returns an empty result without loading any
		// data.
		if (request.Values.Count == 0 && request.Rows.Count == 0 && request.Columns.Count == 0)
			return Ok(PivotQueryResultBI_js.Empty("Arraste pelo menos um campo para linhas, colunas ou valores."));

		var requiredFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var dictionary = LoadDictionaryBI_js();
		var calculated = LoadCalculatedFieldsBI_js();
		// Values for #dt1#, #dt2#, ?Pdt1, ?Pdt2 and the four #tfiltro# parameters are built from
		// the request's user data.
		var formulaParameters = BuildCalculatedFormulaParametersBI_js(request.UserData);
		foreach (var row in request.Rows) AddSelectorBI_js(requiredFields, row.Field);
		foreach (var column in request.Columns) AddSelectorBI_js(requiredFields, column.Field);
		foreach (var value in request.Values)
		{
			// Calculated formulas are rewritten in place on the request: other calculated fields
			// are inlined, parameters substituted and DateDiffMonth calls folded into numbers.
			// BuildPivotBI_js later sees the expanded formula. Only dictionary fields named in the
			// result are added as selectors.
			if (string.Equals(value.Kind, "calculated", StringComparison.OrdinalIgnoreCase))
			{
				value.Formula = ExpandCalculatedFormulaBI_js(value.Formula, calculated);
				value.Formula = ExpandCalculatedDateFunctionsBI_js(ReplaceCalculatedFormulaParametersBI_js(value.Formula, formulaParameters));
				foreach (var fieldName in ExtractFormulaFieldsBI_js(value.Formula, dictionary.Keys))
					AddSelectorBI_js(requiredFields, fieldName);
			}
			else
				AddSelectorBI_js(requiredFields, string.IsNullOrWhiteSpace(value.BaseField) ? value.Field : value.BaseField);
		}
		// Filter fields are required too, even when they are not displayed.
		foreach (var filter in request.Filters) AddSelectorBI_js(requiredFields, filter.Field);
		var stopwatch = Stopwatch.StartNew();
		var loadStopwatchBI_js = Stopwatch.StartNew();
		// The load is the only asynchronous step. Its cache flag and elapsed time are copied into
		// the result.
		var cacheLoadResult = await LoadDataWithCacheInfoBI_js(request.UserData, requiredFields, cancellationToken);
		var table = cacheLoadResult.Data;
		var loadedFromCacheBI_js = cacheLoadResult.FromCache;
		var loadElapsedMs = loadStopwatchBI_js.ElapsedMilliseconds;
		grava_log("PERF QueryBI_js carga", loadElapsedMs.ToString(),
			$"fromCache={(loadedFromCacheBI_js ? "sim" : "nao")}; linhas={table?.Rows.Count ?? 0}; colunas={table?.Columns.Count ?? 0}");
		if (table is null)
		{
			var isConfigurationError = !HasDataSourceConfiguredBI_js();
			return StatusCode(500, new
			{
				message = isConfigurationError
					? "Este projeto ainda não possui uma fonte de dados configurada."
					: "Erro ao carregar dados.",
				needsConfiguration = isConfigurationError
			});
		}

		// If any required field is absent from the loaded table, the whole query fails with a 400
		// that lists the missing names.
		var missingFields = requiredFields.Where(field => !table.Columns.Contains(field)).ToArray();
		if (missingFields.Length > 0)
			return BadRequest(new { message = "A configuracao referencia campos que nao existem na consulta.", fields = missingFields });

		var aggregationStopwatch = Stopwatch.StartNew();
		// BuildPivotBI_js works on the full table; the paging below only trims the rows returned.
		var result = BuildPivotBI_js(table, request, formulaParameters, cancellationToken);
		result.AggregationElapsedMs = aggregationStopwatch.ElapsedMilliseconds;
		var sourceRows = table.Rows.Count;
		result.SourceRows = sourceRows;
		result.LoadElapsedMs = loadElapsedMs;
		result.FromCache = loadedFromCacheBI_js;
		result.ElapsedMs = stopwatch.ElapsedMilliseconds;
		grava_log("PERF QueryBI_js agregação", result.AggregationElapsedMs.ToString(),
			$"linhasOrigem={result.SourceRows}; linhasFiltradas={result.FilteredRows}; linhasResultado={result.Rows.Count}; colunas={result.ColumnPaths.Count}");
		// Page defaults to 1, and page size to 250, clamped to 1..1000. Paging applies only to
		// top-level requests with more rows than one page; child expansions return every child.
		// For 600 rows, page 3 and size 250, rows 501 to 600 are returned, and a page past the end
		// returns none. TotalCount counts all rows, including the grand total and calculated rows.
		var requestedPage = request.Page <= 0 ? 1 : request.Page;
		var requestedPageSize = Math.Clamp(request.PageSize <= 0 ? 250 : request.PageSize, 1, 1000);
		var allRows = result.Rows;
		result.TotalCount = allRows.Count;
		result.Page = requestedPage;
		result.PageSize = requestedPageSize;
		if (request.ParentPath.Count == 0 && allRows.Count > requestedPageSize)
		{
			var skip = (requestedPage - 1) * requestedPageSize;
			result.Rows = skip >= allRows.Count
				? []
				: allRows.Skip(skip).Take(requestedPageSize).ToList();
		}
		// Logs after the response has been sent, so the recorded status and elapsed time include
		// serialization.
		HttpContext.Response.OnCompleted(() =>
		{
			grava_log("PERF QueryBI_js resposta concluída", stopwatch.ElapsedMilliseconds.ToString(),
				$"status={HttpContext.Response.StatusCode}; linhasResultado={result.Rows.Count}; colunas={result.ColumnPaths.Count}");
			return Task.CompletedTask;
		});

		return Ok(result);
	}

	/// <summary>
	/// Makes padrao public for the company and module and guarantees a row literally named padrao.
	/// Every row matching the padrao predicate, including blank-named ones, is set public. If none
	/// of them is named padrao after trimming, a padrao row is inserted, copying the first match's
	/// creator and chart flag, or with an empty creator and nao when nothing matched. Failures are
	/// only logged.
	/// </summary>
	private void EnsureDefaultScenarioPublicBI_js(string empresa, string modulo)
	{
		var companySql = SqlValueBI_js(empresa);
		var moduleSql = SqlValueBI_js(modulo);
		var existing = ExecutaSQLDataTable(
			"Select cenario, criador, ngrafico from cenarios where empresa='" + companySql + "' " +
			"and modulo='" + moduleSql + "' and " + ScenarioPredicateBI_js("padrao"),
			fconexaocen(), "sqlite");
		var makePublicError = ExecutaSQLScalar(
			"Update cenarios set publico='sim' where empresa='" + companySql + "' " +
			"and modulo='" + moduleSql + "' and " + ScenarioPredicateBI_js("padrao"),
			fconexaocen(), "sqlite");
		if (!string.IsNullOrWhiteSpace(makePublicError))
			grava_log("Erro ao tornar o cenário padrão público no DefaultBIV8", makePublicError, "");
		// A blank-named row satisfies the predicate but not this check, so it leads to an
		// additional row named padrao.
		var defaultRecordExists = existing?.AsEnumerable().Any(row =>
			string.Equals(snull(row["cenario"], "").Trim(), "padrao", StringComparison.OrdinalIgnoreCase)) == true;
		if (defaultRecordExists)
			return;

		var firstScenario = existing?.AsEnumerable().FirstOrDefault();
		var owner = firstScenario == null ? string.Empty : snull(firstScenario["criador"], "");
		var savedChart = firstScenario != null && sbool(snull(firstScenario["ngrafico"], "")) ? "sim" : "nao";
		var insertError = ExecutaSQLScalar(
			"Insert into cenarios (empresa, modulo, cenario, criador, ngrafico, publico) values ('" +
			companySql + "','" + moduleSql + "','padrao','" + SqlValueBI_js(owner) + "','" + savedChart + "','sim')",
			fconexaocen(), "sqlite");
		if (!string.IsNullOrWhiteSpace(insertError))
			grava_log("Erro ao registrar o cenário padrão público no DefaultBIV8", insertError, "");
	}

	/// <summary>
	/// Returns criador of the first row matching the scenario predicate, or an empty string when
	/// none matches. With several matching rows the query order decides.
	/// </summary>
	private string LoadScenarioOwnerBI_js(string empresa, string modulo, string cenario)
	{
		var scenarioDataBI_js = ExecutaSQLDataTable(
			"Select criador from cenarios where empresa='" + SqlValueBI_js(empresa) + "' " +
			"and modulo='" + SqlValueBI_js(modulo) + "' and " + ScenarioPredicateBI_js(cenario),
			fconexaocen(), "sqlite");
		if (scenarioDataBI_js is null || scenarioDataBI_js.Rows.Count <= 0)
			return string.Empty;
		return snull(scenarioDataBI_js.Rows[0]["criador"], "");
	}

	/// <summary>
	/// Scans the config table for keys that start with company_ and end with _module_scenario plus
	/// the ending, so any user in between matches. Each key found is appended to candidateKeys,
	/// which is the caller's list of keys tried. The first non-blank value is returned with its
	/// key; the query has no ORDER BY, so with several matches the row order decides.
	/// </summary>
	private (string State, string Key) FindScenarioStateBI_js(
		string empresa,
		string modulo,
		string cenario,
		string ending,
		ICollection<string> candidateKeys)
	{
		var prefix = empresa + "_";
		var suffix = "_" + modulo + "_" + cenario + ending;
		// The prefix is compared in SQL with substr, and the suffix is then checked in C# ignoring
		// case. For company E1, module M, scenario S and ending _state, the prefix is E1_ and the
		// suffix _M_S_state, which the key E1_u9_M_S_state matches.
		var rows = ExecutaSQLDataTable(
			"Select key, value from config where substr(key,1," + prefix.Length.ToString(CultureInfo.InvariantCulture) + ")='" + SqlValueBI_js(prefix) + "'",
			fconexaoc(), "sqlite");
		if (rows is null)
			return (string.Empty, string.Empty);

		foreach (DataRow row in rows.Rows)
		{
			var key = snull(row["key"], "");
			if (!key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
				continue;
			if (!candidateKeys.Contains(key))
				candidateKeys.Add(key);
			var value = snull(row["value"], "");
			if (!string.IsNullOrWhiteSpace(value))
				return (value, key);
		}

		return (string.Empty, string.Empty);
	}

	/// <summary>
	/// Doubles single quotes for embedding in a '...' SQL literal; null becomes an empty string.
	/// </summary>
	private static string SqlValueBI_js(string value)
	{
		return (value ?? string.Empty).Replace("'", "''");
	}

	/// <summary>
	/// Trims the name. Null, empty or whitespace-only names and any casing of padrao all return
	/// padrao; other names keep their casing.
	/// </summary>
	private static string NormalizeScenarioNameBI_js(string? value)
	{
		var normalized = (value ?? string.Empty).Trim();
		return string.IsNullOrWhiteSpace(normalized) || normalized.Equals("padrao", StringComparison.OrdinalIgnoreCase)
			? "padrao"
			: normalized;
	}

	/// <summary>
	/// Builds the WHERE condition that matches a scenario name trimmed and case-insensitively. For
	/// padrao it also matches null or blank names, so blank rows count as padrao. SQLite's built-in
	/// lower() folds only ASCII letters, so names differing only in the case of accented letters
	/// stay distinct here.
	/// </summary>
	private static string ScenarioPredicateBI_js(string scenario)
	{
		var normalized = NormalizeScenarioNameBI_js(scenario);
		return normalized.Equals("padrao", StringComparison.OrdinalIgnoreCase)
			? "(trim(coalesce(cenario,''))='' or lower(trim(cenario))='padrao')"
			: "lower(trim(coalesce(cenario,'')))=lower('" + SqlValueBI_js(normalized) + "')";
	}

	/// <summary>
	/// Performs the same load as LoadDataWithCacheInfoBI_js but drops the flag that tells whether
	/// the cache was hit.
	/// </summary>
	private async Task<DataTable?> LoadDataBI_js(string? userData, ISet<string> selectors, CancellationToken cancellationToken)
		=> (await LoadDataWithCacheInfoBI_js(userData, selectors, cancellationToken)).Data;

	/// <summary>
	/// Loads the source table once per user-data signature: a cache check, then a per-signature
	/// gate, then a second check so callers that waited reuse the table the first caller loaded.
	/// CreateSignature receives only the user data, so the selectors play no part in the cache
	/// lookup.
	/// </summary>
	private async Task<(DataTable? Data, bool FromCache)> LoadDataWithCacheInfoBI_js(string? userData, ISet<string> selectors, CancellationToken cancellationToken)
	{
		var normalizedUserData = userData ?? string.Empty;
		var signature = PivotGridDataCache.CreateSignature(normalizedUserData);
		if (PivotGridDataCache.TryGet(signature, out var cached))
			return (cached!, true);

		var gate = PivotGridDataCache.GetLoadGate(signature);
		// WaitAsync sits outside the try, so a cancellation while waiting throws without calling
		// Release on a gate that was never acquired.
		await gate.WaitAsync(cancellationToken);
		try
		{
			if (PivotGridDataCache.TryGet(signature, out cached))
				return (cached!, true);

			// pega_dados receives the user data with date placeholders resolved to concrete dates.
			// It runs synchronously while the gate is held, and the cancellation token is not
			// passed to it.
			var loaded = pega_dados(NormalizeUserDataDatesBI_js(normalizedUserData), "", selectors);
			// Nothing is cached when the load returned null or the request was cancelled
			// meanwhile, but the loaded table is still returned to this caller.
			if (loaded is not null && !cancellationToken.IsCancellationRequested)
				PivotGridDataCache.Set(signature, loaded);
			return (loaded, false);
		}
		finally
		{
			gate.Release();
		}
	}

	/// <summary>
	/// Reads the field dictionary of the current module and company into a map keyed by campo,
	/// ignoring case; a repeated campo keeps its last row. The ALTER statements add the columns
	/// this method reads when they are absent; they run on every call, and their results are
	/// ignored.
	/// </summary>
	private Dictionary<string, PivotDictionaryFieldBI_js> LoadDictionaryBI_js()
	{
		var modulo = (ContextManager.GetValue("modulo") ?? string.Empty).Replace("'", "''");
		var empresa = (ContextManager.GetValue("lempresa") ?? string.Empty).Replace("'", "''");
		rodascalar("ALTER TABLE dicionario ADD COLUMN naomostrartotais TEXT", fconexaodic(), "sqlite");
		rodascalar("ALTER TABLE dicionario ADD COLUMN cpercentuaisv8 TEXT", fconexaodic(), "sqlite");
		rodascalar("ALTER TABLE dicionario ADD COLUMN cabecalhomodo TEXT", fconexaodic(), "sqlite");
		var table = ExecutaSQLDataTable(
			$"SELECT campo, amigavel, visivel, tamanho, formatacao, cpercentuais, cpercentuaisv8, cabecalhomodo, naomostrartotais FROM dicionario WHERE modulo='{modulo}' AND empresa='{empresa}'",
			fconexaodic(), "sqlite");
		var fields = new Dictionary<string, PivotDictionaryFieldBI_js>(StringComparer.OrdinalIgnoreCase);
		if (table is null) return fields;
		foreach (DataRow row in table.Rows)
		{
			var field = snull(row["campo"], "");
			if (string.IsNullOrWhiteSpace(field)) continue;
			// Width defaults to 0 when it does not parse and is never negative.
			_ = int.TryParse(snull(row["tamanho"], ""), out var width);
			if (width < 0) width = 0;
			// A field is hidden only when visivel is N, and header text wraps only for wrap. The
			// variation list prefers cpercentuaisv8 over cpercentuais when it is not blank.
			// NoTotals stays null when naomostrartotais is blank, so an unset value can be told
			// apart from false.
			fields[field] = new()
			{
				Caption = snull(row["amigavel"], ""),
				Visible = !string.Equals(snull(row["visivel"], ""), "N", StringComparison.OrdinalIgnoreCase),
				Width = width,
				Format = snull(row["formatacao"], ""),
				HeaderTextMode = table.Columns.Contains("cabecalhomodo") &&
					string.Equals(snull(row["cabecalhomodo"], ""), "wrap", StringComparison.OrdinalIgnoreCase)
					? "wrap" : "cut",
				Variation = table.Columns.Contains("cpercentuaisv8") && !string.IsNullOrWhiteSpace(snull(row["cpercentuaisv8"], ""))
					? snull(row["cpercentuaisv8"], "")
					: (table.Columns.Contains("cpercentuais") ? snull(row["cpercentuais"], "") : ""),
				NoTotals = table.Columns.Contains("naomostrartotais") &&
					!string.IsNullOrWhiteSpace(snull(row["naomostrartotais"], ""))
					? sbool(snull(row["naomostrartotais"], "")) : null
			};
		}
		return fields;
	}

	/// <summary>
	/// Reads calculated field definitions for the current module and company, keyed by name
	/// ignoring case. Rows without a name or a formula are skipped. The two ALTER statements add
	/// the variacoes and naomostrar columns when absent, and their results are ignored.
	/// </summary>
	private Dictionary<string, PivotCalculatedFieldBI_js> LoadCalculatedFieldsBI_js()
	{
		var modulo = SqlValueBI_js(ContextManager.GetValue("modulo"));
		var empresa = SqlValueBI_js(ContextManager.GetValue("lempresa"));
		rodascalar("ALTER TABLE CamposCalculados ADD COLUMN variacoes TEXT", fconexaodic(), "sqlite");
		rodascalar("ALTER TABLE CamposCalculados ADD COLUMN naomostrar TEXT", fconexaodic(), "sqlite");
		var table = ExecutaSQLDataTable(
			$"SELECT campo, amigavel, formula, formatacao, variacoes, naomostrar FROM CamposCalculados WHERE modulo='{modulo}' AND empresa='{empresa}'",
			fconexaodic(), "sqlite");
		var fields = new Dictionary<string, PivotCalculatedFieldBI_js>(StringComparer.OrdinalIgnoreCase);
		if (table is null) return fields;
		foreach (DataRow row in table.Rows)
		{
			var name = snull(row["campo"], "");
			var formula = snull(row["formula"], "");
			if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(formula)) continue;
			fields[name] = new()
			{
				Name = name,
				Caption = snull(row["amigavel"], ""),
				Formula = formula,
				Format = snull(row["formatacao"], ""),
				Variation = snull(row["variacoes"], ""),
				HiddenScopes = snull(row["naomostrar"], "")
			};
		}
		return fields;
	}

	/// <summary>
	/// Groups conditional formatting rules by field, ignoring case, in insertion order (rowid).
	/// Rows with no field, no condition, or condition 0 are skipped.
	/// </summary>
	private Dictionary<string, List<PivotConditionalRuleBI_js>> LoadConditionalFormattingBI_js()
	{
		var modulo = SqlValueBI_js(ContextManager.GetValue("modulo"));
		var empresa = SqlValueBI_js(ContextManager.GetValue("lempresa"));
		var table = ExecutaSQLDataTable(
			"SELECT campo, condicao, valor1, valor2, celula, totalcelula, totalgeral, todalinha, backcolor, forecolor, fontsize, fontname " +
			"FROM FormatacaoCondicional WHERE modulo='" + modulo + "' AND empresa='" + empresa + "' ORDER BY rowid",
			fconexaodic(), "sqlite");
		var rules = new Dictionary<string, List<PivotConditionalRuleBI_js>>(StringComparer.OrdinalIgnoreCase);
		if (table == null) return rules;
		foreach (DataRow row in table.Rows)
		{
			var field = snull(row["campo"], "");
			var condition = snull(row["condicao"], "");
			if (string.IsNullOrWhiteSpace(field) || string.IsNullOrWhiteSpace(condition) || condition == "0") continue;
			if (!rules.TryGetValue(field, out var fieldRules))
			{
				fieldRules = [];
				rules[field] = fieldRules;
			}
			fieldRules.Add(new()
			{
				Condition = condition,
				Value1 = snull(row["valor1"], ""),
				Value2 = snull(row["valor2"], ""),
				Cell = ConditionalBooleanBI_js(snull(row["celula"], "")),
				TotalCell = ConditionalBooleanBI_js(snull(row["totalcelula"], "")),
				GrandTotal = ConditionalBooleanBI_js(snull(row["totalgeral"], "")),
				WholeRow = ConditionalBooleanBI_js(snull(row["todalinha"], "")),
				BackgroundColor = snull(row["backcolor"], ""),
				ForegroundColor = snull(row["forecolor"], ""),
				FontSize = snull(row["fontsize"], ""),
				FontName = snull(row["fontname"], "")
			});
		}
		return rules;
	}

	/// <summary>
	/// Each call builds a new list through CloneBI_js, so fields sharing a base field, such as a
	/// column and its variations, do not share one list instance.
	/// </summary>
	private static List<PivotConditionalRuleBI_js> ConditionalRulesForFieldBI_js(Dictionary<string, List<PivotConditionalRuleBI_js>> rules, string field)
		=> rules.TryGetValue(field, out var fieldRules)
			? fieldRules.Select(rule => rule.CloneBI_js()).ToList()
			: [];

	/// <summary>
	/// The texts on, true, 1, sim and s count as true after trimming and lowercasing; null and
	/// anything else are false.
	/// </summary>
	private static bool ConditionalBooleanBI_js(string value)
		=> value?.Trim().ToLowerInvariant() is "on" or "true" or "1" or "sim" or "s";

	/// <summary>
	/// Maps a variation name, matched ignoring case and surrounding spaces, to its canonical
	/// camelCase form. acumulado is an alias of runningTotal, and unknown names become empty.
	/// </summary>
	private static string NormalizeVariationBI_js(string? variation)
	{
		return variation?.Trim().ToLowerInvariant() switch
		{
			"absolutevariation" => "absoluteVariation",
			"percentvariation" => "percentVariation",
			"runningtotal" or "acumulado" => "runningTotal",
			"percentofcolumntotal" => "percentOfColumnTotal",
			"percentofrowtotal" => "percentOfRowTotal",
			"percentofcolumngrandtotal" => "percentOfColumnGrandTotal",
			"percentofrowgrandtotal" => "percentOfRowGrandTotal",
			"percentofgrandtotal" => "percentOfGrandTotal",
			"percentoffirstrow" => "percentOfFirstRow",
			_ => string.Empty
		};
	}

	/// <summary>
	/// Splits on comma, semicolon or pipe, normalizes each entry, and drops unknown and repeated
	/// entries while keeping first-seen order. "percentvariation; Acumulado|foo,PercentVariation"
	/// yields percentVariation and runningTotal.
	/// </summary>
	private static IEnumerable<string> NormalizeVariationsBI_js(string? variations)
		=> (variations ?? string.Empty)
			.Split([',', ';', '|'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
			.Select(NormalizeVariationBI_js)
			.Where(variation => variation.Length > 0)
			.Distinct(StringComparer.Ordinal);

	/// <summary>
	/// Uppercases the first character for use in field names, so runningTotal becomes RunningTotal.
	/// </summary>
	private static string VariationDisplayNameBI_js(string variation)
		=> variation.Length == 0 ? string.Empty : char.ToUpperInvariant(variation[0]) + variation[1..];

	/// <summary>
	/// Gives captions for the known variations; any other value falls back to its display name.
	/// </summary>
	private static string VariationCaptionBI_js(string? variation)
	{
		return variation switch
		{
			"absoluteVariation" => "Variação absoluta",
			"percentVariation" => "Variação percentual",
			"runningTotal" => "Acumulado",
			"percentOfColumnTotal" => "% da coluna sobre o total",
			"percentOfRowTotal" => "% da linha sobre o total",
			"percentOfColumnGrandTotal" => "% da coluna sobre o total geral",
			"percentOfRowGrandTotal" => "% da linha sobre o total geral",
			"percentOfGrandTotal" => "% do total geral",
			"percentOfFirstRow" => "% s/ primeira linha",
			_ => VariationDisplayNameBI_js(variation ?? "")
		};
	}

	/// <summary>
	/// A caption configured under company_module_field_variation in the config.ini at mpathr()
	/// overrides the default. The default is the base caption followed by the variation caption in
	/// parentheses, for example Valor (Acumulado).
	/// </summary>
	private string VariationFieldCaptionBI_js(string baseCaption, string field, string variation)
	{
		var company = ContextManager.GetValue("lempresa") ?? string.Empty;
		var module = ContextManager.GetValue("modulo") ?? string.Empty;
		var key = company + "_" + module + "_" + field + "_" + variation;
		var configured = cread(mpathr() + "/config.ini", key, "", 0);
		return string.IsNullOrWhiteSpace(configured)
			? baseCaption + " (" + VariationCaptionBI_js(variation) + ")"
			: configured.Trim();
	}

	/// <summary>
	/// Returns the available field names that occur in the formula as whole words, ignoring case.
	/// Letters, digits and underscore next to a name block a match, while brackets do not. With
	/// fields qtd and qtd_total, the formula [qtd_total]/2 yields only qtd_total.
	/// </summary>
	private static string[] ExtractFormulaFieldsBI_js(string? formula, IEnumerable<string> availableFields)
	{
		if (string.IsNullOrWhiteSpace(formula)) return [];
		return availableFields
			.Where(field => Regex.IsMatch(formula, @"(?<![A-Za-z0-9_])" + Regex.Escape(field) + @"(?![A-Za-z0-9_])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}

	/// <summary>
	/// Starts the recursive inlining with an empty expansion stack at depth 0; a null formula
	/// becomes empty.
	/// </summary>
	private static string ExpandCalculatedFormulaBI_js(string? formula, IReadOnlyDictionary<string, PivotCalculatedFieldBI_js> calculated)
		=> ExpandCalculatedFormulaBI_js(formula ?? string.Empty, calculated, new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0);

	/// <summary>
	/// Replaces each reference to a calculated field, by name or caption, bracketed or bare, with
	/// that field's formula in parentheses, recursively. Longer aliases are tried first, so a
	/// longer name is not partly replaced by a shorter one. With ratio = profit/revenue and profit
	/// = revenue-cost, [ratio]*100 becomes ((revenue-cost)/revenue)*100.
	/// </summary>
	private static string ExpandCalculatedFormulaBI_js(string formula, IReadOnlyDictionary<string, PivotCalculatedFieldBI_js> calculated, HashSet<string> stack, int depth)
	{
		// Recursion stops at depth 12, returning the formula at that level unexpanded.
		if (depth >= 12 || string.IsNullOrWhiteSpace(formula)) return formula;

		var expanded = formula;
		foreach (var item in calculated.Values.OrderByDescending(value => Math.Max(value.Name.Length, value.Caption.Length)))
		{
			// A field that is already being expanded is skipped. For a cycle such as a = b + 1 and
			// b = a * 2, the inner reference is left as text instead of recursing forever.
			if (stack.Contains(item.Name)) continue;
			var aliases = new[] { item.Name, item.Caption }.Where(alias => !string.IsNullOrWhiteSpace(alias))
				.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
			foreach (var alias in aliases)
			{
				var bracketPattern = @"\[\s*" + Regex.Escape(alias) + @"\s*\]";
				var bareWordPattern = @"(?<![A-Za-z0-9_])" + Regex.Escape(alias) + @"(?![A-Za-z0-9_])";
				var hasBracketReference = Regex.IsMatch(expanded, bracketPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
				var hasWordReference = Regex.IsMatch(expanded, bareWordPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
				if (!hasBracketReference && !hasWordReference) continue;

				stack.Add(item.Name);
				var innerFormula = ExpandCalculatedFormulaBI_js(item.Formula, calculated, stack, depth + 1);
				stack.Remove(item.Name);
				var replacement = "(" + innerFormula + ")";
				// When an alias appears in brackets, only the bracketed occurrences are replaced;
				// bare words are replaced only when no bracketed form exists.
				expanded = hasBracketReference
					? Regex.Replace(expanded, bracketPattern, replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
					: Regex.Replace(expanded, bareWordPattern, replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			}
		}
		return expanded;
	}

	/// <summary>
	/// Aggregates the source table into a pivot result. One pass over the rows filters them,
	/// derives row labels and the column path, and adds each measure's value for the row, for every
	/// prefix of the column path, for the row total and, at top level, for the grand total. Columns
	/// and subtotal columns are then sorted, tree rows built from the cells, calculated rows
	/// inserted and variations applied.
	/// </summary>
	private PivotQueryResultBI_js BuildPivotBI_js(DataTable table, PivotQueryRequestBI_js request, IReadOnlyDictionary<string, string> formulaParameters, CancellationToken cancellationToken)
	{
		var rowFields = request.Rows.Select(item => item.Field).ToArray();
		var columnFields = request.Columns.Select(item => item.Field).ToArray();
		var measures = request.Values.ToArray();
		var parentPath = request.ParentPath.ToArray();
		// Only the levels this request needs are materialized: the parent path length plus one,
		// capped by the number of row fields. With rows [A, B, C] and parent path [x], labels come
		// from A and B, and the returned rows are the B children of x.
		var rowDepth = rowFields.Length == 0 ? 0 : Math.Min(parentPath.Length + 1, rowFields.Length);
		var hasParentPath = parentPath.Length > 0;
		// Plain and per-row calculated measures accumulate under a packed key: row id in the high
		// 32 bits, column id shifted left by 8, and measure index in the low 8 bits. Keys stay
		// distinct only while the measure index is below 256 and the column id below 2^24. Row id
		// 3, column id 2 and measure 1 give 12884902401.
		var cells = new Dictionary<long, PivotAccumulatorBI_js>();
		// Aggregate-level calculated measures keep one accumulator per row key, column key,
		// measure and source dependency, so the formula can later be evaluated on aggregated
		// inputs.
		var calculatedCells = new Dictionary<string, PivotAccumulatorBI_js>(StringComparer.Ordinal);
		// For each calculated measure, holds the source columns its formula names; other measures
		// map to an empty array.
		var calculatedDependencies = measures.Select((measure, measureIndex) => new
		{
			measureIndex,
			fields = string.Equals(measure.Kind, "calculated", StringComparison.OrdinalIgnoreCase)
				? ExtractFormulaFieldsBI_js(measure.Formula, table.Columns.Cast<DataColumn>().Select(column => column.ColumnName))
				: []
		}).ToDictionary(item => item.measureIndex, item => item.fields);
		// Distinct leaf column paths, keyed by PathKeyBI_js and capped at 160 entries.
		var columnPaths = new Dictionary<string, string[]>(StringComparer.Ordinal);
		var root = new PivotBuildNodeBI_js("", []);
		var filteredRows = 0;
		var processedRows = 0;
		var truncatedColumns = false;
		// Column id 0 is the row-total column; each column-path prefix met later gets the next id.
		var columnIdByKey = new Dictionary<string, int>(StringComparer.Ordinal) { [PivotTotalKey] = 0 };
		var nextColumnId = 1;
		// Row id 0 belongs to the empty path, which is the grand-total row; real paths are
		// numbered from 1.
		var rowKeyIds = new Dictionary<string, int> { [""] = 0 };
		var nextRowId = 1;
		var columnIndexByName = BuildColumnIndexBI_js(table);
		var compiledFilters = new List<(PivotFilterBI_js filter, HashSet<string>? allowedValues)>();
		foreach (var filter in request.Filters)
		{
			// A filter with values gets a case-insensitive set for membership tests; a filter
			// without values keeps null, and MatchesFiltersBI_js handles it without the set.
			HashSet<string>? allowedValues = filter.Values is { Count: > 0 }
				? new HashSet<string>(filter.Values, StringComparer.CurrentCultureIgnoreCase)
				: null;
			compiledFilters.Add((filter, allowedValues));
		}

		var measureAggregations = measures.Select(measure => NormalizeAggregationBI_js(measure.Aggregation)).ToArray();
		var measureIsCalculated = measures.Select(measure => string.Equals(measure.Kind, "calculated", StringComparison.OrdinalIgnoreCase)).ToArray();
		// A calculated measure whose formula calls Iif or Abs is evaluated for each source row,
		// and those results are aggregated. Other calculated measures are evaluated after
		// aggregation.
		var measureIsRowCalculated = measures.Select(measure =>
			string.Equals(measure.Kind, "calculated", StringComparison.OrdinalIgnoreCase) &&
			IsRowCalculatedFormulaBI_js(measure.Formula)).ToArray();
		var compiledRowCalculations = new Func<DataRow, object?>[measures.Length];
		for (var measureIndex = 0; measureIndex < measures.Length; measureIndex++)
		{
			if (!measureIsRowCalculated[measureIndex]) continue;
			var currentMeasureIndex = measureIndex;
			// The compiled fast path is used when the formula fits the Iif-sum pattern; otherwise
			// each row is evaluated through DataTable.Compute. currentMeasureIndex is copied so
			// that each lambda captures its own index rather than the shared loop variable.
			compiledRowCalculations[measureIndex] = TryCompileConditionalRowFormulaBI_js(
					measures[measureIndex].Formula,
					formulaParameters,
					columnIndexByName)
				?? (row => EvaluateCalculatedRowValueBI_js(
					measures[currentMeasureIndex].Formula,
					calculatedDependencies[currentMeasureIndex],
					formulaParameters,
					table,
					row,
					columnIndexByName));
		}
		var measureBaseFields = measures.Select(measure => string.IsNullOrWhiteSpace(measure.BaseField) ? measure.Field : measure.BaseField).ToArray();
		// For each distinct column path key, these store the prefix labels and their column ids,
		// so the prefix work happens once per distinct path rather than once per row.
		var columnPathsByLabel = new Dictionary<string, string[]>(StringComparer.Ordinal);
		var prefixCountsByLabel = new Dictionary<string, int[]>(StringComparer.Ordinal);
		var pathKeysByLabel = new Dictionary<string, int>(StringComparer.Ordinal);

		foreach (DataRow row in table.Rows)
		{
			if ((processedRows++ & 0b1111_1111_1111) == 0)
				cancellationToken.ThrowIfCancellationRequested();
			// Rows failing any filter are skipped before they affect counts or accumulators.
			if (!MatchesFiltersBI_js(table, row, compiledFilters, columnIndexByName)) continue;

			var labels = new string[rowDepth];
			for (var index = 0; index < rowDepth; index++)
				labels[index] = DisplayValueBI_js(ReadValueBI_js(table, row, rowFields[index], columnIndexByName));
			var columnPath = new string[columnFields.Length];
			for (var index = 0; index < columnFields.Length; index++)
				columnPath[index] = DisplayValueBI_js(ReadValueBI_js(table, row, columnFields[index], columnIndexByName));

			var columnPathKey = PathKeyBI_js(columnPath);
			// The first time a column path is seen, if 160 leaf paths are already stored, the new
			// path sets ColumnsTruncated and gets no prefix labels. Its rows still count toward
			// row totals but toward no column.
			if (!columnPathsByLabel.TryGetValue(columnPathKey, out var allColumnLabels))
			{
				var canStoreColumnPath = true;
				if (!columnPaths.ContainsKey(columnPathKey))
				{
					if (columnPaths.Count >= 160)
					{
						truncatedColumns = true;
						canStoreColumnPath = false;
					}
					else
						columnPaths[columnPathKey] = columnPath;
				}

				// Every prefix of the path becomes a label key, so [North, Q1] yields keys for
				// [North] and [North, Q1]. The leaf feeds its column and the shorter prefixes feed
				// subtotal columns. An empty path, when there are no column fields, yields no
				// keys, and its single column entry later reads column id 0, the row total.
				allColumnLabels = canStoreColumnPath
					? Enumerable.Range(1, columnPath.Length)
						.Select(prefixLength => PathKeyBI_js(columnPath.Take(prefixLength)))
						.Distinct(StringComparer.Ordinal)
						.ToArray()
					: [];
				columnPathsByLabel[columnPathKey] = allColumnLabels;
			}
			if (!prefixCountsByLabel.TryGetValue(columnPathKey, out var allColumnIds))
			{
				allColumnIds = allColumnLabels.Length == 0 ? [] : allColumnLabels.Select(key =>
				{
					if (!columnIdByKey.TryGetValue(key, out var id))
					{
						id = nextColumnId++;
						columnIdByKey[key] = id;
					}
					return id;
				}).ToArray();
				prefixCountsByLabel[columnPathKey] = allColumnIds;
			}
			// filteredRows counts every row that passes the filters, including rows outside the
			// expanded parent, so the no-data message depends on the filters alone.
			filteredRows++;
			// A row belongs to the expansion only if its first labels equal the parent path,
			// compared in the current culture ignoring case.
			var parentMatches = parentPath.Length == 0;
			if (!parentMatches && labels.Length >= parentPath.Length)
			{
				parentMatches = true;
				for (var index = 0; index < parentPath.Length; index++)
				{
					if (!string.Equals(labels[index], parentPath[index], StringComparison.CurrentCultureIgnoreCase))
					{
						parentMatches = false;
						break;
					}
				}
			}
			if (!parentMatches) continue;

			var path = labels.Take(rowDepth).ToArray();
			var rowKey = PathKeyBI_js(path);
			// Each distinct row path gets an id once and is added to the tree once. The tree
			// supplies the structure and order used when the result rows are built.
			if (!pathKeysByLabel.TryGetValue(rowKey, out var rowId))
			{
				if (!rowKeyIds.TryGetValue(rowKey, out rowId))
				{
					rowId = nextRowId++;
					rowKeyIds[rowKey] = rowId;
				}
				pathKeysByLabel[rowKey] = rowId;
				root.AddPathBI_js(path);
			}

			for (var measureIndex = 0; measureIndex < measures.Length; measureIndex++)
			{
				var aggregation = measureAggregations[measureIndex];
				// Per-row calculated measures feed the same packed cells as plain measures, using
				// the value computed for this source row.
				if (measureIsRowCalculated[measureIndex])
				{
					var value = compiledRowCalculations[measureIndex](row);
					var key = ((long)rowId << 32) | (uint)measureIndex;
					foreach (var columnId in allColumnIds) AddAggregateBI_js(cells, key | ((long)columnId << 8), value, aggregation);
					AddAggregateBI_js(cells, key, value, aggregation);
					// At top level with row fields, the value is also added to the grand-total row
					// (row id 0). With no row fields the row itself is the grand total, and child
					// requests take their grand total from a separate build, so both cases skip
					// this step to avoid double counting.
					if (!hasParentPath && rowDepth > 0)
					{
						long total = (uint)measureIndex;
						foreach (var columnId in allColumnIds) AddAggregateBI_js(cells, total | ((long)columnId << 8), value, aggregation);
						AddAggregateBI_js(cells, total, value, aggregation);
					}
				}
				else if (measureIsCalculated[measureIndex])
				{
					// Aggregate-level calculated measures accumulate each dependency column
					// separately under the row key for each column label and for the total column.
					// At top level they also accumulate under the empty grand-total row key.
					foreach (var dependency in calculatedDependencies[measureIndex])
					{
						var value = ReadValueBI_js(table, row, dependency, columnIndexByName);
						foreach (var columnLabel in allColumnLabels)
							AddCalculatedAggregateBI_js(calculatedCells, rowKey, columnLabel, measureIndex, dependency, value, aggregation);
						AddCalculatedAggregateBI_js(calculatedCells, rowKey, PivotGridDataBI_jsController.PivotTotalKey, measureIndex, dependency, value, aggregation);
						if (!hasParentPath && rowDepth > 0)
						{
							foreach (var columnLabel in allColumnLabels)
								AddCalculatedAggregateBI_js(calculatedCells, string.Empty, columnLabel, measureIndex, dependency, value, aggregation);
							AddCalculatedAggregateBI_js(calculatedCells, string.Empty, PivotGridDataBI_jsController.PivotTotalKey, measureIndex, dependency, value, aggregation);
						}
					}
				}
				else
				{
					// A plain measure reads its BaseField, or its Field when BaseField is blank,
					// so a measure whose BaseField names a column aggregates that column.
					var baseField = measureBaseFields[measureIndex];
					var value = ReadValueBI_js(table, row, baseField, columnIndexByName);
					var key = ((long)rowId << 32) | (uint)measureIndex;
					foreach (var columnId in allColumnIds)
						AddAggregateBI_js(cells, key | ((long)columnId << 8), value, aggregation);
					AddAggregateBI_js(cells, key, value, aggregation);

					if (!hasParentPath && rowDepth > 0)
					{
						long total = (uint)measureIndex;
						foreach (var columnId in allColumnIds)
							AddAggregateBI_js(cells, total | ((long)columnId << 8), value, aggregation);
						AddAggregateBI_js(cells, total, value, aggregation);
					}
				}
			}
		}

		// Leaf columns and subtotal prefixes are ordered by PivotPathComparerBI_js using the
		// request's column settings. The position in this order becomes each column's Index and
		// its v_ or s_ value key.
		var sortedColumns = columnPaths
			.OrderBy(item => item.Value, new PivotPathComparerBI_js(request.Columns))
			.ToList();
		// Subtotals are the proper prefixes of each leaf path, so [North, Q1] contributes [North]
		// and single-level paths contribute none.
		var subtotalPathSet = new Dictionary<string, string[]>(StringComparer.Ordinal);
		foreach (var column in sortedColumns)
		{
			for (var prefixLength = 1; prefixLength < column.Value.Length; prefixLength++)
			{
				var prefix = column.Value.Take(prefixLength).ToArray();
				subtotalPathSet.TryAdd(PathKeyBI_js(prefix), prefix);
			}
		}

		var subtotalColumns = subtotalPathSet
			.OrderBy(item => item.Value, new PivotPathComparerBI_js(request.Columns))
			.ToList();

		// A measure width above 0 is clamped to 40..2000, and 0 or less means no width.
		var result = new PivotQueryResultBI_js
		{
			FilteredRows = filteredRows,
			ColumnsTruncated = truncatedColumns,
			ColumnPaths = sortedColumns.Select((item, columnIndex) => new PivotColumnPathBI_js
			{
				Key = item.Key,
				Labels = item.Value,
				Index = columnIndex
			}).ToList(),
			ColumnSubtotals = subtotalColumns.Select((item, subtotalIndex) => new PivotColumnPathBI_js
			{
				Key = item.Key,
				Labels = item.Value,
				Index = subtotalIndex
			}).ToList(),
			Measures = measures.Select((measure, measureIndex) => new PivotMeasureResultBI_js
			{
				Field = measure.Field,
				Caption = string.IsNullOrWhiteSpace(measure.Caption) ? measure.Field : measure.Caption,
				Aggregation = NormalizeAggregationBI_js(measure.Aggregation),
				Index = measureIndex,
				Format = measure.Format ?? string.Empty,
				Width = measure.Width > 0 ? Math.Clamp(measure.Width, 40, 2000) : 0,
				HeaderTextMode = string.Equals(measure.HeaderTextMode, "wrap", StringComparison.OrdinalIgnoreCase) ? "wrap" : "cut",
				HiddenScopes = measure.HiddenScopes ?? string.Empty,
				Variation = measure.Variation ?? string.Empty
			}).ToList()
		};

		// When nothing is left after filtering, the result carries column and measure metadata but
		// no rows.
		if (filteredRows == 0)
		{
			result.Message = "Sem dados para a configuracao e os filtros atuais.";
			return result;
		}

		// Without row fields the result is a single grand-total row. Calculated rows need row
		// labels, so they are not applied here.
		if (rowDepth == 0)
		{
			result.Rows.Add(BuildResultRowBI_js(
				string.Empty,
				[],
				0,
				true,
				cells,
				calculatedCells,
				calculatedDependencies,
				sortedColumns,
				subtotalColumns,
				measures,
				rowKeyIds,
				columnIdByKey));
			ApplyVariationsBI_js(result, measures, columnFields.Length > 0, false);
			return result;
		}

		// For an expansion, the node at the parent path is looked up, and an unknown path yields
		// no child rows.
		var selectedNode = parentPath.Length == 0 ? root : root.FindPathBI_js(parentPath);
		if (selectedNode is not null)
		{
			var rowAxisField = request.Rows[rowDepth - 1];
			// Children are ordered by the row field of the deepest requested level.
			foreach (var child in selectedNode.OrderedChildrenBI_js(rowAxisField))
			{
				result.Rows.Add(BuildTreeRowBI_js(
					child,
					rowDepth - 1,
					request,
					cells,
					calculatedCells,
					calculatedDependencies,
					sortedColumns,
					subtotalColumns,
					measures,
					rowKeyIds,
					columnIdByKey));
			}
		}

		// At top level the grand total is appended last; ApplyVariationsBI_js looks for it as the
		// last grand-total row.
		if (!hasParentPath)
		{
			result.Rows.Add(BuildResultRowBI_js(
				string.Empty,
				[],
				0,
				true,
				cells,
				calculatedCells,
				calculatedDependencies,
				sortedColumns,
				subtotalColumns,
				measures,
				rowKeyIds,
				columnIdByKey));
		}
		else if (measures.Any(measure => NormalizeVariationBI_js(measure.Variation).Length > 0))
		{
			// A child request aggregates only its parent's rows, so the grand total that the
			// variations read comes from a build of the whole source without row fields or
			// variations. It is dropped again once the variations are applied.
			result.Rows.Add(BuildPivotBI_js(table, new PivotQueryRequestBI_js
			{
				Rows = [],
				Columns = request.Columns,
				Values = measures.Select(measure => new PivotValueFieldBI_js { Field = measure.Field, BaseField = measure.BaseField, Aggregation = measure.Aggregation, Kind = measure.Kind, Formula = measure.Formula }).ToList(),
				Filters = request.Filters,
				ParentPath = []
			}, formulaParameters, cancellationToken).Rows.Single());
		}

		// Calculated rows are inserted before variations are applied. They are computed from the
		// referenced rows' aggregated values, and the variations then transform their values too.
		ApplyCalculatedRowsBI_js(result, request, LoadCalculatedRowsBI_js());
		ApplyVariationsBI_js(result, measures, columnFields.Length > 0, hasParentPath);
		if (hasParentPath) result.Rows.RemoveAll(row => row.IsGrandTotal);

		return result;
	}

	/// <summary>
	/// Inserts the administrator-defined calculated rows into the level being returned. Top-level
	/// requests handle the first row field only, while an expansion handles the row field of the
	/// level its children sit on.
	/// </summary>
	private static void ApplyCalculatedRowsBI_js(
		PivotQueryResultBI_js result,
		PivotQueryRequestBI_js request,
		IReadOnlyList<PivotCalculatedRowBI_js> definitions)
	{
		if (definitions.Count == 0 || request.Rows == null || request.Rows.Count == 0)
			return;

		var parentLevel = request.ParentPath?.Count ?? 0;
		if (parentLevel > 0)
		{
			// An expansion's children are at level ParentPath.Count. That level's field exists
			// because QueryBI_js refuses parent paths as long as the row field list.
			var requestedField = request.Rows[parentLevel].Field;
			var definitionsForLevel = definitions
				.Where(definition => string.Equals(definition.Field, requestedField, StringComparison.OrdinalIgnoreCase))
				.ToArray();
			foreach (var definition in definitionsForLevel)
				InsertCalculatedRowBI_js(result.Rows, parentLevel, definition);
			return;
		}

		// The bound Math.Min(1, ...) limits top-level work to level 0; deeper levels are filled
		// when their expansions are requested.
		for (var level = 0; level < Math.Min(1, request.Rows.Count); level++)
		{
			var field = request.Rows[level].Field;
			var definitionsForLevel = definitions
				.Where(definition => string.Equals(definition.Field, field, StringComparison.OrdinalIgnoreCase))
				.ToArray();
			if (definitionsForLevel.Length == 0)
				continue;
			ApplyCalculatedRowsAtLevelBI_js(result.Rows, 0, level, definitionsForLevel);
		}
	}

	/// <summary>
	/// Descends through children, skipping grand totals, until it reaches targetLevel, then inserts
	/// the definitions there in id order.
	/// </summary>
	private static void ApplyCalculatedRowsAtLevelBI_js(
		List<PivotResultRowBI_js> rows,
		int currentLevel,
		int targetLevel,
		IReadOnlyList<PivotCalculatedRowBI_js> definitions)
	{
		if (currentLevel == targetLevel)
		{
			foreach (var definition in definitions)
				InsertCalculatedRowBI_js(rows, targetLevel, definition);
			return;
		}

		foreach (var row in rows.Where(row => !row.IsGrandTotal))
			ApplyCalculatedRowsAtLevelBI_js(row.Children, currentLevel + 1, targetLevel, definitions);
	}

	/// <summary>
	/// Inserts one calculated row among sibling rows. Each {reference} must match the label of a
	/// sibling that is not a grand total, which may be a calculated row inserted earlier. If any
	/// reference is missing, the row is not inserted. A value is computed for every value key the
	/// referenced rows carry.
	/// </summary>
	private static void InsertCalculatedRowBI_js(
		List<PivotResultRowBI_js> rows,
		int level,
		PivotCalculatedRowBI_js definition)
	{
		// A previous instance of the same definition is removed first, so applying the definitions
		// again does not duplicate rows.
		rows.RemoveAll(row => row.IsCalculated && row.CalculatedRowId == definition.Id);

		var references = Regex.Matches(definition.Formula, @"\{([^{}]+)\}")
			.Select(match => match.Groups[1].Value.Trim())
			.Where(value => value.Length > 0)
			.Distinct(StringComparer.CurrentCultureIgnoreCase)
			.ToArray();
		if (references.Length == 0) return;

		var dependencies = new Dictionary<string, PivotResultRowBI_js>(StringComparer.CurrentCultureIgnoreCase);
		// Ends as the highest index among the referenced rows.
		var firstDependencyIndex = -1;
		foreach (var reference in references)
		{
			var index = rows.FindIndex(row => !row.IsGrandTotal &&
				string.Equals(row.Label, reference, StringComparison.CurrentCultureIgnoreCase));
			if (index < 0) return;
			dependencies[reference] = rows[index];
			firstDependencyIndex = Math.Max(firstDependencyIndex, index);
		}

		var valueKeys = dependencies.Values
			.SelectMany(row => row.Values.Keys)
			.Distinct(StringComparer.Ordinal)
			.ToArray();
		var values = new Dictionary<string, object?>(StringComparer.Ordinal);
		foreach (var valueKey in valueKeys)
			values[valueKey] = EvaluateCalculatedRowFormulaBI_js(definition.Formula, dependencies, valueKey);

		// The row goes before the sibling labelled InsertBefore when one is found. Otherwise it
		// goes right after the last referenced row, but never after the grand total. With rows [A,
		// B, C, Total] and formula {A}+{C}, the row lands at index 3, just before Total.
		var beforeIndex = string.IsNullOrWhiteSpace(definition.InsertBefore)
			? -1
			: rows.FindIndex(row => !row.IsGrandTotal &&
				string.Equals(row.Label, definition.InsertBefore, StringComparison.CurrentCultureIgnoreCase));
		var grandTotalIndex = rows.FindIndex(row => row.IsGrandTotal);
		var fallbackInsertIndex = grandTotalIndex >= 0 ? grandTotalIndex : rows.Count;
		var insertIndex = beforeIndex >= 0
			? beforeIndex
			: Math.Min(firstDependencyIndex + 1, fallbackInsertIndex);

		// A fresh Guid in the id keeps row ids unique across responses and levels.
		rows.Insert(insertIndex, new PivotResultRowBI_js
		{
			Id = $"calculated-row-{definition.Id}-{level}-{Guid.NewGuid():N}",
			Label = definition.Description,
			Level = level,
			IsCalculated = true,
			CalculatedRowId = definition.Id,
			CalculatedInsertBefore = definition.InsertBefore,
			Values = values
		});
	}

	/// <summary>
	/// Evaluates a calculated row for one value key. Each {reference} becomes that row's numeric
	/// value in parentheses, or 0 when the value is missing or not numeric. With {A} = 10 and {B} =
	/// 4, {A}-{B}*2 becomes (10)-(4)*2 and evaluates to 2.
	/// </summary>
	private static object? EvaluateCalculatedRowFormulaBI_js(
		string formula,
		IReadOnlyDictionary<string, PivotResultRowBI_js> dependencies,
		string valueKey)
	{
		var expression = Regex.Replace(formula, @"\{([^{}]+)\}", match =>
		{
			var reference = match.Groups[1].Value.Trim();
			return dependencies.TryGetValue(reference, out var row) &&
					row.Values.TryGetValue(valueKey, out var value) &&
					DecimalValueBI_js(value) is { } numericValue
				? "(" + numericValue.ToString(CultureInfo.InvariantCulture) + ")"
				: "0";
		});
		// After substitution, only digits, exponent letters, arithmetic signs, parentheses, dots,
		// commas and whitespace may remain. Any other text outside the braces makes the result
		// null.
		if (!Regex.IsMatch(expression, @"^[0-9eE+\-*/().,\s]+$"))
			return null;
		try
		{
			// Commas are read as decimal points. Any failure, including a division by zero, yields
			// null.
			var result = new DataTable().Compute(expression.Replace(',', '.'), string.Empty);
			return result == DBNull.Value ? null : Convert.ToDecimal(result, CultureInfo.InvariantCulture);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Builds the row for one tree node and marks it expandable when more row fields lie below its
	/// level.
	/// </summary>
	private static PivotResultRowBI_js BuildTreeRowBI_js(
		PivotBuildNodeBI_js node,
		int level,
		PivotQueryRequestBI_js request,
		Dictionary<long, PivotAccumulatorBI_js> cells,
		Dictionary<string, PivotAccumulatorBI_js> calculatedCells,
		Dictionary<int, string[]> calculatedDependencies,
		List<KeyValuePair<string, string[]>> columns,
		List<KeyValuePair<string, string[]>> columnSubtotals,
		PivotValueFieldBI_js[] measures,
		Dictionary<string, int> rowKeyIds,
		Dictionary<string, int> columnIdByKey)
	{
		var values = BuildResultRowBI_js(node.Label, node.Path, level, false, cells, calculatedCells, calculatedDependencies, columns, columnSubtotals, measures, rowKeyIds, columnIdByKey);
		values.Path = node.Path;
		values.HasChildren = level + 1 < request.Rows.Count;
		return values;
	}

	/// <summary>
	/// Fills one result row's values under string keys: v_{column}_{measure} for each leaf column,
	/// s_{subtotal}_{measure} for each subtotal column, and total_{measure} for the row total. With
	/// 2 columns, 1 subtotal and 2 measures, that is 8 values. A path without a row id reads row id
	/// 0, the grand total.
	/// </summary>
	private static PivotResultRowBI_js BuildResultRowBI_js(
		string label,
		IEnumerable<string> path,
		int level,
		bool grandTotal,
		Dictionary<long, PivotAccumulatorBI_js> cells,
		Dictionary<string, PivotAccumulatorBI_js> calculatedCells,
		Dictionary<int, string[]> calculatedDependencies,
		List<KeyValuePair<string, string[]>> columns,
		List<KeyValuePair<string, string[]>> columnSubtotals,
		PivotValueFieldBI_js[] measures,
		Dictionary<string, int> rowKeyIds,
		Dictionary<string, int> columnIdByKey)
	{
		var pathList = path.ToArray();
		var rowKey = PathKeyBI_js(pathList);
		rowKeyIds.TryGetValue(rowKey, out var rowId);
		var row = new PivotResultRowBI_js
		{
			Id = grandTotal ? "grand-total-BI_js" : rowKey,
			Label = label,
			Level = level,
			IsGrandTotal = grandTotal
		};

		for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
		{
			var columnPath = columns[columnIndex].Key;
			columnIdByKey.TryGetValue(columnPath, out var columnId);
			for (var measureIndex = 0; measureIndex < measures.Length; measureIndex++)
			{
				var key = $"v_{columnIndex}_{measureIndex}";
				row.Values[key] = ResolveMeasureValueBI_js(rowId, columnId, rowKey, columnPath, measureIndex, measures[measureIndex], cells, calculatedCells, calculatedDependencies);
			}
		}

		for (var columnIndex = 0; columnIndex < columnSubtotals.Count; columnIndex++)
		{
			var columnPath = columnSubtotals[columnIndex].Key;
			columnIdByKey.TryGetValue(columnPath, out var columnId);
			for (var measureIndex = 0; measureIndex < measures.Length; measureIndex++)
			{
				var key = $"s_{columnIndex}_{measureIndex}";
				row.Values[key] = ResolveMeasureValueBI_js(rowId, columnId, rowKey, columnPath, measureIndex, measures[measureIndex], cells, calculatedCells, calculatedDependencies);
			}
		}

		for (var measureIndex = 0; measureIndex < measures.Length; measureIndex++)
		{
			row.Values[$"total_{measureIndex}"] = ResolveMeasureValueBI_js(rowId, 0, rowKey, PivotGridDataBI_jsController.PivotTotalKey, measureIndex, measures[measureIndex], cells, calculatedCells, calculatedDependencies);
		}

		return row;
	}

	/// <summary>
	/// Creates the accumulator on first use, then passes it the value and the normalized
	/// aggregation.
	/// </summary>
	private static void AddAggregateBI_js(Dictionary<long, PivotAccumulatorBI_js> cells, long key, object? value, string normalizedAggregation)
	{
		if (!cells.TryGetValue(key, out var accumulator))
		{
			accumulator = new PivotAccumulatorBI_js();
			cells[key] = accumulator;
		}

		accumulator.AddBI_js(value, normalizedAggregation);
	}

	/// <summary>
	/// String-keyed counterpart of AddAggregateBI_js, used for aggregate-level calculated measures.
	/// </summary>
	private static void AddCalculatedAggregateBI_js(
		Dictionary<string, PivotAccumulatorBI_js> cells,
		string rowKey,
		string columnKey,
		int measureIndex,
		string dependency,
		object? value,
		string normalizedAggregation)
	{
		var key = CalculatedCellKeyBI_js(rowKey, columnKey, measureIndex, dependency);
		if (!cells.TryGetValue(key, out var accumulator))
		{
			accumulator = new PivotAccumulatorBI_js();
			cells[key] = accumulator;
		}

		accumulator.AddBI_js(value, normalizedAggregation);
	}

	/// <summary>
	/// Reads one cell. Plain and per-row calculated measures read the packed cells, and a missing
	/// cell is null. Aggregate-level calculated measures read each dependency's aggregated value, 0
	/// when absent, and evaluate the formula on them; with sum, [a]/[b] gives sum(a)/sum(b), not a
	/// sum of row ratios.
	/// </summary>
	private static object? ResolveMeasureValueBI_js(
		int rowId,
		int columnId,
		string rowKey,
		string columnKey,
		int measureIndex,
		PivotValueFieldBI_js measure,
		Dictionary<long, PivotAccumulatorBI_js> cells,
		Dictionary<string, PivotAccumulatorBI_js> calculatedCells,
		Dictionary<int, string[]> calculatedDependencies)
	{
		if (!string.Equals(measure.Kind, "calculated", StringComparison.OrdinalIgnoreCase) ||
			IsRowCalculatedFormulaBI_js(measure.Formula))
		{
			var cellKey = CellKeyBI_js(rowId, columnId, measureIndex);
			var aggregation = NormalizeAggregationBI_js(measure.Aggregation);
			return cells.TryGetValue(cellKey, out var accumulator) ? accumulator.ValueBI_js(aggregation) : null;
		}

		// A formula without source dependencies is evaluated as a constant expression.
		var dependencies = calculatedDependencies.GetValueOrDefault(measureIndex) ?? [];
		if (dependencies.Length == 0)
		{
			return EvaluateCalculatedFormulaBI_js(
				measure.Formula,
				new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase));
		}

		var dependencyAggregation = NormalizeAggregationBI_js(measure.Aggregation);
		var dependencyValues = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
		foreach (var dependency in dependencies)
		{
			var dependencyKey = CalculatedCellKeyBI_js(rowKey, columnKey, measureIndex, dependency);
			var value = calculatedCells.TryGetValue(dependencyKey, out var accumulator)
				? accumulator.ValueBI_js(dependencyAggregation)
				: null;
			dependencyValues[dependency] = value is null ? decimal.Zero : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
		}

		return EvaluateCalculatedFormulaBI_js(measure.Formula, dependencyValues);
	}

	/// <summary>
	/// Decides how a calculated measure is evaluated: per source row when it calls Iif or Abs,
	/// otherwise after aggregation. [a]/[b] is evaluated after aggregation, while
	/// Iif([t]='C',[v],0) is evaluated per row.
	/// </summary>
	private static bool IsRowCalculatedFormulaBI_js(string? formula)
		=> !string.IsNullOrWhiteSpace(formula) && Regex.IsMatch(formula, @"\b(?:Iif|Abs)\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>
	/// Compiles a per-row formula made only of a signed sum of terms of the form Iif([field] op
	/// literal, [field] or Abs([field]), number). The result is a delegate that reads columns by
	/// index without DataTable.Compute. Any other text between or after the terms, an unknown field
	/// or an unparsable literal returns null, and the caller falls back to
	/// EvaluateCalculatedRowValueBI_js.
	/// </summary>
	private static Func<DataRow, object?>? TryCompileConditionalRowFormulaBI_js(
		string? formula,
		IReadOnlyDictionary<string, string> parameters,
		IReadOnlyDictionary<string, int> columnIndex)
	{
		if (string.IsNullOrWhiteSpace(formula)) return null;

		var expression = ReplaceCalculatedFormulaParametersBI_js(formula, parameters);
		expression = ExpandRowAggregateFunctionsBI_js(expression);
		var matches = Regex.Matches(
			expression,
			@"(?<sign>[+-]?)\s*\(*\s*Iif\s*\(\s*\[\s*(?<conditionField>[^\]]+?)\s*\]\s*(?<operator>==|=|!=|<>|>=|<=|>|<)\s*(?<literal>'(?:''|[^'])*'|#[^#]+#|-?\d+(?:\.\d+)?)\s*,\s*(?:(?<absolute>Abs)\s*\(\s*)?\[\s*(?<valueField>[^\]]+?)\s*\]\s*(?(absolute)\))\s*,\s*(?<otherwise>-?\d+(?:\.\d+)?)\s*\)\s*\)*",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		if (matches.Count == 0) return null;

		var offset = 0;
		var terms = new List<(int Sign, int ConditionIndex, string Operator, object Expected, int? ValueIndex, bool Absolute, decimal Otherwise)>();
		foreach (Match match in matches)
		{
			// Each match must follow the previous one with only whitespace in between; the regex
			// itself takes the sign and any surrounding parentheses.
			if (!string.IsNullOrWhiteSpace(expression[offset..match.Index])) return null;
			offset = match.Index + match.Length;

			var conditionField = match.Groups["conditionField"].Value.Trim();
			if (!columnIndex.TryGetValue(conditionField, out var conditionIndex)) return null;
			var valueField = match.Groups["valueField"].Value.Trim();
			if (!columnIndex.TryGetValue(valueField, out var valueColumnIndex)) return null;
			if (!TryParseCalculatedLiteralBI_js(match.Groups["literal"].Value, out var expected)) return null;
			if (!decimal.TryParse(
				match.Groups["otherwise"].Value,
				NumberStyles.Number,
				CultureInfo.InvariantCulture,
				out var otherwise)) return null;

			terms.Add((
				string.Equals(match.Groups["sign"].Value, "-", StringComparison.Ordinal) ? -1 : 1,
				conditionIndex,
				match.Groups["operator"].Value,
				expected!,
				valueColumnIndex,
				match.Groups["absolute"].Success,
				otherwise));
		}

		if (!string.IsNullOrWhiteSpace(expression[offset..])) return null;
		// For Iif([t]='C',[v],0) - Iif([t]='D',Abs([v]),0) and a row with t = D and v = -30, the
		// first term gives 0 and the second subtracts 30, so the result is -30. A null value
		// column counts as 0.
		return row =>
		{
			var total = decimal.Zero;
			foreach (var term in terms)
			{
				var value = term.Otherwise;
				if (CalculatedConditionMatchesBI_js(row[term.ConditionIndex], term.Operator, term.Expected))
				{
					value = DecimalValueBI_js(row[term.ValueIndex!.Value]) ?? decimal.Zero;
					if (term.Absolute) value = Math.Abs(value);
				}
				total += term.Sign * value;
			}
			return (object?)total;
		};
	}

	/// <summary>
	/// Substitutes parameter names with their literals, ignoring case, longest names first. A
	/// quoted occurrence such as '#dt1#' or "#dt1#" is replaced together with its quotes, so the
	/// literal is not wrapped twice. Remaining bare occurrences are replaced anywhere, without word
	/// boundaries. A MatchEvaluator is used, so a $ in a literal is not read as a group reference.
	/// </summary>
	private static string ReplaceCalculatedFormulaParametersBI_js(string formula, IReadOnlyDictionary<string, string> parameters)
	{
		var expression = formula;
		foreach (var (name, literal) in parameters.OrderByDescending(item => item.Key.Length))
		{
			expression = Regex.Replace(expression, @"'\s*" + Regex.Escape(name) + @"\s*'",
				_ => literal, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			expression = Regex.Replace(expression, "\"\\s*" + Regex.Escape(name) + "\\s*\"",
				_ => literal, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			expression = Regex.Replace(expression, Regex.Escape(name), _ => literal, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}

		return expression;
	}

	/// <summary>
	/// Removes quotes around #date# literals, then folds up to 16 DateDiffMonth(#start#, #end#)
	/// calls into whole-month counts based on year and month only, ignoring days. November of one
	/// year to February of the next gives 12 + 2 - 11 = 3. Folding stops at the first call whose
	/// literals do not parse as MM/dd/yyyy dates.
	/// </summary>
	private static string ExpandCalculatedDateFunctionsBI_js(string formula)
	{
		var expression = Regex.Replace(formula, @"'\s*(#[^#]+#)\s*'", "$1", RegexOptions.CultureInvariant);
		for (var iteration = 0; iteration < 16; iteration++)
		{
			var match = Regex.Match(
				expression,
				@"\bDateDiffMonth\s*\(\s*(?<start>#[^#]+#)\s*,\s*(?<end>#[^#]+#)\s*\)",
				RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			if (!match.Success) break;
			if (!TryParseCalculatedLiteralBI_js(match.Groups["start"].Value, out var start) ||
				!TryParseCalculatedLiteralBI_js(match.Groups["end"].Value, out var end) ||
				start is not DateTime startDate || end is not DateTime endDate)
			{
				break;
			}

			var months = (endDate.Year - startDate.Year) * 12 + endDate.Month - startDate.Month;
			expression = expression[..match.Index] + months.ToString(CultureInfo.InvariantCulture) +
			             expression[(match.Index + match.Length)..];
		}
		return expression;
	}

	/// <summary>
	/// Parses a formula literal. '...' becomes a string with '' unescaped; #MM/dd/yyyy# or
	/// #MM/dd/yyyy HH:mm:ss# becomes a DateTime; anything else is parsed as an invariant decimal. A
	/// #...# that is not such a date falls through to the decimal parse and fails.
	/// </summary>
	private static bool TryParseCalculatedLiteralBI_js(string text, out object? value)
	{
		var trimmed = text.Trim();
		if (trimmed.Length >= 2 && trimmed[0] == '\'' && trimmed[^1] == '\'')
		{
			value = trimmed[1..^1].Replace("''", "'");
			return true;
		}
		if (trimmed.Length >= 2 && trimmed[0] == '#' && trimmed[^1] == '#')
		{
			var inner = trimmed[1..^1];
			if (DateTime.TryParseExact(
				inner,
				["MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss"],
				CultureInfo.InvariantCulture,
				DateTimeStyles.AllowWhiteSpaces,
				out var parsedDate))
			{
				value = parsedDate;
				return true;
			}
		}
		if (decimal.TryParse(trimmed, NumberStyles.Number,
			CultureInfo.InvariantCulture, out var number))
		{
			value = number;
			return true;
		}
		value = null;
		return false;
	}

	/// <summary>
	/// Compares a row value with a literal according to the literal's type. Decimals compare
	/// numerically; DateTime literals compare as dates, parsing text with the current culture and
	/// then the invariant one; anything else compares as current-culture text ignoring case. Null
	/// or DBNull never matches, not even for &lt;&gt;, and unparsable numbers or dates and unknown
	/// operators give false.
	/// </summary>
	private static bool CalculatedConditionMatchesBI_js(object? raw, string comparisonOperator, object expected)
	{
		if (raw is null || raw == DBNull.Value) return false;
		int comparison;
		if (expected is decimal expectedNumber)
		{
			var actualNumber = DecimalValueBI_js(raw);
			if (actualNumber is null) return false;
			comparison = actualNumber.Value.CompareTo(expectedNumber);
		}
		else if (expected is DateTime expectedDate)
		{
			DateTime actualDate;
			if (raw is DateTime dateValue) actualDate = dateValue;
			else if (raw is DateTimeOffset offsetValue) actualDate = offsetValue.DateTime;
			else if (!DateTime.TryParse(Convert.ToString(raw, CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out actualDate) &&
				!DateTime.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out actualDate))
				return false;
			comparison = actualDate.CompareTo(expectedDate);
		}
		else
		{
			comparison = string.Compare(
				Convert.ToString(raw, CultureInfo.CurrentCulture),
				Convert.ToString(expected, CultureInfo.CurrentCulture),
				StringComparison.CurrentCultureIgnoreCase);
		}

		return comparisonOperator switch
		{
			"==" or "=" => comparison == 0,
			"<>" or "!=" => comparison != 0,
			">" => comparison > 0,
			">=" => comparison >= 0,
			"<" => comparison < 0,
			"<=" => comparison <= 0,
			_ => false
		};
	}

	/// <summary>
	/// Evaluates a formula for one row through DataTable.Compute. It substitutes the parameters and
	/// this row's dependency values as literals, longest names first, then rewrites the formula
	/// into DataTable expression syntax. Any evaluation failure yields null for this row.
	/// </summary>
	private static object? EvaluateCalculatedRowValueBI_js(
		string formula,
		IReadOnlyList<string> dependencies,
		IReadOnlyDictionary<string, string> parameters,
		DataTable table,
		DataRow row,
		IReadOnlyDictionary<string, int> columnIndex)
	{
		if (string.IsNullOrWhiteSpace(formula)) return null;

		var expression = ReplaceCalculatedFormulaParametersBI_js(formula, parameters);
		foreach (var dependency in dependencies.OrderByDescending(value => value.Length))
		{
			var literal = CalculatedFormulaLiteralBI_js(ReadValueBI_js(table, row, dependency, columnIndex));
			expression = Regex.Replace(expression, @"\[\s*" + Regex.Escape(dependency) + @"\s*\]",
				_ => literal, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			// Bare-word substitution is limited to identifier-like names; other names are replaced
			// only in brackets.
			if (Regex.IsMatch(dependency, "^[A-Za-z_][A-Za-z0-9_]*$"))
				expression = Regex.Replace(expression, @"(?<![A-Za-z0-9_])" + Regex.Escape(dependency) + @"(?![A-Za-z0-9_])",
					_ => literal, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}
		expression = Regex.Replace(expression, @"\bToDouble\s*\(", "(", RegexOptions.IgnoreCase);
		// Within one row Sum(x) is simply x, so the wrapper is removed before Compute, where Sum
		// would act as an aggregate.
		expression = ExpandRowAggregateFunctionsBI_js(expression);
		// C-style operators are mapped to the DataTable expression operators <>, =, AND and OR.
		expression = expression
			.Replace("!=", "<>", StringComparison.Ordinal)
			.Replace("==", "=", StringComparison.Ordinal)
			.Replace("&&", " AND ", StringComparison.Ordinal)
			.Replace("||", " OR ", StringComparison.Ordinal);
		// The DataTable expression language has IIF but no absolute-value function, so Abs calls
		// are rewritten into IIF form.
		expression = ExpandAbsFunctionsBI_js(expression);
		try
		{
			var result = new DataTable().Compute(expression, string.Empty);
			return result == DBNull.Value ? null : Convert.ToDecimal(result, CultureInfo.InvariantCulture);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Formats a value as a DataTable expression literal: NULL for null, #MM/dd/yyyy HH:mm:ss# for
	/// dates, an invariant number for anything convertible to decimal (so a numeric string or a
	/// bool becomes a number), and otherwise a quoted string with quotes doubled.
	/// </summary>
	private static string CalculatedFormulaLiteralBI_js(object? value)
	{
		if (value is null || value == DBNull.Value) return "NULL";
		if (value is DateTime date)
			return "#" + date.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "#";
		if (value is DateTimeOffset offset)
			return "#" + offset.DateTime.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "#";
		if (DecimalValueBI_js(value) is { } number)
			return number.ToString(CultureInfo.InvariantCulture);
		var text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
		return "'" + text.Replace("'", "''") + "'";
	}

	/// <summary>
	/// Replaces up to 32 Sum(...) wrappers with plain parentheses, using quote-aware matching, so
	/// Sum([a])+Sum([b]) becomes ([a])+([b]). An unbalanced call stops the rewriting.
	/// </summary>
	private static string ExpandRowAggregateFunctionsBI_js(string expression)
	{
		for (var index = 0; index < 32; index++)
		{
			var match = Regex.Match(expression, @"\bSum\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			if (!match.Success) break;
			var openIndex = expression.IndexOf('(', match.Index);
			var closeIndex = FindClosingParenthesisBI_js(expression, openIndex);
			if (closeIndex < 0) break;
			var inner = expression[(openIndex + 1)..closeIndex];
			expression = expression[..match.Index] + "(" + inner + ")" + expression[(closeIndex + 1)..];
		}
		return expression;
	}

	/// <summary>
	/// Rewrites up to 32 Abs(x) calls as IIF((x) &lt; 0, -(x), (x)), expanding nested calls inside
	/// x first. The replacement contains no Abs, so the next search finds the following call.
	/// Because x appears three times, the expression grows with each rewrite.
	/// </summary>
	private static string ExpandAbsFunctionsBI_js(string expression)
	{
		for (var index = 0; index < 32; index++)
		{
			var match = Regex.Match(expression, @"\bAbs\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			if (!match.Success) break;
			var openIndex = expression.IndexOf('(', match.Index);
			var closeIndex = FindClosingParenthesisBI_js(expression, openIndex);
			if (closeIndex < 0) break;
			var inner = ExpandAbsFunctionsBI_js(expression[(openIndex + 1)..closeIndex]);
			var replacement = "IIF((" + inner + ") < 0, -(" + inner + "), (" + inner + "))";
			expression = expression[..match.Index] + replacement + expression[(closeIndex + 1)..];
		}
		return expression;
	}

	/// <summary>
	/// Returns the index of the parenthesis that closes the one at openIndex, or -1. Parentheses
	/// inside single-quoted text are ignored, and '' inside quotes counts as an escaped quote; in
	/// ('a)b') the inner parenthesis does not close the call.
	/// </summary>
	private static int FindClosingParenthesisBI_js(string expression, int openIndex)
	{
		var depth = 0;
		var quoted = false;
		for (var index = openIndex; index < expression.Length; index++)
		{
			var character = expression[index];
			if (character == '\'')
			{
				if (index + 1 < expression.Length && expression[index + 1] == '\'')
				{
					index++;
					continue;
				}
				quoted = !quoted;
				continue;
			}
			if (quoted) continue;
			if (character == '(') depth++;
			else if (character == ')' && --depth == 0) return index;
		}
		return -1;
	}

	private static object? EvaluateCalculatedFormulaBI_js(string? formula, IReadOnlyDictionary<string, decimal> values)
	{
		if (string.IsNullOrWhiteSpace(formula)) return null;

		var expression = Regex.Replace(formula, "ToDouble\\s*\\(", "(", RegexOptions.IgnoreCase);
		expression = Regex.Replace(expression, @"Sum\s*\(\s*([A-Za-z_][A-Za-z0-9_]*)\s*\)", "$1", RegexOptions.IgnoreCase);
		expression = Regex.Replace(expression, @"e\.value\s*\(\s*['""]([^'""]+)['""]\s*\)", "$1", RegexOptions.IgnoreCase);
		foreach (var item in values.OrderByDescending(item => item.Key.Length))
		{
			expression = Regex.Replace(expression, @"\[\s*" + Regex.Escape(item.Key) + @"\s*\]", item.Value.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			expression = Regex.Replace(expression, @"(?<![A-Za-z0-9_])" + Regex.Escape(item.Key) + @"(?![A-Za-z0-9_])", item.Value.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}

		try
		{
			var result = new DataTable().Compute(expression, string.Empty);
			return result == DBNull.Value ? null : Convert.ToDecimal(result, CultureInfo.InvariantCulture);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Rewrites the accumulated values of every measure that has a variation. Without a column axis
	/// only the total_ keys vary, since the single column then repeats the row total. Ordinary rows
	/// are processed before the grand total, because their ratios read the grand total's original
	/// values.
	/// </summary>
	private static void ApplyVariationsBI_js(
		PivotQueryResultBI_js result,
		PivotValueFieldBI_js[] measures,
		bool hasColumnAxis,
		bool useProvidedFirstRowBaseline)
	{
		var grandTotal = result.Rows.LastOrDefault(row => row.IsGrandTotal);
		var columnsCount = hasColumnAxis ? result.ColumnPaths.Count : 0;
		for (var measureIndex = 0; measureIndex < measures.Length; measureIndex++)
		{
			var variation = NormalizeVariationBI_js(measures[measureIndex].Variation);
			if (variation.Length == 0) continue;
			var rows = result.Rows.Where(row => !row.IsGrandTotal).ToList();
			// When the request carries a first-row baseline on the measure, child requests use it;
			// otherwise the baseline is built from this result's first row. For percentOfFirstRow
			// it is also returned on result.Measures.
			var firstRowBaseline = useProvidedFirstRowBaseline
				? measures[measureIndex].FirstRowBaseline : null;
			if (variation == "percentOfFirstRow" && firstRowBaseline is null)
				firstRowBaseline = BuildFirstRowBaselineBI_js(rows.FirstOrDefault(), columnsCount, result.ColumnSubtotals, measureIndex);
			if (variation == "percentOfFirstRow") result.Measures[measureIndex].FirstRowBaseline = firstRowBaseline;
			ApplyVariationToLevelBI_js(rows, grandTotal, firstRowBaseline, columnsCount, result.ColumnSubtotals, measureIndex, variation);
			// On the grand total, percentOfFirstRow is cleared, runningTotal is left as
			// accumulated, and other variations are applied against the row itself, so
			// percentOfGrandTotal gives 1 there.
			if (grandTotal is not null)
			{
				if (variation == "percentOfFirstRow")
					ClearVariationValuesBI_js(grandTotal, columnsCount, result.ColumnSubtotals, measureIndex);
				else if (variation != "runningTotal")
					ApplyVariationToRowBI_js(grandTotal, grandTotal, null, columnsCount, result.ColumnSubtotals, measureIndex, variation);
			}
		}
	}

	/// <summary>
	/// Applies a variation to sibling rows and, recursively, to their children, with every level
	/// using the same first-row baseline. Without a column axis, absolute and percent variation
	/// replace each row total with its change from the previous sibling's original total. Totals
	/// 100, 120 and 90 give null, 0.2 and -0.25.
	/// </summary>
	private static void ApplyVariationToLevelBI_js(
		IReadOnlyList<PivotResultRowBI_js> rows,
		PivotResultRowBI_js? grandTotal,
		IReadOnlyDictionary<string, decimal?>? inheritedFirstRowBaseline,
		int columnCount,
		IReadOnlyList<PivotColumnPathBI_js> columnSubtotals,
		int measureIndex,
		string variation)
	{
		var levelFirstRowBaseline = inheritedFirstRowBaseline;
		decimal? previousTotal = null;
		foreach (var row in rows)
		{
			// The original total is read before ApplyVariationToRowBI_js clears it for these
			// variations.
			var currentTotal = DecimalValueBI_js(row.Values.GetValueOrDefault($"total_{measureIndex}"));
			ApplyVariationToRowBI_js(row, grandTotal, levelFirstRowBaseline, columnCount, columnSubtotals, measureIndex, variation);
			if (columnCount == 0 && variation is "absoluteVariation" or "percentVariation")
			{
				row.Values[$"total_{measureIndex}"] = VariationValueBI_js(currentTotal, previousTotal, variation);
				previousTotal = currentTotal;
			}
			if (row.Children.Count > 0)
				ApplyVariationToLevelBI_js(row.Children, grandTotal, levelFirstRowBaseline, columnCount, columnSubtotals, measureIndex, variation);
		}
	}

	/// <summary>
	/// Applies a variation to one row: leaf columns left to right, then subtotal columns grouped by
	/// level and parent, then the row total. runningTotal accumulates across columns and stays null
	/// until the first non-null value. Absolute and percent variation compare with the previous
	/// column. percentOf variations divide by the row total, by the grand total's column or total,
	/// or by the first-row baseline.
	/// </summary>
	private static void ApplyVariationToRowBI_js(
		PivotResultRowBI_js row,
		PivotResultRowBI_js? grandTotal,
		IReadOnlyDictionary<string, decimal?>? firstRowValues,
		int columnCount,
		IReadOnlyList<PivotColumnPathBI_js> columnSubtotals,
		int measureIndex,
		string variation)
	{
		var rowTotal = DecimalValueBI_js(row.Values.GetValueOrDefault($"total_{measureIndex}"));
		var grandTotalValue = grandTotal is null
			? null
			: DecimalValueBI_js(grandTotal.Values.GetValueOrDefault($"total_{measureIndex}"));
		var firstRowTotal = firstRowValues?.GetValueOrDefault($"total_{measureIndex}");

		decimal? previous = null;
		var runningTotal = decimal.Zero;
		var hasRunningTotal = false;
		for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
		{
			var key = $"v_{columnIndex}_{measureIndex}";
			var current = DecimalValueBI_js(row.Values.GetValueOrDefault(key));
			var grandTotalColumnValue = grandTotal is null
				? null
				: DecimalValueBI_js(grandTotal.Values.GetValueOrDefault(key));
			var firstRowColumnValue = firstRowValues?.GetValueOrDefault(key);
			if (variation == "runningTotal")
			{
				if (current is not null)
				{
					runningTotal += current.Value;
					hasRunningTotal = true;
				}
				row.Values[key] = hasRunningTotal ? runningTotal : null;
			}
			else
			{
				row.Values[key] = variation switch
				{
					"absoluteVariation" or "percentVariation" => VariationValueBI_js(current, previous, variation),
					"percentOfRowTotal" or "percentOfRowGrandTotal" => RatioBI_js(current, rowTotal),
					"percentOfColumnTotal" or "percentOfColumnGrandTotal" => RatioBI_js(current, grandTotalColumnValue),
					"percentOfGrandTotal" => RatioBI_js(current, grandTotalValue),
					"percentOfFirstRow" => RatioBI_js(current, firstRowColumnValue),
					_ => current
				};
			}
			// previous takes the original value even when it is null, so a gap makes the next
			// column's variation null as well.
			previous = current;
		}

		var subtotalTotals = new Dictionary<string, decimal?>(StringComparer.Ordinal);
		var subtotalRunningTotals = new Dictionary<string, decimal>(StringComparer.Ordinal);
		var runningSubtotalGroups = new HashSet<string>(StringComparer.Ordinal);
		foreach (var subtotal in columnSubtotals)
		{
			var key = $"s_{subtotal.Index}_{measureIndex}";
			var current = DecimalValueBI_js(row.Values.GetValueOrDefault(key));
			var grandTotalColumnValue = grandTotal is null
				? null
				: DecimalValueBI_js(grandTotal.Values.GetValueOrDefault(key));
			var firstRowColumnValue = firstRowValues?.GetValueOrDefault(key);
			// Subtotals are grouped by label count and parent labels, so running totals and
			// variations restart for each group. [North] falls in group 1: and [North, Q1] in
			// group 2:5:North.
			var groupKey = subtotal.Labels.Length + ":" +
				PathKeyBI_js(subtotal.Labels.Take(Math.Max(0, subtotal.Labels.Length - 1)));
			subtotalTotals.TryGetValue(groupKey, out var previousSubtotal);

			if (variation == "runningTotal")
			{
				if (current is not null)
				{
					subtotalRunningTotals[groupKey] = subtotalRunningTotals.GetValueOrDefault(groupKey) + current.Value;
					runningSubtotalGroups.Add(groupKey);
				}
				row.Values[key] = runningSubtotalGroups.Contains(groupKey) ? subtotalRunningTotals[groupKey] : null;
			}
			else
			{
				row.Values[key] = variation switch
				{
					"absoluteVariation" or "percentVariation" => VariationValueBI_js(current, previousSubtotal, variation),
					"percentOfRowTotal" or "percentOfRowGrandTotal" => RatioBI_js(current, rowTotal),
					"percentOfColumnTotal" or "percentOfColumnGrandTotal" => RatioBI_js(current, grandTotalColumnValue),
					"percentOfGrandTotal" => RatioBI_js(current, grandTotalValue),
					"percentOfFirstRow" => RatioBI_js(current, firstRowColumnValue),
					_ => current
				};
			}
			subtotalTotals[groupKey] = current;
		}

		// For absolute and percent variation the row total is cleared, and
		// ApplyVariationToLevelBI_js may refill it. For percentOfFirstRow it is divided by the
		// first row's total, and for other percentOf variations on ordinary rows by the grand
		// total. On the grand total, percentOf variations give 1. runningTotal totals are left
		// unchanged.
		if (variation is "absoluteVariation" or "percentVariation")
			row.Values[$"total_{measureIndex}"] = null;
		else if (variation == "percentOfFirstRow")
			row.Values[$"total_{measureIndex}"] = RatioBI_js(rowTotal, firstRowTotal);
		else if (variation.StartsWith("percentOf", StringComparison.Ordinal) && !row.IsGrandTotal)
			row.Values[$"total_{measureIndex}"] = RatioBI_js(rowTotal, grandTotalValue);
		else if (row.IsGrandTotal && variation.StartsWith("percent", StringComparison.OrdinalIgnoreCase))
			row.Values[$"total_{measureIndex}"] = variation == "percentVariation" ? null : decimal.One;
	}

	/// <summary>
	/// Sets every value of one measure on the given row to null.
	/// </summary>
	private static void ClearVariationValuesBI_js(
		PivotResultRowBI_js row,
		int columnCount,
		IReadOnlyList<PivotColumnPathBI_js> columnSubtotals,
		int measureIndex)
	{
		for (var index = 0; index < columnCount; index++)
			row.Values[$"v_{index}_{measureIndex}"] = null;
		foreach (var subtotal in columnSubtotals)
			row.Values[$"s_{subtotal.Index}_{measureIndex}"] = null;
		row.Values[$"total_{measureIndex}"] = null;
	}

	/// <summary>
	/// Snapshots the first row's values for one measure before any variation rewrites them; null
	/// when there is no row.
	/// </summary>
	private static Dictionary<string, decimal?>? BuildFirstRowBaselineBI_js(
		PivotResultRowBI_js? firstRow,
		int columnCount,
		IReadOnlyList<PivotColumnPathBI_js> columnSubtotals,
		int measureIndex)
	{
		if (firstRow is null) return null;
		var baseline = new Dictionary<string, decimal?>(StringComparer.Ordinal);
		for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
		{
			var key = $"v_{columnIndex}_{measureIndex}";
			baseline[key] = DecimalValueBI_js(firstRow.Values.GetValueOrDefault(key));
		}
		foreach (var subtotal in columnSubtotals)
		{
			var key = $"s_{subtotal.Index}_{measureIndex}";
			baseline[key] = DecimalValueBI_js(firstRow.Values.GetValueOrDefault(key));
		}

		var totalKey = $"total_{measureIndex}";
		baseline[totalKey] = DecimalValueBI_js(firstRow.Values.GetValueOrDefault(totalKey));
		return baseline;
	}

	/// <summary>
	/// absoluteVariation returns current minus previous. percentVariation returns the change as a
	/// fraction of previous, so 120 to 150 gives 0.25, and null when previous is 0. Either value
	/// missing gives null.
	/// </summary>
	private static object? VariationValueBI_js(decimal? current, decimal? previous, string variation)
	{
		if (current is null || previous is null) return null;
		if (variation == "absoluteVariation") return current.Value - previous.Value;
		return previous.Value == decimal.Zero ? null : (current.Value - previous.Value) / previous.Value;
	}

	/// <summary>
	/// Returns fractions, not percentages: 25 of 100 gives 0.25. A missing value, a missing total
	/// or a zero total gives null.
	/// </summary>
	private static object? RatioBI_js(decimal? value, decimal? total)
	{
		return value is not null && total is not null && total.Value != decimal.Zero
			? value.Value / total.Value : null;
	}

	/// <summary>
	/// Converts using the invariant culture; null, DBNull and anything unconvertible become null.
	/// </summary>
	private static decimal? DecimalValueBI_js(object? value)
	{
		if (value is null || value == DBNull.Value) return null;
		try
		{
			return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Applies all filters with AND. A filter with no field or a null value list is ignored. An
	/// empty value list excludes every row, unless it is an exclude filter, which then does
	/// nothing. Otherwise the row's display value is looked up in the filter's set, so filter
	/// values must match what DisplayValueBI_js produces, such as (vazio) for empty values and
	/// dd/MM/yyyy for dates.
	/// </summary>
	private static bool MatchesFiltersBI_js(
		DataTable table,
		DataRow row,
		IReadOnlyList<(PivotFilterBI_js filter, HashSet<string>? allowedValues)> filters,
		IReadOnlyDictionary<string, int> columnIndex)
	{
		foreach (var item in filters)
		{
			var filter = item.filter;
			var allowed = item.allowedValues;
			if (string.IsNullOrWhiteSpace(filter.Field) || filter.Values is null) continue;
			if (filter.Values.Count == 0)
			{
				if (filter.Exclude) continue;
				return false;
			}

			var display = DisplayValueBI_js(ReadValueBI_js(table, row, filter.Field, columnIndex));
			// The set exists here, because BuildPivotBI_js creates one for every filter with
			// values.
			var matches = allowed!.Contains(display);
			if (filter.Exclude ? matches : !matches) return false;
		}

		return true;
	}

	/// <summary>
	/// Maps column names to ordinals ignoring case; when names differ only in case, the first
	/// column wins.
	/// </summary>
	private static Dictionary<string, int> BuildColumnIndexBI_js(DataTable table)
	{
		var index = new Dictionary<string, int>(table.Columns.Count, StringComparer.OrdinalIgnoreCase);
		for (var columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
			index.TryAdd(table.Columns[columnIndex].ColumnName, columnIndex);
		return index;
	}

	/// <summary>
	/// Reads a field from a row and returns null for unknown fields. A non-empty value is returned
	/// as is. An empty value of a field listed in the table's TelleNo.CamposDataVirtuais property
	/// is derived from its source date column for the given period. Otherwise an empty string stays
	/// empty and DBNull becomes null.
	/// </summary>
	private static object? ReadValueBI_js(DataTable table, DataRow row, string field, IReadOnlyDictionary<string, int> columnIndex)
	{
		if (!columnIndex.TryGetValue(field, out var index)) return null;

		var value = row[index];
		if (value != DBNull.Value && value is not null && value.ToString()?.Length > 0)
			return value;

		if (table.ExtendedProperties["TelleNo.CamposDataVirtuais"] is Dictionary<string, (string NomeCp, string Periodo)> virtuais &&
			virtuais.TryGetValue(field, out var chave) && columnIndex.TryGetValue(chave.NomeCp, out var sourceIndex))
		{
			var sourceValue = row[sourceIndex];
			if (sourceValue == DBNull.Value || sourceValue is null) return null;
			// A source value that is neither a DateTime nor parseable with the current culture
			// gives null.
			if (sourceValue is not DateTime date && !DateTime.TryParse(sourceValue.ToString(), out date)) return null;
			return FormatDatePeriodBI_js(date, chave.Periodo);
		}

		return value == DBNull.Value ? null : value;
	}

	/// <summary>
	/// Turns a date into a period label using pt-BR names. For mes, the label is the two-digit
	/// month, a hyphen and the month name, so the text order follows month order. bimestre,
	/// trimestre, quadrimestre and semestre give the period number; month 5 is bimestre 3 and
	/// trimestre 2. Unknown periods fall back to dd/MM/yyyy.
	/// </summary>
	private static string FormatDatePeriodBI_js(DateTime date, string period)
	{
		var culture = CulturePtBrBI_js;
		return period.Trim().ToLowerInvariant() switch
		{
			"ano" => date.Year.ToString(CultureInfo.InvariantCulture),
			"mes" or "mês" => date.ToString("MM-MMMM", culture),
			"dia" => date.Day.ToString(CultureInfo.InvariantCulture),
			"data" => date.ToString("dd/MM/yyyy", culture),
			"hora" => date.ToString("HH", CultureInfo.InvariantCulture),
			"bimestre" => ((date.Month - 1) / 2 + 1).ToString(CultureInfo.InvariantCulture),
			"trimestre" => ((date.Month - 1) / 3 + 1).ToString(CultureInfo.InvariantCulture),
			"quadrimestre" => ((date.Month - 1) / 4 + 1).ToString(CultureInfo.InvariantCulture),
			"semestre" => ((date.Month - 1) / 6 + 1).ToString(CultureInfo.InvariantCulture),
			"ano/mes" or "ano/mês" => date.ToString("yyyy/MM-MMMM", culture),
			"dia da semana" => date.ToString("dddd", culture),
			_ => date.ToString("dd/MM/yyyy", culture)
		};
	}

	/// <summary>
	/// A shared pt-BR culture instance used for period labels.
	/// </summary>
	private static readonly CultureInfo CulturePtBrBI_js = new("pt-BR");

	/// <summary>
	/// Key of the row-total column: it has id 0 in the packed cells and is the column key of total
	/// accumulators in calculatedCells.
	/// </summary>
	private const string PivotTotalKey = "__TOTAL__";

	/// <summary>
	/// Joins the parts of calculated cell keys.
	/// </summary>
	private const string PathSeparatorBI_js = "\u001D";

	/// <summary>
	/// Text used for row and column labels, filters and member lists. Null and DBNull become
	/// (vazio), and dates keep only the day, so values from different times of the same day group
	/// together.
	/// </summary>
	private static string DisplayValueBI_js(object? value)
	{
		if (value is null || value == DBNull.Value) return "(vazio)";
		if (value is DateTime date) return date.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture);
		return Convert.ToString(value, CultureInfo.CurrentCulture) ?? "(vazio)";
	}

	/// <summary>
	/// Uses the same packing as the keys built inline in BuildPivotBI_js.
	/// </summary>
	private static long CellKeyBI_js(int rowId, int columnId, int measureIndex)
		=> ((long)rowId << 32) | ((long)columnId << 8) | (uint)measureIndex;

	/// <summary>
	/// Joins the row key, column key, measure index and dependency with the separator.
	/// </summary>
	private static string CalculatedCellKeyBI_js(
		string rowKey,
		string columnKey,
		int measureIndex,
		string dependency)
		=> rowKey + PivotGridDataBI_jsController.PathSeparatorBI_js + columnKey + PivotGridDataBI_jsController.PathSeparatorBI_js +
			measureIndex.ToString(CultureInfo.InvariantCulture) + PivotGridDataBI_jsController.PathSeparatorBI_js + dependency;

	/// <summary>
	/// Builds a key without collisions by prefixing each label with its length: [ab, c] gives
	/// 2:ab1:c and [a, bc] gives 1:a2:bc. An empty path gives the empty string, which is the
	/// grand-total row key.
	/// </summary>
	private static string PathKeyBI_js(IEnumerable<string> values)
	{
		var key = new StringBuilder();
		foreach (var value in values)
			key.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
		return key.ToString();
	}

	/// <summary>
	/// Array overload with the same output. Overload resolution picks it for string arrays and the
	/// IEnumerable overload for Take results.
	/// </summary>
	private static string PathKeyBI_js(string[] values)
	{
		if (values.Length == 0) return string.Empty;
		if (values.Length == 1)
			return values[0].Length.ToString(CultureInfo.InvariantCulture) + ':' + values[0];
		var key = new StringBuilder();
		for (var index = 0; index < values.Length; index++)
			key.Append(values[index].Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(values[index]);
		return key.ToString();
	}

	/// <summary>
	/// Maps aggregation aliases, ignoring case, to sum, avg, min, max, count or countDistinct; null
	/// or unknown names mean sum.
	/// </summary>
	private static string NormalizeAggregationBI_js(string? aggregation)
	{
		return aggregation?.Trim().ToLowerInvariant() switch
		{
			"avg" or "average" or "media" or "média" => "avg",
			"min" or "minimum" => "min",
			"max" or "maximum" => "max",
			"count" or "contagem" => "count",
			"countdistinct" or "distinctcount" or "contagemdistinta" => "countDistinct",
			_ => "sum"
		};
	}

	/// <summary>
	/// Blank names are not added.
	/// </summary>
	private static void AddSelectorBI_js(ISet<string> selectors, string? field)
	{
		if (!string.IsNullOrWhiteSpace(field)) selectors.Add(field);
	}

	/// <summary>
	/// The integer, floating-point and decimal types count as numeric, nullable or not; bool and
	/// dates do not.
	/// </summary>
	private static bool IsNumericTypeBI_js(Type type)
	{
		var actualType = Nullable.GetUnderlyingType(type) ?? type;
		return actualType == typeof(byte) || actualType == typeof(sbyte) ||
			actualType == typeof(short) || actualType == typeof(ushort) ||
			actualType == typeof(int) || actualType == typeof(uint) ||
			actualType == typeof(long) || actualType == typeof(ulong) ||
			actualType == typeof(float) || actualType == typeof(double) || actualType == typeof(decimal);
	}

	/// <summary>
	/// Client type names: date for DateTime and DateTimeOffset, boolean for bool, number for
	/// numeric types, and string for everything else.
	/// </summary>
	private static string GetFieldTypeBI_js(Type type)
	{
		var actualType = Nullable.GetUnderlyingType(type) ?? type;
		if (actualType == typeof(DateTime) || actualType == typeof(DateTimeOffset)) return "date";
		if (actualType == typeof(bool)) return "boolean";
		return IsNumericTypeBI_js(actualType) ? "number" : "string";
	}

	/// <summary>
	/// A data source counts as configured when module and company are set, the module's query.memo
	/// under intranet holds non-blank text, and the first aplicativos row for the module and
	/// company names both a connection type and a connection. It is used only to choose between the
	/// configuration message and the load-error message.
	/// </summary>
	private bool HasDataSourceConfiguredBI_js()
	{
		var modulo = ContextManager.GetValue("modulo") ?? string.Empty;
		var empresa = ContextManager.GetValue("lempresa") ?? string.Empty;
		if (string.IsNullOrWhiteSpace(modulo) || string.IsNullOrWhiteSpace(empresa))
			return false;

		var memoPath = Path.Combine(mpath(""), "intranet", modulo, "query.memo");
		var hasSelect = System.IO.File.Exists(memoPath) && !string.IsNullOrWhiteSpace(System.IO.File.ReadAllText(memoPath));
		if (hasSelect == false)
			return false;

		var safeModulo = modulo.Replace("'", "''");
		var safeEmpresa = empresa.Replace("'", "''");
		var table = ExecutaSQLDataTable(
			$"SELECT tipoconexao, tconexao FROM aplicativos WHERE modulo='{safeModulo}' AND empresa='{safeEmpresa}'",
			fconexaoap(),
			"sqlite");
		if (table == null || table.Rows.Count == 0)
			return false;

		var row = table.Rows[0];
		var connectionType = snull(row["tipoconexao"], "");
		var connectionName = snull(row["tconexao"], "");

		return !string.IsNullOrWhiteSpace(connectionType) && !string.IsNullOrWhiteSpace(connectionName);
	}

	/// <summary>
	/// Resolves date placeholders in the user-data JSON. Blank or #dt1#/#dt2# dates become today as
	/// dd/MM/yyyy, and blank or placeholder picks copy the resolved dates. Invalid JSON or a null
	/// object is returned unchanged; otherwise the object is reserialized, so the text can differ
	/// from the input beyond the dates.
	/// </summary>
	private string NormalizeUserDataDatesBI_js(string? userData)
	{
		if (string.IsNullOrWhiteSpace(userData))
			return userData ?? string.Empty;

		MyData? myDataChart;
		try
		{
			myDataChart = Newtonsoft.Json.JsonConvert.DeserializeObject<MyData>(userData);
		}
		catch
		{
			return userData;
		}

		if (myDataChart is null)
			return userData;

		var todayText = DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
		if (IsDatePlaceholderBI_js(myDataChart.dt1, "#dt1#")) myDataChart.dt1 = todayText;
		if (IsDatePlaceholderBI_js(myDataChart.dt2, "#dt2#")) myDataChart.dt2 = todayText;
		// Picks are resolved after dt1 and dt2, so they copy the already-resolved dates.
		if (IsDatePlaceholderBI_js(myDataChart.pick1, "#dt1#")) myDataChart.pick1 = myDataChart.dt1;
		if (IsDatePlaceholderBI_js(myDataChart.pick2, "#dt2#")) myDataChart.pick2 = myDataChart.dt2;

		return Newtonsoft.Json.JsonConvert.SerializeObject(myDataChart);
	}

	/// <summary>
	/// Builds the parameter map for calculated formulas. Start and end dates become #MM/dd/yyyy#
	/// literals under #dt1#/?Pdt1 and #dt2#/?Pdt2, taken from the picks or else the dates, and the
	/// four text filters become quoted strings. Unparsable user data still yields a map, with today
	/// for both dates and '' for the filters.
	/// </summary>
	private IReadOnlyDictionary<string, string> BuildCalculatedFormulaParametersBI_js(string? userData)
	{
		MyData? myDataChart;
		try
		{
			var normalizedUserData = NormalizeUserDataDatesBI_js(userData);
			myDataChart = Newtonsoft.Json.JsonConvert.DeserializeObject<MyData>(normalizedUserData);
		}
		catch
		{
			myDataChart = null;
		}

		var startLiteral = NormalizeDateLiteralBI_js(myDataChart?.pick1 ?? myDataChart?.dt1);
		var endLiteral = NormalizeDateLiteralBI_js(myDataChart?.pick2 ?? myDataChart?.dt2);

		return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["#dt1#"] = startLiteral,
			["#dt2#"] = endLiteral,
			["?Pdt1"] = startLiteral,
			["?Pdt2"] = endLiteral,
			["#tfiltro#"] = SqlStringLiteralBI_js(myDataChart?.tfiltro),
			["#tfiltro2#"] = SqlStringLiteralBI_js(myDataChart?.tfiltro2),
			["#tfiltro3#"] = SqlStringLiteralBI_js(myDataChart?.tfiltro3),
			["#tfiltro4#"] = SqlStringLiteralBI_js(myDataChart?.tfiltro4)
		};
	}

	/// <summary>
	/// A blank value counts as a placeholder, and so does the placeholder text in any case.
	/// </summary>
	internal static bool IsDatePlaceholderBI_js(string? valor, string placeholder)
	{
		return string.IsNullOrWhiteSpace(valor) || string.Equals(valor.Trim(), placeholder, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Tries the exact formats in order, day-first before month-first, so a text whose first two
	/// numbers are both 12 or less is read day-first. It then tries a pt-BR parse, and anything
	/// still unparsed becomes today. The output is #MM/dd/yyyy#, the form
	/// TryParseCalculatedLiteralBI_js and DataTable expressions read.
	/// </summary>
	internal static string NormalizeDateLiteralBI_js(string? value)
	{
		var texto = value?.Trim() ?? string.Empty;
		var formatos = new[] { "dd/MM/yyyy", "d/M/yyyy", "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd", "yyyyMMdd" };
		if (!DateTime.TryParseExact(texto, formatos, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var data) &&
			!DateTime.TryParse(texto, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.AllowWhiteSpaces, out data))
			data = DateTime.Today;
		return "#" + data.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#";
	}

	/// <summary>
	/// Quotes a text for formulas, doubling single quotes; null gives ''.
	/// </summary>
	internal static string SqlStringLiteralBI_js(string? value)
		=> "'" + (value ?? string.Empty).Replace("'", "''") + "'";
}
