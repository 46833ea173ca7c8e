/*
 * Handles goal (meta) notification alerts, gauge colour scales and dashboard selection for a
 * partial web controller. Saving an alert writes a row to the SQLite Alertas table and then
 * registers a Hangfire recurring job keyed by company, project, component and alert id. The gauge
 * endpoints keep colour ranges as '|'-separated "start*end*colour" entries in a per-component .ini
 * file, with the project's formatacao.ini as a fallback source. The dashboard lookups list the XML
 * files in the module's DashboardWeb folder and filter them by session login, permission entries
 * and the "ativarproducao" setting. An optional dashboard_ordem.ini imposes a custom order before
 * a dashboard is picked by position or by rotation.
 */
using Hangfire;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using static Microsoft.VisualBasic.Strings;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        //Salvar Configuração Meta Notificação
        [HttpPost]
        public IActionResult SalvarConfiguracaoMetaNotificacao([FromBody] ConfiguracaoMetaNotiticacao dados)
        {
            string path = dados.path;
            string projeto = dados.projeto;
            int editIndex = dados.editIndex;
            string dashboard = dados.dashboard;
            string componenteId = dados.componenteId;
            string valorCampo1 = dados.valorCampo1;
            string valorCampoOperador = dados.valorCampoOperador;
            string valorCampo2 = dados.valorCampo2;
            string valorCampo2Manual = dados.valorCampo2Manual;
            // Ativo is hard-coded to "true", so every save, whether insert or update, leaves the
            // alert active whatever the request held.
            string atividadeCampoValorMeta = "true";
            string metaNotificacaoWhatsApp = dados.metaNotificacaoWhatsApp;
            string metaNotificacaoMensagem = dados.metaNotificacaoMensagem;
            string metaIntervaloVerificacaoHoras = dados.metaIntervaloVerificacaoHoras;
            string metaIntervaloVerificacaoMinutos = dados.metaIntervaloVerificacaoMinutos;
            string metaIntervaloVerificacaoFixo = dados.metaIntervaloVerificacaoFixo;
            string metaemails = dados.metaemails;
            string campowhats = dados.campowhats;
            string metaopcoes = dados.metaopcoes;
            string usuariosPara = dados.usuariosPara;
            string perfisPara = dados.perfisPara;
            string[] diasSemana = dados.diasSemana;
            string texto = valorCampo1 + "*" + valorCampoOperador + "*" + valorCampo2 + "*" + valorCampo2Manual + "*" + atividadeCampoValorMeta + "*" + metaNotificacaoWhatsApp + "*" + metaNotificacaoMensagem + "*" + metaIntervaloVerificacaoHoras + "*" + usuariosPara + "*" + String.Join(",", diasSemana.Where(x => x != "").ToArray()) + "*" + metaIntervaloVerificacaoMinutos + "*" + metaemails + "*" + metaopcoes + "*" + metaIntervaloVerificacaoFixo + "*" + campowhats;
            var login = Session("login");
            // Assigns the class-level lempresa from the session; the same value is written to the
            // Empresa column, used in the Hangfire job id and passed as a job argument below.
            lempresa = Session("lempresa");
            // Stays 0 until the database step sets it; when that step throws, the method rethrows
            // before any job is registered.
            long alertId = 0;
            // Created outside the try block so the job expressions below can capture it. Hangfire
            // records the target method and the argument values at registration time.
            var notificacoesMetasDashboardJob = new NotificacoesMetasDashboardJob();
            try
            {
                // Runs before the connection is opened, ahead of the INSERT and UPDATE, both of
                // which reference the PerfisPara column.
                GarantirColunaPerfisAlertas();
                using (var conexao = new SQLiteConnection(fconexaoalertas()))
                {
                    conexao.Open();

                    string sql;

                    // A positive id means the alert exists and its row is overwritten. Zero or a
                    // negative id inserts a new row. Only the insert sets StartedAt, so editing
                    // keeps the original start time.
                    if (dados.id > 0)
                    {
                        // UPDATE
                        sql = @"
            UPDATE Alertas SET
                Empresa                     = @Empresa,
                Projeto                     = @Projeto,
                Dashboard                   = @Dashboard,
                ComponenteId                = @ComponenteId,
                ValorCampo1                 = @ValorCampo1,
                Operador                    = @Operador,
                ValorCampo2                 = @ValorCampo2,
                ValorCampo2Manual           = @ValorCampo2Manual,
                Ativo                       = @Ativo,
                NotificacaoWhatsApp         = @NotificacaoWhatsApp,
                NotificacaoMensagem         = @NotificacaoMensagem,
                IntervaloVerificacaoHoras   = @IntervaloVerificacaoHoras,
                UsuariosPara                = @UsuariosPara,
                PerfisPara                  = @PerfisPara,
                DiasSemana                  = @DiasSemana,
                IntervaloVerificacaoMinutos = @IntervaloVerificacaoMinutos,
                Emails                      = @Emails,
                Opcoes                      = @Opcoes,
                IntervaloVerificacaoFixo    = @IntervaloVerificacaoFixo,
                CampoWhats                  = @CampoWhats,
                Login                       = @Login
            WHERE id = @id;";
                    }
                    else
                    {
                        // INSERT
                        sql = @"
            INSERT INTO Alertas (
                Empresa, Projeto, Dashboard, ComponenteId,
                ValorCampo1, Operador, ValorCampo2, ValorCampo2Manual,
                Ativo, NotificacaoWhatsApp, NotificacaoMensagem,
                IntervaloVerificacaoHoras, UsuariosPara, PerfisPara, DiasSemana,
                IntervaloVerificacaoMinutos, Emails, Opcoes,
                IntervaloVerificacaoFixo, CampoWhats,
                Login, StartedAt
            ) VALUES (
                @Empresa, @Projeto, @Dashboard, @ComponenteId,
                @ValorCampo1, @Operador, @ValorCampo2, @ValorCampo2Manual,
                @Ativo, @NotificacaoWhatsApp, @NotificacaoMensagem,
                @IntervaloVerificacaoHoras, @UsuariosPara, @PerfisPara, @DiasSemana,
                @IntervaloVerificacaoMinutos, @Emails, @Opcoes,
                @IntervaloVerificacaoFixo, @CampoWhats,
                @Login, @StartedAt
            );
            SELECT last_insert_rowid();";
                    }

                    // One command serves both statements. The parameter names below must match the
                    // placeholders in whichever SQL text was chosen, and @id and @StartedAt are
                    // added only for the branch that uses them.
                    using (var cmd = conexao.CreateCommand())
                    {
                        cmd.CommandText = sql;

                        // Parâmetros comuns
                        cmd.Parameters.AddWithValue("@Empresa", lempresa ?? "");
                        // Null request values are bound as empty strings, so the row holds ""
                        // instead of NULL for any field the client omitted.
                        cmd.Parameters.AddWithValue("@Projeto", projeto ?? "");
                        cmd.Parameters.AddWithValue("@Dashboard", dashboard ?? "");
                        cmd.Parameters.AddWithValue("@ComponenteId", componenteId ?? "");
                        cmd.Parameters.AddWithValue("@ValorCampo1", valorCampo1 ?? "");
                        cmd.Parameters.AddWithValue("@Operador", valorCampoOperador ?? "");
                        cmd.Parameters.AddWithValue("@ValorCampo2", valorCampo2 ?? "");
                        cmd.Parameters.AddWithValue("@ValorCampo2Manual", valorCampo2Manual ?? "");
                        cmd.Parameters.AddWithValue("@Ativo", atividadeCampoValorMeta ?? "");
                        cmd.Parameters.AddWithValue("@NotificacaoWhatsApp", metaNotificacaoWhatsApp ?? "");
                        cmd.Parameters.AddWithValue("@NotificacaoMensagem", metaNotificacaoMensagem ?? "");
                        cmd.Parameters.AddWithValue("@IntervaloVerificacaoHoras", metaIntervaloVerificacaoHoras ?? "");
                        cmd.Parameters.AddWithValue("@UsuariosPara", usuariosPara ?? "");
                        cmd.Parameters.AddWithValue("@PerfisPara", perfisPara ?? "");
                        // DiasSemana has no null fallback. Blank entries are dropped before
                        // joining, so ["1","","3"] is stored as "1,3".
                        cmd.Parameters.AddWithValue("@DiasSemana", String.Join(",", diasSemana.Where(x => x != "").ToArray()));
                        cmd.Parameters.AddWithValue("@IntervaloVerificacaoMinutos", metaIntervaloVerificacaoMinutos ?? "");
                        cmd.Parameters.AddWithValue("@Emails", metaemails ?? "");
                        cmd.Parameters.AddWithValue("@Opcoes", metaopcoes ?? "");
                        cmd.Parameters.AddWithValue("@IntervaloVerificacaoFixo", metaIntervaloVerificacaoFixo ?? "");
                        cmd.Parameters.AddWithValue("@CampoWhats", campowhats ?? "");
                        cmd.Parameters.AddWithValue("@Login", login ?? "");

                        if (dados.id > 0)
                        {
                            // On update the id from the request is the result, because an UPDATE
                            // yields no new row id.
                            cmd.Parameters.AddWithValue("@id", dados.id);
                            cmd.ExecuteNonQuery();
                            alertId = dados.id;
                        }
                        else
                        {
                            // The local time is written as text in a sortable "yyyy-MM-dd
                            // HH:mm:ss" form.
                            cmd.Parameters.AddWithValue("@StartedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            // The trailing SELECT last_insert_rowid() makes ExecuteScalar return
                            // the new row's id. System.Data.SQLite returns it as Int64, which
                            // allows the direct cast to long.
                            alertId = (long)cmd.ExecuteScalar(); // agora retorna o ID
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown, so the client sees the error and no
                // recurring job is created or changed.
                grava_log("erro ao salvar alerta", ex.Message, "", 0);
                throw;
            }

            //Processamento do Job
            String UniqueJobID = "ExecuteSendGoalNotification_" + lempresa + "_" + projeto + "_" + componenteId + "_" + alertId;
            // The job id is the company, project, component and alert id joined with "_", so
            // AddOrUpdate replaces the schedule of an edited alert instead of adding a second one.
            // A fixed time of day takes precedence, then an hour interval, and the minute interval
            // is used only when both are empty.
            if (metaIntervaloVerificacaoFixo != "")
            {
                // A fixed time such as "08:30" splits into hora 8 and minutos 30, and
                // Cron.Daily(8, 30) runs the job every day at 08:30 local time.
                int hora = int.Parse(metaIntervaloVerificacaoFixo.Split(":")[0]);
                int minutos = int.Parse(metaIntervaloVerificacaoFixo.Split(":")[1]);
                RecurringJob.AddOrUpdate(
       UniqueJobID,
       () => notificacoesMetasDashboardJob.ExecuteSendGoalNotification(
           dashboard!,
           lempresa!,
           projeto!,
           componenteId!,
           login!),
       Cron.Daily(hora, minutos),
       TimeZoneInfo.Local
   );
            }
            else if (metaIntervaloVerificacaoHoras != "")
            {
                RecurringJob.AddOrUpdate(UniqueJobID,
                    () => notificacoesMetasDashboardJob.ExecuteSendGoalNotification(
     dashboard!,
     lempresa!,
     projeto!,
     componenteId!,
     login!),
                    $"0 */{int.Parse(metaIntervaloVerificacaoHoras)} * * *",
                                  TimeZoneInfo.Local);
            }
            else
            {
                RecurringJob.AddOrUpdate(UniqueJobID,
                () => notificacoesMetasDashboardJob.ExecuteSendGoalNotification(
     dashboard!,
     lempresa!,
     projeto!,
     componenteId!,
     login!),
                $"*/{int.Parse(metaIntervaloVerificacaoMinutos)} * * * *",
                TimeZoneInfo.Local);
            }

            // The client receives the alert id, which it can send back as dados.id so the next
            // save becomes an update.
            return Json(new RespostaIdAlerta<long>(alertId));
        }

        //Salvar Configuração Tipo Aplicação Escala Gauge
        [HttpPost]
        public void SalvarTipoAplicacaoConfiguracaoEscalaGauge([FromBody] Prop dados)
        {
            var path = dados.path;
            var projeto = dados.projeto;
            var dashboard = dados.dashboard;
            var componenteId = dados.componenteId;
            var aplicarCorEscalaGaugeEm = dados.aplicarCorEscalaGaugeEm;

            // The project folder is the request path plus "/intranet/" plus the project name.
            // Every later file path is derived from this folder or from the dashboard.
            path = path + "/intranet/" + projeto;
            path = path.Replace("/", @"/");
            // The request is rejected with ArgumentException unless EstaDentroDaPasta accepts the
            // project folder against the site's intranet root and SegmentoDeCaminho accepts the
            // component id, which becomes part of a file name below.
            if (!EstaDentroDaPasta(mpath("") + "/intranet", path) || !SegmentoDeCaminho(componenteId)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

            // ddelete is called on the project's formatacao.ini with the same key that wwrite then
            // stores in the component's own .ini file.
            ddelete(path + @"/formatacao.ini", "tipo-cor-escala-gauge-em", path);

            // The component file is pathformat(dashboard) followed by "/<componenteId>.ini". Each
            // gauge therefore has its own settings file under the dashboard's folder.
            var pathd = pathformat(dashboard);
            pathd = pathd + @"/" + componenteId + ".ini";
            pathd = pathd.Replace("/", @"/");
            // The value is trimmed before storing and is written under a section named after the
            // component id.
            wwrite(pathd, componenteId, "tipo-cor-escala-gauge-em", aplicarCorEscalaGaugeEm.Trim(), path);
        }

        //Salvar Configuração Escala Gauge
        [HttpPost]
        public Configuracao SalvarConfiguracaoEscalaGauge([FromBody] Prop dados)
        {
            var path = dados.path;
            var projeto = dados.projeto;
            var dashboard = dados.dashboard;
            var componenteId = dados.componenteId;
            var valorEscalaInicialGauge = dados.valorEscalaInicialGauge;
            var valorEscalaFinalGauge = dados.valorEscalaFinalGauge;
            var corEscalaGauge = dados.corEscalaGauge;

            path = path + "/intranet/" + projeto;
            path = path.Replace("/", @"/");
            // Uses the same folder and component-id check as the scale-type endpoint, and must run
            // before any file is read or written.
            if (!EstaDentroDaPasta(mpath("") + "/intranet", path) || !SegmentoDeCaminho(componenteId)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

            ddelete(path + @"/formatacao.ini", "cor-escala-gauge", path);

            var pathd = pathformat(dashboard);
            pathd = pathd + @"/" + componenteId + ".ini";
            pathd = pathd.Replace("/", @"/");

            // The project's formatacao.ini is read first and must exist. If the component file
            // already exists, its lines replace that array, but the component key is still tried
            // first through rread1 below.
            var a = System.IO.File.ReadAllLines(path + @"/formatacao.ini");
            if (System.IO.File.Exists(pathd))
                a = System.IO.File.ReadAllLines(pathd);

            // The stored value comes from the component file when present. Otherwise it is looked
            // up under a combined key, so project "vendas", dashboard "d1" and component "g1" are
            // searched as "vendas_d1_g1".
            string strvalue = Trim(rread1(pathd, componenteId, "cor-escala-gauge", ""));
            if (string.IsNullOrEmpty(strvalue))
            {
                strvalue = Trim(rreadv1(a, projeto + "_" + dashboard + "_" + componenteId, "cor-escala-gauge", ""));
            }

            // Holds the existing colour ranges. A stored value of "0*50*red|50*100*green" gives
            // two entries, and empty pieces between pipes are skipped.
            var registros = new List<string>();

            if (!string.IsNullOrWhiteSpace(strvalue))
            {
                foreach (var item in strvalue.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var registro = item.Trim();
                    if (registro.Length > 0)
                        registros.Add(registro);
                }
            }

            // Calcula os novos valores
            var novoInicio = (valorEscalaInicialGauge ?? string.Empty).Trim();
            // Missing inputs count as empty strings, so a request without an end value produces an
            // entry like "10**blue".
            var novoFim = (valorEscalaFinalGauge ?? string.Empty).Trim();
            var novaCor = (corEscalaGauge ?? string.Empty).Trim();
            // The new entry uses the same "start*end*colour" layout as the stored ones, for
            // example "0*50*red".
            var novoRegistro = novoInicio + "*" + novoFim + "*" + novaCor;

            // Atualiza registro existente ou adiciona novo
            bool encontrado = false;
            // A range is matched on start and end alone, ignoring case. Only the first match gets
            // the new colour, and it keeps the stored start and end text.
            for (int i = 0; i < registros.Count; i++)
            {
                var partes = registros[i].Split('*');
                if (partes.Length >= 2)
                {
                    var ini = partes[0].Trim();
                    var fim = partes[1].Trim();

                    if (string.Equals(ini, novoInicio, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(fim, novoFim, StringComparison.OrdinalIgnoreCase))
                    {
                        registros[i] = ini + "*" + fim + "*" + novaCor;
                        encontrado = true;
                        break;
                    }
                }
            }

            // An entry is appended only when no range matched and no identical entry already
            // exists, so sending the same range twice with a new colour recolours it without
            // duplicating it.
            if (!encontrado && !registros.Any(x => string.Equals(x, novoRegistro, StringComparison.OrdinalIgnoreCase)))
            {
                registros.Add(novoRegistro);
            }

            // The entries are rejoined with "|" and written back to the component file under the
            // same key, replacing the earlier value.
            strvalue = string.Join("|", registros).Trim();
            wwrite(pathd, componenteId, "cor-escala-gauge", strvalue.Trim(), path);

            // The response is rebuilt from what is read back from the component file, so it
            // reflects the stored state and not just the request.
            var strarr = Convert.ToString(Trim(rread1(pathd, componenteId, "cor-escala-gauge", ""))).Split("|");

            var configuracao = new Configuracao();
            configuracao.ConfiguracaoCorEscalaGaugelist = new List<ConfiguracaoCorEscalaGauge>();

            for (var i = 0; i < strarr.Length; i++)
            {
                if (!string.IsNullOrEmpty(strarr[i]))
                {
                    ConfiguracaoCorEscalaGauge configuracaocorescalagauge = new ConfiguracaoCorEscalaGauge();

                    String[] atributos;
                    // InStr returns 0 when "*" is absent, and such an entry is split on commas
                    // instead. Entries stored as "0,50,red" therefore still yield start, end and
                    // colour.
                    if (InStr(strarr[i], "*", CompareMethod.Binary) == 0)
                    {
                        atributos = Split(strarr[i], ",", -1, CompareMethod.Binary);
                    }
                    else
                    {
                        atributos = Split(strarr[i], "*", -1, CompareMethod.Binary);
                    }

                    // Each entry needs at least three parts; the start, end and colour are taken
                    // by position.
                    configuracaocorescalagauge.ValorInicialGauge = atributos[0];
                    configuracaocorescalagauge.ValorFinalGauge = atributos[1];
                    configuracaocorescalagauge.CorEscalaGauge = atributos[2];

                    configuracao.ConfiguracaoCorEscalaGaugelist.Add(configuracaocorescalagauge);
                }
            }

            return configuracao;
        }

        /// <summary>
        /// Returns the dashboard at 1-based position ordem among the module's dashboards that the
        /// session user may see, applying the custom order when it is enabled. Returns null when
        /// the folder is missing or nothing remains after filtering, and a position beyond the end
        /// falls back to the first dashboard.
        /// </summary>
        public string ObtenhaDashboardIdPelaOrdem(string path, int ordem)
        {
            var dashboards = new List<string>();
            var pathr = mpathr();

            var adm = Session("adm");
            var modulo = Session("modulo");
            var login = Session("login");
            var lempresa = Session("lempresa");

            // The "ativarproducao" flag is read once from the session module's formatacao.ini,
            // under the section named by the session's current dashboard id, and that one value
            // applies to every candidate below.
            var p = mpath("") + @"/intranet/" + Session("modulo");
            p = p.Replace("/", @"/");

            var ativarproducao = "N";
            if (System.IO.File.Exists(p + @"/formatacao.ini"))
            {
                string[] x = System.IO.File.ReadAllLines(p + @"/formatacao.ini", Encoding.Default);
                ativarproducao = Trim(rreadv1(x, Session("dashboardCurrentId"), "ativarproducao", ""));
            }

            // pathbase is built from the caller's path. If it does not pass EstaDentroDaPasta
            // against the site's intranet root, or has no DashboardWeb folder, the method returns
            // null before listing any files.
            var pathbase = path + @"/intranet/" + Session("modulo");
            var dashboardDir = pathbase + @"/DashboardWeb";

            // Se o diretório estiver fora do projeto ou não existir, retorna null
            if (!EstaDentroDaPasta(mpath("") + "/intranet", pathbase) || !System.IO.Directory.Exists(dashboardDir))
                return null;

            // Remove DashboardWeb do caminho base
            int i = InStr(pathbase, "DashboardWeb");
            // InStr is 1-based, and Mid takes i - 2 characters, which also drops the slash before
            // "DashboardWeb". For "/d/intranet/a/DashboardWeb", i is 15 and the result is
            // "/d/intranet/a".
            if (i > 0)
            {
                pathbase = Mid(pathbase, 1, i - 2);
            }

            // Coleta e normaliza as dashboards disponíveis no disco
            var availableDashboards = Directory.GetFiles(dashboardDir, "*.xml")
                .Select(file => Path.GetFileNameWithoutExtension(file))
                .Where(dashboardId =>
                    !string.IsNullOrWhiteSpace(dashboardId) &&
                    !dashboardId.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Filtra dashboards pelo nível de permissão
            foreach (var n in availableDashboards)
            {
                // The permission key is "<dashboard>_<login>_permissao", read from the company's
                // config_dashboard.ini under the module section.
                String permissao = Trim(rread1(pathr + "/" + lempresa + "/config_dashboard.ini", modulo, n + "_" + login + "_permissao", ""));

                // A user passes with a "True" permission (any case) or with adm set to "sim".
                // Users with adm "nao" must also have ativarproducao "N" or empty, while other adm
                // values skip that check.
                if ((permissao.Trim().Equals("True", StringComparison.OrdinalIgnoreCase)) || adm == "sim")
                {
                    if (adm == "nao")
                    {
                        if ((ativarproducao.Trim() == "N") || (ativarproducao.Trim() == string.Empty))
                            dashboards.Add(n);
                    }
                    else
                    {
                        dashboards.Add(n);
                    }
                }
            }

            // Se não encontrou nenhuma, usa todas as dashboards disponíveis do modulo
            if (dashboards.Count == 0)
            {
                // When the permission filter leaves nothing, the fallback ignores permissions but
                // keeps the ativarproducao rule for adm "nao", and logs each dashboard it adds for
                // other adm values.
                foreach (var n in availableDashboards)
                {
                    if (adm == "nao")
                    {
                        if ((ativarproducao.Trim() == "N") || (ativarproducao.Trim() == string.Empty))
                            dashboards.Add(n);
                    }
                    else
                    {
                        grava_log("ordem", n, "", 1);
                        dashboards.Add(n);
                    }
                }
            }

            // Drops blank and "__snapshot__" ids again and removes case-insensitive duplicates
            // before positions are counted.
            dashboards = dashboards
                .Where(dashboardId =>
                    !string.IsNullOrWhiteSpace(dashboardId) &&
                    !dashboardId.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Se não houver dashboards disponíveis, retorna null
            if (dashboards.Count == 0)
            {
                return null;
            }

            // Zero or negative positions are treated as the first dashboard.
            if (ordem <= 0)
            {
                ordem = 1;
            }

            // Verifica se há ordenação customizada
            var pathOrdem = pathbase.Replace("/DashboardWeb", "");
            // Custom ordering is on only when dashboard_ordem.ini, in the module folder, holds
            // "true" or "S" under ativar_ordenacao in the DashboardOrdem section.
            var ativarOrdenacao = rread1(pathOrdem + "/dashboard_ordem.ini", "DashboardOrdem", "ativar_ordenacao", "").Trim();

            if (ativarOrdenacao == "true" || ativarOrdenacao == "S")
            {
                // Usa ordenação customizada
                var dashOrdenada = new string[101];
                // dashOrdenada has 101 slots, indexes 0 to 100. Dashboards without a usable
                // position are collected in dashcontrol.
                var dashcontrol = new ArrayList();

                // Coloca as dashboards na ordem definida pelo usuário
                foreach (var dash in dashboards.ToList())
                {
                    // Each dashboard's slot is read from its own key in the DashboardOrdem
                    // section. Empty, non-numeric or out-of-range values send it to dashcontrol
                    // instead of failing.
                    var ordemDash = rread1(pathOrdem + "/dashboard_ordem.ini", "DashboardOrdem", dash, "");

                    // Converte para inteiro e valida
                    int posicao;
                    if (!string.IsNullOrEmpty(ordemDash) && int.TryParse(ordemDash, out posicao) && posicao >= 0 && posicao < dashOrdenada.Length)
                    {
                        dashOrdenada[posicao] = dash;
                    }
                    else
                    {
                        dashcontrol.Add(dash);
                    }
                }

                // Preenche os espaços vazios com dashboards não ordenadas
                foreach (var item in dashcontrol)
                {
                    // Unordered dashboards fill the first free slots from index 0. With A at slot
                    // 2, B at slot 0 and C unset, the slots become B, C, A, and ordem 2 returns C.
                    for (int index = 0; index < dashOrdenada.Length; index++)
                    {
                        if (String.IsNullOrEmpty(dashOrdenada[index]))
                        {
                            dashOrdenada[index] = item.ToString().Trim();
                            break;
                        }
                    }
                }

                // Remove posições vazias
                var dashboardsOrdenadas = dashOrdenada.ToList();
                // Compacting removes the gaps, so ordem counts only the filled slots, not the raw
                // slot numbers.
                dashboardsOrdenadas.RemoveAll(dashboardId => string.IsNullOrWhiteSpace(dashboardId) || dashboardId.StartsWith("__snapshot__", StringComparison.OrdinalIgnoreCase));

                // Usa a lista ordenada
                if (dashboardsOrdenadas.Count == 0)
                    return null;

                // A position past the end wraps to the first dashboard instead of throwing.
                if (ordem > dashboardsOrdenadas.Count)
                    ordem = 1;

                return dashboardsOrdenadas[ordem - 1];
            }

            // Usa ordenação padrão
            if (ordem > dashboards.Count)
                ordem = 1;

            // Without custom ordering the position follows the order of the directory listing
            // after filtering.
            return dashboards[ordem - 1];
        }

        /// <summary>
        /// Loads "&lt;nome&gt;.xml" from the session module's DashboardWeb folder and returns the
        /// Text attribute of the first Title element in it.
        /// </summary>
        private string ObtenhaDashboardIdPeloID(string path, string nome)
        {
            path = path + "/intranet/" + Session("modulo") + "/DashboardWeb" + "/" + nome + ".xml";
            var xdoc = new XmlDocument();
            xdoc.Load(path);
            var titulo = xdoc.DocumentElement.SelectNodes($"//Title")[0].Attributes[$"Text"].InnerText;

            return titulo;
        }

        //Obtenha DashboardId Pelo Dashboard Titulo
        [HttpPost]
        public string ObtenhaDashboardIdPeloDashboardTitulo([FromBody] Prop dados)
        {
            // Maps a dashboard title back to its file name. Every file in the module's
            // DashboardWeb folder is loaded as XML and its first Title's Text is compared with
            // nome, ignoring case.
            var path = dados.path;
            var nome = dados.nome;

            path = path + "/intranet/" + Session("modulo");
            if (EstaDentroDaPasta(mpath("") + "/intranet", path) && System.IO.Directory.Exists(path + @"/DashboardWeb"))
            {
                var listDirectoryFiles = Directory.GetFiles(path + @"/DashboardWeb");
                foreach (var item in listDirectoryFiles)
                {
                    var xdoc = new XmlDocument();
                    xdoc.Load(item);
                    var titulo = xdoc.DocumentElement.SelectNodes($"//Title")[0].Attributes[$"Text"].InnerText;
                    if (Strings.LCase(titulo) == Strings.LCase(nome))
                    {
                        // The id is the file name after the last "/" with ".xml" removed, so
                        // ".../DashboardWeb/vendas.xml" yields "vendas".
                        var a = item.LastIndexOf("/");
                        var result = item.Substring(a + 1);
                        result = result.Substring(0, result.LastIndexOf(".xml"));
                        return result;
                    }
                }
            }

            // When no title matches, or the folder check fails, nome is returned unchanged, so
            // callers may already pass an id here.
            return nome;
        }

        //Obtenha DashboardId
        [HttpPost]
        public string ObtenhaDashboardId([FromBody] Prop dados)
        {
            // ordem is read through .Value, so the request must carry it.
            var path = dados.path;
            var ordem = dados.ordem.Value;
            path = path + "/intranet/" + Session("modulo");
            ArrayList dashlista = new ArrayList();

            if (EstaDentroDaPasta(mpath("") + "/intranet", path) && System.IO.Directory.Exists(path + @"/DashboardWeb"))
            {
                // Files count only when their extension contains ".xml", and the list keeps the
                // directory listing order with no permission or custom-order filtering.
                var listDirectoryFiles = Directory.GetFiles(path + @"/DashboardWeb");
                foreach (var item in listDirectoryFiles)
                {
                    FileInfo oInfo = new FileInfo(item);

                    if (oInfo.Extension.Contains(".xml"))
                        dashlista.Add(oInfo.Name.Substring(0, oInfo.Name.LastIndexOf(".xml")));
                }

                // ordem is 1-based: with three XML files, ordem 3 returns the third name and ordem
                // 4 falls through to null.
                if (dashlista.Count > 0 && !string.IsNullOrEmpty(ordem.ToString()) && ordem <= dashlista.Count)
                {
                    //Dashboard id
                    var dash = dashlista[ordem - 1].ToString();
                    return dash;
                }
            }

            return null;
        }

        //Processe Tempo Rodizio
        [HttpPost]
        public string ProcesseTempoRodizio([FromBody] Prop dados)
        {
            // Called first so the session is kept alive while a screen rotates through dashboards.
            KeepAlive();
            string dash;
            var modulo = dados.modulo;
            var login = dados.login;
            var pathd = dados.pathd;
            var dashboardcurrentid = dados.dashboardcurrentid;
            List<string> dashlista = new List<string>();
            // Dashboards are listed from the module folder under the request's pathd, which must
            // pass EstaDentroDaPasta against the site's intranet root. The settings file, by
            // contrast, comes from the company folder under mpathr().
            pathd = pathd + "/intranet/" + modulo;
            if (!EstaDentroDaPasta(mpath("") + "/intranet", pathd)) return null;
            var listDirectoryFiles = Directory.GetFiles(pathd + @"/DashboardWeb");
            var path = mpathr() + "/" + dados.empresa + "/intranet/" + modulo;
            path = path.Replace("/", @"/");
            // Both the company folder and the module folder under it must pass EstaDentroDaPasta;
            // otherwise no dashboard is returned.
            if (!EstaDentroDaPasta(mpathr(), mpathr() + "/" + dados.empresa) || !EstaDentroDaPasta(mpathr() + "/" + dados.empresa + "/intranet", path)) return null;

            var ativarproducao = "N";
            string[] a = null;
            // formatacao.ini is read once. If it is absent, a stays null and no dashboard counts
            // as in production.
            if (System.IO.File.Exists(path + @"/formatacao.ini"))
            {
                a = System.IO.File.ReadAllLines(path + @"/formatacao.ini", Encoding.Default);
            }
            foreach (var item in listDirectoryFiles)
            {
                FileInfo oInfo = new FileInfo(item);

                if (oInfo.Extension.Contains(".xml"))
                {
                    // The permission key is "<dashboard>_<login>_permissao" in the module section
                    // of config_dashboard.ini at mpath(""), using the login sent in the request.
                    var x = rread1(mpath("") + "/config_dashboard.ini", modulo, oInfo.Name.Substring(0, oInfo.Name.LastIndexOf(".xml")) + "_" + login + "_permissao", "");
                    ativarproducao = "";
                    if (a != null)
                    {
                        // Here ativarproducao is looked up per dashboard, in the section named
                        // after the dashboard's file name.
                        ativarproducao = Trim(rreadv1(a, oInfo.Name.Substring(0, oInfo.Name.LastIndexOf(".xml")), "ativarproducao", ""));
                    }
                    // A dashboard joins the rotation only if its permission is exactly "True" and
                    // its ativarproducao is neither "true" nor "True".
                    if (x.Trim().Trim() == "True" && ativarproducao.Trim() != "true" && ativarproducao.Trim() != "True")
                    {
                        dashlista.Add(oInfo.Name.Substring(0, oInfo.Name.LastIndexOf(".xml")));
                    }
                }
            }
            // With no permitted dashboard, every XML file is used. The custom order from
            // dashboard_ordem.ini applies only in this fallback.
            if (dashlista.Count == 0)
            {
                foreach (var item in listDirectoryFiles)
                {
                    FileInfo oInfo = new FileInfo(item);

                    if (oInfo.Extension.Contains(".xml"))
                    {
                        dashlista.Add(oInfo.Name.Substring(0, oInfo.Name.LastIndexOf(".xml")));
                    }
                }

                var ativarOrdenacao = rread1(pathd + "/dashboard_ordem.ini", "DashboardOrdem", "ativar_ordenacao", "").Trim();
                if (!string.IsNullOrEmpty(ativarOrdenacao))
                {
                    if (ativarOrdenacao == "true" || ativarOrdenacao == "S")
                    {
                        //Ordenando a dashboard, caso o campo tenha sido preenchido no arquivo dashboard_ordem.ini
                        var dashOrdenada = new string[101];
                        var dashcontrol = new ArrayList();
                        // Coloca as dashboards na ordem que estão no arquivo
                        foreach (var item in dashlista.ToList())
                        {
                            // The value stored for each dashboard is parsed as its slot in
                            // dashOrdenada; dashboards without a value are placed in the free
                            // slots afterwards.
                            var dd = rread1(pathd + "/dashboard_ordem.ini", "DashboardOrdem", $"{item}", "");
                            if (!string.IsNullOrEmpty(dd))
                            {
                                dashOrdenada[int.Parse(dd)] = item;
                            }
                            else
                                dashcontrol.Add(item);

                        }

                        // Preenche os espaços vazios com dashboards não ordenadas
                        foreach (var item in dashcontrol)
                        {
                            for (int i = 0; i < dashOrdenada.Length; i++)
                            {
                                if (String.IsNullOrEmpty(dashOrdenada[i]))
                                {
                                    dashOrdenada[i] = item.ToString().Trim();
                                    break;
                                }
                            }
                        }

                        // Remove posições vazias, caso queira lista compacta
                        var listaOrdenada = dashOrdenada.ToList();
                        // Removes empty slots, so the rotation runs over a compact list in slot
                        // order.
                        listaOrdenada.RemoveAll(x => String.IsNullOrEmpty(x) || String.IsNullOrEmpty(x));

                        dashlista = listaOrdenada;
                    }
                }
            }

            // The next dashboard follows the current one, wrapping at the end. With [a, b, c] and
            // current "c", index 2 plus 1 is not below 3, so "a" is returned. An id not in the
            // list gives index -1, which also leads to the first dashboard.
            var lastDashboardId = dashboardcurrentid;
            if (dashlista.Count > 0)
            {
                //Primeira requisição deve ser null
                //Entra no if caso não seja a primeira requisição

                if (!string.IsNullOrEmpty(lastDashboardId))
                {
                    // Percorre todas as abas / dashboards e checa o indice da atual
                    var index = dashlista.IndexOf(HttpUtility.UrlDecode(lastDashboardId));

                    // Verifica o proximo item do index válido
                    // Reinicia o loop caso o index seja maior que a contagem de itens
                    if ((index + 1) < dashlista.Count)
                        dash = dashlista[index + 1].ToString();
                    else
                        dash = dashlista[0].ToString();

                    return dash;
                }
                else
                {
                    //Caso seja a Primeira requisição, apenas traz o primeiro índice da lista para redirecionamento

                    dash = dashlista[0].ToString();
                    // With no current dashboard id, the rotation starts at the first entry of the
                    // list.
                    return dash;

                }
            }
            else
                return null;
        }
    }
}
