/*
 * Serves data, saved filter state and parameter values to DevExpress dashboards, and reacts to
 * export and connection events. The data-loading handler runs a per-company query template through
 * le_object, skips sources marked offline unless the session asks for a refresh, and caches a copy
 * of each table under a key built from the current context. The parameter handler rewrites each
 * dashboard parameter in place from context values and placeholders, then records the final value
 * in the shared listparam list. The filter-state reader picks its INI key either from the login or
 * from a machine-id cookie.
 */
#region Usings
using System.Data;
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardCommon;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using TelleNo.Architecture.Web.Services;
using System;
using DevExpress.DashboardWeb;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.Web;
using System.IO;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.Xpo;
using Microsoft.Extensions.Primitives;
using Microsoft.VisualBasic;
using JsonApiConnectionReader = TelleNo.Architecture.Web.Services.JsonApiConnectionReader;
using Microsoft.AspNetCore.Http.Features;
using System.Globalization;
using DevExpress.Xpo.DB;
using System.Security.Claims;
using System.Net.Http;
using RestSharp;
using System.Security.Cryptography;
using ExcelDataReader;
#endregion
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultDashboardController : DashboardController
    {
        #region FUNCOES
        #region DownloadExcel
        /// <summary>
        /// Sends a file from the temp folder as an .xlsx download. Exportar_excel returns links to
        /// this action with the full server path of a zip file in fileName.
        /// </summary>
        [HttpGet]        
        public IActionResult DownloadExcel(string fileName)
        {
            string filePath = fileName;

            // When DefaultWebController.CaminhoDentroDaPasta rejects the path against the temp
            // folder under the current directory, the action returns 404 and sends nothing.
            if (!DefaultWebController.CaminhoDentroDaPasta(Directory.GetCurrentDirectory() + "/temp", filePath))
            {
                return NotFound();
            }
            return PhysicalFile(filePath, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", Path.GetFileName(fileName));
        }
        #endregion
        #region ObterFiltrosPreDefinidos
        /// <summary>
        /// Returns the saved DashboardState JSON for one user and dashboard, read from the module's
        /// stateDashboard.ini. It returns an empty string when nothing is stored and null after a
        /// logged exception. Exportar_excel also calls this method directly.
        /// </summary>
        public string ObterFiltrosPreDefinidos([FromBody] Prop dados)
        {
            string _path = dados.path;
            string dashboardName = dados.dashboardIdSelected;
            BaseController _base = new BaseController();
            try
            {
                string result;
                string _pathr_default_2 = _path + "/intranet/" + dados.modulo;
                _pathr_default_2 = _pathr_default_2.Replace("/", @"/");

                // Verifica se deve usar o Machine ID
                string useMachineId = Strings.Trim(_base.read(_pathr_default_2 + "/modulos.ini", dados.modulo + "_lSalvarFiltroMestreEstacao", "", dados.empresa));
                // The INI flag must be exactly "sim". Any other value, or a blank one, keys the
                // state by login, as in stateDashboard_<login>_<dashboard>.
                if (String.IsNullOrEmpty(Strings.Trim(useMachineId)) || useMachineId != "sim")
                {
                    result = Strings.Trim(_base.rread(_pathr_default_2 + "/stateDashboard.ini", "stateDashboard_" + dados.login + "_" + dashboardName));
                }
                else
                {
                    // Only the presence of the SalvarFiltroMestreEstacao cookie is checked. The
                    // key then uses the value of the separate ...MachineId cookie, so a shared
                    // workstation can keep one filter state for all its users.
                    if (HttpContext.Request.Cookies["SalvarFiltroMestreEstacao"] != null)
                    {
                        var maquinaId = HttpContext.Request.Cookies["SalvarFiltroMestreEstacaoMachineId"]!;
                        result = Strings.Trim(_base.rread(_pathr_default_2 + "/stateDashboard.ini", "stateDashboard_" + maquinaId + "_" + dashboardName));
                    }
                    else
                    {
                        result = Strings.Trim(_base.rread(_pathr_default_2 + "/stateDashboard.ini", "stateDashboard_" + dados.login + "_" + dashboardName));
                    }
                }
                // Stored state is URL-encoded. It is decoded, loaded into a DashboardState and
                // written back out with SaveToJson, which returns the layout DevExpress produces
                // rather than the raw stored text.
                if (!String.IsNullOrEmpty(result))
                {
                    DashboardState state = new();
                    state.LoadFromJson(HttpUtility.UrlDecode(result));
                    return state.SaveToJson();
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                _base.grava_log("Erro ao salvar", e.Message, "");
            }

            // Reached only after the catch logs the error. Callers must handle null here as well
            // as the empty string.
            return null;
        }
        #endregion
        #region Custom_Export
        /// <summary>
        /// CustomExport handler that adjusts each XY chart before it is printed. It turns off the
        /// automatic whole range of the primary Y axis and stops the first secondary Y axis from
        /// always showing zero, so exported charts do not stretch down to zero.
        /// </summary>
        public void Custom_Export(object sender, CustomExportWebEventArgs e)
        {
            foreach (KeyValuePair<string, DevExpress.XtraReports.UI.XRControl> item in e.GetPrintableControls())
            {
                string visualItemName = item.Key;
                if (item.Value is DevExpress.XtraReports.UI.XRChart)
                {
                    DevExpress.XtraReports.UI.XRChart chart = item.Value as DevExpress.XtraReports.UI.XRChart;
                    if (chart != null && chart.Diagram is DevExpress.XtraCharts.XYDiagram)
                    {
                        DevExpress.XtraCharts.XYDiagram diagram = (DevExpress.XtraCharts.XYDiagram)chart.Diagram;
                        // Reads index 0 of SecondaryAxesY without checking how many entries it
                        // has.
                        DevExpress.XtraCharts.SecondaryAxisY secondaryAxis = diagram.SecondaryAxesY[0];
                        diagram.AxisY.WholeRange.Auto = false;
                        secondaryAxis.WholeRange.AlwaysShowZeroLevel = false;
                    }
                }
            }
        }
        #endregion
        #region ConnectionError
        /// <summary>
        /// Writes the failing connection to request diagnostics, then appends two lines to
        /// log/Error.log under mpathr(): the module and dashboard from the session, and the time,
        /// connection name and full exception text.
        /// </summary>
        public void ConnectionError(object sender, ConnectionErrorWebEventArgs e)
        {
            DashboardRequestDiagnostics.Write("connection.error", () => e.ConnectionName, e.Exception);
            BaseController _base = new BaseController();
            using (StreamWriter sw = new StreamWriter(_base.mpathr() + "/log/Error.log", true))
            {
                sw.WriteLine("Modulo: " + _base.Session("modulo") + "Dashboard: " + _base.Session("dashboardid"));
                sw.WriteLine(Convert.ToString(DateTime.Now) + "Erro de conexão" + e.ConnectionName + e.Exception.ToString());
            }
        }
        #endregion
        #region CustomParameters
        /// <summary>
        /// Handles CustomParameters. For every parameter whose name does not start with "cp_mybi",
        /// it may replace the value (rotation list, placeholders, direct values from the context)
        /// and then records the final value in listparam. Each parameter is wrapped in its own try,
        /// so one failure is logged and the loop moves on to the next parameter.
        /// </summary>
        public void CustomParameters(object sender, CustomParametersWebEventArgs e)
        {
            BaseController _base = new BaseController();
            bool inserir_na_lista = true;
            #region context
            string modulo = ContextManager.GetValue("modulo")!;
            string login = ContextManager.GetValue("login")!;
            string empresa = ContextManager.GetValue("lempresa")!;
            #endregion
            try
            {
                // Step marker. It is included in the log messages so a logged error shows which
                // stage it reached, for example 66 inside the direct-parameter loop.
                int varia = 0;
                // verificar se o parametro foi atribuído há uma lista
                for (int i = 0; i <= e.Parameters.Count - 1; i++)
                {
                    try
                    {
                        DevExpress.Data.IParameter custIDParameter = e.Parameters[i];
                        // Takes at most the first 7 characters, so names shorter than 7 are
                        // compared whole and never equal "cp_mybi".
                        string nome = custIDParameter.Name.Length >= 7 ? custIDParameter.Name.Substring(0, 7) : custIDParameter.Name;
                        if (nome != "cp_mybi")
                        {
                            try
                            {
                                varia = 2;
                                #region rodizio de dados
                                // Rotation: "rr" in the context holds the next index into the
                                // comma list, and it advances for every parameter handled.
                                // Example: list "a,b,c" with rr "2" gives the value "c" and stores
                                // rr "0". A non-numeric rr restarts at index 0.
                                if (ContextManager.GetValue("rodiziodados") != null && ContextManager.GetValue("rodiziodados") != "")
                                {
                                    string[] conteudo_parametrosRodiziar = Strings.Split(ContextManager.GetValue("rodiziodados")!.ToString(), ",", -1, CompareMethod.Binary);
                                    #region rodizio dados
                                    string rr = ContextManager.GetValue("rr");
                                    int ar = 0;
                                    if (Information.IsNumeric(rr))
                                    {
                                        ar = int.Parse(rr);
                                    }
                                    custIDParameter.Value = conteudo_parametrosRodiziar[ar];
                                    ar = ar + 1;
                                    if (ar >= conteudo_parametrosRodiziar.Length)
                                        ar = 0;
                                    ContextManager.SetValue("rr", ar.ToString());
                                    #endregion
                                }
                                #endregion
                                varia = 3;
                                // Placeholders are matched only when the whole value equals the
                                // token. The #login# and #login_amigavel# branches use continue,
                                // which skips the direct-value step and the listparam record for
                                // that parameter.
                                if (custIDParameter.Value.ToString() == "#login#")
                                {
                                    custIDParameter.Value = (Strings.Replace(custIDParameter.Value.ToString(), "#login#", login, 1, -1));
                                    continue;
                                }
                                else if (custIDParameter.Value.ToString() == "#login_amigavel#")
                                {
                                    string login_amigavel = ContextManager.GetValue("amigavel")!;
                                    // For the adm and master logins, the friendly name is read
                                    // from the root modulos.ini key <login>_amigavel and passed
                                    // through decifrar, not taken from the context.
                                    if (login == "adm" || login == "master")
                                    {
                                        login_amigavel = _base.decifrar(_base.read(_base.mpathr() + "/modulos.ini", login + "_amigavel", ""), false);
                                    }
                                    custIDParameter.Value = (Strings.Replace(custIDParameter.Value.ToString(), "#login_amigavel#", login_amigavel, 1, -1));
                                    continue;
                                }
                                else if (custIDParameter.Value.ToString() == "#grupousuario#")
                                {
                                    string grupousuario = snull(_base.readu("grupousuario", login),"");
                                    // If the user has no group, the value stays as the literal
                                    // "#grupousuario#".
                                    if (!string.IsNullOrEmpty(grupousuario))
                                    {
                                        custIDParameter.Value = (Strings.Replace(custIDParameter.Value.ToString(), "#grupousuario#", grupousuario, 1, -1)); ;
                                    }
                                }
                                // This check runs after the group branch, so a value replaced
                                // above is tested again against "#perfil#". A missing profile
                                // becomes an empty string.
                                if (custIDParameter.Value.ToString() == "#perfil#")
                                {
                                    custIDParameter.Value = ContextManager.GetValue("perfil") ?? string.Empty;
                                }
                            }
                            catch (Exception)
                            {

                            }

                            varia = 52;
                            try
                            {
                                // "parametrosdireto" is a comma list of parameter names. For each
                                // name, the context holds a value under that same name. Blank
                                // values leave the parameter unchanged.
                                string parametrosdireto = ContextManager.GetValue("parametrosdireto")!;
                                if (!String.IsNullOrEmpty(Strings.Trim(parametrosdireto)))
                                {
                                    string[] conteudo_parametrosdireto = Strings.Split(parametrosdireto, ",", -1, CompareMethod.Binary);
                                    for (int iYq = 0; iYq <= conteudo_parametrosdireto.Length - 1; iYq++)
                                    {
                                        varia = 66;
                                        if (custIDParameter.Name == Strings.Trim(conteudo_parametrosdireto[iYq]))
                                        {
                                            string parp = ContextManager.GetValue(Strings.Trim(conteudo_parametrosdireto[iYq]));
                                            if (!String.IsNullOrEmpty(Strings.Trim(parp)))
                                            {
                                                varia = 67;
                                                // Values that VB's IsDate accepts are stored as a
                                                // DateTime parsed with the current culture. Anything
                                                // else is stored as a string.
                                                if (Information.IsDate(parp))
                                                {
                                                    DateTime IS_date = DateTime.Parse(parp);
                                                    custIDParameter.Value = IS_date;
                                                }
                                                else
                                                {
                                                    custIDParameter.Value = parp;
                                                }
                                            }
                                        }
                                    }
                                }
                                varia = 68;
                            }
                            catch (Exception erro_t)
                            {
                                _base.grava_log("Erro em parametros direto..: " + varia, erro_t.Message, "");
                            }
                            // Se a lista de parametros não possuir nenhum parametro cadastrado
                            if (!listparam.Exists(myObject => myObject.nome == custIDParameter.Name))
                            {
                                Itemsparametros robj = new Itemsparametros();
                                robj.nome = custIDParameter.Name;
                                varia = 69;
                                if (custIDParameter.Value is SelectAllValues)
                                {
                                    varia = 72;
                                    // Select-all is stored as the module's "<modulo>_charnot"
                                    // value from the company modulos.ini, not as a list of values.
                                    robj.conteudo = _base.read(_base.mpathr() + "/" + empresa + "/modulos.ini", modulo + "_charnot", "");
                                }
                                else if (custIDParameter.Value is Array)
                                {
                                    string rascunho = "";
                                    // Array values are joined with "','", so A, B, C becomes
                                    // A','B','C, ready to sit inside outer quotes. A separator is
                                    // added only once the text so far is non-blank, so leading
                                    // empty items add nothing.
                                    foreach (var vals in (Array)custIDParameter.Value)
                                    {
                                        if (!string.IsNullOrEmpty(Strings.Trim(rascunho)))
                                        {
                                            rascunho += "','";
                                        }
                                        rascunho += vals?.ToString();
                                    }
                                    robj.conteudo = rascunho;
                                }
                                else
                                {
                                    robj.conteudo = custIDParameter.Value.ToString();
                                }
                                listparam.Add(robj);
                            }
                            else
                            {
                                varia = 70;
                                if(listparam != null)
                                {
                                    Itemsparametros achou = listparam.Find(c => c.nome == custIDParameter.Name)!;
                                    if (achou != null)
                                    {    
                                        if (custIDParameter.Value is SelectAllValues)
                                        {
                                            achou.conteudo = _base.read(_base.mpathr() + "/" + empresa + "/modulos.ini", modulo + "_charnot", "");
                                        }
                                        else if (custIDParameter.Value is Array)
                                        {
                                            string rascunho = "";
                                            foreach (var vals in (Array)custIDParameter.Value)
                                            {
                                                if (!string.IsNullOrEmpty(Strings.Trim(rascunho)))
                                                {
                                                    rascunho += "','";
                                                }
                                                rascunho += vals?.ToString();
                                            }
                                            achou.conteudo = rascunho;
                                        }
                                        else
                                        {
                                            achou.conteudo = custIDParameter.Value!.ToString()!;
                                        }
                                    }
                                }
                            }
                            varia = 71;
                        }
                        else
                        {
                            inserir_na_lista = false;
                        }
                    }
                    catch (Exception erro)
                    {

                        _base.grava_log("Erro em parametros..: " + varia, erro.Message, "");
                    }


                }
            }
            catch (Exception error)
            {
                _base.grava_log("Erro custom parameter", error.Message, "");
            }
        }
        #endregion
        #region ultimo_dia
        /// <summary>
        /// Number of days in the month of data. For example, any day in February of a leap year
        /// gives 29.
        /// </summary>
        public int ultimo_dia(DateTime data)
        {
            return DateTime.DaysInMonth(data.Year, data.Month);
        }
        #endregion
        #region datareloading
        protected void Datareloading(object sender, ConfigureDataReloadingTimeoutWebEventArgs e)
        {
            // Lets cached dashboard data stay valid for 30 minutes before DevExpress reloads it.
            TimeSpan time = new TimeSpan(0, 30, 0);
            e.DataReloadingTimeout = time;
        }
        #endregion
        #region CriarObjectDataSourceComSchema
        /// <summary>
        /// Wraps a DataTable in a DashboardObjectDataSource and attaches its XML schema, so the
        /// data source has a fixed column layout. DataMember is set to the table name.
        /// </summary>
        private static DashboardObjectDataSource CriarObjectDataSourceComSchema(string nome, DataTable dados)
        {
            // DataTable.WriteXmlSchema throws when TableName is empty, so a default name is set
            // first.
            if (string.IsNullOrWhiteSpace(dados.TableName))
            {
                dados.TableName = "Dados";
            }

            using (var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture))
            {
                // The schema is written with the invariant culture, and the same table name is
                // used later as DataMember.
                dados.WriteXmlSchema(sw);
                var ds = new DashboardObjectDataSource(nome, dados);
                ds.DataSchema = sw.ToString();
                ds.DataMember = dados.TableName;
                return ds;
            }
        }
        #endregion
        #region dataloading
        /// <summary>
        /// DataLoading handler. It gets the source's query template, decides whether the source is
        /// offline, loads the table through le_object when allowed, and caches a snapshot copy.
        /// </summary>
        protected void dataloading(object sender, DataLoadingWebEventArgs e)
        {
            BaseController _base = new BaseController();
            try
            {
                string empresa = ContextManager.GetValue("lempresa");
                // The template comes from TXTs/config_<empresa>.ini under the key
                // <DataSourceName>_template and is passed through decifrar before use.
                string paramm = _base.decifrar(_base.rread(_base.mpathr() + "/" + empresa + "/TXTs/config_" + empresa + ".ini", e.DataSourceName + "_template", ""), false);
                bool opcao_offline = false;

                // Aqui vou verificar se a consulta é offline.
                string modulos_offline = _base.read(_base.mpathr() + "/" + empresa + "/modulos.ini", modulo + "_" + e.DashboardId + "_offline", "", empresa);

                // The offline list is the comma-separated INI value
                // "<modulo>_<DashboardId>_offline". An empty value never marks a source offline.
                var modoffline = Strings.Split(modulos_offline, ",", -1, CompareMethod.Binary);
                if (modulos_offline != "" && modoffline.Contains(e.DataSourceName))
                {
                    opcao_offline = true;
                }
                // An offline source loads only when the session value "atualizar" equals
                // "atualizar". Otherwise e.Data is left unset.
                if (!(opcao_offline && _base.Session("atualizar") != "atualizar"))
                {
                    DataTable _table = le_object(e.DataSourceName, paramm, e.DashboardId);
                    e.Data = _table;

                    // Caching is skipped when disabled, when le_object returned null, or when
                    // there is no cache instance.
                    if (!_desativarCachesDashboard && _table != null && _cache != null)
                    {
                        string chave = MontarChaveDadosSnapshot(e.DashboardId, e.DataSourceName);
                        // A copy is cached so later changes to the table handed to the dashboard
                        // do not alter the snapshot. The entry expires after 2 hours unused and
                        // after 8 hours at most.
                        _cache.Set(chave, _table.Copy(), new MemoryCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromHours(2)).SetAbsoluteExpiration(TimeSpan.FromHours(8)));
                    }
                }
            }
            catch (Exception error)
            {
                _base.grava_log("erro dataloading", error.ToString(), "", 1);
                // Only the two JsonApiConnectionReader exceptions reach the dashboard. Every other
                // error is logged and the source stays empty.
                if (error is JsonApiConnectionReader.OfflineUnavailableException || error is JsonApiConnectionReader.LoadException)
                {
                    throw;
                }
            }
        }
        #endregion

        #region MontarChaveDadosSnapshot
        /// <summary>
        /// Builds the snapshot cache key from nine parts joined with "|", with nulls turned into
        /// empty text. Example: "snapshot|ctx1|emp|mod|user|dash1|ds1|conn|db". The key differs for
        /// each context, company, module, user, connection and database.
        /// </summary>
        private string MontarChaveDadosSnapshot(string dashboardId, string dataSourceName)
        {
            return string.Join("|",
                "snapshot",
                ContextManager.GetCurrentCtx() ?? string.Empty,
                ContextManager.GetValue("lempresa") ?? string.Empty,
                ContextManager.GetValue("modulo") ?? string.Empty,
                ContextManager.GetValue("login") ?? string.Empty,
                dashboardId ?? string.Empty,
                dataSourceName ?? string.Empty,
                ContextManager.GetValue("nomeConexao") ?? string.Empty,
                ContextManager.GetValue("nomebanco") ?? string.Empty);
        }
        #endregion
        #endregion

    }
}
