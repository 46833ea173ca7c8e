/*
 * Agent (alert) records in the Alertas SQLite table are listed, read, saved, deleted, tested and
 * switched on or off here, and each change is kept in step with Hangfire recurring jobs. Every
 * endpoint takes the company from the session or the context store, runs parameterised SQL with an
 * ownership filter, and answers with JSON rather than throwing. A row with a blank Login is open
 * to any user, and a row with a Login belongs to that user. Admin status and, for reads, a
 * quoted-login match in CampoWhats also grant access. Two job id formats are used,
 * {empresa}_{projeto}_{dashboard}_{componente}_{id} and {empresa}_AGENTE_QUERY_{id}, so removal
 * always tries both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelleNo.Architecture.Web.Controllers;
using Microsoft.AspNetCore.Mvc;
using Hangfire;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        // Admin da sessão (adm sim/criador/master, ou login adm/master): vê e abre os agentes de todos.
        private bool AdminDosAgentes()
        {
            // The session adm flag is lower-cased before comparison, so "Sim" or "MASTER" also
            // count.
            var adm = Session("adm").ToLower();
            var loginSessao = snull(Session("login"));
            // True when either the adm flag is one of the three values or the login itself is adm
            // or master, ignoring case.
            return adm == "sim" || adm == "criador" || adm == "master"
                || loginSessao.Equals("adm", StringComparison.OrdinalIgnoreCase)
                || loginSessao.Equals("master", StringComparison.OrdinalIgnoreCase);
        }

        // ── Listar agentes ──
        [HttpPost]
        public IActionResult ListarAgentesComponente([FromBody] ListarAgenteRequest req)
        {
            try
            {
                // The company comes from the session first and from the context store only when
                // the session value is blank.
                var empresa = snull(Session("lempresa"));
                if (string.IsNullOrWhiteSpace(empresa))
                    empresa = snull(ContextManager.GetValue("lempresa"));
                // When there is no session login, the caller's own req.Login is used for the
                // ownership filter below.
                var login = snull(Session("login"));
                if (string.IsNullOrWhiteSpace(login))
                    login = req.Login ?? "";
                // Last fallback for the company is the first non-empty segment of the request
                // path, e.g. "/acme/vendas/painel1" gives "acme".
                if (string.IsNullOrEmpty(empresa))
                    empresa = snull(req.Path?.Split('/').FirstOrDefault(x => !string.IsNullOrEmpty(x)));

                using (var conn = new SQLiteConnection(fconexaoalertas()))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Admins skip the ownership clause entirely and see every agent of the
                        // company for this component.
                        bool isAdmin = AdminDosAgentes();

                        // AGENTE_QUERY agents are not tied to one dashboard, so for them the
                        // Projeto and Dashboard filters are dropped and all such agents of the
                        // company are listed.
                        bool isAgenteQuery = string.Equals(req.ComponenteId, "AGENTE_QUERY",
                            StringComparison.OrdinalIgnoreCase);

                        // Column order here is fixed: the reader below reads by index 0 to 16, so
                        // any added or moved column must be matched there. Newest agents come
                        // first because of ORDER BY id DESC.
                        cmd.CommandText = @"
                SELECT id, ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                       Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                       IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
                       IntervaloVerificacaoMinutos, Emails, Opcoes,
                       IntervaloVerificacaoFixo, CampoWhats, Login
                FROM Alertas
                WHERE Empresa     = @Empresa
                  " + (isAgenteQuery ? "" : "AND Projeto = @Projeto") + @"
                  " + (isAgenteQuery ? "" : "AND Dashboard = @Dashboard") + @"
                  AND ComponenteId = @ComponenteId
                " + (!isAdmin
                    ? "AND (trim(coalesce(Login, ''))='' OR lower(trim(Login))=lower(trim(@Login)) OR CampoWhats LIKE @Autorizado)"
                    : "") + @"
                ORDER BY id DESC;";

                        cmd.Parameters.AddWithValue("@Empresa", empresa ?? "");
                        if (!isAgenteQuery)
                            cmd.Parameters.AddWithValue("@Projeto", req.Projeto ?? "");
                        if (!isAgenteQuery)
                            cmd.Parameters.AddWithValue("@Dashboard", req.Dashboard ?? "");
                        cmd.Parameters.AddWithValue("@ComponenteId", req.ComponenteId ?? "");
                        // @Login and @Autorizado are only added when the non-admin clause is in
                        // the SQL, so parameters and text stay matched.
                        if (!isAdmin)
                        {
                            cmd.Parameters.AddWithValue("@Login", login);
                            // Builds a LIKE pattern that finds the login wrapped in double quotes
                            // anywhere in CampoWhats, e.g. login ana gives %"ana"%. Quotes inside
                            // the login are written as \" before wrapping.
                            cmd.Parameters.AddWithValue("@Autorizado", "%\"" + login.Replace("\"", "\\\"") + "\"%");
                        }

                        var lista = new List<AgenteDto>();
                        using (var rd = cmd.ExecuteReader())
                        {
                            // NULL columns become empty strings. PodeEditar is true for admins,
                            // for rows with a null or blank Login, and for rows whose Login equals
                            // the current login ignoring case. Rows shown only through the
                            // CampoWhats match therefore come back with PodeEditar false.
                            while (rd.Read())
                                lista.Add(new AgenteDto
                                {
                                    Id = rd.GetInt64(0),
                                    ValorCampo1 = rd.IsDBNull(1) ? "" : rd.GetString(1),
                                    Operador = rd.IsDBNull(2) ? "" : rd.GetString(2),
                                    ValorCampo2 = rd.IsDBNull(3) ? "" : rd.GetString(3),
                                    ValorCampo2Manual = rd.IsDBNull(4) ? "" : rd.GetString(4),
                                    Ativo = rd.IsDBNull(5) ? "" : rd.GetString(5),
                                    NotificacaoWhatsApp = rd.IsDBNull(6) ? "" : rd.GetString(6),
                                    NotificacaoMensagem = rd.IsDBNull(7) ? "" : rd.GetString(7),
                                    IntervaloHoras = rd.IsDBNull(8) ? "" : rd.GetString(8),
                                    UsuariosPara = rd.IsDBNull(9) ? "" : rd.GetString(9),
                                    DiasSemana = rd.IsDBNull(10) ? "" : rd.GetString(10),
                                    IntervaloMinutos = rd.IsDBNull(11) ? "" : rd.GetString(11),
                                    Emails = rd.IsDBNull(12) ? "" : rd.GetString(12),
                                    Opcoes = rd.IsDBNull(13) ? "" : rd.GetString(13),
                                    IntervaloFixo = rd.IsDBNull(14) ? "" : rd.GetString(14),
                                    CampoWhats = rd.IsDBNull(15) ? "" : rd.GetString(15),
                                    Login = rd.IsDBNull(16) ? "" : rd.GetString(16),
                                    PodeEditar = isAdmin || rd.IsDBNull(16)
                                        || string.IsNullOrWhiteSpace(rd.GetString(16))
                                        || string.Equals(rd.GetString(16), login, StringComparison.OrdinalIgnoreCase)
                                });
                            // An empty list is returned as [] when nothing matches.
                            return Json(lista);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into an empty list, so the client cannot tell
                // an error from "no agents".
                grava_log("ListarAgentesComponente", ex.Message);
                return Json(new List<AgenteDto>());
            }
        }

        // ── Salvar agente ──
        [HttpPost]
        public IActionResult SalvarAgente([FromBody] SalvarAgenteRequest req)
        {
            try
            {
                // Same company resolution as the listing, but without the path fallback.
                var empresa = snull(Session("lempresa"));
                if (string.IsNullOrWhiteSpace(empresa))
                    empresa = snull(ContextManager.GetValue("lempresa"));
                // Saving needs a session login, unlike listing and reading, which fall back to
                // req.Login.
                var login = snull(Session("login"));
                if (string.IsNullOrWhiteSpace(login))
                    return Json(new { ok = false, msg = "O agente não foi alterado. Verifique a autoria e o login atual." });
                // Admin here means only the login adm or master. The session adm flag used by
                // AdminDosAgentes is not consulted for saves.
                bool isAdmin = snull(Session("login")).Equals("adm", StringComparison.OrdinalIgnoreCase)
                    || snull(Session("login")).Equals("master", StringComparison.OrdinalIgnoreCase);

                // The chosen weekdays are stored as one comma-separated text, e.g. two entries A
                // and B become "A,B". Null gives "".
                string diasCsv = req.DiasSemana != null ? string.Join(",", req.DiasSemana) : "";
                long novoId = 0;
                using (var conn = new SQLiteConnection(fconexaoalertas()))

                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // A positive Id means an update of an existing row, and zero or less means
                        // a new insert.
                        if (req.Id > 0)
                        {
                            // The update never changes Empresa, Projeto, Dashboard or
                            // ComponenteId. Login is filled only when the row had no owner, so the
                            // first editor of an unowned agent becomes its owner. The WHERE clause
                            // lets only admins, anyone on unowned rows, or the owner touch the
                            // row.
                            cmd.CommandText = @"
                    UPDATE Alertas SET
                        ValorCampo1                 = @ValorCampo1,
                        Operador                    = @Operador,
                        ValorCampo2                 = @ValorCampo2,
                        ValorCampo2Manual            = @ValorCampo2Manual,
                        Ativo                       = @Ativo,
                        NotificacaoWhatsApp         = @NotificacaoWhatsApp,
                        NotificacaoMensagem         = @NotificacaoMensagem,
                        IntervaloVerificacaoHoras   = @Horas,
                        UsuariosPara                = @UsuariosPara,
                        DiasSemana                  = @DiasSemana,
                        IntervaloVerificacaoMinutos = @Minutos,
                        Emails                      = @Emails,
                        Opcoes                      = @Opcoes,
                        IntervaloVerificacaoFixo    = @Fixo,
                        CampoWhats                  = @CampoWhats,
                        StartedAt                   = @StartedAt,
                        Login                       = CASE
                            WHEN trim(coalesce(Login, '')) = '' THEN @Login
                            ELSE Login
                        END
                    WHERE id = @Id
                      AND Empresa = @Empresa
                       AND (
                            @IsAdmin = 1
                            OR
                            trim(coalesce(Login, '')) = ''
                            OR lower(trim(Login)) = lower(trim(@Login))
                       );";
                            cmd.Parameters.AddWithValue("@Id", req.Id);
                            cmd.Parameters.AddWithValue("@Empresa", empresa ?? "");
                            cmd.Parameters.AddWithValue("@Login", login);
                            cmd.Parameters.AddWithValue("@IsAdmin", isAdmin ? 1 : 0);
                        }
                        else
                        {
                            // A new row takes its placement fields from the request and its owner
                            // from the session login.
                            cmd.CommandText = @"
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
                        @Horas, @UsuariosPara, @DiasSemana,
                        @Minutos, @Emails, @Opcoes,
                        @Fixo, @CampoWhats, @Login, @StartedAt
                    );";
                            cmd.Parameters.AddWithValue("@Empresa", empresa ?? "");
                            cmd.Parameters.AddWithValue("@Projeto", req.Projeto ?? "");
                            cmd.Parameters.AddWithValue("@Dashboard", req.Dashboard ?? "");
                            cmd.Parameters.AddWithValue("@ComponenteId", req.ComponenteId ?? "");
                            cmd.Parameters.AddWithValue("@Login", login);
                        }

                        // The parameters below are shared by both statements, and each one appears
                        // in both SQL texts.
                        cmd.Parameters.AddWithValue("@ValorCampo1", req.ValorCampo1 ?? "");
                        cmd.Parameters.AddWithValue("@Operador", req.Operador ?? "");
                        cmd.Parameters.AddWithValue("@ValorCampo2", req.ValorCampo2 ?? "");
                        cmd.Parameters.AddWithValue("@ValorCampo2Manual", req.ValorCampo2Manual ?? "");
                        // A missing Ativo defaults to "true" and a missing Opcoes defaults to
                        // "whats". Every other missing text is stored as "".
                        cmd.Parameters.AddWithValue("@Ativo", req.Ativo ?? "true");
                        cmd.Parameters.AddWithValue("@NotificacaoWhatsApp", req.NotificacaoWhatsApp ?? "");
                        cmd.Parameters.AddWithValue("@NotificacaoMensagem", req.NotificacaoMensagem ?? "");
                        cmd.Parameters.AddWithValue("@Horas", req.IntervaloHoras ?? "");
                        cmd.Parameters.AddWithValue("@UsuariosPara", req.UsuariosPara ?? "");
                        cmd.Parameters.AddWithValue("@DiasSemana", diasCsv);
                        cmd.Parameters.AddWithValue("@Minutos", req.IntervaloMinutos ?? "");
                        cmd.Parameters.AddWithValue("@Emails", req.Emails ?? "");
                        cmd.Parameters.AddWithValue("@Opcoes", req.Opcoes ?? "whats");
                        cmd.Parameters.AddWithValue("@Fixo", req.IntervaloFixo ?? "");
                        cmd.Parameters.AddWithValue("@CampoWhats", req.CampoWhats ?? "");
                        // StartedAt is reset to the server's local time on every save, in
                        // "yyyy-MM-dd HH:mm:ss" form.
                        cmd.Parameters.AddWithValue("@StartedAt", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        // For an update this is the count of rows that passed the id, company and
                        // ownership filter, so it is 0 or 1.
                        int linhasAfetadas = cmd.ExecuteNonQuery();

                        // Zero rows on an update means the id did not exist in this company or the
                        // user may not edit it. Both cases give the same message.
                        if (req.Id > 0 && linhasAfetadas == 0)
                            return Json(new { ok = false, msg = "O agente não foi alterado. Verifique a autoria e o login atual." });

                        using (var cmdId = conn.CreateCommand())
                        {
                            cmdId.CommandText = "SELECT last_insert_rowid();";
                            // last_insert_rowid reports the rowid of the last INSERT made on this
                            // connection, and the INSERT branch uses that value as the new agent
                            // id.
                            novoId = (long)cmdId.ExecuteScalar();

                            // An interval counts as set when any of fixed time, hours or minutes
                            // is non-blank.
                            bool temIntervalo = !string.IsNullOrWhiteSpace(req.IntervaloFixo)
                                || !string.IsNullOrWhiteSpace(req.IntervaloHoras)
                                || !string.IsNullOrWhiteSpace(req.IntervaloMinutos);

                            // A job is scheduled only for new rows here. Updates do not
                            // re-register an existing job with a changed interval.
                            if (req.Id == 0 && novoId > 0 && temIntervalo)
                                _registrarJobHangfireAgente(req, empresa, novoId);
                        }
                    }
                }

                // The reply carries the request id for updates and the generated id for inserts.
                return Json(new { ok = true, id = req.Id > 0 ? req.Id : novoId });
            }
            catch (Exception ex)
            {
                grava_log("SalvarAgente", ex.Message);
                // Unlike other endpoints, the exception message itself is sent back to the client.
                return Json(new { ok = false, msg = ex.Message });
            }
        }

        // ── Obter um agente ──
        [HttpPost]
        public IActionResult ObterAgente([FromBody] ObterAgenteRequest req)
        {
            try
            {
                var empresa = snull(Session("lempresa"));
                if (string.IsNullOrWhiteSpace(empresa))
                    empresa = snull(ContextManager.GetValue("lempresa"));
                var login = snull(Session("login"));
                if (string.IsNullOrWhiteSpace(login))
                    login = req.Login ?? "";
                // The read uses the broader admin check, including the session adm flag.
                bool isAdmin = AdminDosAgentes();
                using (var conn = new SQLiteConnection(fconexaoalertas()))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Access rule for a single agent: admin, unowned row, owner, or login
                        // quoted inside CampoWhats. The SELECT is scoped to the resolved company.
                        cmd.CommandText = @"
                SELECT id, ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                       Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                       IntervaloVerificacaoHoras, UsuariosPara, DiasSemana,
                       IntervaloVerificacaoMinutos, Emails, Opcoes,
                       IntervaloVerificacaoFixo, CampoWhats, Login
                FROM Alertas WHERE id = @id
                  AND Empresa = @Empresa
                  AND (@IsAdmin = 1 OR trim(coalesce(Login, ''))='' OR lower(trim(Login))=lower(trim(@Login)) OR CampoWhats LIKE @Autorizado);";
                        cmd.Parameters.AddWithValue("@id", req.Id);
                        cmd.Parameters.AddWithValue("@Empresa", empresa ?? "");
                        cmd.Parameters.AddWithValue("@Login", login);
                        cmd.Parameters.AddWithValue("@IsAdmin", isAdmin ? 1 : 0);
                        // Same quoted-login LIKE pattern as in the listing, e.g. %"ana"%.
                        cmd.Parameters.AddWithValue("@Autorizado", "%\"" + login.Replace("\"", "\\\"") + "\"%");
                        using (var rd = cmd.ExecuteReader())
                        {
                            // Only the first row is read. The id is the primary key, so at most
                            // one can match.
                            if (rd.Read())
                                return Json(new AgenteDto
                                {
                                    Id = rd.GetInt64(0),
                                    ValorCampo1 = rd.IsDBNull(1) ? "" : rd.GetString(1),
                                    Operador = rd.IsDBNull(2) ? "" : rd.GetString(2),
                                    ValorCampo2 = rd.IsDBNull(3) ? "" : rd.GetString(3),
                                    ValorCampo2Manual = rd.IsDBNull(4) ? "" : rd.GetString(4),
                                    Ativo = rd.IsDBNull(5) ? "" : rd.GetString(5),
                                    NotificacaoWhatsApp = rd.IsDBNull(6) ? "" : rd.GetString(6),
                                    NotificacaoMensagem = rd.IsDBNull(7) ? "" : rd.GetString(7),
                                    IntervaloHoras = rd.IsDBNull(8) ? "" : rd.GetString(8),
                                    UsuariosPara = rd.IsDBNull(9) ? "" : rd.GetString(9),
                                    DiasSemana = rd.IsDBNull(10) ? "" : rd.GetString(10),
                                    IntervaloMinutos = rd.IsDBNull(11) ? "" : rd.GetString(11),
                                    Emails = rd.IsDBNull(12) ? "" : rd.GetString(12),
                                    Opcoes = rd.IsDBNull(13) ? "" : rd.GetString(13),
                                    IntervaloFixo = rd.IsDBNull(14) ? "" : rd.GetString(14),
                                    CampoWhats = rd.IsDBNull(15) ? "" : rd.GetString(15),
                                    Login = rd.IsDBNull(16) ? "" : rd.GetString(16)
                                });
                            // No row, whether it is missing or not visible to this user, gives a
                            // JSON null.
                            return Json(null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                grava_log("ObterAgente", ex.Message);
                // Errors also give a JSON null, the same as "not found".
                return Json(null);
            }
        }

        // ── Excluir agente ──
        [HttpPost]
        public IActionResult ExcluirAgente([FromBody] ObterAgenteRequest req)
        {
            try
            {
                var empresa = snull(Session("lempresa"));
                // Deleting needs a session login. Admin is again only the adm or master login.
                var login = snull(Session("login"));
                if (string.IsNullOrWhiteSpace(login))
                    return Json(new { ok = false, msg = "O agente não foi excluído. Verifique a autoria e o login atual." });
                bool isAdmin = login.Equals("adm", StringComparison.OrdinalIgnoreCase)
                    || login.Equals("master", StringComparison.OrdinalIgnoreCase);
                using (var conn = new SQLiteConnection(fconexaoalertas()))

                {
                    conn.Open();
                    using (var cmdOwn = conn.CreateCommand())
                    {
                        // The first query both checks access and fetches the placement fields
                        // needed to rebuild the Hangfire job ids.
                        cmdOwn.CommandText = @"
                    SELECT Empresa, Projeto, Dashboard, ComponenteId
                      FROM Alertas
                     WHERE id = @Id
                       AND Empresa = @Empresa
                       AND (
                            @IsAdmin = 1
                            OR trim(coalesce(Login, '')) = ''
                            OR lower(trim(coalesce(Login, ''))) = lower(trim(@Login))
                       );";
                        cmdOwn.Parameters.AddWithValue("@Id", req.Id);
                        cmdOwn.Parameters.AddWithValue("@Empresa", empresa ?? "");
                        cmdOwn.Parameters.AddWithValue("@Login", login ?? "");
                        cmdOwn.Parameters.AddWithValue("@IsAdmin", isAdmin ? 1 : 0);
                        // Set only when the access query returned a row. Without it the delete
                        // stops early with the standard message.
                        bool podeExcluir = false;
                        using (var rd = cmdOwn.ExecuteReader())
                        {
                            if (rd.Read())
                            {
                                podeExcluir = true;
                                string emp = rd.IsDBNull(0) ? "" : rd.GetString(0);
                                string proj = rd.IsDBNull(1) ? "" : rd.GetString(1);
                                string dash = rd.IsDBNull(2) ? "" : rd.GetString(2);
                                string comp = rd.IsDBNull(3) ? "" : rd.GetString(3);
                                // Job id of a dashboard agent, e.g. company acme, project p1,
                                // dashboard d2, component c3 and id 7 give "acme_p1_d2_c3_7".
                                string jobId = $"{emp}_{proj}_{dash}_{comp}_{req.Id}";
                                // RemoveIfExists does nothing when the job is absent, so both
                                // formats are removed without first checking the agent type.
                                RecurringJob.RemoveIfExists(jobId);
                                // Jobs are removed here, before the DELETE below runs.
                                RecurringJob.RemoveIfExists($"{emp}_AGENTE_QUERY_{req.Id}");
                            }
                        }

                        if (!podeExcluir)
                            return Json(new { ok = false, msg = "O agente não foi excluído. Verifique a autoria e o login atual." });
                    }

                    using (var cmd = conn.CreateCommand())
                    {
                        // The DELETE repeats the same company and ownership filter as the check
                        // above.
                        cmd.CommandText = @"
                        DELETE FROM Alertas
                         WHERE id = @id
                           AND Empresa = @Empresa
                            AND (
                                @IsAdmin = 1
                                OR trim(coalesce(Login, '')) = ''
                                OR lower(trim(coalesce(Login, ''))) = lower(trim(@Login))
                            );";
                        cmd.Parameters.AddWithValue("@id", req.Id);
                        cmd.Parameters.AddWithValue("@Empresa", empresa ?? "");
                        cmd.Parameters.AddWithValue("@Login", login ?? "");
                        cmd.Parameters.AddWithValue("@IsAdmin", isAdmin ? 1 : 0);
                        // Success means at least one row was actually removed.
                        bool ok = cmd.ExecuteNonQuery() > 0;
                        return ok
                            ? Json(new { ok = true })
                            : Json(new { ok = false, msg = "O agente não foi excluído. Verifique a autoria e o login atual." });
                    }
                }
            }
            catch (Exception ex)
            {
                grava_log("ExcluirAgente", ex.Message);
                // Failures return ok false with no message.
                return Json(new { ok = false });
            }
        }

        [HttpPost]
        public IActionResult TestarAgente([FromBody] TestarAgenteRequest req)
        {
            try
            {
                // For tests the context store is read first and the session is the fallback, the
                // reverse of the CRUD endpoints.
                var empresa = snull(ContextManager.GetValue("lempresa"));
                if (string.IsNullOrWhiteSpace(empresa)) empresa = snull(Session("lempresa"));
                // The login comes only from the context store, and no session fallback is tried.
                var login = snull(ContextManager.GetValue("login"));

                // The test runs the notification job directly in this request, not through
                // Hangfire.
                var job = new NotificacoesMetasDashboardJob();
                // The agent id is appended to the login after "||" so the job receives both in one
                // argument.
                var resultados = job.ExecuteSendGoalNotification(
                    dashboardCurrentId: req.Dashboard,
                    empresa: empresa,
                    modulo: req.Projeto,
                    componentId: req.ComponenteId,
                    login: login + "||" + req.Id.ToString()
                );

                // A result counts as a failure when its Condicao text starts with "Erro no envio".
                // A null result list is treated as empty.
                var falhas = (resultados ?? new List<MetaNotificacaoResultado>())
                    .Where(x => (x.Condicao ?? "").StartsWith("Erro no envio"))
                    .Select(x => x.Condicao).ToList();

                // Sent count is total results minus failures, e.g. 3 results with 1 failure gives
                // 2.
                int enviados = (resultados?.Count ?? 0) - falhas.Count;
                // When nothing succeeded, including the case where every result failed, the text
                // says the condition was not met.
                string msg = enviados > 0
                    ? $"{enviados} notificação(ões) disparada(s)."
                    : "Condição não atendida — nenhuma notificação enviada.";
                // Failure texts are appended after " Falha(s): ", joined by " | ", e.g. "2
                // notificação(ões) disparada(s). Falha(s): X".
                if (falhas.Count > 0) msg += " Falha(s): " + string.Join(" | ", falhas);

                return Json(msg);
            }
            catch (Exception ex)
            {
                grava_log("TestarAgente", ex.Message);
                return Json("Erro: " + ex.Message);
            }
        }

        [HttpPost]
        public IActionResult ListarUsuariosEmpresa([FromBody] ListarUsuariosRequest req)
        {
            try
            {
                // The company comes from the context store first and from the session second.
                // req.modulo is read into a local that the rest of the method does not use.
                var empresa = snull(ContextManager.GetValue("lempresa"));
                if (string.IsNullOrWhiteSpace(empresa)) empresa = snull(Session("lempresa"));
                var modulo = req.modulo ?? "";

                // The returned DataTable is expected to have Nome, Email and Whatsapp columns,
                // read below.
                DataTable openContasReceber = ObtenhaClientesDatatableUsuariosAdministradores(empresa);
                var lst = new List<object>();

                if (openContasReceber != null)
                {
                    foreach (DataRow r in openContasReceber.Rows)
                    {
                        // Rows with neither an e-mail nor a WhatsApp value are skipped.
                        if (!string.IsNullOrEmpty(snull(r["Email"]))
                            || !string.IsNullOrEmpty(snull(r["whatsAPP"])))
                        {
                            // Each remaining candidate is looked up by name in the usuarios table,
                            // with single quotes doubled inside the SQL literal.
                            DataTable dtUser = ExecutaSQLDataTable(
                                "SELECT * FROM usuarios WHERE usuario='" + snull(r["Nome"]).Replace("'", "''") + "'",
                                fconexaou(), "sqlite");
                            // Only names that also exist in usuarios are listed. id and nome both
                            // carry the Nome value.
                            if (dtUser != null && dtUser.Rows.Count > 0)
                                lst.Add(new
                                {
                                    id = snull(r["Nome"]),
                                    nome = snull(r["Nome"]),
                                    whatsapp = snull(r["Whatsapp"]),
                                    email = snull(r["Email"])
                                });
                        }
                    }
                }
                // The result is a plain list of anonymous objects with id, nome, whatsapp and
                // email.
                return Json(lst);
            }
            catch (Exception ex)
            {
                grava_log("ListarUsuariosEmpresa", ex.Message);
                return Json(new List<object>());
            }
        }

        // ──────────────────────────────────────────────────────────────
        // _registrarJobHangfireAgente: registra/atualiza o job de um
        // agente AGENTE_QUERY respeitando o intervalo configurado no
        // dialog.  Cada novo agente ganha um job próprio:
        //   {empresa}_AGENTE_QUERY_{alertaId}
        // ──────────────────────────────────────────────────────────────
        private void _registrarJobHangfireAgente(SalvarAgenteRequest req, string empresa, long novoId)
        {
            try
            {
                // The login is taken from the context store when the job is registered and is
                // stored as a job argument.
                var login = snull(ContextManager.GetValue("login"));
                // One job per agent: a second save with the same id replaces the job rather than
                // adding another.
                string jobId = $"{empresa}_AGENTE_QUERY_{novoId}";

                // Monta o CRON a partir do tipo de intervalo escolhido
                string cron;
                if (!string.IsNullOrEmpty(req.IntervaloFixo))
                {
                    // Hora fixa: "HH:mm" → "mm HH * * *"
                    var hp = req.IntervaloFixo.Split(':');
                    // A fixed time without exactly one colon falls back to Hangfire's daily cron.
                    cron = hp.Length == 2 ? $"{hp[1]} {hp[0]} * * *" : Cron.Daily();
                }
                else if (!string.IsNullOrEmpty(req.IntervaloHoras))
                {
                    // A cada N horas: "0 */N * * *"
                    cron = $"0 */{req.IntervaloHoras} * * *";
                }
                else if (!string.IsNullOrEmpty(req.IntervaloMinutos))
                {
                    // A cada N minutos: "*/N * * * *"
                    cron = $"*/{req.IntervaloMinutos} * * * *";
                }
                else
                {
                    // No interval at all also schedules the job once a day.
                    cron = Cron.Daily();
                }

                // AddOrUpdate creates or replaces the recurring job. The argument values in the
                // lambda are captured when the job is registered.
                RecurringJob.AddOrUpdate<NotificacoesMetasDashboardJob>(
                    jobId,
                    j => j.ExecutarAgenteQueryAgendado(empresa, login, novoId),
                    cron);
            }
            catch (Exception ex)
            {
                // Scheduling errors are only logged, so the caller still reports the save as
                // successful.
                grava_log("_registrarJobHangfireAgente", ex.Message);
            }
        }

        [HttpPost]
        public IActionResult ToggleAtivoAgente([FromBody] ToggleAtivoRequest req)
        {
            try
            {
                using (var conn = new SQLiteConnection(fconexaoalertas()))
                {
                    conn.Open();

                    // Persiste o estado
                    using (var cmd = conn.CreateCommand())
                    {
                        // The new state is written first, as given by the client text, and the job
                        // changes below follow from it.
                        cmd.CommandText = "UPDATE Alertas SET Ativo = @Ativo WHERE id = @Id;";
                        cmd.Parameters.AddWithValue("@Ativo", req.Ativo);
                        cmd.Parameters.AddWithValue("@Id", req.Id);
                        cmd.ExecuteNonQuery();
                    }

                    // Busca os dados necessários para montar o jobId
                    string empresa = "", projeto = "", dashboard = "", componenteId = "";
                    using (var cmd2 = conn.CreateCommand())
                    {
                        // The row is read back to get the parts of the job id and the intervals
                        // needed to re-register an AGENTE_QUERY job.
                        cmd2.CommandText = "SELECT Empresa, Projeto, Dashboard, ComponenteId, IntervaloVerificacaoFixo, IntervaloVerificacaoHoras, IntervaloVerificacaoMinutos FROM Alertas WHERE id = @Id;";
                        cmd2.Parameters.AddWithValue("@Id", req.Id);
                        using (var rd = cmd2.ExecuteReader())
                        {
                            if (rd.Read())
                            {
                                empresa = rd.IsDBNull(0) ? "" : rd.GetString(0);
                                projeto = rd.IsDBNull(1) ? "" : rd.GetString(1);
                                dashboard = rd.IsDBNull(2) ? "" : rd.GetString(2);
                                componenteId = rd.IsDBNull(3) ? "" : rd.GetString(3);

                                // Dashboard-style job id, built the same way as in ExcluirAgente
                                // so both endpoints address the same job.
                                string jobId = $"{empresa}_{projeto}_{dashboard}_{componenteId}_{req.Id}";

                                // Only the exact text "false" switches off. Any other value, such
                                // as "False" or "0", takes the re-enable branch.
                                if (req.Ativo == "false")
                                {
                                    // Remove o job do Hangfire — não executa mais
                                    RecurringJob.RemoveIfExists(jobId);
                                    RecurringJob.RemoveIfExists($"{empresa}_AGENTE_QUERY_{req.Id}");
                                }
                                else
                                {
                                    string fixo = rd.IsDBNull(4) ? "" : rd.GetString(4);
                                    string horas = rd.IsDBNull(5) ? "" : rd.GetString(5);
                                    string minutos = rd.IsDBNull(6) ? "" : rd.GetString(6);
                                    // An AGENTE_QUERY agent with any interval set is re-registered
                                    // with its own cron under the {empresa}_AGENTE_QUERY_{id} id.
                                    if (string.Equals(componenteId, "AGENTE_QUERY", StringComparison.OrdinalIgnoreCase)
                                        && (!string.IsNullOrWhiteSpace(fixo)
                                        || !string.IsNullOrWhiteSpace(horas)
                                        || !string.IsNullOrWhiteSpace(minutos)))
                                    {
                                        // A request object is built with only the interval fields,
                                        // which are the only request fields the scheduler reads.
                                        _registrarJobHangfireAgente(new SalvarAgenteRequest
                                        {
                                            IntervaloFixo = fixo,
                                            IntervaloHoras = horas,
                                            IntervaloMinutos = minutos
                                        }, empresa, req.Id);
                                        // Returns right away so the hourly dashboard job below is
                                        // not also created for this agent.
                                        return Json(new { ok = true });
                                    }
                                    // Religa o job — precisa de login na closure
                                    var login = snull(ContextManager.GetValue("login"));
                                    // The row values are copied into locals, and those copies
                                    // become the stored job arguments.
                                    string dash = dashboard;
                                    string emp = empresa;
                                    string proj = projeto;
                                    string comp = componenteId;

                                    // Other agents, including AGENTE_QUERY ones without an
                                    // interval, get an hourly job that passes login and agent id
                                    // joined by "||", as TestarAgente does.
                                    RecurringJob.AddOrUpdate<NotificacoesMetasDashboardJob>(
                                        jobId,
                                        j => j.ExecuteSendGoalNotification(dash, emp, proj, comp, login + "||" + req.Id.ToString()),
                                        Cron.Hourly()
                                    );
                                }
                            }
                        }
                    }
                }

                // Also reached when no row was found for the id, and in that case no job is
                // touched.
                return Json(new { ok = true });
            }
            catch (Exception ex)
            {
                grava_log("ToggleAtivoAgente", ex.Message);
                return Json(new { ok = false });
            }
        }
    }
}
