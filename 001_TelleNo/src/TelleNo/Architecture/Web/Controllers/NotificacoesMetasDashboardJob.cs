/*
 * Runs one scheduled goal alert for a dashboard item as a Hangfire job. It prepares the SQLite
 * alert and lock stores and moves alert entries still kept in the component's INI file into the
 * Alertas table. It then reads the alert whose id equals the job key, takes a per-minute lock and
 * filters by weekday. For each recipient it rebuilds the dashboard parameters, renders the item to
 * files under App_Data/Export and calls SendMessage for the result rows. Shared fields (gempresa,
 * gmodulo, gcomp, gdashId, metasNotificacao, lista) carry state between these steps, and a
 * temporary HttpContext with a random cookie stands in for a browser request.
 */
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.DataFederation;
using DevExpress.DataAccess.Excel;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.Web;
using DevExpress.DataAccess.Wizard.Services;
using DevExpress.Xpo.Logger;
using Hangfire;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Primitives;
using Microsoft.VisualBasic;
using RestSharp;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using static TelleNo.Architecture.Web.Controllers.BaseController;
using Image = System.Drawing.Image;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class NotificacoesMetasDashboardJob : BaseController
    {

        /// <summary>
        /// Hangfire retries the job up to five times only when an exception leaves the method. The
        /// broad catch around the main work logs and swallows most failures, so retries come mainly
        /// from the setup before it, such as a null login reaching the Split in the fallback
        /// branch.
        /// </summary>
        [AutomaticRetry(Attempts = 5)]
        public List<MetaNotificacaoResultado> ExecuteSendGoalNotification(string dashboardCurrentId, string empresa, string modulo, string componentId, string login)
        {
            // If whatsapp.db is missing, whatsapp_novo.db is renamed into its place. When neither
            // file exists the Move throws, the error is logged and the job still continues.
            try
            {
                if (!System.IO.File.Exists(mpathr() + "/..//BIWebIAdb/whatsapp.db"))
                {
                    System.IO.File.Move(mpathr() + "/..//BIWebIAdb/whatsapp_novo.db", mpathr() + "/..//BIWebIAdb/whatsapp.db");
                }
            }
            catch (Exception ex)
            {
                grava_log_job("erro ao preparar banco whatsapp", ex.Message, "", 0);
            }
            // The "N" format gives 32 hex digits without hyphens. This id tags the temporary
            // HttpContext, goes into the URL built by MontarUrlRenderDashboard for the headless
            // render, and is the key handed to ContextManager.ClearContext in the finally.
            string ctx = Guid.NewGuid().ToString("N");
            var ctxAccessor = ProgramGlobal.ServiceProvider.GetRequiredService<Microsoft.AspNetCore.Http.IHttpContextAccessor>();
            // The current HttpContext is kept so the finally can put it back after the temporary
            // one is installed below.
            var prevCtx = ctxAccessor.HttpContext;
            // 32 random bytes become a 64-character uppercase hex string. It is set as the
            // .MyBI.ContextBrowser cookie on the temporary context and also handed to the headless
            // renderer, so both present the same value.
            string cookie = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            try
            {
                // These shared fields, not the parameters, feed the INI path, the migration INSERT
                // and the alert SELECT below, so they must be set before any of those run.
                // perfisUsuariosAlertas is emptied so it starts this run with no entries.
                gempresa = empresa;
                gmodulo = modulo;
                gcomp = componentId;
                gdashId = dashboardCurrentId;
                perfisUsuariosAlertas.Clear();

                // ⇠ NOVO: recupera o JobId do Hangfire
                var jobKey = JobIdFilter.CurrentRecurringJobId;
                // The recurring job id is cut to the text after its last underscore, e.g.
                // "alerta_x_42" gives "42". An id with no underscore, or ending in one, is kept
                // whole. The result must equal an Alertas id for the SELECT below to find the
                // alert.
                if (jobKey != null)
                {
                    // Mantém só a parte após o último '_'
                    int sepIndex = jobKey.LastIndexOf('_');
                    if (sepIndex >= 0 && sepIndex < jobKey.Length - 1)
                        jobKey = jobKey.Substring(sepIndex + 1);
                }
                else
                {
                    // Fallback: tenta ler do parâmetro login (pode vir com || JobId)
                    var loginParts = login.Split(new[] { "||" }, StringSplitOptions.None);
                    // Fallback for runs without a recurring id: login may carry "user||42", which
                    // splits into login "user" and job key "42". Without "||" the key stays null
                    // and the alert SELECT is given an empty key.
                    login = loginParts[0];
                    if (loginParts.Length > 1) jobKey = loginParts[1].Trim();
                }
                // When the alerts database file is absent, the Alertas table is created through
                // fconexaoalertas(). Every column except the autoincrement id is TEXT, so
                // intervals and flags are stored and read back as strings. A creation failure is
                // only logged, and reading alerts later can then fail and end the job with an
                // empty list.
                if (!System.IO.File.Exists(mpathr() + @"/../BIWebIAdb/Alertas.db"))
                {
                    try
                    {
                        using (var conn = new SQLiteConnection(fconexaoalertas()))
                        {
                            conn.Open();
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS Alertas(
                id                              INTEGER PRIMARY KEY AUTOINCREMENT,
                Empresa                         TEXT,
                Projeto                         TEXT,
                Dashboard                       TEXT,
                ComponenteId                    TEXT,
                ValorCampo1                     TEXT,
                Operador                        TEXT,
                ValorCampo2                     TEXT,
                ValorCampo2Manual               TEXT,
                Ativo                           TEXT,
                NotificacaoWhatsApp             TEXT,
                NotificacaoMensagem             TEXT,
                IntervaloVerificacaoHoras       TEXT,
                UsuariosPara                    TEXT,
                PerfisPara                      TEXT,
                DiasSemana                      TEXT,
                IntervaloVerificacaoMinutos     TEXT,
                Emails                          TEXT,
                Opcoes                          TEXT,
                IntervaloVerificacaoFixo        TEXT,
                CampoWhats                      TEXT,
                Login                           TEXT,
                StartedAt                       TEXT
            );";
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        grava_log("erro ao criar tabela Alertas-1", ex.Message, "", 0);
                    }
                }

                // Runs before any Alertas query in this method. The SELECT below reads the
                // PerfisPara column, which the migration INSERT does not fill.
                GarantirColunaPerfisAlertas();
                var alertList = new List<MetaNotificacaoResultado>();
                // j is a progress marker. It is set to step numbers (1, 2, 51, 6, 71, 4, 5) as
                // parameter handling and export advance, and the catch blocks put it into their
                // log messages to show where a failure happened.
                int j = 0;
                try
                {
                    // A synthetic request context replaces the accessor's current one. Code that
                    // reads IHttpContextAccessor during rendering and export then sees the job's
                    // cookie and its ctx item.
                    var ctx1 = new DefaultHttpContext();
                    ctx1.Request.Headers.Cookie = ".MyBI.ContextBrowser=" + cookie;
                    ctx1.Items["ctx"] = ctx;
                    ctxAccessor.HttpContext = ctx1;
                    // Company, module, dashboard, login and a round-trip ("o") creation timestamp
                    // are stored for code that reads ContextManager later in this run. The finally
                    // clears them with ctx.
                    ContextManager.SetValue("lempresa", empresa);
                    ContextManager.SetValue("modulo", modulo);
                    ContextManager.SetValue("dashboardid", dashboardCurrentId);
                    ContextManager.SetValue("login", login);
                    ContextManager.SetValue("criadoem", DateTime.Now.ToString("o"));
                    // Agent-query jobs take a separate path and its result is returned unchanged.
                    // The finally still restores the HttpContext and clears the context.
                    if (String.Equals(componentId, "AGENTE_QUERY", StringComparison.OrdinalIgnoreCase))
                    {
                        return ExecutarAgenteQueryHangfire(empresa, modulo, dashboardCurrentId, componentId, login, jobKey);
                    }

                    // Only custom, card, chart and grid items are handled. Any other component id
                    // skips all the work and the method returns the empty alertList.
                    if (componentId.Contains("customItem") || componentId.Contains("cardDashboardItem") || componentId.Contains("chartDashboardItem") || componentId.Contains("gridDashboardItem"))
                    {

                        // A null dashboard id returns null rather than an empty list, so callers
                        // must handle both.
                        if (dashboardCurrentId == null)
                            return null;

                        // Path of the dashboard XML. It is reloaded for every recipient, so
                        // parameter values substituted for one user never carry over to the next.
                        var data = mpathr() + "/" + empresa + "/intranet/" + modulo + "/DashboardWeb/" + dashboardCurrentId + ".xml";
                        var dash = new Dashboard();

                        // The lock database is a separate SQLite file. Its connection stays open
                        // for the whole alert loop because TryAcquireLock is called with it for
                        // each alert.
                        var sqliteBase = System.IO.Path.Combine(
                              mpathr() + "/../BIWebIAdb/",
                             "JobLocks.sqlite");
                        var sqliteConnStr = $"Data Source={sqliteBase};";


                        using (var conn = new SQLiteConnection(sqliteConnStr))
                        {
                            conn.Open();

                            // ⇠ NOVO: garante a tabela com jobKey na PK
                            try
                            {
                                int colCount = 0;
                                using (var checkCmd = conn.CreateCommand())
                                {
                                    checkCmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('JobExecutionLock');";
                                    try { colCount = Convert.ToInt32(checkCmd.ExecuteScalar()); } catch { colCount = 0; }
                                    if (colCount != 2)
                                    {
                                        try { checkCmd.CommandText = "DROP TABLE JobExecutionLock;"; grava_log_job("estrutura antiga detectada, recriando tabela de locks", "", "", 0); checkCmd.ExecuteNonQuery(); } catch { }
                                    }
                                    checkCmd.CommandText = @"
CREATE TABLE IF NOT EXISTS JobExecutionLock (
    JobKey TEXT NOT NULL,    
    StartedAt    TEXT NOT NULL,
    PRIMARY KEY (JobKey)    
);";
                                    checkCmd.ExecuteNonQuery();
                                }
                            }
                            catch { }

                            try
                            {
                                using (var cleanupCmd = conn.CreateCommand())
                                {
                                    // Lock rows older than two minutes are removed before new
                                    // locks are taken. The cutoff is SQLite's UTC "YYYY-MM-DD
                                    // HH:MM:SS" text and the comparison is textual, so StartedAt
                                    // must be written in that same format for stale rows to be
                                    // cleared.
                                    cleanupCmd.CommandText = "DELETE FROM JobExecutionLock WHERE StartedAt < datetime('now', '-2 minutes');";
                                    cleanupCmd.ExecuteNonQuery();
                                }
                            }
                            catch { }

                            // ⇠ NOVO: migração das chaves-de-alerta do INI para SQLite.
                            string inigoal = mpathr() + "/" + gempresa + "/intranet/" + gmodulo
                                           + "/formatacoes/" + gdashId + "/" + gcomp + ".ini";
                            // Alert entries still stored in the component's INI under
                            // "meta-notificacao" are copied into Alertas. The value is a
                            // "|"-separated list of entries whose fields are separated by "*".
                            string vmeta = rread(inigoal, "meta-notificacao", "").ToString();

                            if (!string.IsNullOrEmpty(vmeta))
                            {
                                var metas = vmeta.Split('|');
                                bool migrado = true;
                                int migradosOk = 0;

                                foreach (var v in metas)
                                {
                                    // Entries that are empty or contain no "*" are skipped without
                                    // marking the migration as failed.
                                    if (string.IsNullOrEmpty(v) || v.IndexOf("*") < 0)
                                        continue;

                                    // o campo-chave pode vir separado por "*" ou ","
                                    var item = v.Contains("*") ? v.Split('*') : v.Split(',');
                                    // At least 9 fields are required. Fields 0 to 8 map to
                                    // ValorCampo1 through UsuariosPara, and fields 9 to 14, when
                                    // present, map to DiasSemana through CampoWhats. For example
                                    // "Campo*>*10*10*S*S*texto*1*ana" fills the first nine
                                    // columns, with "ana" in UsuariosPara, and leaves the rest
                                    // empty.
                                    if (item.Length < 9) continue;

                                    try
                                    {
                                        // Each entry is inserted on its own connection, so an
                                        // entry that fails is logged and the next one is still
                                        // tried. Login is stored empty, PerfisPara is not written,
                                        // and StartedAt takes local time as "yyyy-MM-dd HH:mm:ss".
                                        using (var db = new SQLiteConnection(fconexaoalertas()))
                                        {
                                            db.Open();
                                            using (var insertCmd = db.CreateCommand())
                                            {
                                                insertCmd.CommandText = @"
                INSERT INTO Alertas (
                    Empresa, Projeto, Dashboard, ComponenteId,
                    ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                    Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                    IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
                    IntervaloVerificacaoMinutos, Emails, Opcoes,
                    IntervaloVerificacaoFixo, CampoWhats, Login, StartedAt
                ) VALUES (
                    @Empresa, @Projeto, @Dashboard, @ComponenteId,
                    @ValorCampo1, @Operador, @ValorCampo2, @ValorCampo2Manual,
                    @Ativo, @NotificacaoWhatsApp, @NotificacaoMensagem,
                    @IntervaloVerificacaoHoras, @UsuariosPara, @DiasSemana,
                    @IntervaloVerificacaoMinutos, @Emails, @Opcoes,
                    @IntervaloVerificacaoFixo, @CampoWhats, @Login, @StartedAt
                );";
                                                insertCmd.Parameters.AddWithValue("@Empresa", gempresa ?? "");
                                                insertCmd.Parameters.AddWithValue("@Projeto", gmodulo ?? "");
                                                insertCmd.Parameters.AddWithValue("@Dashboard", gdashId ?? "");
                                                insertCmd.Parameters.AddWithValue("@ComponenteId", gcomp ?? "");
                                                insertCmd.Parameters.AddWithValue("@ValorCampo1", item[0] ?? "");
                                                insertCmd.Parameters.AddWithValue("@Operador", item[1] ?? "");
                                                insertCmd.Parameters.AddWithValue("@ValorCampo2", item[2] ?? "");
                                                insertCmd.Parameters.AddWithValue("@ValorCampo2Manual", item[3] ?? "");
                                                insertCmd.Parameters.AddWithValue("@Ativo", item[4] ?? "");
                                                insertCmd.Parameters.AddWithValue("@NotificacaoWhatsApp", item[5] ?? "");
                                                insertCmd.Parameters.AddWithValue("@NotificacaoMensagem", item[6] ?? "");
                                                insertCmd.Parameters.AddWithValue("@IntervaloVerificacaoHoras", item.Length > 7 ? item[7] : "");
                                                insertCmd.Parameters.AddWithValue("@UsuariosPara", item.Length > 8 ? item[8] : "");
                                                insertCmd.Parameters.AddWithValue("@DiasSemana", item.Length > 9 ? item[9] : "");
                                                insertCmd.Parameters.AddWithValue("@IntervaloVerificacaoMinutos", item.Length > 10 ? item[10] : "");
                                                insertCmd.Parameters.AddWithValue("@Emails", item.Length > 11 ? item[11] : "");
                                                insertCmd.Parameters.AddWithValue("@Opcoes", item.Length > 12 ? item[12] : "");
                                                insertCmd.Parameters.AddWithValue("@IntervaloVerificacaoFixo", item.Length > 13 ? item[13] : "");
                                                insertCmd.Parameters.AddWithValue("@CampoWhats", item.Length > 14 ? item[14] : "");
                                                insertCmd.Parameters.AddWithValue("@Login", "");
                                                insertCmd.Parameters.AddWithValue("@StartedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                                insertCmd.ExecuteNonQuery();
                                                migradosOk++;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // One failed insert keeps the whole INI value in place for
                                        // the next run, including the entries that were inserted
                                        // successfully this time.
                                        migrado = false;
                                        grava_log_job("erro migracao alertas", ex.Message, v, 0);
                                    }
                                }

                                // só limpa o INI se todas as entradas foram de fato preservadas;
                                // se algo falhar, o INI fica intacto para a migração tentar de novo.
                                if (migrado && migradosOk > 0)
                                {
                                    try
                                    {
                                        // Writes an empty value over "meta-notificacao" so the
                                        // same entries are not read again; a failure here is only
                                        // logged.
                                        wwrite(inigoal, gcomp, "meta-notificacao", "", mpath(""));
                                    }
                                    catch (Exception ex)
                                    {
                                        grava_log_job("erro limpar arquivo alertas", ex.Message, inigoal, 0);
                                    }
                                }
                            }
                            // ⇠ FIM migração

                            // ⇠ NOVO: Lê do SQLite o alerta deste job.
                            List<string> arquivosAlerta = new List<string>();
                            try
                            {
                                // Reads the alert for this job. The company, module, dashboard and
                                // component filters come from the shared fields, and Id = jobKey
                                // allows at most one row because id is the primary key. SQLite
                                // converts the text key for comparison with the integer id, so
                                // "42" matches id 42.
                                using (var conn2 = new SQLiteConnection(fconexaoalertas()))
                                {
                                    conn2.Open();
                                    using (var selectCmd = conn2.CreateCommand())
                                    {
                                        selectCmd.CommandText = @"
        SELECT id, ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
               Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
               IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
               IntervaloVerificacaoMinutos, Emails, Opcoes,
               IntervaloVerificacaoFixo, CampoWhats, PerfisPara
        FROM Alertas
        WHERE Empresa = @Empresa
          AND Projeto = @Projeto
          AND Dashboard = @Dashboard
          AND ComponenteId = @ComponenteId
          AND Id = @JobId
        ORDER BY id;";
                                        selectCmd.Parameters.AddWithValue("@Empresa", gempresa ?? "");
                                        selectCmd.Parameters.AddWithValue("@Projeto", gmodulo ?? "");
                                        selectCmd.Parameters.AddWithValue("@Dashboard", gdashId ?? "");
                                        selectCmd.Parameters.AddWithValue("@ComponenteId", gcomp ?? "");
                                        selectCmd.Parameters.AddWithValue("@JobId", jobKey ?? "");

                                        using (var reader = selectCmd.ExecuteReader())
                                        {
                                            while (reader.Read())
                                            {
                                                // Column 0 is the id, and columns 1 to 16 fill
                                                // item[0] to item[15] in SELECT order. So item[1] is
                                                // Operador, item[3] ValorCampo2Manual, item[5]
                                                // NotificacaoWhatsApp, item[6] NotificacaoMensagem,
                                                // item[8] UsuariosPara, item[9] DiasSemana, item[12]
                                                // Opcoes and item[15] PerfisPara. NULL columns
                                                // become empty strings.
                                                long idAlerta = reader.GetInt64(0);
                                                string[] item = new string[16];

                                                for (int i = 1; i <= 16; i++)
                                                    item[i - 1] = reader.IsDBNull(i) ? "" : reader.GetString(i);

                                                grava_log_job("meta", idAlerta.ToString(), string.Join("*", item), 0);

                                                // ⇠ Preserva formato original: concatena com * conforme estrutura antiga
                                                var original = string.Join("*", item);

                                                // Each row is appended to the shared
                                                // metasNotificacao list, which the loop below walks
                                                // and the custom-item branch reads in full.
                                                metasNotificacao.Add((idAlerta, item, original));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ec)
                            {
                                // If reading fails, the job ends with the still-empty alertList.
                                // The lock connection is closed by its using block and the finally
                                // still runs.
                                grava_log_job("erro leitura alertas", ec.Message, "", 0);
                                return alertList;
                            }

                            // ⇠ CONTINUAR: lógica de lock e processamento
                            string idioma_notificacao = "";
                            // index counts processed recipients across all alerts; it is only
                            // recorded in dicIndicesPorTelefone.
                            int index = 0;

                            foreach (var meta in metasNotificacao)
                            {
                                // Item1 is the alert id, Item2 its 16 field values and Item3 the
                                // same values joined with "*".
                                long metaId = meta.Item1;
                                string[] a = meta.Item2;
                                string original = meta.Item3;

                                // The lock key combines company, module, dashboard, component,
                                // alert id and the current minute. A second run for the same alert
                                // within the same minute is refused, while a run a minute later
                                // builds a new key. Old rows are purged by the two-minute cleanup
                                // above.
                                string jobKeyAlerta = $"{gempresa}|{gmodulo}|{gdashId}|{gcomp}|{metaId}|{DateTime.Now:yyyyMMddHHmm}";
                                if (!TryAcquireLock(conn, jobKeyAlerta))
                                {
                                    // já está sendo processado por outra execução (ou erro, que já gravou log) — pula.
                                    continue;
                                }

                                if (a.Length > 9)
                                {

                                    // DiasSemana (field 9) is trimmed and checked against today's
                                    // weekday. The lock is already taken at this point, so an
                                    // alert skipped for the day still holds its key for this
                                    // minute.
                                    var diaSemana = Strings.Trim(a[9]);

                                    if (!DiaSemanaPermitido(diaSemana, DateTime.Now.DayOfWeek))
                                        continue;

                                    // Verificar e expandir destinatários por perfis antes do loop
                                    var resultadoPerfis = ExpandirDestinatariosPorPerfis(empresa, login, a.Length > 15 ? a[15] : "", a[8]);
                                    var usuarios = resultadoPerfis.Item1;
                                    a[8] = usuarios; // atualiza para o loop usar
                                    // Recipients are separated by "++" and each may carry extra
                                    // comma-separated parts. For example "ana,1++bia" yields
                                    // "ana,1" and "bia", whose user names are "ana" and "bia".
                                    string[] usuariospara = usuarios.Split(new[] { "++" }, StringSplitOptions.None);
                                    if (a.Count() >= 12)
                                    {
                                        // Field 12 (Opcoes) serves as the delivery channel. The
                                        // values "email", "whatsemail" and "telegramemail" later
                                        // add a PNG render of the exported PDF.
                                        idioma_notificacao = a[12];
                                    }
                                    grava_log_job("usuariospara", usuarios, "", 0);

                                    foreach (string v1 in usuariospara)
                                    {
                                        // Each recipient starts from a freshly loaded dashboard,
                                        // an empty lista and a new file list. Notifications
                                        // already built for an earlier recipient keep their own
                                        // attachment list.
                                        dash.LoadFromXml(data);
                                        lista.Clear();
                                        arquivosAlerta = new List<string>();

                                        // Both dictionaries are recreated for each recipient, so
                                        // the contact cache only spans a single iteration.
                                        Dictionary<string, List<int>> dicIndicesPorTelefone = new Dictionary<string, List<int>>();
                                        Dictionary<string, (string Telefone, string Email)> dicContatosTelefone = new Dictionary<string, (string, string)>();

                                        if (!string.IsNullOrEmpty(v1))
                                        {
                                            // The shared loginMmeta receives the whole recipient
                                            // entry, extra comma parts included.
                                            loginMmeta = v1;
                                            string[] users = v1.Split(new[] { "," }, StringSplitOptions.None);
                                            // The first comma-separated part is the user name; an
                                            // empty name skips the recipient without incrementing
                                            // index.
                                            string uzer = users[0].Trim();
                                            grava_log_job("loginmeta", uzer, "", 0);
                                            if (!string.IsNullOrEmpty(uzer))
                                            {
                                                // ⇠ NOVO: agrupa os índices de alerta por destinatário
                                                if (!dicIndicesPorTelefone.ContainsKey(uzer)) dicIndicesPorTelefone[uzer] = new List<int>();
                                                dicIndicesPorTelefone[uzer].Add(index);

                                                // Carrega contato por usuario (reaproveita dicContatosTelefone como cache)
                                                if (!dicContatosTelefone.ContainsKey(uzer))
                                                {
                                                    // Fetches the user's WhatsApp number and e-mail for
                                                    // this company, with single quotes doubled inside
                                                    // the literals. Both stay empty when no row is
                                                    // found.
                                                    var dt = ExecutaSQLDataTable(
                                                        $"SELECT whatsapp, email FROM usuarios WHERE usuario='{uzer.Replace("'", "''")}' AND empresa='{(empresa ?? "").Replace("'", "''")}'",
                                                        fconexaou(), "sqlite", "", "", 0, null, "", false);
                                                    string wa = "", em = "";
                                                    if (dt?.Rows.Count > 0)
                                                    {
                                                        wa = snull(dt.Rows[0]["whatsapp"], "");
                                                        em = snull(dt.Rows[0]["email"], "");
                                                    }
                                                    dicContatosTelefone[uzer] = (wa, em);
                                                }

                                                if (componentId.Contains("customItem"))
                                                {
                                                    // The custom item is evaluated for every alert in
                                                    // metasNotificacao, not just the current one. Each
                                                    // alert contributes its id, the field name before
                                                    // "--" (e.g. "Vendas -- Soma" gives "Vendas"), its
                                                    // operator and its manual reference value from field
                                                    // 3.
                                                    var metasParaGerar = metasNotificacao
                                                        .Select(m => new
                                                        {
                                                            agenteId = m.Item1,
                                                            campo = m.Item2[0].Split("--")[0].Trim(),   // nome do campo (parte antes de "--")
                                                            operador = m.Item2[1],
                                                            refVal = m.Item2[3]                          // valor de referência salvo no alerta
                                                        })
                                                        .ToList();

                                                    // Serialized as {componentId: [{agenteId, campo,
                                                    // operador, refVal}, ...]}, which the headless
                                                    // renderer receives along with the item id.
                                                    var cfg = new Dictionary<string, object> { [componentId] = metasParaGerar };
                                                    var customItemConfigJson = System.Text.Json.JsonSerializer.Serialize(cfg);

                                                    // Monta URL do render-dashboard e delega a extração ao renderer headless
                                                    var urlDash = MontarUrlRenderDashboard(dashboardCurrentId, empresa, modulo, componentId, "", ctx);
                                                    var headless = new BIWebIA.DashboardHeadlessRenderer();
                                                    var (camposList, base64ZipCapturado) = headless.CapturarAgentesCustomItemAsync(
                                                        urlDash, customItemConfigJson, componentId, 1920, 1080,
                                                        ObterChromeExecutablePath(), cookie
                                                    ).GetAwaiter().GetResult();

                                                    // Getting no captured fields ends the whole job at
                                                    // once, returning whatever alertList already holds.
                                                    // Remaining recipients and alerts are not processed.
                                                    if (camposList == null || camposList.Count == 0)
                                                        return alertList;

                                                    // Salva a imagem PNG capturada do CustomItem e gera o PDF

                                                    var dataCompleta = DateTime.Now;
                                                    string dt11 = dataCompleta.ToString("yyyyMMddHHmmss");

                                                    // The capture is saved as a PNG stamped to the
                                                    // second and converted to a PDF of the same name.
                                                    // Only the PDF file name, without its folder, is
                                                    // added to the attachments.
                                                    string customItemFilePathpng = mpathr() + "/App_Data/Export/" + dashboardCurrentId + "_" + dt11 + ".png";
                                                    if (!System.IO.Directory.Exists(mpathr() + "/App_Data/Export"))
                                                    {
                                                        System.IO.Directory.CreateDirectory(mpathr() + "/App_Data/Export");
                                                    }
                                                    string customItemFilePathpdf = customItemFilePathpng.Replace(".png", ".pdf");
                                                    headless.SalvarBase64PngAsync(base64ZipCapturado, customItemFilePathpng).GetAwaiter().GetResult();
                                                    ConvertPngToPdf(customItemFilePathpng, customItemFilePathpdf);
                                                    arquivosAlerta.Add(dashboardCurrentId + "_" + dt11 + ".pdf");

                                                    foreach (var campoItem in camposList)
                                                    {
                                                        // Each captured record is read dynamically and must
                                                        // expose agenteId, campo, valor, refVal and op,
                                                        // castable to long, string, double, double and
                                                        // string. Any mismatch throws into the outer catch
                                                        // and ends the job.
                                                        dynamic registro = campoItem;
                                                        long dispId = (long)registro.agenteId;
                                                        string campo = (string)registro.campo;
                                                        double valor = (double)registro.valor;
                                                        double refVal = (double)registro.refVal;
                                                        string opRetornado = (string)registro.op;

                                                        // Monta a linha de resultado igual ao fluxo CARD/CHART (notificação consistente)
                                                        var itemEncontrado = metasNotificacao.FirstOrDefault(m => m.Item1 == dispId);
                                                        // FirstOrDefault on a value tuple returns a default
                                                        // tuple whose Item2 is null when no alert has the
                                                        // captured id, so unmatched records are dropped.
                                                        if (itemEncontrado.Item2 != null)
                                                        {
                                                            // For example, campo "Vendas", operator ">",
                                                            // reference "100" and valor 120 give "Vendas > 100
                                                            // (valor atual: 120)". The row keeps the 8-entry
                                                            // layout that the send loop below requires.
                                                            string condicaoRetorno = $"{campo} {itemEncontrado.Item2[1]} {itemEncontrado.Item2[3]} (valor atual: {valor})";
                                                            string opcoesExtras = itemEncontrado.Item2.Length >= 13 ? itemEncontrado.Item2[12] : "";
                                                            lista.Add(new List<string> {
                                                            condicaoRetorno,
                                                            itemEncontrado.Item2[5],  // whatsapp
                                                            itemEncontrado.Item2[6],  // mensagem
                                                            empresa, modulo, dashboardCurrentId, componentId, opcoesExtras
                                                            });
                                                        }
                                                    }
                                                }
                                                // Incrementa o indice depois do processamento do alert:
                                                index++;



                                                string user = "";
                                                user = uzer;
                                                string path = mpathr() + "/" + empresa + "/intranet/" + modulo;
                                                // From here on, login is the recipient. The user
                                                // lookup, profile, parameter tokens and connection
                                                // loading below all use it instead of the login the
                                                // job started with.
                                                login = user;

                                                DashboardState arq = new DashboardState();

                                                j = 1;
                                                // The recipient's full usuarios row is read, with
                                                // single quotes doubled inside the literals.
                                                String strcn10 = "Select * from usuarios where usuario='" + login.Replace("'", "''") + "' and empresa='" + (empresa ?? "").Replace("'", "''") + "'";

                                                var us1 = ExecutaSQLDataTable(strcn10, fconexaou(), "sqlite", "", "", 0, null, "", false);

                                                grava_log_job("login", login, strcn10, 0);
                                                string config = "";
                                                string grupo = "";
                                                // The recipient's profile replaces the "perfil"
                                                // context value and is also substituted into
                                                // #perfil# parameters.
                                                string cor = ObterPerfisUsuarioAlerta(empresa, login, login); // Obtém o perfil específico do usuário destinatário
                                                // amigavel and grupousuario feed the
                                                // #login_amigavel# and #grupousuario# tokens; both
                                                // stay empty when the user row is missing.
                                                if (us1 != null && us1.Rows.Count > 0)
                                                {
                                                    string multi = snull(us1.Rows[0]["multi"], "");
                                                    config = snull(us1.Rows[0]["amigavel"], "");
                                                    grupo = snull(us1.Rows[0]["grupousuario"], "");
                                                }

                                                // Sobrepõe o valor do contexto com o perfil específico do usuário destinatário
                                                ContextManager.SetValue("perfil", cor);

                                                //  Força a cultura do thread conforme o idioma, para a formatação numérica
                                                var cultura = idioma();

                                                try
                                                {
                                                    // The thread culture follows idioma(), so numbers
                                                    // and dates in the export use that format. A culture
                                                    // name that cannot be created throws and falls back
                                                    // to pt-BR.
                                                    Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(cultura);
                                                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultura);
                                                }
                                                catch
                                                {
                                                    Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
                                                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
                                                }

                                                // Each dashboard parameter is prepared for this
                                                // recipient and added to the state used by the
                                                // export. A failure on one parameter is logged with
                                                // j and the loop moves on to the next.
                                                for (int i = 0; i <= dash.Parameters.Count - 1; i++)
                                                {
                                                    try
                                                    {
                                                        DevExpress.DashboardCommon.DashboardParameter param = dash.Parameters[i];
                                                        try
                                                        {
                                                            j = 2;
                                                            // Tokens are replaced only when the value is exactly
                                                            // the token, so Replace yields just the substitute.
                                                            // A null value throws here; the empty catch skips
                                                            // the remaining token checks, and the date handling
                                                            // for that parameter still runs.
                                                            if (param.Value.ToString() == "#login#")
                                                            {
                                                                param.Value = Strings.Replace(param.Value.ToString(), "#login#", login);
                                                                grava_log("login=", param.Value.ToString());

                                                            }
                                                            if (param.Value.ToString() == "#login_amigavel#")
                                                            {
                                                                param.Value = Strings.Replace(param.Value.ToString(), "#login_amigavel#", config);
                                                                grava_log_job("login_amigavel", param.Value.ToString(), "", 0);

                                                            }
                                                            if (param.Value.ToString() == "#grupousuario#")
                                                            {
                                                                param.Value = Strings.Replace(param.Value.ToString(), "#grupousuario#", grupo);
                                                                grava_log("grupousuario=", param.Value.ToString());

                                                            }
                                                            if (param.Value.ToString() == "#perfil#")
                                                            {
                                                                param.Value = cor;
                                                            }
                                                        }
                                                        catch (Exception e)
                                                        {

                                                        }
                                                        j = 51;
                                                        try
                                                        {
                                                            // Date rules come from paramConexao.ini, in the
                                                            // section named by the dashboard id, under the key
                                                            // "param_" plus the parameter name. The value has
                                                            // the form "option|amount"; e.g. "4|7" sets the date
                                                            // to seven days before today. A value without "|"
                                                            // throws on the second part and is ignored by the
                                                            // catch.
                                                            string pathinipara = (mpath(empresa) + "/intranet/" + modulo + "/paramConexao.ini");
                                                            var retjson = rread1(pathinipara, dashboardCurrentId, $"param_{param.Name}", "");
                                                            if (retjson != "")
                                                            {
                                                                string[] varretjson = retjson.ToString().Split('|');
                                                                // A non-numeric option leaves the parameter
                                                                // unchanged; a non-numeric amount counts as 0.
                                                                if (int.TryParse(varretjson[0], out int res))
                                                                {
                                                                    int opcaoselecionada = int.Parse(varretjson[0]);
                                                                    int variaselecionada = 0;
                                                                    if (int.TryParse(varretjson[1], out int ress))
                                                                    {
                                                                        variaselecionada = int.Parse(varretjson[1]);

                                                                    }
                                                                    bool altera = false;

                                                                    DateOnly fim = new DateOnly();

                                                                    // Options: 1 first day of this month, 2 first day of
                                                                    // this week, 3 first day of this year, 4 today minus
                                                                    // amount days, 5 first of the month amount months
                                                                    // back, 6 last day of this month, 7 last day of this
                                                                    // year. Then 8 first and 9 last day of last year, 10
                                                                    // last day of last month, 11 last day of this week,
                                                                    // 12 today, and 13, 14, 15 today plus amount days,
                                                                    // months or years. Any other option leaves altera
                                                                    // false.
                                                                    switch (opcaoselecionada)
                                                                    {
                                                                        case 1:
                                                                            fim = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1);
                                                                            altera = true;
                                                                            break;

                                                                        case 2:
                                                                            DateOnly dateOnly = DateOnly.FromDateTime(DateTime.Today);
                                                                            // Weekday counts from 1 on the system's first day of
                                                                            // week, so moving back weekday minus 1 days lands on
                                                                            // that first day. With Sunday first, a Wednesday
                                                                            // gives 4 and moves back 3 days.
                                                                            int dayOfWeek = DateAndTime.Weekday(DateTime.Today, FirstDayOfWeek.System);
                                                                            fim = dateOnly.AddDays(-dayOfWeek + 1);
                                                                            altera = true;
                                                                            break;

                                                                        case 3:
                                                                            fim = new DateOnly(DateTime.Today.Year, 1, 1);
                                                                            altera = true;
                                                                            break;

                                                                        case 4:
                                                                            fim = DateOnly.FromDateTime(DateTime.Today);
                                                                            fim = fim.AddDays(-variaselecionada);
                                                                            altera = true;
                                                                            break;

                                                                        case 5:
                                                                            DateTime dtCalc3 = DateTime.Today.AddMonths(-variaselecionada);
                                                                            // Example: an amount of 2 on any day in March gives
                                                                            // the first day of January.
                                                                            fim = new DateOnly(dtCalc3.Year, dtCalc3.Month, 1);
                                                                            altera = true;
                                                                            break;

                                                                        case 6:
                                                                            DateTime dtAg = DateTime.Today;
                                                                            fim = new DateOnly(dtAg.Year, dtAg.Month, DateTime.DaysInMonth(dtAg.Year, dtAg.Month));
                                                                            altera = true;
                                                                            break;

                                                                        case 7:
                                                                            fim = new DateOnly(DateTime.Today.Year, 12, 31);
                                                                            altera = true;
                                                                            break;

                                                                        case 8:
                                                                            fim = new DateOnly(DateTime.Today.AddYears(-1).Year, 1, 1);
                                                                            altera = true;
                                                                            break;

                                                                        case 9:
                                                                            fim = new DateOnly(DateTime.Today.AddYears(-1).Year, 12, 31);
                                                                            altera = true;
                                                                            break;

                                                                        case 10:
                                                                            DateTime dtAtual = DateTime.Today;
                                                                            DateTime dtAnterior = dtAtual.AddMonths(-1);
                                                                            fim = new DateOnly(dtAnterior.Year, dtAnterior.Month, DateTime.DaysInMonth(dtAnterior.Year, dtAnterior.Month));
                                                                            altera = true;
                                                                            break;

                                                                        case 11:
                                                                            DateOnly dateOnly2 = DateOnly.FromDateTime(DateTime.Today);
                                                                            int dayOfWeek2 = DateAndTime.Weekday(DateTime.Today, FirstDayOfWeek.System);
                                                                            fim = dateOnly2.AddDays(-dayOfWeek2 + 1);
                                                                            fim = fim.AddDays(6);
                                                                            altera = true;
                                                                            break;

                                                                        case 12:
                                                                            fim = DateOnly.FromDateTime(DateTime.Today);
                                                                            altera = true;
                                                                            break;

                                                                        case 13:
                                                                            fim = DateOnly.FromDateTime(DateTime.Today);
                                                                            fim = fim.AddDays(variaselecionada);
                                                                            altera = true;
                                                                            break;

                                                                        case 14:
                                                                            DateOnly dateOnly3 = DateOnly.FromDateTime(DateTime.Today);
                                                                            fim = dateOnly3.AddMonths(variaselecionada);
                                                                            altera = true;
                                                                            break;

                                                                        case 15:
                                                                            DateOnly dt3 = DateOnly.FromDateTime(DateTime.Today);
                                                                            fim = dt3.AddYears(variaselecionada);
                                                                            altera = true;
                                                                            break;

                                                                    }
                                                                    if (altera)
                                                                    {
                                                                        // The chosen day is applied as a DateTime at
                                                                        // midnight.
                                                                        param.Value = fim.ToDateTime(TimeOnly.MinValue);

                                                                    }
                                                                }
                                                            }
                                                            else if (param.Type == typeof(System.DateTime) && Convert.ToString(param.Value, CultureInfo.GetCultureInfo("pt-BR")) == "01/01/2000 00:00:00")
                                                            {
                                                                DateTime dtx = DateTime.Now.Date;
                                                                param.Value = dtx;
                                                            }
                                                        }
                                                        catch
                                                        {

                                                        }
                                                        j = 6;
                                                        {
                                                            // Every parameter is copied into the export state,
                                                            // with DateTime values cut to the date and marked
                                                            // Unspecified. A null DateTime value makes the cast
                                                            // throw, and the catch below logs it with j = 6.
                                                            arq.Parameters.Add(new DashboardParameterState(
                                                            param.Name,
                                                            param.Type == typeof(DateTime) ? DateTime.SpecifyKind(((DateTime)param.Value).Date, DateTimeKind.Unspecified)
                                                            : param.Value,
                                                            param.Type
                                                        ));
                                                        }
                                                        j = 71;

                                                    }
                                                    catch (Exception e2)
                                                    {
                                                        grava_log("Erro em parametros..: " + j.ToString(), e2.Message, "", 0);
                                                    }
                                                }
                                                // A DI scope is created for each recipient. The
                                                // DashboardConfigurator resolved from it is set up
                                                // with this recipient's connections and storage
                                                // before exporting.
                                                using (var scope = ProgramGlobal.ServiceProvider.CreateScope())

                                                {
                                                    var stream = new MemoryStream();
                                                    string customItemFilePath = "";
                                                    // Only card, chart and grid items are exported here.
                                                    // Custom items already got their PDF from the
                                                    // headless capture, so their stream stays empty.
                                                    if (!componentId.Contains("customItem"))
                                                    {
                                                        var scopedProvider = scope.ServiceProvider;
                                                        var scopedExporter = scopedProvider.GetRequiredService<DashboardConfigurator>();
                                                        // Custom SQL is allowed on this configurator.
                                                        // Connections come from CarregaConexoes_whats for
                                                        // the recipient's login, and the dashboard is read
                                                        // through UserSpecificDataSourceStorageExported over
                                                        // the module's DashboardWeb folder.
                                                        scopedExporter.AllowExecutingCustomSql = true;

                                                        CustomProvider newProvider = new CustomProvider();
                                                        CarregaConexoes_whats(scopedExporter, empresa, modulo, newProvider, login);
                                                        grava_log_job("Conexões carregadas", newProvider.connections.Count().ToString(), "", 0);

                                                        scopedExporter.SetConnectionStringsProvider(newProvider);
                                                        scopedExporter.SetDashboardStorage(new UserSpecificDataSourceStorageExported(path + "/DashboardWeb", empresa, modulo));

                                                        j = 4;
                                                        WebDashboardExporter dashboardExporter = new WebDashboardExporter(scopedExporter);
                                                        DashboardPdfExportOptions exportOptions = new DashboardPdfExportOptions();
                                                        grava_log_job(path + "/DashboardWeb", dashboardCurrentId, componentId, 0);
                                                        // lista is cleared before the export and nothing
                                                        // else in this method adds rows on this path. The
                                                        // send loop therefore works with whatever lista
                                                        // holds after the export, which runs with
                                                        // Custom_Export subscribed.
                                                        lista.Clear();
                                                        j = 5;
                                                        // Excel data sources are filled through
                                                        // PreencherExcelGoogleDrive for this company before
                                                        // they load.
                                                        scopedExporter.ExcelDataSourceBeforeFill += new ExcelDataSourceBeforeFillWebEventHandler((sender, fillArgs) =>
                                                        {
                                                            PreencherExcelGoogleDrive(fillArgs, empresa);
                                                        });

                                                        scopedExporter.CustomExport += new CustomExportWebEventHandler(Custom_Export);

                                                        // Logs every parameter name and value the exporter
                                                        // receives, writing "NULL" for missing values.
                                                        scopedExporter.CustomParameters += (object? s, CustomParametersWebEventArgs e) =>
                                                        {
                                                            foreach (var p in e.Parameters)
                                                            {
                                                                grava_log_job("CustomParameters", p.Name, p.Value?.ToString() ?? "NULL", 0);
                                                            }
                                                        };
                                                        // Exports only this item, at 1024x768, with the
                                                        // parameter state built above; the dashboard id is
                                                        // the storage key.
                                                        dashboardExporter.ExportDashboardItemToPdf(dashboardCurrentId, componentId, stream, new Size(1024, 768), arq, exportOptions);

                                                        var dataCompleta1 = DateTime.Now;
                                                        string dt1 = dataCompleta1.ToString("yyyyMMddHHmmss");

                                                        string arquivo = dashboardCurrentId + "_" + dt1 + ".pdf"; ;
                                                        customItemFilePath = mpathr() + "/App_Data/Export/" + arquivo;
                                                        // CreateDirectory does nothing when the folder
                                                        // already exists.
                                                        System.IO.Directory.CreateDirectory(mpathr() + "/App_Data/Export");
                                                        // Rewinds the stream so SaveFile writes it from the
                                                        // first byte.
                                                        stream.Seek(0, SeekOrigin.Begin);
                                                        SaveFile(stream, customItemFilePath);
                                                        arquivosAlerta.Add(arquivo);
                                                    }
                                                    // For e-mail channels, the exported PDF is also
                                                    // rendered to a PNG at 1920x1080 and 144 DPI and
                                                    // saved beside it, with the same name ending in
                                                    // .png.
                                                    if (idioma_notificacao == "email" || idioma_notificacao == "whatsemail" || idioma_notificacao == "telegramemail")
                                                    {
                                                        using (var memst = PdfToPng_Windows(stream, new Size(1920, 1080), 144))
                                                        {
                                                            if (memst != null)
                                                            {
                                                                System.IO.File.WriteAllBytes(customItemFilePath.Replace(".pdf", ".png"), memst.ToArray());
                                                            }
                                                        }
                                                    }

                                                    j = 6;
                                                    // Each row with at least eight entries becomes one
                                                    // notification, and shorter rows are ignored. All
                                                    // notifications for this recipient share the same
                                                    // arquivosAlerta list instance.
                                                    foreach (var item in lista)
                                                    {
                                                        if (item.Count >= 8)
                                                        {

                                                            grava_log_job("whats", item[1], "", 0); ;

                                                            MetaNotificacaoResultado notificacao = new MetaNotificacaoResultado
                                                            {
                                                                Condicao = item[0],
                                                                Whatsapp = item[1],
                                                                Mensagem = item[2],
                                                                Empresa = item[3],
                                                                Modulo = item[4],
                                                                DashboardId = item[5],
                                                                ComponentId = item[6],
                                                                MetaOpcoes = item[7],
                                                                Arquivos = arquivosAlerta
                                                            };

                                                            alertList.Add(notificacao);
                                                            {
                                                                // The send token defaults to tokenfree from
                                                                // config.ini with the label "geral". When the
                                                                // company row holds a tokenfree that decifrar turns
                                                                // into a non-empty value, that value and the company
                                                                // name are used instead. The lookup repeats for each
                                                                // row.
                                                                string txt = "geral";
                                                                string ult = snull(cread("config.ini", "tokenfree", "", 0), "");
                                                                var uri = ExecutaSQLDataTable("Select * from empresas where empresa='" + (empresa ?? "").Replace("'", "''") + "'",
                    fconexaoemp(), "sqlite", "", "", 0, null, "", false);
                                                                if (uri != null && uri.Rows.Count > 0)
                                                                {
                                                                    var vlr = decifrar(snull(uri.Rows[0]["tokenfree"], ""), false, false, "");
                                                                    if (!string.IsNullOrEmpty(vlr))
                                                                    {
                                                                        ult = vlr;
                                                                        txt = empresa;
                                                                            
                                                                    }
                                                                }
                                                                string url = "";

                                                                // The destination is field 1 of the row, which
                                                                // carries the alert's NotificacaoWhatsApp value.
                                                                url = item[1];
                                                                grava_log_job("destinatario", "", url, 0);
                                                                // SendMessage is awaited synchronously. A JsonResult
                                                                // whose success is false adds an extra entry whose
                                                                // Condicao is "Erro: " plus the message. Any other
                                                                // result type adds nothing, and a JsonResult value
                                                                // without success throws into the outer catch.
                                                                var us = SendMessage(item[0], url, item[2], item[3], item[4], item[5], item[6], item[7], arquivosAlerta, txt, ult).GetAwaiter().GetResult(); ;
                                                                if (us is JsonResult retorno)
                                                                {
                                                                    dynamic conteudo = retorno.Value;
                                                                    bool status = conteudo.success;
                                                                    if (!status)
                                                                    {
                                                                        string msg = conteudo.message;

                                                                        MetaNotificacaoResultado x = new MetaNotificacaoResultado
                                                                        {
                                                                            Condicao = "Erro: " + msg,
                                                                            Whatsapp = "",
                                                                            Mensagem = "",
                                                                            Empresa = "",
                                                                            Modulo = "",
                                                                            DashboardId = "",
                                                                            ComponentId = "",
                                                                            MetaOpcoes = "",
                                                                            Arquivos = arquivosAlerta
                                                                        };
                                                                        alertList.Add(x);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                            
                        }
                    }
                }
                catch (Exception e1)
                {
                    // Exceptions from the main work are logged with the last j and not rethrown.
                    // Hangfire therefore counts the run as successful, and the caller gets the
                    // rows gathered before the failure.
                    grava_log_job("Erro Exec Notif Metas-2: " + j.ToString(), e1.Message, "", 0);
                }

                // Most paths end here, with every notification and error row collected across
                // alerts and recipients.
                return alertList;
            }
            finally
            {
                // Runs on every exit, including the early returns, so this job's context values
                // are cleared and the previous HttpContext is restored even after failures.
                ContextManager.ClearContext(ctx);
                ctxAccessor.HttpContext = prevCtx;
            }
        }
    }
}
