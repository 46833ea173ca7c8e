/*
 * Serves the BI page and the JSON endpoints behind its settings dialog and runtime filter bar,
 * keeping all per-request state in ContextManager session values such as modulo, lempresa, login,
 * dt1/dt2, pick1/pick2 and tfiltro..tfiltro4. Project settings live in one aplicativos row,
 * matched by modulo and empresa, and in memo files under mpath("")/intranet/<modulo>. The Load*
 * endpoints read those sources into anonymous JSON objects. The gated Save* endpoints write back
 * the same columns and files, and most of them then invalidate PivotGridDataCache. DefaultBI_js
 * seeds the session period through InitializeOpeningPeriodBI_js, and ApplyRuntimeFiltersBI_js
 * later overwrites those session values. A static dictionary shared by all requests throttles open
 * statistics to one per company, login and module every five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using DevExpress.XtraReports.UI;
using System.Data;

namespace TelleNo.Architecture.Web.Controllers
{
    // Controller dedicado à rota DefaultBI_js — página do BI e suas configurações.
    public sealed partial class DefaultBI_jsController : BaseController
    {
        /// <summary>
        /// Gate for the configuration endpoints: it passes when the session login is "master" in
        /// any letter case, or when the session "adm" value is "sim" in any case; a null adm
        /// compares unequal and denies.
        /// </summary>
        private bool ConfiguracaoPermitidaBI_js()
        {
            var login = ContextManager.GetValue("login") ?? string.Empty;
            return string.Equals(login, "master", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ContextManager.GetValue("adm"), "sim", StringComparison.OrdinalIgnoreCase);
        }

        // Registra estatística da abertura da página do BI.
        [HttpPost("DefaultBI_js/RegisterOpenBI_js")]
        public IActionResult RegisterOpenBI_js()
        {
            // Each part is trimmed first, so a whitespace-only session value counts as missing in
            // the check below.
            var empresa = ContextManager.GetValue("lempresa")?.Trim() ?? string.Empty;
            var modulo = ContextManager.GetValue("modulo")?.Trim() ?? string.Empty;
            var login = ContextManager.GetValue("login")?.Trim() ?? string.Empty;

            // Without all three parts the open is not counted, but the call still answers 200 with
            // registered=false.
            if (string.IsNullOrWhiteSpace(empresa) || string.IsNullOrWhiteSpace(modulo) || string.IsNullOrWhiteSpace(login))
            {
                return Ok(new { registered = false });
            }

            var now = DateTime.UtcNow.Ticks;
            var key = string.Join(Convert.ToChar(31).ToString(), empresa, login, modulo);
            var registered = false;

            // Lock-free retry loop over the shared dictionary: it repeats only when another
            // request changed the entry between this read and this write.
            while (true)
            {
                // An absent key is claimed with TryAdd; if TryAdd fails another request added the
                // key first, so the loop reads that request's ticks on the next pass.
                if (!UltimaEstatisticaAberturaBI_js.TryGetValue(key, out var lastTicks))
                {
                    if (!UltimaEstatisticaAberturaBI_js.TryAdd(key, now))
                    {
                        continue;
                    }

                    registered = true;
                    break;
                }

                // Opens inside the window are ignored: with a last open at T and this one at T+3
                // s, the 30,000,000-tick gap is below the 50,000,000-tick window, so nothing is
                // recorded.
                if (now - lastTicks < JanelaEstatisticaAberturaBI_js)
                {
                    break;
                }

                // TryUpdate succeeds only while the stored ticks still equal lastTicks; if a
                // parallel request replaced them, the loop compares against the newer time, so
                // simultaneous opens register at most once per window.
                if (UltimaEstatisticaAberturaBI_js.TryUpdate(key, now, lastTicks))
                {
                    registered = true;
                    break;
                }
            }

            if (registered)
            {
                // estat runs outside the loop, once for each open that won the dictionary update,
                // with modulo passed in both the second and fourth argument.
                estat("BI", modulo, login, modulo);
            }

            return Ok(new { registered });
        }

        // Carrega todos os dados de configuração do BI diretamente da tabela aplicativos e dos arquivos do projeto.
        [HttpPost("DefaultBI_js/LoadConfigurationBI_js")]
        public IActionResult LoadConfigurationBI_js()
        {
            // Local reader for the project memos: a missing file yields an empty string and
            // content is trimmed, so a file holding only whitespace also reads as empty.
            static string ReadMemo(string directory, string fileName)
            {
                var filePath = Path.Combine(directory, fileName);
                if (!System.IO.File.Exists(filePath)) return String.Empty;
                return System.IO.File.ReadAllText(filePath).Trim();
            }

            // The permission check runs before any session read, schema change or query.
            if (!ConfiguracaoPermitidaBI_js()) return Forbid();

            var modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            var empresa = ContextManager.GetValue("lempresa") ?? String.Empty;

            if (String.IsNullOrWhiteSpace(modulo) || String.IsNullOrWhiteSpace(empresa))
            {
                return BadRequest(new { message = "Projeto ou empresa não informado." });
            }

            // Doubling single quotes keeps a name such as D'Ávila inside the quoted SQL literals
            // built below.
            var moduloSql = modulo.Replace("'", "''", StringComparison.Ordinal);
            var empresaSql = empresa.Replace("'", "''", StringComparison.Ordinal);

            // Adds the optional columns that the SELECT below names; the returned value is not
            // checked, so these statements run on every load whether or not the columns already
            // exist.
            rodascalar("ALTER TABLE aplicativos ADD COLUMN usarversaoantiga TEXT", fconexaoap(), "sqlite");
            rodascalar("ALTER TABLE aplicativos ADD COLUMN mostrarresumocliente TEXT", fconexaoap(), "sqlite");
            rodascalar("ALTER TABLE aplicativos ADD COLUMN filtroexpandido TEXT", fconexaoap(), "sqlite");

            // Only the first matching row is used later, so a duplicated modulo/empresa pair
            // resolves to whichever row the database returns first.
            var info = ExecutaSQLDataTable(
                $@"SELECT tipoconexao, tconexao, txtsenha, amigavel, outrajanela, ismobile0, ismobile, desativar,
                ultdata, bloquear, treeview, fixarexp, padrao, adm, ultdatu, automatico, exportar, ordenar,
                lstgrupo, ordem, image, cabec, borda, sair, lfavoritos, ltempo, ngrafico, scabec, areafiltros, oatalho, mostrarresumocliente,
                formato, formatoano, ndias, datelimite, datual, dmes, dano, ndatafinal, xdias,
                parametrosdireto, sobfiltro, nomefiltro, nomefiltro2, nomefiltro3, nomefiltro4,
                ttfiltro, ttfiltro2, ttfiltro3, ttfiltro4, ttfiltrop, ttfiltro2p, ttfiltro3p, ttfiltro4p, usarversaoantiga, filtroexpandido
                FROM aplicativos WHERE modulo='{moduloSql}' AND empresa='{empresaSql}'",
                fconexaoap(), "sqlite"
            );

            // A null result or zero rows both become 404, so the caller cannot tell a query
            // problem from an unknown project.
            if (info == null || info.Rows.Count == 0)
            {
                return NotFound(new { message = "Projeto não encontrado." });
            }

            var row = info.Rows[0];
            var query = String.Empty;
            // The main query memo is read the same way as ReadMemo; a missing file returns an
            // empty query.
            var queryPath = Path.Combine(mpath(""), "intranet", modulo, "query.memo");
            if (System.IO.File.Exists(queryPath))
            {
                query = System.IO.File.ReadAllText(queryPath).Trim();
            }

            var projectDirectory = Path.Combine(mpath(""), "intranet", modulo);
            var ctx = ContextManager.GetValue("ctx") ?? String.Empty;
            var pick1 = ContextManager.GetValue("pick1") ?? String.Empty;
            var pick2 = ContextManager.GetValue("pick2") ?? String.Empty;

            // Case-insensitive matching means an authorization stored as "ANA" still marks user
            // "ana" as authorized below.
            var authorizedUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // In autorizados the module is kept in the column projeto, with the same escaped
            // module and company values.
            var authorizedTable = ExecutaSQLDataTable(
                $"SELECT usuario FROM autorizados WHERE projeto='{moduloSql}' AND empresa='{empresaSql}'",
                fconexaoup(), "sqlite"
            );

            if (authorizedTable != null)
            {
                foreach (DataRow authorizedRow in authorizedTable.Rows)
                {
                    // Blank names are dropped so they never match a user.
                    var username = snull(authorizedRow["usuario"], "");
                    if (!String.IsNullOrWhiteSpace(username)) authorizedUsers.Add(username);
                }
            }

            var users = new List<object>();
            // Every non-blank user that ListaUser returns becomes an entry with its authorized
            // flag; names present only in autorizados are not listed.
            var usersTable = ListaUser(empresa, ContextManager.GetValue("login") ?? String.Empty, false);
            if (usersTable != null)
            {
                foreach (DataRow userRow in usersTable.Rows)
                {
                    var username = snull(userRow["nome"], "");
                    if (String.IsNullOrWhiteSpace(username)) continue;
                    users.Add(new { user = username, authorized = authorizedUsers.Contains(username) });
                }
            }

            // "Geral" is always first; later names are trimmed and compared case-insensitively in
            // the current culture, so a stored group "geral" is not added a second time.
            var groups = new List<string> { "Geral" };
            var groupsTable = ExecutaSQLDataTable("SELECT nome FROM grupos WHERE empresa='" + empresaSql + "' ORDER BY nome", fconexaogr(), "sqlite");
            if (groupsTable != null)
            {
                foreach (DataRow groupRow in groupsTable.Rows)
                {
                    var groupName = snull(groupRow["nome"], "").Trim();
                    if (String.IsNullOrWhiteSpace(groupName)) continue;
                    if (!groups.Contains(groupName, StringComparer.CurrentCultureIgnoreCase))
                    {
                        groups.Add(groupName);
                    }
                }
            }

            // Only the file name is kept and it is put under /images/; for example
            // "uploads/logo.png" becomes "/images/logo.png", while a blank value stays empty.
            var imagePath = snull(row["image"], "").Trim();
            if (!String.IsNullOrWhiteSpace(imagePath))
            {
                imagePath = "/images/" + Path.GetFileName(imagePath);
            }

            // The response groups the row by settings tab; the three connection fields pass
            // through decifrar, text flags through sbool and the rest are returned as stored text.
            // doNotSaveLastDate and saveLastDatePerUser appear under both experience and filters
            // and come from the same ultdata and ultdatu columns. The filters array always has
            // four entries whose suffixes "", "2", "3" and "4" match the column names and memo
            // files. referenceUrl escapes each session value with Uri.EscapeDataString.
            return Ok(new
            {
                modulo,
                connectionType = decifrar(snull(row["tipoconexao"], ""), false, false, ""),
                connectionString = decifrar(snull(row["tconexao"], ""), false, false, ""),
                password = decifrar(snull(row["txtsenha"], ""), false, false, ""),
                query,
                useOldVersion = info.Columns.Contains("usarversaoantiga") && sbool(snull(row["usarversaoantiga"], "")),
                experience = new
                {
                    friendlyName = snull(row["amigavel"], ""),
                    openInNewWindow = sbool(snull(row["outrajanela"], "")),
                    hideOnWeb = sbool(snull(row["ismobile0"], "")),
                    hideOnMobile = sbool(snull(row["ismobile"], "")),
                    disabled = sbool(snull(row["desativar"], "")),
                    doNotSaveLastDate = sbool(snull(row["ultdata"], "")),
                    lockMovement = sbool(snull(row["bloquear"], "")),
                    treeView = sbool(snull(row["treeview"], "")),
                    doNotSaveDefaultScenario = sbool(snull(row["padrao"], "")),
                    onlyAdminDeletesScenario = sbool(snull(row["adm"], "")),
                    saveLastDatePerUser = sbool(snull(row["ultdatu"], "")),
                    doNotSaveAutomatically = sbool(snull(row["automatico"], "")),
                    disableExport = sbool(snull(row["exportar"], "")),
                    preserveSelectOrder = sbool(snull(row["ordenar"], "")),
                    users
                },
                interfaceConfig = new
                {
                    group = String.IsNullOrWhiteSpace(snull(row["lstgrupo"], "")) ? "Geral" : snull(row["lstgrupo"], ""),
                    order = snull(row["ordem"], ""),
                    imagePath,
                    groups
                },
                visibility = new
                {
                    hideLogo = sbool(snull(row["cabec"], "")),
                    hideBorders = sbool(snull(row["borda"], "")),
                    hideBack = sbool(snull(row["sair"], "")),
                    hideScenarios = sbool(snull(row["lfavoritos"], "")),
                    hideRefreshTime = sbool(snull(row["ltempo"], "")),
                    hideChart = sbool(snull(row["ngrafico"], "")),
                    hideBiMenu = sbool(snull(row["scabec"], "")),
                    hideFilterArea = sbool(snull(row["areafiltros"], "")),
                    hidePeriodShortcuts = sbool(snull(row["oatalho"], "")),
                    showAggregationInClientMode = sbool(snull(row["mostrarresumocliente"], ""))
                },
                filters = new
                {
                    dateFormat = snull(row["formato"], ""),
                    yearOnlyFormat = sbool(snull(row["formatoano"], "")),
                    lastDays = snull(row["ndias"], ""),
                    periodQuery = ReadMemo(projectDirectory, "query_combo.memo"),
                    releaseDateLimits = sbool(snull(row["datelimite"], "")),
                    openCurrentDate = sbool(snull(row["datual"], "")),
                    openCurrentMonth = sbool(snull(row["dmes"], "")),
                    openCurrentYear = sbool(snull(row["dano"], "")),
                    hideEndDate = sbool(snull(row["ndatafinal"], "")),
                    initialDateMinusDays = snull(row["xdias"], ""),
                    doNotSaveLastDate = sbool(snull(row["ultdata"], "")),
                    saveLastDatePerUser = sbool(snull(row["ultdatu"], "")),
                    screenMessage = ReadMemo(projectDirectory, "msguser.memo"),
                    directParameters = snull(row["parametrosdireto"], ""),
                    enableSubFilter = sbool(snull(row["sobfiltro"], "")),
                    showExpanded = sbool(snull(row["filtroexpandido"], "")),
                    filters = new[]
                    {
                        new { name = snull(row["nomefiltro"], ""), hideAll = sbool(snull(row["ttfiltro"], "")), selectFirst = sbool(snull(row["ttfiltrop"], "")), query = ReadMemo(projectDirectory, "query_tfiltro.memo") },
                        new { name = snull(row["nomefiltro2"], ""), hideAll = sbool(snull(row["ttfiltro2"], "")), selectFirst = sbool(snull(row["ttfiltro2p"], "")), query = ReadMemo(projectDirectory, "query_tfiltro2.memo") },
                        new { name = snull(row["nomefiltro3"], ""), hideAll = sbool(snull(row["ttfiltro3"], "")), selectFirst = sbool(snull(row["ttfiltro3p"], "")), query = ReadMemo(projectDirectory, "query_tfiltro3.memo") },
                        new { name = snull(row["nomefiltro4"], ""), hideAll = sbool(snull(row["ttfiltro4"], "")), selectFirst = sbool(snull(row["ttfiltro4p"], "")), query = ReadMemo(projectDirectory, "query_tfiltro4.memo") }
                    }
                },
                lists = new
                {
                    companiesForDuplicate = CompaniesForDuplicateBI_js(),
                    logUsers = LogUsersBI_js(empresa)
                },
                referenceUrl = "/DicionarioBI/DicionarioBI?ctx=" + Uri.EscapeDataString(ctx) + "&pick1=" + Uri.EscapeDataString(pick1) + "&pick2=" + Uri.EscapeDataString(pick2)
            });
        }

        // Replica as empresas compatíveis usadas pelo formulário original para duplicar configurações.
        private List<string> CompaniesForDuplicateBI_js()
        {
            // reademps is read as a comma-separated list by the Split below.
            var companies = reademps();

            // Narrows the list to the session company unless the session has empresas=sim,
            // multi=true, or login adm or master; these are exact, case-sensitive comparisons. A
            // null lempresa also passes the first test and then produces an empty list.
            if (ContextManager.GetValue("lempresa") != ""
                && ContextManager.GetValue("empresas") != "sim"
                && ContextManager.GetValue("multi") != "true"
                && ContextManager.GetValue("login") != "adm"
                && ContextManager.GetValue("login") != "master")
            {
                companies = ContextManager.GetValue("lempresa") ?? String.Empty;
            }

            // Entries are trimmed and blanks dropped, so " b, A,," yields "A" and "b" after the
            // case-insensitive sort below.
            var companyList = companies
                .Split(',')
                .Select(company => company.Trim())
                .Where(company => !String.IsNullOrWhiteSpace(company))
                .ToList();
            companyList.Sort(StringComparer.CurrentCultureIgnoreCase);

            return companyList;
        }

        // Monta a lista de usuários para o controle de logs, sempre com adm e master.
        private List<string> LogUsersBI_js(string empresa)
        {
            // adm and master always open the list in that order; names from ListaUser are trimmed
            // and skipped when already present in any case, so "Master" is not added again.
            var logUsers = new List<string> { "adm", "master" };
            var users = ListaUser(empresa, ContextManager.GetValue("login") ?? String.Empty, false);

            if (users != null)
            {
                foreach (DataRow user in users.Rows)
                {
                    var username = snull(user["nome"], "").Trim();
                    if (!String.IsNullOrWhiteSpace(username) && !logUsers.Contains(username, StringComparer.CurrentCultureIgnoreCase))
                    {
                        logUsers.Add(username);
                    }
                }
            }

            return logUsers;
        }

        // Carrega as configurações de filtros/período sempre diretamente da tabela aplicativos.
        [HttpPost("DefaultBI_js/LoadRuntimeFiltersBI_js")]
        public IActionResult LoadRuntimeFiltersBI_js()
        {
            // Unlike the configuration endpoints, this runtime read has no
            // ConfiguracaoPermitidaBI_js check, so any session with a module and company can use
            // it.
            var modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            var empresa = ContextManager.GetValue("lempresa") ?? String.Empty;

            if (String.IsNullOrWhiteSpace(modulo) || String.IsNullOrWhiteSpace(empresa))
            {
                return BadRequest(new { message = "Projeto ou empresa não informado." });
            }

            var moduloSql = modulo.Replace("'", "''", StringComparison.Ordinal);
            var empresaSql = empresa.Replace("'", "''", StringComparison.Ordinal);

            // Selects only the columns read by BuildPeriodBI_js and BuildGeneralFilterBI_js.
            var info = ExecutaSQLDataTable(
                $@"SELECT formato, formatoano, ndias, ndatafinal, oatalho, tipoconexao, datual, dmes, dano, xdias,
                nomefiltro, nomefiltro2, nomefiltro3, nomefiltro4,
                ttfiltro, ttfiltro2, ttfiltro3, ttfiltro4, ttfiltrop, ttfiltro2p, ttfiltro3p, ttfiltro4p
                FROM aplicativos WHERE modulo='{moduloSql}' AND empresa='{empresaSql}'",
                fconexaoap(), "sqlite"
            );

            if (info == null || info.Rows.Count == 0)
            {
                return NotFound(new { message = "Projeto não encontrado." });
            }

            var row = info.Rows[0];
            var format = snull(row["formato"], "").Trim();
            // A blank format falls back to "string", which sends BuildPeriodBI_js into its
            // list-style branches.
            if (String.IsNullOrWhiteSpace(format)) format = "string";
            var connectionType = snull(row["tipoconexao"], "");
            // The current session selections are copied into ViewBag before the builders run their
            // memo queries.
            ViewBag.tfiltro = ContextManager.GetValue("tfiltro") ?? String.Empty;
            ViewBag.tfiltro2 = ContextManager.GetValue("tfiltro2") ?? String.Empty;
            ViewBag.tfiltro3 = ContextManager.GetValue("tfiltro3") ?? String.Empty;
            ViewBag.tfiltro4 = ContextManager.GetValue("tfiltro4") ?? String.Empty;

            var period = BuildPeriodBI_js(modulo, row, format, connectionType);
            var filters = new List<object>();

            // Filter numbers run from 1 to 4; a null from the builder is skipped, so the list can
            // hold 0 to 4 entries and the numbers can have gaps, such as 1 and 3.
            for (int number = 1; number <= 4; number++)
            {
                var filter = BuildGeneralFilterBI_js(modulo, row, format, connectionType, number);
                if (filter != null) filters.Add(filter);
            }

            return Ok(new { period, filters });
        }

        /// <summary>
        /// Chooses the period control in priority order: a non-blank period memo query, then a
        /// positive ndias, then the default opening-date flags; when none applies the type stays
        /// "none" with no options.
        /// </summary>
        private object BuildPeriodBI_js(string modulo, DataRow row, string format, string connectionType)
        {
            // Reads the period memo from the project folder; whitespace-only content counts as no
            // query.
            var periodQuery = ReadProjectMemoBI_js(modulo, "query_combo.memo");
            var yearOnlyFormat = sbool(snull(row["formatoano"], ""));
            var options = new List<object>();
            var periodType = "none";

            if (!String.IsNullOrWhiteSpace(periodQuery))
            {
                // The memo text passes through repc with empty arguments and then through repq
                // with the format, and it runs on the pega_conexao connection using the project's
                // connection type.
                var preparedQuery = repq(repc(periodQuery, "", "", "", "", ""), format);
                var periodTable = ExecutaSQLDataTable(preparedQuery, pega_conexao(), connectionType);

                // A query that returns no rows, or a null table, leaves the type at "none" even
                // though a memo exists.
                if (periodTable != null && periodTable.Rows.Count > 0)
                {
                    periodType = "list";
                    foreach (DataRow periodRow in periodTable.Rows)
                    {
                        // Column 0 gives the value and column 1 the text; a single-column result
                        // reuses the value as its text.
                        var value = snull(periodRow[0], "");
                        var text = periodTable.Columns.Count > 1 ? snull(periodRow[1], "") : value;
                        options.Add(new { value, text });
                    }
                }
            }
            else if (int.TryParse(snull(row["ndias"], "").Trim(), out var days) && days > 0)
            {
                // A positive ndias gives a month list (or year list) only for the "string" format;
                // other formats get a date picker without options.
                if (String.Equals(format, "string", StringComparison.OrdinalIgnoreCase))
                {
                    periodType = "list";

                    // The list starts at the first day of the current month or year and ends at
                    // the one holding today minus ndias; in mid-March with ndias 40 the limit
                    // falls in early February, so March and February are listed.
                    var now = DateTime.Now;
                    var limit = now.AddDays(-days);
                    var start = yearOnlyFormat ? new DateTime(now.Year, 1, 1) : new DateTime(now.Year, now.Month, 1);
                    var end = yearOnlyFormat ? new DateTime(limit.Year, 1, 1) : new DateTime(limit.Year, limit.Month, 1);

                    // Inclusive and newest first; the start moves back one step each pass until it
                    // passes the end, so at least the current month or year is always listed.
                    while (start >= end)
                    {
                        // Values are "yyyy" when yearOnlyFormat is set, otherwise year, slash and
                        // two-digit month, such as month 3 giving "/03" at the end.
                        var value = yearOnlyFormat
                            ? start.Year.ToString(CultureInfo.InvariantCulture)
                            : start.Year.ToString(CultureInfo.InvariantCulture) + "/" + start.Month.ToString("00", CultureInfo.InvariantCulture);

                        options.Add(new { value, text = value });
                        start = yearOnlyFormat ? start.AddYears(-1) : start.AddMonths(-1);
                    }
                }
                else
                {
                    // Any format other than "string" gets the "date" type, and options stay empty.
                    periodType = "date";
                }
            }
            else
            {
                // Without a period memo or a positive ndias, a period appears only when datual,
                // dmes or dano is set or xdias holds text.
                var hasDefaultOpeningDate = sbool(snull(row["datual"], ""))
                    || sbool(snull(row["dmes"], ""))
                    || sbool(snull(row["dano"], ""))
                    || !String.IsNullOrWhiteSpace(snull(row["xdias"], ""));

                if (hasDefaultOpeningDate && String.Equals(format, "string", StringComparison.OrdinalIgnoreCase))
                {
                    periodType = "list";

                    // For the "string" format the options are the current session dt1 and dt2
                    // values; blank ones are skipped and dt2 is left out when it equals dt1
                    // exactly.
                    var firstValue = ContextManager.GetValue("dt1") ?? String.Empty;
                    var secondValue = ContextManager.GetValue("dt2") ?? String.Empty;

                    if (!String.IsNullOrWhiteSpace(firstValue))
                    {
                        options.Add(new { value = firstValue, text = firstValue });
                    }

                    if (!String.IsNullOrWhiteSpace(secondValue) && !String.Equals(firstValue, secondValue, StringComparison.Ordinal))
                    {
                        options.Add(new { value = secondValue, text = secondValue });
                    }
                }
                else if (hasDefaultOpeningDate)
                {
                    // Non-string formats with an opening-date rule get a date picker and no
                    // options.
                    periodType = "date";
                }
            }

            // The session dates and picks are returned for every type, including "none", so the
            // client always receives the current selection.
            return new
            {
                type = periodType,
                format,
                options,
                firstValue = ContextManager.GetValue("dt1") ?? String.Empty,
                secondValue = ContextManager.GetValue("dt2") ?? String.Empty,
                pick1 = ContextManager.GetValue("pick1") ?? String.Empty,
                pick2 = ContextManager.GetValue("pick2") ?? String.Empty,
                hideEndDate = sbool(snull(row["ndatafinal"], "")),
                hideShortcuts = sbool(snull(row["oatalho"], ""))
            };
        }

        /// <summary>
        /// Number 1 maps to an empty suffix and 2 to 4 map to their digit, matching
        /// nomefiltro/ttfiltro/ttfiltrop and the memo names; number 3 reads query_tfiltro3.memo,
        /// nomefiltro3 and ttfiltro3.
        /// </summary>
        private object? BuildGeneralFilterBI_js(string modulo, DataRow row, string format, string connectionType, int number)
        {
            var suffix = number == 1 ? String.Empty : number.ToString(CultureInfo.InvariantCulture);
            var query = ReadProjectMemoBI_js(modulo, "query_tfiltro" + suffix + ".memo");

            // A filter without a memo query is left out of the response.
            if (String.IsNullOrWhiteSpace(query)) return null;

            // The filter memo is prepared and run the same way as the period query, on
            // pega_conexao with the project's connection type.
            var preparedQuery = repq(repc(query, "", "", "", "", ""), format);
            var filterTable = ExecutaSQLDataTable(preparedQuery, pega_conexao(), connectionType);

            // A query that returns nothing also drops the filter, so an empty list never shows up.
            if (filterTable == null || filterTable.Rows.Count == 0) return null;

            var options = new List<object>();
            if (!sbool(snull(row["ttfiltro" + suffix], ""))) options.Add(new { value = "Todos", text = "Todos" });

            foreach (DataRow filterRow in filterTable.Rows)
            {
                var value = snull(filterRow[0], "");
                var text = filterTable.Columns.Count > 1 ? snull(filterRow[1], "") : value;
                options.Add(new { value, text });
            }

            var label = snull(row["nomefiltro" + suffix], "").Trim();
            // A blank name falls back to "Filtro " plus the number, such as "Filtro 2".
            if (String.IsNullOrWhiteSpace(label)) label = "Filtro " + number.ToString(CultureInfo.InvariantCulture);

            return new
            {
                number,
                label,
                options,
                value = ContextManager.GetValue("tfiltro" + suffix) ?? String.Empty
            };
        }

        /// <summary>
        /// Builds the same intranet/&lt;modulo&gt; path as LoadConfigurationBI_js; a missing file
        /// returns empty text and the content is trimmed.
        /// </summary>
        private string ReadProjectMemoBI_js(string modulo, string fileName)
        {
            var filePath = Path.Combine(mpath(""), "intranet", modulo, fileName);
            if (!System.IO.File.Exists(filePath)) return String.Empty;
            return System.IO.File.ReadAllText(filePath).Trim();
        }

        // Aplica períodos e filtros gerais na sessão e guarda as últimas datas quando permitido.
        [HttpPost("DefaultBI_js/ApplyRuntimeFiltersBI_js")]
        public IActionResult ApplyRuntimeFiltersBI_js([FromBody] RuntimeFiltersRequestBI_js request)
        {
            // Only the module is required here; the company is not checked and there is no
            // permission gate.
            var modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            if (String.IsNullOrWhiteSpace(modulo)) return BadRequest(new { message = "Projeto não informado." });

            // Each null field is stored as an empty string, so applying clears any earlier
            // selection that the client leaves out.
            ContextManager.SetValue("tfiltro", request.Tfiltro ?? String.Empty);
            ContextManager.SetValue("tfiltro2", request.Tfiltro2 ?? String.Empty);
            ContextManager.SetValue("tfiltro3", request.Tfiltro3 ?? String.Empty);
            ContextManager.SetValue("tfiltro4", request.Tfiltro4 ?? String.Empty);
            ContextManager.SetValue("dt1", request.Dt1 ?? String.Empty);
            ContextManager.SetValue("dt2", request.Dt2 ?? String.Empty);
            ContextManager.SetValue("pick1", request.Pick1 ?? String.Empty);
            ContextManager.SetValue("pick2", request.Pick2 ?? String.Empty);

            // Esvazia o cache para reconsultar com os novos valores.
            PivotGridDataCache.InvalidateCurrent();

            // vfields is reset together with the cache invalidation above, after the new session
            // values are stored.
            ContextManager.SetValue("vfields", "");

            // Dates are kept unless ultdata is "true". The keys match the ones
            // InitializeOpeningPeriodBI_js reads: with per-user saving, login "ana" and module
            // "vendas" give "ana__vendas_dt1", otherwise "_vendas_dt1". The pick values are
            // written, not dt1 and dt2.
            if (readap("ultdata", modulo, "") != "true")
            {
                // A null login concatenates as empty, giving the prefix "_" and a key such as
                // "___vendas_dt1".
                var userPrefix = readap("ultdatu", modulo, "") == "true"
                    ? ContextManager.GetValue("login") + "_" : String.Empty;

                cwrite(mpathr() + "/config.ini", userPrefix + "_" + modulo + "_dt1", request.Pick1 ?? String.Empty);
                cwrite(mpathr() + "/config.ini", userPrefix + "_" + modulo + "_dt2", request.Pick2 ?? String.Empty);
            }

            // The same fields as ViewBag.UserDataBI_js on the page, filled from the request rather
            // than read back from the session.
            var data = new MyData
            {
                modulo = modulo,
                tfiltro = request.Tfiltro ?? String.Empty,
                tfiltro2 = request.Tfiltro2 ?? String.Empty,
                tfiltro3 = request.Tfiltro3 ?? String.Empty,
                tfiltro4 = request.Tfiltro4 ?? String.Empty,
                dt1 = request.Dt1 ?? String.Empty,
                dt2 = request.Dt2 ?? String.Empty,
                pick1 = request.Pick1 ?? String.Empty,
                pick2 = request.Pick2 ?? String.Empty
            };

            // data is a JSON text string from System.Text.Json nested inside the JSON response, so
            // the client has to parse it a second time.
            return Ok(new
            {
                applied = true,
                data = System.Text.Json.JsonSerializer.Serialize(data)
            });
        }

        // Salva as configurações de filtros, período e consulta diretamente nos mesmos campos/arquivos usados pelo frmupload original.
        [HttpPost("DefaultBI_js/SaveFiltersConfigurationBI_js")]
        public IActionResult SaveFiltersConfigurationBI_js([FromBody] FiltersConfigurationBI_js request)
        {
            // The permission check runs before any schema change or parsing of the request fields.
            if (!ConfiguracaoPermitidaBI_js()) return Forbid();

            // Flags are stored as the literal text "true" or "false", the form that the readers
            // pass to sbool.
            static string Flag(bool value) => value ? "true" : "false";

            var modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            var empresa = ContextManager.GetValue("lempresa") ?? String.Empty;

            if (String.IsNullOrWhiteSpace(modulo) || String.IsNullOrWhiteSpace(empresa))
            {
                return BadRequest(new { message = "Projeto ou empresa não informado." });
            }

            // Ensures the column exists before the UPDATE below writes it; the returned value is
            // not checked.
            rodascalar("ALTER TABLE aplicativos ADD COLUMN filtroexpandido TEXT", fconexaoap(), "sqlite");

            var filters = request.Filters ?? new List<FiltersGeneralItemBI_js>();
            // Each memo text may hold up to 2,000,000 characters; this check runs before any
            // write, so an oversized request changes neither the row nor the files.
            var sqlitePayloadTooLarge = (request.PeriodQuery?.Length ?? 0) > 2000000
                || (request.ScreenMessage?.Length ?? 0) > 2000000
                || filters.Any(filter => (filter.Query?.Length ?? 0) > 2000000);

            if (sqlitePayloadTooLarge)
            {
                return BadRequest(new { message = "Uma das consultas excedeu o tamanho permitido." });
            }

            // Preserva a mesma regra aplicada pelo frmupload original.
            var initialDateMinusDays = request.InitialDateMinusDays?.Trim() ?? String.Empty;
            var openCurrentDate = request.OpenCurrentDate;
            var openCurrentMonth = request.OpenCurrentMonth;
            var openCurrentYear = request.OpenCurrentYear;

            // Only one opening rule survives, in precedence order: a non-blank xdias clears all
            // three flags, datual clears dmes and dano, and dmes clears dano. For example datual
            // and dano both true with an empty xdias store datual=true and dano=false.
            if (!String.IsNullOrWhiteSpace(initialDateMinusDays))
            {
                openCurrentDate = false;
                openCurrentMonth = false;
                openCurrentYear = false;
            }
            else if (openCurrentDate)
            {
                openCurrentMonth = false;
                openCurrentYear = false;
            }
            else if (openCurrentMonth)
            {
                openCurrentYear = false;
            }

            // Garante que todos os quatro filtros gerais sejam persistidos, mesmo quando o cliente
            // envia um array vazio ou menor que o layout fixo de quatro posições.
            var paddedFilters = filters.Concat(Enumerable.Repeat(new FiltersGeneralItemBI_js(), 4)).Take(4).ToArray();

            // One UPDATE writes every filter column. ultdatu is forced to false whenever ultdata
            // is true. The filter list is padded with a single shared empty item repeated, and
            // anything past four entries is dropped by Take(4). The row count is not checked, so a
            // missing row still reports success as long as the returned text is blank.
            var sql =
                "UPDATE aplicativos SET " +
                "formato='" + EscapeFiltersSql(request.DateFormat) + "', " +
                "formatoano='" + Flag(request.YearOnlyFormat) + "', " +
                "ndias='" + EscapeFiltersSql(request.LastDays?.Trim()) + "', " +
                "datelimite='" + Flag(request.ReleaseDateLimits) + "', " +
                "datual='" + Flag(openCurrentDate) + "', " +
                "dmes='" + Flag(openCurrentMonth) + "', " +
                "dano='" + Flag(openCurrentYear) + "', " +
                "ndatafinal='" + Flag(request.HideEndDate) + "', " +
                "xdias='" + EscapeFiltersSql(initialDateMinusDays) + "', " +
                "ultdata='" + Flag(request.DoNotSaveLastDate) + "', " +
                "ultdatu='" + Flag(!request.DoNotSaveLastDate && request.SaveLastDatePerUser) + "', " +
                "parametrosdireto='" + EscapeFiltersSql(request.DirectParameters?.Trim()) + "', " +
                "sobfiltro='" + Flag(request.EnableSubFilter) + "', " +
                "filtroexpandido='" + Flag(request.ShowExpanded) + "', " +
                "nomefiltro='" + EscapeFiltersSql(paddedFilters[0].Name) + "', " +
                "nomefiltro2='" + EscapeFiltersSql(paddedFilters[1].Name) + "', " +
                "nomefiltro3='" + EscapeFiltersSql(paddedFilters[2].Name) + "', " +
                "nomefiltro4='" + EscapeFiltersSql(paddedFilters[3].Name) + "', " +
                "ttfiltro='" + Flag(paddedFilters[0].HideAll) + "', " +
                "ttfiltro2='" + Flag(paddedFilters[1].HideAll) + "', " +
                "ttfiltro3='" + Flag(paddedFilters[2].HideAll) + "', " +
                "ttfiltro4='" + Flag(paddedFilters[3].HideAll) + "', " +
                "ttfiltrop='" + Flag(paddedFilters[0].SelectFirst) + "', " +
                "ttfiltro2p='" + Flag(paddedFilters[1].SelectFirst) + "', " +
                "ttfiltro3p='" + Flag(paddedFilters[2].SelectFirst) + "', " +
                "ttfiltro4p='" + Flag(paddedFilters[3].SelectFirst) + "' " +
                "WHERE modulo='" + EscapeFiltersSql(modulo) + "' AND empresa='" + EscapeFiltersSql(empresa) + "'";

            // rodascalar's result is treated as an error message when it is non-blank; in that
            // case the request fails before any memo file is written.
            var updateError = rodascalar(sql, fconexaoap(), "sqlite");

            if (!String.IsNullOrWhiteSpace(updateError))
            {
                return BadRequest(new { message = updateError });
            }

            // Mantém a gravação dos memos confinada ao diretório intranet.
            var intranetRoot = Path.GetFullPath(Path.Combine(mpath(""), "intranet"));
            // GetFullPath resolves ".." segments, so a module such as "../x" resolves outside
            // intranet and fails the prefix test. A module that resolves to intranet itself also
            // fails, because a separator is required after the root.
            var projectDirectory = Path.GetFullPath(Path.Combine(intranetRoot, modulo));

            if (!projectDirectory.StartsWith(intranetRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { message = "Nome do projeto inválido." });
            }

            // Creates the project folder when it is missing; the call does nothing if it already
            // exists.
            Directory.CreateDirectory(projectDirectory);

            // Each memo is overwritten with trimmed content, and a null becomes an empty file,
            // which the readers treat as no query; padded filter slots therefore empty their
            // memos.
            WriteMemoFile(projectDirectory, "query_combo.memo", request.PeriodQuery);
            WriteMemoFile(projectDirectory, "msguser.memo", request.ScreenMessage);
            WriteMemoFile(projectDirectory, "query_tfiltro.memo", paddedFilters[0].Query);
            WriteMemoFile(projectDirectory, "query_tfiltro2.memo", paddedFilters[1].Query);
            WriteMemoFile(projectDirectory, "query_tfiltro3.memo", paddedFilters[2].Query);
            WriteMemoFile(projectDirectory, "query_tfiltro4.memo", paddedFilters[3].Query);

            // The cache is invalidated only after the row and all six files are written.
            PivotGridDataCache.InvalidateCurrent();

            return Ok(new { saved = true, message = "Filtros e período salvos com sucesso." });
        }

        // Salva apenas as opções de visibilidade no registro atual da tabela aplicativos.
        [HttpPost("DefaultBI_js/SaveVisibilityConfigurationBI_js")]
        public IActionResult SaveVisibilityConfigurationBI_js([FromBody] VisibilityConfigurationBI_js request)
        {
            // Same permission gate as the other configuration saves.
            if (!ConfiguracaoPermitidaBI_js()) return Forbid();

            static string Flag(bool value) => value ? "true" : "false";

            var modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            var empresa = ContextManager.GetValue("lempresa") ?? String.Empty;

            if (String.IsNullOrWhiteSpace(modulo) || String.IsNullOrWhiteSpace(empresa))
            {
                return BadRequest(new { message = "Projeto ou empresa não informado." });
            }

            // Ensures the column exists before the UPDATE writes it; the returned value is not
            // checked.
            rodascalar("ALTER TABLE aplicativos ADD COLUMN mostrarresumocliente TEXT", fconexaoap(), "sqlite");

            // Writes only the ten visibility flags as "true"/"false" text; every other column of
            // the row stays as it was.
            var sql =
                "UPDATE aplicativos SET " +
                "cabec='" + Flag(request.HideLogo) + "', " +
                "borda='" + Flag(request.HideBorders) + "', " +
                "sair='" + Flag(request.HideBack) + "', " +
                "lfavoritos='" + Flag(request.HideScenarios) + "', " +
                "ltempo='" + Flag(request.HideRefreshTime) + "', " +
                "ngrafico='" + Flag(request.HideChart) + "', " +
                "scabec='" + Flag(request.HideBiMenu) + "', " +
                "areafiltros='" + Flag(request.HideFilterArea) + "', " +
                "oatalho='" + Flag(request.HidePeriodShortcuts) + "', " +
                "mostrarresumocliente='" + Flag(request.ShowAggregationInClientMode) + "' " +
                "WHERE modulo='" + EscapeVisibilitySql(modulo) + "' AND empresa='" + EscapeVisibilitySql(empresa) + "'";

            // A non-blank result from rodascalar is returned to the client as a 400 message.
            var updateError = rodascalar(sql, fconexaoap(), "sqlite");

            if (!String.IsNullOrWhiteSpace(updateError))
            {
                return BadRequest(new { message = updateError });
            }

            // Unlike the filter and main saves, this save does not invalidate PivotGridDataCache.
            return Ok(new { saved = true, message = "Visibilidade salva com sucesso." });
        }

        // Salva apenas os campos de interface do registro atual da tabela aplicativos.
        [HttpPost("DefaultBI_js/SaveInterfaceConfigurationBI_js")]
        public IActionResult SaveInterfaceConfigurationBI_js([FromBody] InterfaceConfigurationBI_js request)
        {
            // Same permission gate as the other configuration saves.
            if (!ConfiguracaoPermitidaBI_js()) return Forbid();

            var modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            var empresa = ContextManager.GetValue("lempresa") ?? String.Empty;

            if (String.IsNullOrWhiteSpace(modulo) || String.IsNullOrWhiteSpace(empresa))
            {
                return BadRequest(new { message = "Projeto ou empresa não informado." });
            }

            // A blank group falls back to "Geral", which is the same default
            // LoadConfigurationBI_js shows for a blank lstgrupo.
            var group = String.IsNullOrWhiteSpace(request.Group) ? "Geral" : request.Group.Trim();
            // The group is measured after trimming and the order before trimming: 250 and 50
            // characters at most.
            if (group.Length > 250 || (request.Order?.Length ?? 0) > 50)
            {
                return BadRequest(new { message = "Grupo ou ordem excede o tamanho permitido." });
            }

            // Only lstgrupo and ordem change, and the order is trimmed when it is written.
            var sql =
                "UPDATE aplicativos SET " +
                "lstgrupo='" + EscapeInterfaceSql(group) + "', " +
                "ordem='" + EscapeInterfaceSql(request.Order?.Trim()) + "' " +
                "WHERE modulo='" + EscapeInterfaceSql(modulo) + "' AND empresa='" + EscapeInterfaceSql(empresa) + "'";

            // A non-blank result from rodascalar is returned to the client as a 400 message.
            var updateError = rodascalar(sql, fconexaoap(), "sqlite");

            if (!String.IsNullOrWhiteSpace(updateError))
            {
                return BadRequest(new { message = updateError });
            }

            return Ok(new { saved = true, message = "Interface salva com sucesso." });
        }

        // Salva os campos de experiência e acesso no registro atual da tabela aplicativos.
        [HttpPost("DefaultBI_js/SaveExperienceConfigurationBI_js")]
        public IActionResult SaveExperienceConfigurationBI_js([FromBody] ExperienceConfigurationBI_js request)
        {
            // Same permission gate as the other configuration saves.
            if (!ConfiguracaoPermitidaBI_js()) return Forbid();

            // Flags are stored as the literal text "true" or "false".
            static string Flag(bool value) => value ? "true" : "false";

            // Garante a coluna opcional antes de gravar o switch, sem alterar as colunas principais da tabela.
            rodascalar("ALTER TABLE aplicativos ADD COLUMN usarversaoantiga TEXT", fconexaoap(), "sqlite");

            var modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            var empresa = ContextManager.GetValue("lempresa") ?? String.Empty;

            if (String.IsNullOrWhiteSpace(modulo) || String.IsNullOrWhiteSpace(empresa))
            {
                return BadRequest(new { message = "Projeto ou empresa não informado." });
            }

            // The 250-character limit is checked before trimming, so surrounding spaces count
            // toward it.
            if (request.FriendlyName?.Length > 250)
            {
                return BadRequest(new { message = "O nome amigável deve ter no máximo 250 caracteres." });
            }

            // Here ultdata and ultdatu are written independently; unlike the filter save, ultdatu
            // is not cleared when ultdata is true.
            var sql =
                "UPDATE aplicativos SET " +
                "amigavel='" + EscapeExperienceSql(request.FriendlyName?.Trim()) + "', " +
                "outrajanela='" + Flag(request.OpenInNewWindow) + "', " +
                "ismobile0='" + Flag(request.HideOnWeb) + "', " +
                "ismobile='" + Flag(request.HideOnMobile) + "', " +
                "desativar='" + Flag(request.Disabled) + "', " +
                "ultdata='" + Flag(request.DoNotSaveLastDate) + "', " +
                "bloquear='" + Flag(request.LockMovement) + "', " +
                "treeview='" + Flag(request.TreeView) + "', " +
                "padrao='" + Flag(request.DoNotSaveDefaultScenario) + "', " +
                "adm='" + Flag(request.OnlyAdminDeletesScenario) + "', " +
                "ultdatu='" + Flag(request.SaveLastDatePerUser) + "', " +
                "automatico='" + Flag(request.DoNotSaveAutomatically) + "', " +
                "exportar='" + Flag(request.DisableExport) + "', " +
                "ordenar='" + Flag(request.PreserveSelectOrder) + "', " +
                "usarversaoantiga='" + Flag(request.UseOldVersion) + "' " +
                "WHERE modulo='" + EscapeExperienceSql(modulo) + "' AND empresa='" + EscapeExperienceSql(empresa) + "'";

            // A non-blank result from rodascalar is returned to the client as a 400 message.
            var updateError = rodascalar(sql, fconexaoap(), "sqlite");

            if (!String.IsNullOrWhiteSpace(updateError))
            {
                return BadRequest(new { message = updateError });
            }

            return Ok(new { saved = true, message = "Experiência e acesso salvos com sucesso." });
        }

        // Salva apenas as opções da aba Principal usando os mesmos campos e formatos do frmupload PHP.
        [HttpPost("DefaultBI_js/SaveMainConfigurationBI_js")]
        public IActionResult SaveMainConfigurationBI_js([FromBody] MainConfigurationBI_js request)
        {
            // Same permission gate as the other configuration saves.
            if (!ConfiguracaoPermitidaBI_js()) return Forbid();

            var modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            var empresa = ContextManager.GetValue("lempresa") ?? String.Empty;

            if (String.IsNullOrWhiteSpace(modulo) || String.IsNullOrWhiteSpace(empresa))
            {
                return BadRequest(new { message = "Projeto ou empresa não informado." });
            }

            // Only the connection type is required; an empty connection string or password is
            // stored as empty text.
            if (String.IsNullOrWhiteSpace(request.ConnectionType))
            {
                return BadRequest(new { message = "Selecione o tipo da conexão." });
            }

            // The query may hold up to 2,000,000 characters and the connection string up to
            // 32,000.
            if ((request.Query?.Length ?? 0) > 2000000 || (request.ConnectionString?.Length ?? 0) > 32000)
            {
                return BadRequest(new { message = "A configuração excedeu o tamanho permitido." });
            }

            var moduloSql = EscapeMainSql(modulo);
            var empresaSql = EscapeMainSql(empresa);

            // The three fields are stored as sent, with quotes doubled; LoadConfigurationBI_js
            // reads these columns back through decifrar.
            var sql =
                "UPDATE aplicativos SET " +
                "tipoconexao='" + EscapeMainSql(request.ConnectionType) + "', " +
                "tconexao='" + EscapeMainSql(request.ConnectionString) + "', " +
                "txtsenha='" + EscapeMainSql(request.Password) + "' " +
                "WHERE modulo='" + moduloSql + "' AND empresa='" + empresaSql + "'";

            // On a non-blank result from rodascalar the request stops before query.memo is
            // written.
            var updateError = rodascalar(sql, fconexaoap(), "sqlite");

            if (!String.IsNullOrWhiteSpace(updateError))
            {
                return BadRequest(new { message = updateError });
            }

            // Grava a consulta principal na pasta do projeto dentro da pasta intranet.
            var intranetPath = Path.GetFullPath(Path.Combine(mpath(""), "intranet"));
            // Same containment test as the filter save: the resolved path must lie strictly inside
            // intranet.
            var projectPath = Path.GetFullPath(Path.Combine(intranetPath, modulo));

            if (!projectPath.StartsWith(intranetPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(new { message = "Nome do projeto inválido." });
            }

            Directory.CreateDirectory(projectPath);
            // query.memo is overwritten with the trimmed query, and null writes an empty file;
            // LoadConfigurationBI_js reads this file back as the query field.
            System.IO.File.WriteAllText(Path.Combine(projectPath, "query.memo"), request.Query?.Trim() ?? string.Empty);

            // Descarta o cache do projeto para que as próximas consultas usem a nova fonte imediatamente.
            PivotGridDataCache.InvalidateCurrent();

            return Ok(new { saved = true, message = "Configuração salva com sucesso." });
        }

        // Atualiza apenas o campo naomostrartotais do cadastro de campo do dicionário.
        [HttpPost("DefaultBI_js/ToggleFieldSubtotalBI_js")]
        public IActionResult ToggleFieldSubtotalBI_js([FromBody] FieldSubtotalBI_js request)
        {
            // Only Field is validated; modulo and empresa are taken from the session without a
            // blank check or permission gate.
            var modulo = ContextManager.GetValue("modulo") ?? String.Empty;
            var empresa = ContextManager.GetValue("lempresa") ?? String.Empty;

            if (String.IsNullOrWhiteSpace(request.Field))
            {
                return BadRequest(new { message = "Campo não informado." });
            }

            // Three stored states: null becomes an empty string, otherwise "true" or "false".
            var noTotals = request.NoTotals == null ? String.Empty : (request.NoTotals.Value ? "true" : "false");
            // The update targets the dicionario row for this module, company and field on the
            // fconexaodic connection, with quotes doubled in each value.
            var sql = "Update dicionario set naomostrartotais='" + noTotals + "' where modulo='" + modulo.Replace("'", "''") + "' and empresa='" + empresa.Replace("'", "''") + "' and campo='" + request.Field.Replace("'", "''") + "'";
            // A non-blank result from rodascalar is returned to the client as a 400 message.
            var updateError = rodascalar(sql, fconexaodic(), "sqlite");

            if (!String.IsNullOrWhiteSpace(updateError))
            {
                return BadRequest(new { message = updateError });
            }

            // Echoes the nullable NoTotals value as received, so the client sees null when it
            // cleared the setting.
            return Ok(new { saved = true, noTotals = request.NoTotals });
        }

        /// <summary>
        /// The request body is capped at 26,214,400 bytes (25 MiB), above the 20 MiB file limit
        /// checked below, so the form fields fit beside a maximum-size PDF.
        /// </summary>
        [HttpPost("DefaultBI_js/SendExportEmailBI_js")]
        [RequestSizeLimit(26_214_400)]
        public async Task<IActionResult> SendExportEmailBI_js()
        {
            // A session without a login gets 401 before the form is read.
            if (String.IsNullOrWhiteSpace(ContextManager.GetValue("login"))) return Unauthorized(new { sent = false, message = "Sua sessão expirou. Entre novamente para enviar o e-mail." });

            // The PDF comes from the form file "file"; the other values are trimmed text form
            // fields.
            var arquivo = Request.Form.Files.GetFile("file");
            var destinatario = Request.Form["destinatario"].ToString().Trim();
            var titulo = Request.Form["tituloEmail"].ToString().Trim();
            var corpo = Request.Form["bodyEmail"].ToString().Trim();
            var nomeArquivo = Request.Form["nomeArquivo"].ToString().Trim();

            // A missing or empty file is rejected first, then files over 20 * 1024 * 1024 =
            // 20,971,520 bytes.
            if (arquivo == null || arquivo.Length == 0)
                return BadRequest(new { sent = false, message = "Não foi possível gerar o PDF para anexar ao e-mail." });
            if (arquivo.Length > 20 * 1024 * 1024)
                return BadRequest(new { sent = false, message = "O PDF excede o limite de 20 MB para envio por e-mail." });
            // Recipient, subject and body are all required; the file name is optional.
            if (String.IsNullOrWhiteSpace(destinatario) || String.IsNullOrWhiteSpace(titulo) || String.IsNullOrWhiteSpace(corpo))
                return BadRequest(new { sent = false, message = "Informe destinatário, título e corpo do e-mail." });

            // The whole upload is buffered in memory so its header can be checked and the bytes
            // handed to EnviarArquivoPorEmail.
            using var memoria = new MemoryStream();
            await arquivo.CopyToAsync(memoria);
            var dados = memoria.ToArray();

            // Files shorter than 5 bytes or not starting with the five bytes "%PDF-" are rejected.
            if (dados.Length < 5 || dados[0] != '%' || dados[1] != 'P' || dados[2] != 'D' || dados[3] != 'F' || dados[4] != '-')
                return BadRequest(new { sent = false, message = "O arquivo gerado não é um PDF válido." });

            // A blank name becomes "analise", and each invalid file-name character is replaced
            // with '_', so "a/b" becomes "a_b"; ".pdf" is appended afterwards.
            var nomeSeguro = String.Concat((!String.IsNullOrWhiteSpace(nomeArquivo) ? nomeArquivo : "analise").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            // Recipients may be separated by ';' or ','; the entries are trimmed and empty ones
            // dropped, so a trailing separator adds no recipient.
            var destinatarios = destinatario.Split(new[] { ';', ',' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // A non-blank return from EnviarArquivoPorEmail is treated as the error text and sent
            // back with status 500.
            var erro = EnviarArquivoPorEmail(destinatarios, titulo, corpo, dados, nomeSeguro + ".pdf", "application/pdf");
            if (!String.IsNullOrWhiteSpace(erro)) return StatusCode(500, new { sent = false, message = erro });

            return Ok(new { sent = true, message = "E-mail enviado com o PDF em anexo." });
        }

        // Monta a página do BI com as opções do projeto, do cenário e do usuário.
        [HttpGet("DefaultBI_js")]
        [HttpGet("DefaultBIV8")]
        public IActionResult DefaultBI_js()
        {
            // Aceita apenas requisições de navegação; ignora preloads/prefetch do browser que gerariam tela em branco.
            var secFetchDest = Request.Headers["Sec-Fetch-Dest"].ToString();
            // A missing header passes, as do "document" and "iframe"; any other destination, such
            // as a prefetch, gets 204 before any session change.
            if (!String.IsNullOrWhiteSpace(secFetchDest)
                && !String.Equals(secFetchDest, "document", StringComparison.OrdinalIgnoreCase)
                && !String.Equals(secFetchDest, "iframe", StringComparison.OrdinalIgnoreCase))
            {
                return NoContent();
            }

            // Runs before the module and login are resolved, on every real navigation.
            InicializarBancosOpcionaisDashboard();

            // "novo" é aceito como alternativa a modulo.
            var modulo = Request.Query["modulo"].ToString();
            // Module precedence: query "modulo", then query "novo", then the session value.
            if (String.IsNullOrWhiteSpace(modulo)) modulo = Request.Query["novo"].ToString();
            if (String.IsNullOrWhiteSpace(modulo)) modulo = ContextManager.GetValue("modulo") ?? String.Empty;

            var login = Request.Query["login"].ToString();
            // A login from the query string is used for this page only; it is not written to the
            // session.
            if (String.IsNullOrWhiteSpace(login)) login = ContextManager.GetValue("login") ?? String.Empty;

            // Sem login, redireciona à página de saída do BI.
            if (String.IsNullOrWhiteSpace(login))
            {
                return RedirectToAction("modulos_sair", "modulos_sair");
            }

            var empresa = ContextManager.GetValue("lempresa") ?? String.Empty;
            // Storing the module makes the later POST endpoints, which read modulo from the
            // session, act on this project.
            ContextManager.SetValue("modulo", modulo);

            // Cenário da sessão; na entrada, abre o salvo como padrão do usuário.
            var scenario = ContextManager.GetValue("cenario") ?? String.Empty;
            // With entrada=sim, the user's saved default scenario is read from config.ini under
            // the key login_modulo_padrao; a blank result becomes "padrao".
            if (Request.Query["entrada"].ToString() == "sim")
            {
                var savedScenario = cread("config.ini", login + "_" + modulo + "_padrao", "padrao");
                scenario = String.IsNullOrWhiteSpace(savedScenario) ? "padrao" : savedScenario;
            }
            // Any blank scenario ends up as "padrao" before it is stored in the session.
            if (String.IsNullOrWhiteSpace(scenario)) scenario = "padrao";
            ContextManager.SetValue("cenario", scenario);

            // Contexto aceito como parâmetro ou lido da sessão.
            var ctx = Request.Query["ctx"].ToString();
            // ctx is only passed to the view; unlike modulo and cenario it is not written to the
            // session.
            if (String.IsNullOrWhiteSpace(ctx)) ctx = ContextManager.GetValue("ctx") ?? String.Empty;

            // Garante os campos opcionais antes de selecionar apenas os campos necessários desta tela.
            rodascalar("ALTER TABLE aplicativos ADD COLUMN usarversaoantiga TEXT", fconexaoap(), "sqlite");
            // The returned values are not checked, so these statements run on every page load.
            rodascalar("ALTER TABLE aplicativos ADD COLUMN mostrarresumocliente TEXT", fconexaoap(), "sqlite");
            rodascalar("ALTER TABLE aplicativos ADD COLUMN filtroexpandido TEXT", fconexaoap(), "sqlite");

            // Título e visibilidade da página carregada.
            var tituloPeriodosOriginal = modulo;
            // Defaults for a missing module, company or row: the title is the module name and the
            // back button, scenarios and filter area are shown.
            var mostrarVoltar = true;
            var mostrarCenarios = true;
            var areaFiltrosVisivel = true;
            var filtroExpandidoAtivo = false;
            // The project row is read only when both module and company are known.
            if (!String.IsNullOrWhiteSpace(modulo) && !String.IsNullOrWhiteSpace(empresa))
            {
                // Os nomes vêm da sessão e são escapados com o mesmo formato usado pelo resto do BI.
                var moduloSql = modulo.Replace("'", "''", StringComparison.Ordinal);
                var empresaSql = empresa.Replace("'", "''", StringComparison.Ordinal);
                var info = ExecutaSQLDataTable(
                    $@"SELECT amigavel, sair, lfavoritos, areafiltros, bloquear, treeview, exportar, automatico,
                    cabec, borda, ltempo, ngrafico, scabec, oatalho, mostrarresumocliente, ndias, parametrosdireto,
                    formato, formatoano, datual, dmes, dano, xdias, ultdata, ultdatu, filtroexpandido
                    FROM aplicativos WHERE modulo='{moduloSql}' AND empresa='{empresaSql}'",
                    fconexaoap(), "sqlite"
                );

                // Without a row nothing below runs, so the opening period is not seeded and the
                // ViewBag flags get their false defaults further down.
                if (info != null && info.Rows.Count > 0)
                {
                    var row = info.Rows[0];
                    var directParameters = snull(row["parametrosdireto"], "");
                    // Stored even when empty, which clears a value left from an earlier project.
                    ContextManager.SetValue("parametrosdireto", directParameters);

                    // Parâmetros diretos são copiados somente quando presentes na URL.
                    foreach (var rawParameter in directParameters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        // For example, parametrosdireto "cliente, loja" with ?cliente=7 in the URL
                        // sets session cliente to "7" and leaves loja untouched.
                        if (rawParameter.Length > 0 && Request.Query.ContainsKey(rawParameter))
                        {
                            ContextManager.SetValue(rawParameter, Request.Query[rawParameter].ToString());
                        }
                    }

                    var friendlyName = snull(row["amigavel"], "");
                    // A non-blank friendly name replaces the module name as the page title.
                    if (!String.IsNullOrWhiteSpace(friendlyName)) tituloPeriodosOriginal = friendlyName;

                    // No banco, true significa ocultar; a tela recebe os valores invertidos.
                    mostrarVoltar = !sbool(snull(row["sair"], ""));
                    // These are stored as hide flags, so true hides the item and the negation
                    // gives the show value.
                    mostrarCenarios = !sbool(snull(row["lfavoritos"], ""));

                    areaFiltrosVisivel = !sbool(snull(row["areafiltros"], ""));
                    // Unlike the hide flags, filtroexpandido is passed through without inversion.
                    filtroExpandidoAtivo = sbool(snull(row["filtroexpandido"], ""));

                    ViewBag.LockMovementBI_js = sbool(snull(row["bloquear"], ""));
                    ViewBag.TreeViewBI_js = sbool(snull(row["treeview"], ""));
                    ViewBag.DisableExportBI_js = sbool(snull(row["exportar"], ""));
                    ViewBag.DisableAutomaticSaveBI_js = sbool(snull(row["automatico"], ""));
                    ViewBag.HideLogoBI_js = sbool(snull(row["cabec"], ""));
                    ViewBag.HideBordersBI_js = sbool(snull(row["borda"], ""));
                    ViewBag.HideRefreshTimeBI_js = sbool(snull(row["ltempo"], ""));
                    ViewBag.HideChartBI_js = sbool(snull(row["ngrafico"], ""));
                    ViewBag.HideBiMenuBI_js = sbool(snull(row["scabec"], ""));
                    ViewBag.HidePeriodShortcutsBI_js = sbool(snull(row["oatalho"], ""));
                    ViewBag.ShowAggregationInClientModeBI_js = sbool(snull(row["mostrarresumocliente"], ""));

                    // Any opening-date source counts, including text in ndias or xdias and a
                    // non-blank period memo.
                    var hasOpeningDates = !String.IsNullOrWhiteSpace(snull(row["ndias"], "").Trim())
                        || sbool(snull(row["datual"], ""))
                        || sbool(snull(row["dmes"], ""))
                        || sbool(snull(row["dano"], ""))
                        || !String.IsNullOrWhiteSpace(snull(row["xdias"], "").Trim())
                        || !String.IsNullOrWhiteSpace(ReadProjectMemoBI_js(modulo, "query_combo.memo"));

                    // True when any of the four filter memos has text; whether its query returns
                    // rows is not checked here.
                    var hasConfiguredFilter = new[] { "", "2", "3", "4" }.Any(suffix =>
                        !String.IsNullOrWhiteSpace(ReadProjectMemoBI_js(modulo, "query_tfiltro" + suffix + ".memo"))
                    );

                    // A hidden filter area suppresses the runtime filters even when periods or
                    // filters are configured.
                    ViewBag.HasRuntimeFiltersBI_js = (hasOpeningDates || hasConfiguredFilter) && areaFiltrosVisivel;

                    // Runs on every page load that has a project row, so the session period is
                    // reset each time the page opens.
                    InitializeOpeningPeriodBI_js(modulo, login, row);
                }
            }

            // O cenário atual também pode ocultar o gráfico.
            var cenarioOcultaGrafico = false;
            if (!String.IsNullOrWhiteSpace(modulo) && !String.IsNullOrWhiteSpace(empresa))
            {
                // The chart flag of the current scenario comes from the cenarios table on the
                // fconexaocen connection.
                var cenarioInfo = ExecutaSQLDataTable(
                    "Select ngrafico from cenarios where empresa='" + empresa.Replace("'", "''", StringComparison.Ordinal) +
                    "' and modulo='" + modulo.Replace("'", "''", StringComparison.Ordinal) +
                    "' and cenario='" + scenario.Replace("'", "''", StringComparison.Ordinal) + "'",
                    fconexaocen(), "sqlite"
                );

                if (cenarioInfo != null && cenarioInfo.Rows.Count > 0)
                {
                    cenarioOcultaGrafico = sbool(snull(cenarioInfo.Rows[0]["ngrafico"], ""));
                }
            }

            // HideChartBI_js stays null when no row was read, and null != true is true, so the
            // chart then depends only on the scenario flag.
            ViewBag.ShowChartBI_js = ViewBag.HideChartBI_js != true && !cenarioOcultaGrafico;

            try
            {
                // The culture comes from idioma(); any failure, such as an unknown culture name,
                // falls back to pt-BR for the rest of this request.
                var idiomaAtual = idioma();
                CultureInfo.CurrentCulture = CultureInfo.CreateSpecificCulture(idiomaAtual);
                CultureInfo.CurrentUICulture = new CultureInfo(idiomaAtual);
            }
            catch
            {
                CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
                CultureInfo.CurrentUICulture = new CultureInfo("pt-BR");
            }

            // A blank title, from a missing module and friendly name, shows "BI".
            ViewBag.Titulo = String.IsNullOrWhiteSpace(tituloPeriodosOriginal) ? "BI" : tituloPeriodosOriginal;
            ViewBag.Modulo = modulo;
            ViewBag.Login = login;
            ViewBag.Empresa = empresa;
            ViewBag.Cenario = scenario;
            ViewBag.Ctx = ctx;
            ViewBag.Culture = CultureInfo.CurrentCulture.Name;
            ViewBag.MostrarVoltar = mostrarVoltar;
            ViewBag.MostrarCenarios = mostrarCenarios;
            ViewBag.MostrarFiltros = areaFiltrosVisivel;
            ViewBag.MostrarFiltrosExpandidosBI_js = filtroExpandidoAtivo;

            // Sem registro do projeto, as opções da tela ficam desligadas.
            ViewBag.LockMovementBI_js ??= false;
            // ??= fills only keys the row branch left unset, so values read from the row are kept.
            ViewBag.TreeViewBI_js ??= false;
            ViewBag.DisableExportBI_js ??= false;
            ViewBag.DisableAutomaticSaveBI_js ??= false;
            ViewBag.HideLogoBI_js ??= false;
            ViewBag.HideBordersBI_js ??= false;
            ViewBag.HideRefreshTimeBI_js ??= false;
            ViewBag.HideChartBI_js ??= false;
            ViewBag.HideBiMenuBI_js ??= false;
            ViewBag.HidePeriodShortcutsBI_js ??= false;
            ViewBag.ShowAggregationInClientModeBI_js ??= false;
            ViewBag.HasRuntimeFiltersBI_js ??= false;

            // Admin is derived from the session "adm" value alone, unlike
            // ConfiguracaoPermitidaBI_js, which also accepts the master login.
            ViewBag.IsAdm = String.Equals(ContextManager.GetValue("adm"), "sim", StringComparison.OrdinalIgnoreCase);

            // Backslashes become slashes, and paths without "images" are placed under images/ and
            // rooted at "/": "logo.png" becomes "/images/logo.png" and "~/images/a.png" becomes
            // "/images/a.png".
            var logoEmpresa = reademp("logotipoempresa", empresa)?.Trim() ?? String.Empty;
            if (!String.IsNullOrWhiteSpace(logoEmpresa))
            {
                logoEmpresa = logoEmpresa.Replace('\\', '/');
                if (!logoEmpresa.Contains("images", StringComparison.OrdinalIgnoreCase))
                {
                    logoEmpresa = "images/" + logoEmpresa.TrimStart('.', '/');
                }

                logoEmpresa = "/" + logoEmpresa.TrimStart('~', '/');
            }

            ViewBag.LogoEmpresaBI_js = logoEmpresa;
            try
            {
                // Both URLs come from config.ini under mpathr(); a read failure leaves both empty.
                ViewBag.UrlTutorialBI_js = cread(mpathr() + "/config.ini", "url1", "").Trim();
                ViewBag.UrlChamadoBI_js = cread(mpathr() + "/config.ini", "url2", "").Trim();
            }
            catch
            {
                ViewBag.UrlTutorialBI_js = String.Empty;
                ViewBag.UrlChamadoBI_js = String.Empty;
            }

            // Built after InitializeOpeningPeriodBI_js, so the dates reflect the period seeded for
            // this load.
            ViewBag.UserDataBI_js = new MyData
            {
                modulo = modulo,
                tfiltro = ContextManager.GetValue("tfiltro") ?? String.Empty,
                tfiltro2 = ContextManager.GetValue("tfiltro2") ?? String.Empty,
                tfiltro3 = ContextManager.GetValue("tfiltro3") ?? String.Empty,
                tfiltro4 = ContextManager.GetValue("tfiltro4") ?? String.Empty,
                dt1 = ContextManager.GetValue("dt1") ?? String.Empty,
                dt2 = ContextManager.GetValue("dt2") ?? String.Empty,
                pick1 = ContextManager.GetValue("pick1") ?? String.Empty,
                pick2 = ContextManager.GetValue("pick2") ?? String.Empty
            };

            return View("~/Views/DefaultBIV8/DefaultBI_js.cshtml");
        }

        /// <summary>
        /// Default period is today to today. datual keeps it fixed, otherwise dmes gives the whole
        /// month, dano the whole year, and an xdias of 0 or more moves the start back that many
        /// days. When ultdata is not set, dates saved in config.ini then override each bound
        /// independently.
        /// </summary>
        private void InitializeOpeningPeriodBI_js(string modulo, string login, DataRow row)
        {
            var today = DateTime.Today;
            var start = today;
            var end = today;

            var fixedCurrentDay = sbool(snull(row["datual"], ""));
            if (!fixedCurrentDay && sbool(snull(row["dmes"], "")))
            {
                start = new DateTime(today.Year, today.Month, 1);
                // The month end is the first of the next month minus one day, so a February start
                // ends on the 28th or 29th.
                end = start.AddMonths(1).AddDays(-1);
            }
            else if (!fixedCurrentDay && sbool(snull(row["dano"], "")))
            {
                start = new DateTime(today.Year, 1, 1);
                end = new DateTime(today.Year, 12, 31);
            }
            else if (!fixedCurrentDay && int.TryParse(snull(row["xdias"], "").Trim(), out var initialDaysBack) && initialDaysBack >= 0)
            {
                // xdias only moves the start; the end stays today, so xdias 7 spans the last eight
                // calendar days.
                start = today.AddDays(-initialDaysBack);
            }

            // The keys use the same format ApplyRuntimeFiltersBI_js writes, with a "login_" prefix
            // only when ultdatu is set.
            if (!sbool(snull(row["ultdata"], "")))
            {
                var userPrefix = sbool(snull(row["ultdatu"], "")) ? login + "_" : String.Empty;
                var startKey = userPrefix + "_" + modulo + "_dt1";
                var endKey = userPrefix + "_" + modulo + "_dt2";

                try
                {
                    var savedStart = cread(mpathr() + "/config.ini", startKey, "");
                    var savedEnd = cread(mpathr() + "/config.ini", endKey, "");

                    // A saved bound that fails to parse, including an empty one, keeps the default
                    // computed above.
                    if (TryParseOpeningDateBI_js(savedStart, out var parsedStart)) start = parsedStart;
                    if (TryParseOpeningDateBI_js(savedEnd, out var parsedEnd)) end = parsedEnd;
                }
                catch
                {
                    // Mantém o período padrão quando o ini não pode ser lido.
                }
            }

            // The pick values always use dd/MM/yyyy with invariant culture, the first format
            // TryParseOpeningDateBI_js accepts.
            var brStart = start.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            var brEnd = end.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            var format = snull(row["formato"], "").Trim();
            var stringFormat = String.Equals(format, "string", StringComparison.OrdinalIgnoreCase);
            var yearOnlyFormat = sbool(snull(row["formatoano"], ""));

            // For the "string" format the database values are year/month text, or the year alone
            // with formatoano, so a March start becomes the year followed by "/03".
            var databaseStart = yearOnlyFormat
                ? start.Year.ToString(CultureInfo.InvariantCulture)
                : start.ToString("yyyy/MM", CultureInfo.InvariantCulture);

            var databaseEnd = yearOnlyFormat
                ? end.Year.ToString(CultureInfo.InvariantCulture)
                : end.ToString("yyyy/MM", CultureInfo.InvariantCulture);

            ContextManager.SetValue("pick1", brStart);
            ContextManager.SetValue("pick2", brEnd);
            // Other formats receive the same dd/MM/yyyy text as the picks.
            ContextManager.SetValue("dt1", stringFormat ? databaseStart : brStart);
            ContextManager.SetValue("dt2", stringFormat ? databaseEnd : brEnd);
        }

        /// <summary>
        /// Tries the four exact patterns with invariant culture, then falls back to
        /// DateTime.TryParse in the current culture; null or blank input fails both and returns
        /// false.
        /// </summary>
        private static bool TryParseOpeningDateBI_js(string value, out DateTime date)
        {
            var text = value?.Trim() ?? string.Empty;
            // "d/M/yyyy" also accepts single-digit day and month, such as 5/3 followed by a year,
            // while "dd/MM/yyyy" matches the values written from the picks.
            var formats = new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "yyyy/MM/dd" };

            return DateTime.TryParseExact(
                   text,
                   formats,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AllowWhiteSpaces,
                   out date)
                || DateTime.TryParse(text, out date);
        }

        // Última abertura registrada por empresa, login e módulo; aberturas repetidas
        // dentro de 5 segundos não geram nova estatística.
        private static readonly ConcurrentDictionary<string, long> UltimaEstatisticaAberturaBI_js = new();
        /// <summary>
        /// Five seconds is 50,000,000 ticks of 100 nanoseconds, the unit used by
        /// DateTime.UtcNow.Ticks in RegisterOpenBI_js.
        /// </summary>
        private static readonly long JanelaEstatisticaAberturaBI_js = TimeSpan.FromSeconds(5).Ticks;

        /// <summary>
        /// Doubles single quotes and maps null to empty, for the filter UPDATE.
        /// </summary>
        private static string EscapeFiltersSql(string? value)
        {
            return (value ?? String.Empty).Replace("'", "''", StringComparison.Ordinal);
        }

        /// <summary>
        /// Overwrites the file with trimmed content; null writes an empty file, which the memo
        /// readers treat as no query.
        /// </summary>
        private static void WriteMemoFile(string directory, string name, string? content)
        {
            System.IO.File.WriteAllText(Path.Combine(directory, name), content?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Same quote doubling, used by the visibility UPDATE.
        /// </summary>
        private static string EscapeVisibilitySql(string? value)
        {
            return (value ?? String.Empty).Replace("'", "''", StringComparison.Ordinal);
        }

        /// <summary>
        /// Same quote doubling, used by the interface UPDATE.
        /// </summary>
        private static string EscapeInterfaceSql(string? value)
        {
            return (value ?? String.Empty).Replace("'", "''", StringComparison.Ordinal);
        }
    }
}
