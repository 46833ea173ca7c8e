/*
 * Handles data-source connections and files, dashboard ordering, connection parameters, map
 * positions, email schedule removal, goal notification checks and gauge scale deletion. Most of
 * this is persisted through INI reads and writes. CaminhoDentroDe is the shared guard: many
 * endpoints resolve a file path and act on it only when it lies under the expected folder. Email
 * schedules are stored as parallel lists separated by '|', where position i in every key forms one
 * schedule; removing a schedule rebuilds all the lists. Goal checks read component names from the
 * dashboard XML and run NotificacoesMetasDashboardJob for the components that have a
 * meta-notificacao setting.
 */
using DevExpress.DashboardWeb;
using DevExpress.XtraReports.Web;
using Hangfire;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Xml.Linq;
using static Microsoft.VisualBasic.Strings;


namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {

        #region DataSources(Conexões)

        /// <summary>
        /// Lists the connections of the current company from the 'conexoes' table. It marks the
        /// connection used by the selected data source in the dashboard XML, and returns null when
        /// an exception is logged, such as when the XML file is missing.
        /// </summary>
        [HttpPost]
        public List<ConnectionItemsDictionary> ObterTodasConexoes([FromBody] Prop dados)
        {

            var datasourceIdSelected = dados.dataSourceIdSelected;
            var dashboardIdSelected = dados.dashboardIdSelected;
            try
            {
                List<ConnectionItemsDictionary> ConnectionItemsDictionarylist = new List<ConnectionItemsDictionary>();
                string connectionNameSelected = null;

                BaseController conex = new BaseController();
                string empresa = ContextManager.GetValue("lempresa");

                var path1 = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardIdSelected + ".xml";

                path1 = path1.Replace("/", @"/");

                XDocument xDocument = XDocument.Load(path1);

                XElement xElement = xDocument.Descendants("Dashboard")
                .Descendants("DataSources")
                .Elements("SqlDataSource")
                .Where(d => (d.Attribute("Name").Value ?? "") == (datasourceIdSelected ?? "")).FirstOrDefault();

                if (xElement != null)
                {
                    xElement = xElement.Descendants("Connection").FirstOrDefault();
                    // The Name of the first Connection under the matched SqlDataSource becomes the
                    // selected connection. The match below ignores case and surrounding spaces.
                    connectionNameSelected = xElement.Attributes("Name").ElementAtOrDefault(0).Value;
                }


                // Single quotes in the company name are doubled before it is put into the SQL
                // literal.
                DataTable dtdb = conex.ExecutaSQLDataTable($"Select * from conexoes where empresa='{(empresa ?? "").Replace("'", "''")}'", conex.fconexaocon(), "sqlite");
                if (dtdb != null)
                {
                    if (dtdb.Rows.Count > 0)
                    {
                        for (int i = 0, loopTo = dtdb.Rows.Count - 1; i <= loopTo; i++)
                        {
                            string xtitle1 = conex.snull(dtdb.Rows[i]["nome"]);
                            // Rows with an empty 'nome' are skipped.
                            if (xtitle1 != "")
                            {
                                ConnectionItemsDictionary xs = new ConnectionItemsDictionary();

                                xs.Key = Microsoft.VisualBasic.Strings.Trim(xtitle1);
                                xs.Value = conex.snull(dtdb.Rows[i]["tipo"]);
                                if (!ConnectionItemsDictionarylist.Contains(xs))
                                {
                                    ConnectionItemsDictionarylist.Add(xs);
                                }

                                if (connectionNameSelected != null && connectionNameSelected.Trim().ToLower() == xs.Key.Trim().ToLower())
                                {
                                    xs.IsSelected = true;
                                }
                            }
                        }
                    }
                }

                return ConnectionItemsDictionarylist;

            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Deletes a data source INI from
        /// &lt;mpathr&gt;/&lt;lempresa&gt;/datasources/&lt;modulo&gt;. It tries
        /// &lt;dashboard&gt;_&lt;name&gt;.ini first and then &lt;name&gt;.ini. '||' in the name
        /// becomes a space, so 'Vendas||Norte' maps to 'Vendas Norte'.
        /// </summary>
        [HttpPost]
        public void DeletarDataSource([FromBody] Prop dados)
        {
            var dashboardIdSelected = dados.dashboardIdSelected;
            var dataSourceIdSelected = dados.dataSourceIdSelected;
            try
            {
                string xpath1 = mpathr() + @"/" + Session("lempresa") + @"/datasources/" + Session("modulo");
                var file1 = xpath1 + @"/" + dashboardIdSelected + "_" + Replace(dataSourceIdSelected, "||", " ") + ".ini";
                // When the dashboard-prefixed file fails the folder check or does not exist, the
                // unprefixed file is tried. Exceptions are swallowed.
                if (CaminhoDentroDe(xpath1, file1) && System.IO.File.Exists(file1))
                {
                    System.IO.File.Delete(file1);
                }
                else
                {
                    file1 = xpath1 + @"/" + Replace(dataSourceIdSelected, "||", " ") + ".ini";
                    if (CaminhoDentroDe(xpath1, file1) && System.IO.File.Exists(file1))
                    {
                        System.IO.File.Delete(file1);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Renames a data source INI, looking it up the same way DeletarDataSource does. The new
        /// file always gets the dashboard prefix. Every path returns null.
        /// </summary>
        [HttpPost]
        public string RenomearDataSource([FromBody] Prop dados)
        {
            var path = dados.path;
            var dataSourceIdSelected = dados.RenameDataSourceCurrentName;
            var dashboardIdSelected = dados.dashboardIdSelected;
            var RenomearNovoDataSourceNomeInput = dados.RenameDataSourceNewName;

            var xpath1 = mpathr() + @"/" + Session("lempresa") + @"/datasources/" + Session("modulo");
            var file1 = xpath1 + @"/" + dashboardIdSelected + "_" + Microsoft.VisualBasic.Strings.Replace(dataSourceIdSelected, "||", " ") + ".ini";

            if (!System.IO.File.Exists(file1))
            {
                file1 = xpath1 + @"/" + Microsoft.VisualBasic.Strings.Replace(dataSourceIdSelected, "||", " ") + ".ini";
            }

            var file2 = xpath1 + @"/" + dashboardIdSelected + "_" + Microsoft.VisualBasic.Strings.Replace(RenomearNovoDataSourceNomeInput, "||", " ") + ".ini";
            if (!CaminhoDentroDe(xpath1, file1) || !CaminhoDentroDe(xpath1, file2))
            {
                return null;
            }
            // File.Move is outside the try block, so a missing source file or an existing target
            // file propagates as an exception.
            System.IO.File.Move(file1, file2);

            try
            {
                if (!string.IsNullOrEmpty(RenomearNovoDataSourceNomeInput))
                {
                    // modulos.ini maps the key <lempresa>_<modulo>_<dashboard>_<name> to a value.
                    // An existing mapping for the old name is carried over to the new key;
                    // otherwise the old name itself becomes the value.
                    string xres1 = read((mpathr() + "/modulos.ini"), Session("lempresa") + "_" + Session("modulo") + "_" + dashboardIdSelected + "_" + dataSourceIdSelected);
                    if (xres1 != "")
                    {
                        dataSourceIdSelected = xres1;
                    }
                    write((mpathr() + "/modulos.ini"), Session("lempresa") + "_" + Session("modulo") + "_" + dashboardIdSelected + "_" + RenomearNovoDataSourceNomeInput, dataSourceIdSelected, mpathr());
                }
            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Both paths are made absolute, which resolves '..', and compared ordinally with a
        /// separator appended to the folder. For example, folder '/data/a' accepts '/data/a/x.ini'
        /// but not '/data/ab/x.ini'.
        /// </summary>
        private static bool CaminhoDentroDe(string pasta, string arquivo)
        {
            string basePath = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(arquivo).StartsWith(basePath, StringComparison.Ordinal);
        }

        #endregion

        #region Utilidades

        [HttpPost]
        public string SalvarOrdemDashboards([FromBody] Prop dados)
        {
            var path = dados.path;
            var dashboards = dados.dashboards;
            try
            {
                // The request path gets /intranet/<modulo> appended and must stay under mpath("").
                path = path + "/intranet/" + Session("modulo");
                path = path.Replace("/", @"/");
                if (!CaminhoDentroDe(mpath(""), path + @"/dashboard_ordem.ini"))
                {
                    return null;
                }
                int i = 0;
                foreach (var item in dashboards)
                {
                    // Each dashboard Id is stored with its position in the request list, starting
                    // at 0, in section DashboardOrdem. The first dashboard gets 0, the next 1, and
                    // so on.
                    wwrite(path + @"/dashboard_ordem.ini", "DashboardOrdem", $"{item.Id}", i.ToString(), path);
                    i++;
                }
                ContextManager.SetValue("nn", "");
                ContextManager.SetValue("dsto", "");
                ContextManager.SetValue("conexoes_lidas", "");
                ContextManager.SetValue("conexoes_cache_escopo", "");
            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Saves the first value of a connection parameter as primeiroparametro_&lt;name&gt;.
        /// Unlike SalvarParametroConexao, it uses the request path as given, without appending
        /// /intranet/&lt;modulo&gt;.
        /// </summary>
        [HttpPost]
        public string SalvarParametroConexaoString([FromBody] Prop dados)
        {
            try
            {
                var path = dados.path;
                var nomeParametro = dados.nomeParametro;
                var dashboardId = dados.dashboard;
                var valorCampo1 = dados.valorCampo1;
                if (!CaminhoDentroDe(mpath(""), path + @"/paramConexao.ini"))
                {
                    return null;
                }

                wwrite(path + @"/paramConexao.ini", dashboardId, "primeiroparametro_" + nomeParametro, valorCampo1, path);

            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message);
            }
            return null;
        }

        [HttpPost]
        public string SalvarParametroConexao([FromBody] Prop dados)
        {
            try
            {
                var path = dados.path;
                var nomeParametro = dados.nomeParametro;
                var dashboardId = dados.dashboard;
                // A non-numeric type makes int.Parse throw, and the exception is logged.
                int tipoParametro = int.Parse(dados.tipoParametroPadrao);
                // Types 4, 5, 13, 14 and 15 choose parametrosMenosXDias, parametrosMenosXMeses,
                // parametrosProximosNDias, parametrosProximosNMeses and parametrosProximosNAnos in
                // that order. Any other type falls back to parametrosMenosXDias.
                var xValue = tipoParametro == 4 ? dados.parametrosMenosXDias : tipoParametro == 5 ? dados.parametrosMenosXMeses : tipoParametro == 13 ? dados.parametrosProximosNDias : tipoParametro == 14 ? dados.parametrosProximosNMeses : tipoParametro == 15 ? dados.parametrosProximosNAnos : dados.parametrosMenosXDias;
                string valores = xValue ?? "";

                if (!string.IsNullOrEmpty(nomeParametro))
                {
                    path = path + "/intranet/" + Session("modulo");
                    path = path.Replace("/", "/");
                    if (!CaminhoDentroDe(mpath(""), path + @"/paramConexao.ini"))
                    {
                        return null;
                    }

                    // The parameter is stored as '<type>|<value>'. For example, type 5 with the
                    // value '3' is saved as '5|3', and a null value leaves '5|'.
                    wwrite(path + @"/paramConexao.ini", dashboardId, $"param_{nomeParametro}", tipoParametro.ToString() + "|" + valores, path);

                }
            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message);
            }
            return null;
        }

        #endregion

        #region COOR ESCALA GAUGE

        // SALVAR MAPA

        [HttpPost]
        public string SalvarComponenteMapa([FromBody] Prop dados)
        {
            // Saves zoom, latitude and longitude for a map component in formatacao.ini, under
            // section <dashboard>_<componenteId>. Empty inputs are written as empty values, and
            // nothing is written when componenteId is empty.
            var path = dados.path;
            var componenteId = dados.componenteId;
            var dashboard = dados.dashboard;
            var zoom = dados.zoom;
            var lat = dados.lat;
            var lng = dados.lng;
            try
            {
                if (!string.IsNullOrEmpty(componenteId))
                {
                    path = path + "/intranet/" + Session("modulo");
                    path = path.Replace("/", "/");
                    if (!CaminhoDentroDe(mpath(""), path + @"/formatacao.ini"))
                    {
                        return null;
                    }

                    if (!string.IsNullOrEmpty(zoom))
                    {
                        wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "zoom", zoom, path);
                    }
                    else
                    {
                        wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "zoom", string.Empty, path);
                    }

                    if (!string.IsNullOrEmpty(lat))
                    {
                        wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "latitude", lat, path);
                    }
                    else
                    {
                        wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "latitude", string.Empty, path);
                    }
                    if (!string.IsNullOrEmpty(lng))
                    {
                        wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "longitude", lng, path);
                    }
                    else
                    {
                        wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "longitude", string.Empty, path);
                    }
                }
            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message);
            }
            return null;
        }


        /// <summary>
        /// Removes one email schedule, matched by description and time, from
        /// configDashboardEmail.ini. It returns the remaining schedules and removes the matching
        /// recurring job.
        /// </summary>
        [HttpPost]
        public DadosEnvioEmailDash ExcluirTimeEnvioEmailDash([FromBody] Prop idados)
        {
            var path = idados.path;
            var projeto = idados.projeto;
            var descricao = idados.descricao;
            var time = idados.time;
            DadosEnvioEmailDash enviodash = new DadosEnvioEmailDash();
            try
            {
                path = path + "/intranet/" + projeto;
                path = path.Replace("/", "/");
                if (!CaminhoDentroDe(mpath(""), path + "/configDashboardEmail.ini"))
                {
                    return enviodash;
                }

                // All nine keys hold parallel lists, and element i of each list describes the same
                // schedule.
                string[] xtimelist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_tempo", "")) ?? "").Split(Strings.ChrW(124), 0);
                string[] xdescricaolist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_descricao", "")) ?? "").Split(Strings.ChrW(124), 0);
                string[] xassuntolist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_assunto", "")) ?? "").Split(Strings.ChrW(124), 0);
                string[] xcorpolist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_corpo", "")) ?? "").Split(Strings.ChrW(124), 0);
                string[] xparaList = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_para", "")) ?? "").Split(Strings.ChrW(124), 0);
                string[] xdashboardslist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_dashboards", "")) ?? "").Split(Strings.ChrW(124), 0);
                string[] xtipoList = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_tipo", "")) ?? "").Split(Strings.ChrW(124), 0);
                string[] xcomponenteList = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_componentes", "")) ?? "").Split(Strings.ChrW(124), 0);
                string[] xdiasSemanaList = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_diasSemana", "")) ?? "").Split(Strings.ChrW(124), 0);


                // Every key is blanked first. Each kept entry is then appended by re-reading the
                // current value and adding '|' plus the entry, so kept entries A and B produce
                // '|A|B'.
                wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_tipo", string.Empty, path);
                wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_tempo", string.Empty, path);
                wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_descricao", string.Empty, path);
                wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_assunto", string.Empty, path);
                wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_corpo", string.Empty, path);
                wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_para", string.Empty, path);
                wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_dashboards", string.Empty, path);
                wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_componentes", string.Empty, path);
                wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_diasSemana", string.Empty, path);

                // Each list is indexed by position in the time list, so every list needs at least
                // as many elements as the time list.
                for (int count = 0; count < xtimelist.Length; count++)
                {

                    // An entry is dropped only when both its trimmed description and its trimmed
                    // time equal the request's values.
                    if ((xdescricaolist[count].Trim() ?? "") == (descricao.Trim() ?? "") && (xtimelist[count].Trim() ?? "") == (time.Trim() ?? ""))
                    {
                        continue;
                    }
                    // Entries with an empty description are not written back. This includes the
                    // empty element produced by the leading '|'.
                    if (!string.IsNullOrEmpty(xdescricaolist[count].Trim()))
                    {

                        string xtipoconcat = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_tipo", "")) ?? "");
                        string xtimeconcat = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_tempo", "")) ?? "");
                        string xdescricaoconcat = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_descricao", "")) ?? "");
                        string xassuntoconcat = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_assunto", "")) ?? "");
                        string xcorpoconcat = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_corpo", "")) ?? "");
                        string xparaconcat = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_para", "")) ?? "");
                        string xdashboardsconcat = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_dashboards", "")) ?? "");
                        string xcomponentesconcat = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_componentes", "")) ?? "");
                        string xdiasSemanaconcat = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_diasSemana", "")) ?? "");

                        xtipoconcat += "|" + xtipoList[count];
                        xtimeconcat += "|" + xtimelist[count];
                        xdescricaoconcat += "|" + xdescricaolist[count];
                        xassuntoconcat += "|" + xassuntolist[count];
                        xcorpoconcat += "|" + xcorpolist[count];
                        xparaconcat += "|" + xparaList[count];
                        xdashboardsconcat += "|" + xdashboardslist[count];
                        xcomponentesconcat += "|" + xcomponenteList[count];
                        xdiasSemanaconcat += "|" + xdiasSemanaList[count];

                        wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_tipo",
                               xtipoconcat.Trim(), path);
                        wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_tempo",
                               xtimeconcat.Trim(), path);
                        wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_descricao",
                                xdescricaoconcat.Trim(), path);
                        wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_assunto",
                                xassuntoconcat.Trim(), path);
                        wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_corpo",
                                                                   xcorpoconcat.Trim(), path);
                        wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_para",
                                                                  xparaconcat.Trim(), path);
                        wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_dashboards",
                                                                  xdashboardsconcat.Trim(), path);
                        wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_componentes",
                                                                  xcomponentesconcat.Trim(), path);
                        wwrite(path + "/configDashboardEmail.ini", "AgendamentoEnvioDasboards", "agendamento_diasSemana",
                                                                  xdiasSemanaconcat.Trim(), path);
                    }
                }

                //// JOB RECORRENTE

                int hourSelect = int.Parse((time ?? "").Split(':')[0]);
                // time must look like 'HH:mm'. A parse failure is caught, and its message is
                // returned in MensagemRetorno.
                int minutesSelect = int.Parse((time ?? "").Split(':')[1]);
                BIWebIA.EmailDashboardJob emailDashboardJob = new BIWebIA.EmailDashboardJob();

                // The lists are read again from the rewritten file to build the response.
                xtipoList = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_tipo", "")) ?? "").Split(Strings.ChrW(124), 0);
                xtimelist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_tempo", "")) ?? "").Split(Strings.ChrW(124), 0);
                xdescricaolist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_descricao", "")) ?? "").Split(Strings.ChrW(124), 0);
                xassuntolist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_assunto", "")) ?? "").Split(Strings.ChrW(124), 0);
                xcorpolist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_corpo", "")) ?? "").Split(Strings.ChrW(124), 0);
                xparaList = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_para", "")) ?? "").Split(Strings.ChrW(124), 0);
                xdashboardslist = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_dashboards", "")) ?? "").Split(Strings.ChrW(124), 0);
                xcomponenteList = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_componentes", "")) ?? "").Split(Strings.ChrW(124), 0);
                xdiasSemanaList = (Strings.Trim(rread(path + "/configDashboardEmail.ini", "agendamento_diasSemana", "")) ?? "").Split(Strings.ChrW(124), 0);


                int count2 = 0;
                enviodash.ConfiguracaoEnvioDashboardList = new List<ConfiguracaoEnvioDashboard>();
                foreach (var item in xtimelist)
                {
                    ConfiguracaoEnvioDashboard config = new ConfiguracaoEnvioDashboard();
                    if (!string.IsNullOrEmpty(xdescricaolist[count2]))
                    {
                        config.Descricao = xdescricaolist[count2];
                        config.Tipo = xtipoList[count2];
                        config.Assunto = xassuntolist[count2];
                        config.Corpo = xcorpolist[count2];
                        config.UsuariosPara = xparaList[count2];
                        config.Dashboards = xdashboardslist[count2];
                        config.Time = xtimelist[count2];
                        config.diasSemana = xdiasSemanaList[count2];
                        enviodash.ConfiguracaoEnvioDashboardList.Add(config);
                    }
                    count2++;

                }
                // The job id is built from the project, the description with spaces removed, and
                // the time. For example, 'p1', 'Relatorio Diario' and '08:30' give
                // 'ExecuteSendEmailDashboard_p1_RelatorioDiario_08:30'.
                RecurringJob.RemoveIfExists("ExecuteSendEmailDashboard_" + projeto + "_" + descricao.Replace(" ", string.Empty) + "_" + time);
            }
            catch (Exception ex)
            {
                grava_log("Erro ao salvar", ex.Message);
                // On failure the list may be partly filled, and the error text is returned
                // alongside it.
                enviodash.MensagemRetorno = ex.Message;
            }
            return enviodash;
        }

        [HttpPost]
        public IActionResult VerificarMetas([FromBody] Prop dados)
        {
            // Runs the goal notification job for each component of the dashboard that has a
            // meta-notificacao setting. Every result is flattened into an object tagged with its
            // componenteId.
            var projeto = dados.projeto;
            var dashboard = dados.dashboard;
            var empresa = Session("lempresa");
            var modulo = Session("modulo");
            var usuario = Session("login");
            // The XML path is built from mpathr(), the session company and the requested project.
            var path1 = mpathr() + "/" + empresa + "/intranet/" + projeto + "/DashboardWeb/" + dashboard + ".xml";
            path1 = path1.Replace("/", @"/");

            var componenteIds = ObterComponentesDashboard(path1).ToList();
            // A missing XML file or a dashboard without components returns an empty metas array.
            if (componenteIds.Count == 0)
                return Json(new { result = true, metas = Array.Empty<object>() });

            NotificacoesMetasDashboardJob notificacoesMetasDashboardJob = new NotificacoesMetasDashboardJob();
            var todasMetas = new List<object>();

            foreach (var componenteId in componenteIds)
            {
                if (!ComponentePossuiMetaNotificacao(projeto, dashboard, componenteId))
                    continue;

                // The trigger id passed to the job is '<login>||<id>'.
                var resultadosMeta = notificacoesMetasDashboardJob.ExecuteSendGoalNotification(dashboard, empresa, modulo, componenteId, usuario + "||" + dados.id.ToString());
                if (resultadosMeta != null && resultadosMeta.Count > 0)
                {
                    todasMetas.AddRange(resultadosMeta.Select(r => new
                    {
                        componenteId,
                        condicao = r.Condicao,
                        mensagem = r.Mensagem,
                        whatsapp = r.Whatsapp,
                        metaOpcoes = r.MetaOpcoes
                    }));
                }
            }

            return Json(new
            {
                result = true,
                metas = todasMetas
            });
        }

        /// <summary>
        /// A lazy iterator that returns the distinct, non-blank ComponentName attributes of the
        /// direct children of each Items element. A missing file yields an empty sequence, and the
        /// file is only read once the sequence is enumerated.
        /// </summary>
        private static IEnumerable<string> ObterComponentesDashboard(string pathDashboardXml)
        {
            if (!System.IO.File.Exists(pathDashboardXml)) yield break;

            var xDocument = XDocument.Load(pathDashboardXml);
            var componenteIds = xDocument
                .Descendants("Dashboard")
                .Descendants("Items")
                .Elements()
                .Select(e => (string)e.Attribute("ComponentName"))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct();
            foreach (var id in componenteIds)
                yield return id;
        }

        /// <summary>
        /// Reports whether a component has a meta-notificacao value. It checks the component INI
        /// section named by the component id, then falls back to section
        /// &lt;projeto&gt;_&lt;dashboard&gt;_&lt;componente&gt;.
        /// </summary>
        private bool ComponentePossuiMetaNotificacao(string projeto, string dashboard, string componenteId)
        {
            var path = mpath("") + "/intranet/" + projeto;
            path = path.Replace("/", @"/");
            var file = path + "/formatacao.ini";

            var pathDashboardScalesConfig = pathformat(dashboard);
            pathDashboardScalesConfig = pathDashboardScalesConfig + "/" + componenteId + ".ini";
            pathDashboardScalesConfig = pathDashboardScalesConfig.Replace("/", @"/");

            string[] iarray = Array.Empty<string>();
            if (System.IO.File.Exists(file))
                iarray = System.IO.File.ReadAllLines(file);
            // When the component INI exists, the fallback searches its lines instead of the lines
            // of formatacao.ini.
            if (System.IO.File.Exists(pathDashboardScalesConfig))
                iarray = System.IO.File.ReadAllLines(pathDashboardScalesConfig);

            string nonautomatic = Strings.Trim(rread1(pathDashboardScalesConfig, componenteId, "meta-notificacao", ""));
            if (string.IsNullOrEmpty(nonautomatic))
                nonautomatic = Strings.Trim(rreadv1(iarray, projeto + "_" + dashboard + "_" + componenteId, "meta-notificacao", ""));

            return !string.IsNullOrEmpty(nonautomatic);
        }

        /// <summary>
        /// Runs the goal notification job once for a single component. It reports how many results
        /// came back and surfaces the first error condition.
        /// </summary>
        [HttpPost]
        public IActionResult testarjob([FromBody] Prop dados)
        {
            var path = dados.path;
            var projeto = dados.projeto;
            var dashboard = dados.dashboard;
            var componenteId = dados.componenteId;
            path = path + "/intranet/" + projeto;
            path = path.Replace("/", "/");
            string xcamposconcat = dados.valorCampo1 + "*" + dados.valorOperador + "*" + dados.valorCampo2 + "*" + dados.valorCampo2Manual + "*" + dados.ativo + "*" + dados.metaNotificacaoWhatsApp +
                "*" + dados.metaNotificacaoMensagem + "*" + dados.triggerTimeInMinutes + ";" + dados.triggerTimeInHours + "*" + dados.usuariosPara + "*" + dados.diasSemana;

            xcamposconcat = xcamposconcat.Replace("*null", string.Empty);
            NotificacoesMetasDashboardJob notificacoesMetasDashboardJob = new NotificacoesMetasDashboardJob();
            var metasResultado = notificacoesMetasDashboardJob.ExecuteSendGoalNotification(dashboard, Session("lempresa"), Session("modulo"), componenteId, Session("login") + "||" + dados.id.ToString());

            // A null or empty result gives the 'Nenhum disparo' message. For example, three
            // results give '3 notificação(ões) processadas.'
            string resultadoMensagem = metasResultado?.Count > 0
                ? $"{metasResultado.Count} notificação(ões) processadas."
                : "Nenhum disparo, verifique se houve erro no log.";

            bool houveErro = false;
            foreach (var meta in metasResultado ?? Enumerable.Empty<MetaNotificacaoResultado>())
            {
                // Conditions that start with 'Erro:', in any case and after leading spaces, mark a
                // failure. Only the first such condition is appended, and result becomes false.
                if (!string.IsNullOrWhiteSpace(meta.Condicao) && meta.Condicao.TrimStart().StartsWith("Erro:", StringComparison.OrdinalIgnoreCase))
                {
                    resultadoMensagem += meta.Condicao;
                    houveErro = true;
                    break;
                }
            }

            return Ok(new { result = !houveErro, mensagem = resultadoMensagem });
        }

        /// <summary>
        /// Removes one start/end/color range from a component's cor-escala-gauge value and returns
        /// the ranges that remain.
        /// </summary>
        [HttpPost]
        public Configuracao ExcluirConfiguracaoEscalaGauge([FromBody] Prop dados)
        {
            var path = dados.path;
            var projeto = dados.projeto;
            var dashboard = dados.dashboard;
            var componenteId = dados.componenteId;
            var valorInicial = dados.valorInicial;
            var valorFinal = dados.valorFinal;
            var cor = dados.cor;
            path = path + "/intranet/" + projeto;
            path = path.Replace("/", "/");

            var pastaEscalas = pathformat(dashboard);
            var pathDashboardScalesConfig = pastaEscalas + "/" + componenteId + ".ini";
            pathDashboardScalesConfig = pathDashboardScalesConfig.Replace("/", @"/");
            // An ArgumentException is thrown when componenteId resolves outside the scales folder,
            // or when the project path resolves outside mpath("").
            if (!CaminhoDentroDe(pastaEscalas, pathDashboardScalesConfig))
            {
                throw new ArgumentException("componenteId");
            }
            if (!CaminhoDentroDe(mpath(""), path + "/formatacao.ini"))
            {
                throw new ArgumentException("path");
            }

            // formatacao.ini must exist, because ReadAllLines throws on a missing file. When the
            // component INI exists, its lines are used for the fallback instead.
            string[] iarray = System.IO.File.ReadAllLines(path + "/formatacao.ini");
            if (System.IO.File.Exists(pathDashboardScalesConfig))
            {
                iarray = System.IO.File.ReadAllLines(pathDashboardScalesConfig);
            }

            string xautomatic = Strings.Trim(rread1(pathDashboardScalesConfig, componenteId, "cor-escala-gauge", ""));
            if (string.IsNullOrEmpty(xautomatic))
            {
                xautomatic = Strings.Trim(rreadv1(iarray, projeto + "_" + dashboard + "_" + componenteId, "cor-escala-gauge", ""));
            }

            // The separator is chosen by whether the whole value contains any '*'. The removal
            // needs a leading '|'. For example, '|0*50*red|50*100*green' with 0, 50 and red
            // becomes '|50*100*green'.
            if (Microsoft.VisualBasic.Strings.InStr(xautomatic, "*") > 0)
            {
                xautomatic = xautomatic.Replace("|" + valorInicial + "*" + valorFinal + "*" + cor, string.Empty);
            }
            else
            {
                xautomatic = xautomatic.Replace("|" + valorInicial + "," + valorFinal + "," + cor, string.Empty);
            }


            // The result is always written to the component INI, even when the value came from
            // formatacao.ini. formatacao.ini itself is left unchanged.
            wwrite(pathDashboardScalesConfig, componenteId, "cor-escala-gauge", xautomatic.Trim(), path);

            // The value is read back from the file, so the returned list reflects what was
            // actually stored.
            string[] validatelist = (Strings.Trim(rread1(pathDashboardScalesConfig, componenteId, "cor-escala-gauge", "")) ?? "").Split(Strings.ChrW(124), 0);
            Configuracao config = new Configuracao();
            config.ConfiguracaoCorEscalaGaugelist = new List<ConfiguracaoCorEscalaGauge>();
            foreach (var item in validatelist)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    ConfiguracaoCorEscalaGauge configcor = new ConfiguracaoCorEscalaGauge();
                    string[] xvalidate;
                    // Here the format is detected per element, unlike the removal above, which
                    // checks the whole string. Each element needs at least three parts.
                    if (Strings.InStr(item, "*") == 0)
                    {
                        xvalidate = Strings.Split(item, ",");
                    }
                    else
                    {
                        xvalidate = Strings.Split(item, "*");
                    }

                    configcor.ValorInicialGauge = xvalidate[0];
                    configcor.ValorFinalGauge = xvalidate[1];
                    configcor.CorEscalaGauge = xvalidate[2];
                    config.ConfiguracaoCorEscalaGaugelist.Add(configcor);
                }
            }
            return config;
        }
        #endregion
    }
}
