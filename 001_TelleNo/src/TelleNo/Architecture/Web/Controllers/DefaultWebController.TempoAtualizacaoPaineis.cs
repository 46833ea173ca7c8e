/*
 * Reads and writes per-project INI settings: per-user refresh and rotation timers, scheduled and
 * single dashboard email settings, popup and pivot-row formatting per component, saved panels, and
 * colour palettes. Settings live under "<path>/intranet/<project or session module>". Most write
 * endpoints first check with EstaDentroDaPasta that this folder is under mpath("")/intranet, and
 * throw ArgumentException otherwise. The panel endpoints share two entries in formatacao.ini under
 * the dashboard: nomes_paineis_<user>, a pipe-separated name list, and painel_atual_<user>.
 * AbrirPainel, ExcluirPainel and RestaurarPadraoPainel update those entries and then return the
 * list from ObtenhaPaineis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.Web;
using DevExpress.DataAccess.Excel;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.WebDocumentViewer;
using System.IO;
using DevExpress.XtraReports.Web.ReportDesigner;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.Wizard.Services;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {
        /// <summary>
        /// Returns seconds. A positive integer stored as "atualizacaoTimer_&lt;usuario&gt;" in
        /// configtimer.ini takes precedence. Otherwise the result is horasatualizacao*3600 +
        /// minutosatualizacao*60 + segundosatualizacao, where empty or non-numeric parts count as
        /// 0, and 0 is returned when all three are empty. Example: "1", "30", "15" give
        /// 3600+1800+15 = 5415.
        /// </summary>
        [HttpPost]
        public int ObtenhaTempoAtualizacao([FromBody] Prop dados)
        {
            string path = dados.path;
            string projeto = dados.projeto;
            string usuario = dados.usuario;

            path = path.Replace(@"/", @"/");
            string dir = path + "/intranet/" + projeto;

            string tempoAtualizacao = Strings.Trim(rread(dir + @"/configtimer.ini", "atualizacaoTimer_" + usuario, ""));

            if (string.IsNullOrEmpty(tempoAtualizacao) || !Information.IsNumeric(tempoAtualizacao) || int.Parse(tempoAtualizacao) <= 0)
            {
                string horas = horasatualizacao;
                string segundos = segundosatualizacao;
                string minutos = minutosatualizacao;

                if (!string.IsNullOrEmpty(horas) || !string.IsNullOrEmpty(segundos) || !string.IsNullOrEmpty(minutos))
                {
                    int horasEmSegundos = !string.IsNullOrEmpty(horas) && Information.IsNumeric(horas) ? (int.Parse(horas) * 60 * 60) : 0;
                    int minutosEmSegundos = !string.IsNullOrEmpty(minutos) && Information.IsNumeric(minutos) ? (int.Parse(minutos) * 60) : 0;
                    int segundosNumeric = !string.IsNullOrEmpty(segundos) && Information.IsNumeric(segundos) ? (int.Parse(segundos)) : 0;

                    return int.Parse((horasEmSegundos + minutosEmSegundos + segundosNumeric).ToString());
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return int.Parse(tempoAtualizacao);
            }
        }

        /// <summary>
        /// Each agendamento_* value is a pipe-separated list, and position i across all the lists
        /// forms one schedule. The loop is driven by the tempos list. An entry with an empty
        /// description is skipped but still advances index. Example: tempos "08:00|12:00" with
        /// descricoes "|Diário" yields only the second schedule.
        /// </summary>
        [HttpPost]
        public DadosEnvioEmailDash ObtenhaTempoEnvioDashPorEmail([FromBody] Prop ndados)
        {
            string path = ndados.path;
            string projeto = ndados.projeto;

            path = path.Replace(@"/", @"/");
            string dir = path + "/intranet/" + projeto;

            string[] tipos = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "agendamento_tipo", "")).ToString().Split(@"|");
            string[] tempos = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "agendamento_tempo", "")).ToString().Split(@"|");
            string[] descricoes = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "agendamento_descricao", "")).ToString().Split(@"|");
            string[] assuntos = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "agendamento_assunto", "")).ToString().Split(@"|");
            string[] bodys = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "agendamento_corpo", "")).ToString().Split(@"|");
            string[] paras = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "agendamento_para", "")).ToString().Split(@"|");
            string[] dashboards = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "agendamento_dashboards", "")).ToString().Split(@"|");
            string[] componentes = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "agendamento_componentes", "")).ToString().Split(@"|");
            string[] diasSemana = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "agendamento_diasSemana", "")).ToString().Split(@"|");

            DadosEnvioEmailDash dedash = new DadosEnvioEmailDash();

            int index = 0;

            dedash.ConfiguracaoEnvioDashboardList = new List<ConfiguracaoEnvioDashboard>();

            foreach (string tm in tempos)
            {
                ConfiguracaoEnvioDashboard ced = new ConfiguracaoEnvioDashboard();

                if (!string.IsNullOrEmpty(descricoes[index]))
                {
                    ced.Descricao = descricoes[index];
                    ced.Tipo = tipos[index];
                    ced.Assunto = assuntos[index];
                    ced.Corpo = bodys[index];
                    ced.UsuariosPara = paras[index];
                    ced.Dashboards = dashboards[index];
                    ced.Time = tempos[index];

                    // The diasSemana and componentes lists may be shorter than tempos. A missing
                    // componentes entry becomes "", and a missing diasSemana entry is left unset.
                    if (index < diasSemana.Length)
                    {
                        ced.diasSemana = diasSemana[index];
                    }
                    
                    if (index < componentes.Length)
                    {
                        ced.Componentes = componentes[index];
                    }
                    else
                    {
                        ced.Componentes = "";
                    }

                    dedash.ConfiguracaoEnvioDashboardList.Add(ced);
                }

                index++;
            }

            return dedash;
        }

        /// <summary>
        /// Reads the single-message email settings that SalvaDadosEnvioEmailDashboardParaUsuario
        /// writes, for the module in the context. Any exception returns null instead of an object.
        /// </summary>
        [HttpPost]
        public DadosEnvioEmailDash ObtenhaDadosEnvioDashPorEmail()
        {
            try
            {
                string path = mpath("");

                string modulo = ContextManager.GetValue("modulo");

                path = path.Replace(@"/", @"/");
                string dir = path + "/intranet/" + modulo;

                string usuarios = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "usuarios_envio_email", ""));
                string dashs = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "dashs_envio_email", ""));
                string body = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "body_envio_email", ""));
                string subject = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "subject_envio_email", ""));
                string modoclassico = Strings.Trim(rread(dir + @"/configDashboardEmail.ini", "usar_modo_classico_layout_pdf_exportacao", ""));

                DadosEnvioEmailDash de = new DadosEnvioEmailDash();
                de.Usuarios = usuarios;
                de.Dashs = dashs;
                de.Body = body;
                de.Subject = subject;
                de.UsarModoClassicoLayoutPdfExportacao = modoclassico;

                return de;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// MemoryStream.WriteTo copies the stream's whole buffer, whatever its Position, into a
        /// file that is created or overwritten at path.
        /// </summary>
        private void SaveFile(MemoryStream stream, string path)
        {
            FileStream file = System.IO.File.Create(path);
            stream.WriteTo(file);
            file.Close();
        }

        /// <summary>
        /// Same rule as ObtenhaTempoAtualizacao, using "rodizioTimer_&lt;usuario&gt;" and the
        /// horasrodizio, minutosrodizio and segundosrodizio fallbacks. Example: "0", "2", "" give
        /// 120 seconds.
        /// </summary>
        [HttpPost]
        public int ObtenhaTempoRodizio([FromBody] Prop dados)
        {
            string path = dados.path;
            string projeto = dados.projeto;
            string usuario = dados.usuario;

            path = path.Replace(@"/", @"/");
            string dir = path + "/intranet/" + projeto;

            string tempoRodizio = Strings.Trim(rread(dir + @"/configtimer.ini", "rodizioTimer_" + usuario, ""));

            if (string.IsNullOrEmpty(tempoRodizio) || !Information.IsNumeric(tempoRodizio) || int.Parse(tempoRodizio) <= 0)
            {
                if (!Information.IsNumeric(tempoRodizio) || int.Parse(tempoRodizio) <= 0)
                {
                    string horasse = horasrodizio;
                    string segundose = segundosrodizio;
                    string minutose = minutosrodizio;

                    if (!string.IsNullOrEmpty(horasse) || !string.IsNullOrEmpty(segundose) || !string.IsNullOrEmpty(minutose))
                    {
                        int horasEmSegundos = !string.IsNullOrEmpty(horasse) && Information.IsNumeric(horasse) ? (int.Parse(horasse) * 60 * 60) : 0;
                        int minutosEmSegundos = !string.IsNullOrEmpty(minutose) && Information.IsNumeric(minutose) ? (int.Parse(minutose) * 60) : 0;
                        int segundosNumeric = !string.IsNullOrEmpty(segundose) && Information.IsNumeric(segundose) ? (int.Parse(segundose)) : 0;

                        return int.Parse((horasEmSegundos + minutosEmSegundos + segundosNumeric).ToString());
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }

            }
            else
            {
                return int.Parse(tempoRodizio);
            }
        }

        /// <summary>
        /// Writes two entries under "&lt;dashboard&gt;_&lt;componenteId&gt;" into
        /// "&lt;pathformat(dashboard)&gt;/&lt;componenteId&gt;.ini": distinctlinhas from dsl and
        /// componente-habilitar-popup from valor. The message reports the popup as off only when
        /// valor is "false", and distinct rows as on only when dsl is "true". An empty componenteId
        /// or any exception, which is logged, gives {sucess=false}.
        /// </summary>
        [HttpPost]
        public IActionResult SalvarHabilitarConfiguracaoCampoPopup([FromBody] Prop dados)
        {
            string path = dados.path;
            string componenteId = dados.componenteId;
            string dashboard = dados.dashboard;
            string valor = dados.valor;
            string dsl = dados.dsl;

            try
            {
                if (!string.IsNullOrEmpty(componenteId))
                {
                    path = path + "/intranet/" + Session("modulo");
                    path = path.Replace(@"/", @"/");
                    // The folder check throws inside the try, so a rejected folder is logged and
                    // answered with sucess=false, with nothing written.
                    if (!EstaDentroDaPasta(mpath("") + "/intranet", path)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

                    string dashboardformatado = pathformat(dashboard);
                    dashboardformatado = dashboardformatado + "/" + componenteId + ".ini";
                    dashboardformatado = dashboardformatado.Replace(@"/", @"/");
                    string distinctlinhas = "desmarcado.";

                    if (dsl == "true")
                    {
                        distinctlinhas = "marcado.";
                    }

                    wwrite(dashboardformatado, dashboard + "_" + componenteId, "distinctlinhas", dsl, path);
                    wwrite(dashboardformatado, dashboard + "_" + componenteId, "componente-habilitar-popup", valor, path);
                    if (valor == "false")
                    {
                        return Json(new
                        {
                            sucess = true, msg = "Popup desativado com sucesso! Distinct linhas "+ distinctlinhas
                        });
                    }
                    else
                    {
                        return Json(new
                        {
                            sucess = true,
                            msg = "Popup ativado com sucesso! Distinct linhas " + distinctlinhas
                        });
                    }
                    
                }

            }
            catch(Exception ex) {
                grava_log("Erro ao salvar", ex.Message, "", 0);
            }

            return Json(new { sucess = false });
        }

        /// <summary>
        /// Stores valor under the key tipo, grouped under
        /// "&lt;dashboard&gt;_&lt;componenteId&gt;_&lt;nomeCampo&gt;". The last argument points at
        /// the session module's formatacoes folder. An empty componenteId writes nothing, and
        /// errors are only logged.
        /// </summary>
        [HttpPost]
        public void SalvarConfiguracaoCampoPopup([FromBody] Prop dados)
        {
            string nCampo = dados.nomeCampo;
            string path = dados.path;
            string componenteId = dados.componenteId;
            string dashboard = dados.dashboard;
            string valor = dados.valor;
            string tipo = dados.tipo;

            try
            {
                if (!string.IsNullOrEmpty(componenteId))
                {
                    path = path + "/intranet/" + Session("modulo");
                    path = path.Replace(@"/", @"/");

                    string dashboardformatado = pathformat(dashboard);
                    dashboardformatado = dashboardformatado + "/" + componenteId + ".ini";
                    dashboardformatado = dashboardformatado.Replace(@"/", @"/");
            
                    wwrite(dashboardformatado, dashboard + "_" + componenteId + "_" + nCampo, tipo, valor, mpath("") + "/intranet/" + Session("modulo") + "/formatacoes");
                }

            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message, "", 0);
            }
        }

        /// <summary>
        /// Stores the row height as "tamanho-linha-pivot" under
        /// "&lt;dashboard&gt;_&lt;componenteId&gt;_&lt;trimmed row name&gt;" in formatacao.ini. A
        /// rejected folder throws inside the try, so it is logged and nothing is written.
        /// </summary>
        [HttpPost]
        public void SalvaTamanhoLinhaPivot([FromBody] Prop dados)
        {
            string path = dados.path;
            string nomeLinha1 = dados.nomeLinha1;
            string componenteId = dados.componenteId;
            string dashboard = dados.dashboard;
            string tamanhoLinha = dados.tamanhoLinha;

            try
            {
                if (!string.IsNullOrEmpty(componenteId))
                {
                    path = path + "/intranet/" + Session("modulo");
                    path = path.Replace(@"/", @"/");
                    if (!EstaDentroDaPasta(mpath("") + "/intranet", path)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId + "_" + nomeLinha1.Trim(), "tamanho-linha-pivot", tamanhoLinha, path);
                }

            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message, "", 0);
            }
        }

        /// <summary>
        /// Each timer is written only when its session flag (_ltempoatualizacao or _ltemporodizio)
        /// is not "sim". Values are trimmed and stored under keys that include the user, which
        /// ObtenhaTempoAtualizacao and ObtenhaTempoRodizio read back. A rejected folder throws to
        /// the caller.
        /// </summary>
        [HttpPost]
        public void SalvaTempoAtualizacaoERodizio([FromBody] Prop dados)
        {
            string path = dados.path;
            string tempoAtualizacao = dados.tempoAtualizacao;
            string tempoRodizio = dados.tempoRodizio;
            string projeto = dados.projeto;
            string usuario = dados.usuario;

            path = path + "/intranet/" + projeto;

            path = path.Replace(@"/", @"/");
            if (!EstaDentroDaPasta(mpath("") + "/intranet", path)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

            if (Session("_ltempoatualizacao") != "sim")
            {
                wwrite(path + @"/configtimer.ini", projeto, "atualizacaoTimer_" + usuario, tempoAtualizacao.Trim(), path);
            }

            if (Session("_ltemporodizio") != "sim")
            {
                wwrite(path + @"/configtimer.ini", projeto, "rodizioTimer_" + usuario, tempoRodizio.Trim(), path);
            }
        }

        /// <summary>
        /// Writes the keys that ObtenhaDadosEnvioDashPorEmail reads, plus diasSemana. Empty day
        /// entries are dropped before joining with commas, so ["seg","","qua"] becomes "seg,qua".
        /// </summary>
        [HttpPost]
        public void SalvaDadosEnvioEmailDashboardParaUsuario([FromBody] Emaildash dados)
        {
            string path = dados.path;
            string projeto = dados.projeto;
            string enviarDashboardEmailUsuario = dados.usuariosEnvioEmailDash;
            string enviarDashboardEmailDashsPagina = dados.dashsEnvioEmailDash;
            string enviarDashboardEmailUsuarioBody = dados.enviarDashboardEmailUsuarioBody;
            string enviarDashboardEmailUsuarioSubject = dados.enviarDashboardEmailUsuarioSubject;
            string usarModoClassicoLayoutPdfExportacao = dados.usarModoClassicoLayoutPdfExportacao;
            string[] diasSemana = dados.diasSemana;

            path = path + "/intranet/" + projeto;

            path = path.Replace(@"/", @"/");
            if (!EstaDentroDaPasta(mpath("") + "/intranet", path)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

            wwrite(path + @"/configDashboardEmail.ini", projeto, "usuarios_envio_email", enviarDashboardEmailUsuario.Trim(), path);
            wwrite(path + @"/configDashboardEmail.ini", projeto, "dashs_envio_email", enviarDashboardEmailDashsPagina.Trim(), path);
            wwrite(path + @"/configDashboardEmail.ini", projeto, "body_envio_email", enviarDashboardEmailUsuarioBody.Trim(), path);
            wwrite(path + @"/configDashboardEmail.ini", projeto, "subject_envio_email", enviarDashboardEmailUsuarioSubject.Trim(), path);
            wwrite(path + @"/configDashboardEmail.ini", projeto, "usar_modo_classico_layout_pdf_exportacao", usarModoClassicoLayoutPdfExportacao, path);
            wwrite(path + @"/configDashboardEmail.ini", projeto, "diasSemana", String.Join(",", diasSemana.Where(x => x != "").ToArray()), path);
        }

        /// <summary>
        /// A null path falls back to mpath(""). The saved names for the logged-in user are split on
        /// "|" and empty segments are skipped; they appear because SalvaPainel prefixes each name
        /// with "|". Only the name equal to painel_atual_&lt;login&gt; gets Selecionado = true.
        /// </summary>
        [HttpPost]
        public List<PainelDashboard> ObtenhaPaineis([FromBody] Prop dados)
        {
            string path = dados.path;
            string dashboard = dados.dashboard;

            if (path == null)
            {
                path = mpath("");
            }

            path = path + "/intranet/" + Session("modulo");
            path = path.Replace(@"/", @"/");

            string[] nomesPaineis = Strings.Trim(rread1(path + @"/formatacao.ini", dashboard, "nomes_paineis_" + Session("login"), "")).Split(@"|");
            List<PainelDashboard> panels = new List<PainelDashboard>();
            foreach (string nome in nomesPaineis)
            {
                if (!string.IsNullOrEmpty(nome))
                {
                    string painelAtual = Strings.Trim(rread1(path + @"/formatacao.ini", dashboard, "painel_atual_" + Session("login"), ""));

                    panels.Add(new PainelDashboard { Nome = nome, Selecionado = (painelAtual == nome) ? true : false });
                }
            }
            return panels;
        }

        /// <summary>
        /// Marks the chosen panel as current for the logged-in user. The list is then rebuilt by
        /// passing the caller's original path, not psession, because ObtenhaPaineis appends the
        /// intranet/module part itself.
        /// </summary>
        [HttpPost]
        public List<PainelDashboard> AbrirPainel([FromBody] Prop dados)
        {
            string path = dados.path;
            string dashboard = dados.dashboard;
            string painel = dados.painel;

            string psession = path + "/intranet/" + Session("modulo");
            psession = psession.Replace(@"/", @"/");
            if (!EstaDentroDaPasta(mpath("") + "/intranet", psession)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

            wwrite(psession + @"/formatacao.ini", dashboard, "painel_atual_" + Session("login"), painel, psession);

            Prop dadosp = new Prop();
            dadosp.path = path;
            dadosp.dashboard = dashboard;

            return this.ObtenhaPaineis(dadosp);
        }

        /// <summary>
        /// Appends "|&lt;nomePainel&gt;" to the list for dados.usuario, so the first save produces
        /// "|Vendas". Saving an existing name adds it again and overwrites that panel's
        /// componentes_mostrar entry.
        /// </summary>
        [HttpPost]
        public IActionResult SalvaPainel([FromBody] Prop dados)
        {
            string path = dados.path;
            string dashboard = dados.dashboard;
            string componentes = dados.Componentes;
            string nomePainel = dados.nomePainel;
            string usuario = dados.usuario;

            path = path + "/intranet/" + Session("modulo");
            path = path.Replace(@"/", @"/");
            if (!EstaDentroDaPasta(mpath("") + "/intranet", path)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

            string nomesPaineisSalvos = Strings.Trim(rread1(path + @"/formatacao.ini", dashboard, "nomes_paineis_" + usuario, ""));

            wwrite(path + @"/formatacao.ini", dashboard, "nomes_paineis_" + usuario, nomesPaineisSalvos + "|" + nomePainel, path);

            wwrite(path + @"/formatacao.ini", dashboard, "componentes_mostrar_" + usuario + "_" + nomePainel, componentes.Trim(), path);

            return Ok(new { sucess = true });
        }

        /// <summary>
        /// Removes every occurrence of the name from the logged-in user's list, so "|A|B" without A
        /// becomes "|B". It also clears the current panel when that panel was the one removed. The
        /// panel's componentes_mostrar entry stays in the file.
        /// </summary>
        [HttpPost]
        public List<PainelDashboard> ExcluirPainel([FromBody] Prop dados)
        {
            string path = dados.path;
            string dashboard = dados.dashboard;
            string nomePainel = dados.nomePainel;

            string path2 = path + "/intranet/" + Session("modulo");
            path2 = path2.Replace(@"/", @"/");
            if (!EstaDentroDaPasta(mpath("") + "/intranet", path2)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

            string nomesPaineisSalvos = Strings.Trim(rread1(path2 + @"/formatacao.ini", dashboard, "nomes_paineis_" + Session("login"), ""));

            nomesPaineisSalvos = string.Join("|", nomesPaineisSalvos.Split('|').Where(n => n != nomePainel));

            wwrite(path2 + @"/formatacao.ini", dashboard, "nomes_paineis_" + Session("login"), nomesPaineisSalvos, path2);

            string painelAtual = Strings.Trim(rread1(path2 + @"/formatacao.ini", dashboard, "painel_atual_" + Session("login"), ""));

            if ((painelAtual ?? "") == (nomePainel ?? ""))
            {
                wwrite(path2 + @"/formatacao.ini", dashboard, "painel_atual_" + Session("login"), string.Empty, path2);
            }

            Prop dadosp = new Prop();
            dadosp.path = path;
            dadosp.dashboard = dashboard;

            return this.ObtenhaPaineis(dadosp);
        }

        /// <summary>
        /// Clearing painel_atual leaves no panel matching it, so every panel returned by
        /// ObtenhaPaineis has Selecionado = false.
        /// </summary>
        [HttpPost]
        public List<PainelDashboard> RestaurarPadraoPainel([FromBody] Prop dados)
        {
            string path = dados.path;
            string dashboard = dados.dashboard;


            string path2 = path + "/intranet/" + Session("modulo");
            path2 = path2.Replace(@"/", @"/");
            if (!EstaDentroDaPasta(mpath("") + "/intranet", path2)) throw new ArgumentException("Pasta do projeto inválida.", nameof(dados));

            wwrite(path2 + @"/formatacao.ini", dashboard, "painel_atual_" + Session("login"), string.Empty, path2);

            Prop dadosp = new Prop();
            dadosp.path = path;
            dadosp.dashboard = dashboard;

            return this.ObtenhaPaineis(dadosp);
        }

        /// <summary>
        /// The folder comes from pathformat(dashboard). Only the file-name part of componenteId
        /// goes into the ini name, so directory segments in the id do not change the target folder,
        /// while the full id is the group name.
        /// </summary>
        [HttpPost]
        public void SalvarPaletaCor([FromBody] Prop dados) {

            string path = dados.path;
            string projeto = dados.projeto;
            string dashboard = dados.dashboard;
            string componenteId = dados.componenteId;
            string paletaCor = dados.paletaCor;

            path = pathformat(dashboard);
            wwrite(path + "/formatacao_paleta_" + System.IO.Path.GetFileName(componenteId) + ".ini", componenteId, "paleta-cor", paletaCor.Trim(), path);
        }

        /// <summary>
        /// Builds "&lt;path&gt;/formatacoes/&lt;dashboard with every ".xml" removed&gt;". Example:
        /// ("/p", "Vendas.xml") gives "/p/formatacoes/Vendas"; Strings.Replace uses a
        /// case-sensitive comparison by default, so ".XML" would be kept.
        /// </summary>
        public string pathformatWithSession(string path, string dashboard)
        {

            string format = path + @"/formatacoes/" + Strings.Replace(dashboard, ".xml", "");

            format = format.Replace(@"/", @"/");

            return format;
        }
    }
}
