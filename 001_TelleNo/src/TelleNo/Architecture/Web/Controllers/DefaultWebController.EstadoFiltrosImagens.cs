/*
 * Persists dashboard settings in per-module files under mpath("") + "/intranet/" + the session
 * module. The actions reset a component's formatting keys in formatacao.ini and remove its own
 * .ini, switch a data source's connection name in the dashboard XML, and return the company logo
 * path only when the file exists under wwwroot. Others store filter and parameter state JSON in
 * stateDashboard.ini, optionally copying it into other dashboards that show an element of the same
 * type and title, and save uploaded images or GeoJSON under GUID names. Client-supplied names that
 * become file or section names are checked with IsPlainFileName in several actions. Several
 * actions catch exceptions, log them with grava_log and return null.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.VisualBasic;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using Newtonsoft.Json;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultWebController : BaseController
    {

        /// <summary>
        /// Writes one operations-log entry for a dashboard deletion, using the session login and
        /// module, the current company and the dashboard id from the body. It changes no file and
        /// always returns null.
        /// </summary>
        [HttpPost]
        public string gravalogoperacoes([FromBody] Prop dados)
        {
            var dashboard = dados.dashboard;

            grava_log_operacoes(Session("login"), Session("modulo"), ContextManager.GetValue("lempresa"), "Exclusão dashboard: ", dashboard);

            return null;
        }

        /// <summary>
        /// Resets one component's formatting in formatacao.ini by writing false to the boolean
        /// flags and an empty string to the other keys. Every write uses the section dashboard +
        /// "_" + componenteId, so dashboard "vendas" with component "grid1" uses section
        /// "vendas_grid1". It then deletes the component's .ini under pathformat(dashboard) and
        /// logs the removal.
        /// </summary>
        [HttpPost]
        public string LimparComponenteFormatacao([FromBody] Prop dados)
        {
            var path = mpath("");
            var dashboard = dados.dashboard;
            var componenteId = dados.componenteId;

            try
            {
                // Both ids end up in file and section names, so each must be a single plain name.
                // When a check fails, nothing is written, deleted or logged, and null is still
                // returned.
                if (!string.IsNullOrEmpty(componenteId) && IsPlainFileName(componenteId) && IsPlainFileName(dashboard))
                {
                    // The module folder holds formatacao.ini and is also passed as the last
                    // argument of every wwrite call below.
                    path = path + "/intranet/" + Session("modulo");
                    path = path.Replace("/", "/");

                    // Keys come in three groups that share a name pattern: title keys without a
                    // suffix, content keys ending in "-conteudo" and table-header keys ending in
                    // "-titulo-tabela".
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-center", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-bold", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-italic", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-underline", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-color", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-size", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-color-background", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-bold-conteudo", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-italic-conteudo", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-underline-conteudo", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-color-conteudo", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-size-conteudo", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-color-background-conteudo", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-align-conteudo", string.Empty, path);

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-bold-titulo-tabela", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-italic-titulo-tabela", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-underline-titulo-tabela", false, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-color-titulo-tabela", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-size-titulo-tabela", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-color-background-titulo-tabela", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "title-font-align-titulo-tabela", string.Empty, path);

                    // The remaining keys cover background transparency, the gauge sub-value
                    // indicator, chart and pie totals with their suffixes, pie alignment,
                    // background colour and image, trend analysis and the date-filter colour. Each
                    // is reset to an empty string.
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "background-transparency", string.Empty, path);

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "ocultar-indicador-subvalor-gauge", string.Empty, path);

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "remove-background-transparency-title", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "total-geral-grafico", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "sufixo-total-geral-grafico", string.Empty, path);

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "total-geral-pie-chart", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "sufixo-total-geral-pie-chart", string.Empty, path);

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "align-vertical-pie-chart", string.Empty, path);

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "color-background", string.Empty, path);

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "apply-background-image-title", string.Empty, path);

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "analise-tendencia-periodo", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "analise-tendencia-valor", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "analise-tendencia-analise", string.Empty, path);
                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "analise-tendencia-segundo-valor", string.Empty, path);

                    // These three heat-map start keys go to componenteId.ini in the module folder,
                    // not to formatacao.ini, but they use the same section name.
                    wwrite(path + @"/" + componenteId + ".ini", dashboard + "_" + componenteId, "latitude-inicial-mapa-calor", string.Empty, path);
                    wwrite(path + @"/" + componenteId + ".ini", dashboard + "_" + componenteId, "longitude-inicial-mapa-calor", string.Empty, path);
                    wwrite(path + @"/" + componenteId + ".ini", dashboard + "_" + componenteId, "zoom-inicial-mapa-calor", string.Empty, path);

                    wwrite(path + @"/formatacao.ini", dashboard + "_" + componenteId, "color-background-datefilter-selecionado", string.Empty, path);

                    // pathformat(dashboard) gives the folder of the per-component .ini. The
                    // existence check below means the file is deleted only when it is present.
                    String pathformatter = pathformat(dashboard);
                    pathformatter = pathformatter.Replace("/", "/");

                    if (System.IO.File.Exists(pathformatter + @"/" + componenteId + ".ini"))
                    {
                        System.IO.File.Delete(pathformatter + @"/" + componenteId + ".ini");
                    }

                    // This log entry is reached only when every write and the delete have
                    // finished. An exception jumps to the catch and skips it.
                    grava_log_operacoes(Session("login"), Session("modulo"), ContextManager.GetValue("lempresa"), "Componente excluído: ", dashboard + "_" + componenteId);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. The caller still receives null, so success and
                // failure look the same to it.
                grava_log("Erro ao salvar", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Loads DashboardWeb/&lt;dashboardIdSelected&gt;.xml in the module folder and finds the
        /// SqlDataSource whose Name attribute equals dataSourceIdSelected, with a null id compared
        /// as an empty string. It sets the Name attribute of that data source's first Connection
        /// descendant to the trimmed conexao and saves the file in place.
        /// </summary>
        [HttpPost]
        public string TrocarConexaoDataSource([FromBody] Prop dados)
        {
            var dataSourceIdSelected = dados.dataSourceIdSelected;
            var dashboardIdSelected = dados.dashboardIdSelected;
            var conexao = dados.conexao;

            int iConexao = conexao.IndexOf("-");

            try
            {
                // The XML file name comes from dashboardIdSelected, so it must pass
                // IsPlainFileName. An empty connection leaves the file untouched.
                if (!string.IsNullOrEmpty(conexao) && IsPlainFileName(dashboardIdSelected))
                {
                    string path = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboardIdSelected + ".xml";
                    path = path.Replace("/", "/");

                    XDocument doc = XDocument.Load(path);

                    // Only the first matching data source is used. For example, "ds1" with conexao
                    // " Prod " sets that data source's Connection Name to "Prod".
                    XElement connectionNode = doc.Descendants("Dashboard").Descendants("DataSources").Elements("SqlDataSource").Where(d => (d.Attribute("Name").Value ?? "") == (dataSourceIdSelected ?? "")).FirstOrDefault();
                    if (connectionNode != null)
                    {
                        connectionNode = connectionNode.Descendants("Connection").FirstOrDefault();
                        connectionNode.Attributes("Name").ElementAtOrDefault(0).Value = conexao.Trim();
                        // The document is saved only when a matching data source was found, and
                        // the whole XML is rewritten at the same path.
                        doc.Save(path);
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
        /// Reads the current company's row from the empresas table over the company sqlite
        /// connection. It returns the logo path relative to wwwroot together with the image width
        /// and height. It returns null for a null body, for a logo file that does not exist, or on
        /// an error. When no logo is configured, it returns the object with a null Arquivo.
        /// </summary>
        [HttpPost]
        public LogoCompany ObterLogoEmpresa([FromBody] Prop dados)
        {
            if (dados == null)
                return null;

            var path = dados.path;

            try
            {
                var empresaAtual = ContextManager.GetValue("lempresa") ?? string.Empty;

                var empresaApp = new LogoCompany();
                var logotipo = "";
                var width = "";
                var height = "";

                // Single quotes in the company code are doubled so it fits inside the SQL literal,
                // so a'b becomes 'a''b'.
                var dt = ExecutaSQLDataTable(@"Select * from empresas where empresa='" + empresaAtual.Replace("'", "''") + "'", Convert.ToString(fconexaoemp()), "sqlite", "");

                // When no row is found, the logo, width and height stay empty, so the defaults
                // below apply and the method returns a null Arquivo.
                if (dt != null && dt.Rows.Count > 0)
                {
                    logotipo = snull(dt.Rows[0]["logotipoempresa"]);
                    width = snull(dt.Rows[0]["image_width"]);
                    height = snull(dt.Rows[0]["image_height"]);
                }

                // A width that is not numeric falls back to "80", and the height to "60". For
                // example, "120px" is not numeric, so the width becomes "80".
                if (Microsoft.VisualBasic.Information.IsNumeric(width))
                    empresaApp.Width = width;
                else
                    empresaApp.Width = (80).ToString();

                if (Microsoft.VisualBasic.Information.IsNumeric(height))
                    empresaApp.Height = height;
                else
                    empresaApp.Height = (60).ToString();

                // Normaliza o caminho para caber em /wwwroot/images/...
                var arquivo = logotipo?.Trim();
                // With no logo configured, the sizes are still returned. This differs from the
                // missing-file case below, which returns null.
                if (string.IsNullOrWhiteSpace(arquivo))
                {
                    empresaApp.Arquivo = null;
                    return empresaApp;
                }

                // Converte barras, remove ./ e garante prefixo images/
                arquivo = arquivo.Replace("\\", "/");
                // Traced example: "..\\logos\\a.png" becomes "../logos/a.png", then "logos/a.png"
                // once the leading dots and slashes are trimmed, then "images/logos/a.png".
                // Leading dots are also stripped from a name such as ".x.png".
                arquivo = arquivo.TrimStart('.', '/');
                if (arquivo.StartsWith("./"))
                {
                    arquivo = arquivo.Substring(2);
                }
                // remove barras iniciais restantes
                arquivo = arquivo.TrimStart('/');

                // The prefix test ignores case, so "Images/x.png" is kept as it is and is not
                // prefixed again.
                if (!arquivo.StartsWith("images/", StringComparison.OrdinalIgnoreCase))
                {
                    arquivo = "images/" + arquivo;
                }

                // Arquivo is set before the existence check, but when the file is missing the
                // whole object is discarded and null is returned.
                var arquivoRetorno = arquivo;
                empresaApp.Arquivo = arquivoRetorno;

                // Caminho físico com DirectorySeparatorChar (compatível com Windows/Linux)
                var caminhoFisico = System.IO.Path.Combine(mpathr(), "wwwroot",
                    arquivo.Replace("/", System.IO.Path.DirectorySeparatorChar.ToString()));

                // Checa se existe antes de retornar
                if (!System.IO.File.Exists(caminhoFisico))
                {
                    // Arquivo não encontrado, não retorna caminho inválido
                    return null;
                }

                return empresaApp;
            }
            catch (Exception ex)
            {
                // Any error is logged here, and execution falls through to return null.
                grava_log("Erro ", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Saves a dashboard's filter state JSON and picks the mode from the aplicativos row of the
        /// current module. When lSalvarFiltroMestreEstacao is "true", the state is keyed by a
        /// machine id kept in a cookie. Otherwise it is keyed by login. In that case, when
        /// lusarAutoSalvarCompartilharEstadoDashFiltro is also "true", each item and parameter in
        /// the state is matched by element type and title in the other dashboard XML files and
        /// merged into their saved state. Both modes return ObterFiltrosPreDefinidos for the
        /// dashboard.
        /// </summary>
        [HttpPost]
        public string SalvaEstadoDosFiltrosPrincipais([FromBody] Iestado iestado)
        {
            var dashboard = iestado.dashboard;
            var state = iestado.state;

            var path = mpath("") + "/intranet/" + Session("modulo");
            path = path.Replace("/", "/");

            string wLogin_SalvarFiltroMestreEstacao = "";
            string wLocalSalveEstadoFiltro = string.Empty;

            var dtAplicativo = ExecutaSQLDataTable(@"Select * from aplicativos where modulo='" + ContextManager.GetValue("modulo")?.Replace("'", "''") + "'", Convert.ToString(fconexaoap()), "sqlite", "");

            if (dtAplicativo != null && dtAplicativo.Rows.Count > 0)
            {
                // wLocalSalveEstadoFiltro holds the per-machine flag.
                // wLogin_SalvarFiltroMestreEstacao holds the
                // lusarAutoSalvarCompartilharEstadoDashFiltro column, which drives the propagation
                // below.
                wLocalSalveEstadoFiltro = snull(dtAplicativo.Rows[0]["lSalvarFiltroMestreEstacao"]);
                wLogin_SalvarFiltroMestreEstacao = snull(dtAplicativo.Rows[0]["lusarAutoSalvarCompartilharEstadoDashFiltro"]);
            }

            // The comparison is exact and case-sensitive, so only "true" selects per-machine mode.
            // An empty value, as when no row is found, goes to per-login mode.
            if (wLocalSalveEstadoFiltro != "true")
            {
                // The key has the form stateDashboard_<login>_<dashboard>, for example
                // "stateDashboard_user1_d1", inside the section named after the module.
                wwrite(path + "/stateDashboard.ini", Session("modulo"), String.Format("stateDashboard_{0}_{1}", Session("login"), dashboard), state, path);

                if (wLogin_SalvarFiltroMestreEstacao == "true")
                {
                    // The state must be a JSON object, and a parse failure here is outside the try
                    // and leaves the action. When there is no Items token, the loop below gets an
                    // empty sequence.
                    var jobject = Newtonsoft.Json.Linq.JObject.Parse(state);
                    var items = jobject.SelectToken("Items")?.Children() ?? Newtonsoft.Json.Linq.JEnumerable<Newtonsoft.Json.Linq.JToken>.Empty;

                    var components = new List<ComponenteTipoTitulo>();

                    // Each Items property name is a component name. The element with the same
                    // ComponentName in this dashboard's XML gives its type, which is the element's
                    // local name, and its title, which is its Name attribute. state1 is the
                    // property's value. Components not found in the XML are not collected.
                    foreach (Newtonsoft.Json.Linq.JProperty componentInfo in items.ToList())
                    {
                        string nomeComponente = componentInfo.Name;
                        var titulo = string.Empty;

                        // The dashboard XML is loaded again for every property, and nothing is
                        // collected when the file is missing or the name is not plain.
                        string pathxml = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboard + ".xml";
                        if (IsPlainFileName(dashboard) && System.IO.File.Exists(pathxml))
                        {
                            XDocument doc = XDocument.Load(pathxml);

                            XElement asNode = doc.Descendants("Dashboard").Descendants("Items").Elements().Where(d => d.Attribute("ComponentName").Value == nomeComponente).FirstOrDefault();
                            if (asNode != null)
                                titulo = asNode.Attribute("Name").Value;

                            Newtonsoft.Json.Linq.JToken state1 = componentInfo.FirstOrDefault();
                            if (asNode != null)
                                components.Add(new ComponenteTipoTitulo() { Tipo = asNode.Name.LocalName, Titulo = titulo, EstadoToken = state1 });
                        }
                    }

                    // Any exception from here on is swallowed, which stops the propagation. The
                    // state already written for this dashboard stays in place.
                    try
                    {
                        // Parameters are matched by their Name attribute, so a parameter's title
                        // is the same as its name.
                        var param = jobject.SelectToken("Parameters").Children();
                        foreach (Newtonsoft.Json.Linq.JProperty componentInfo in param.ToList())
                        {
                            string nomeComponente = componentInfo.Name;
                            var titulo = string.Empty;

                            string pathxml = mpath("") + "/intranet/" + Session("modulo") + "/DashboardWeb/" + dashboard + ".xml";
                            if (IsPlainFileName(dashboard) && System.IO.File.Exists(pathxml))
                            {
                                XDocument doc = XDocument.Load(pathxml);

                                XElement asNode = doc.Descendants("Dashboard").Descendants("Parameters").Elements().Where(d => d.Attribute("Name").Value == nomeComponente).FirstOrDefault();
                                if (asNode != null)
                                    titulo = asNode.Attribute("Name").Value;

                                Newtonsoft.Json.Linq.JToken state1 = componentInfo.FirstOrDefault();

                                // DateTime values are turned into the sortable "s" string form,
                                // without a time zone, before they are copied. A parameter value
                                // that is not a JValue makes this cast throw, which ends the loop
                                // through the catch.
                                if (((Newtonsoft.Json.Linq.JValue)state1).Value.GetType() == typeof(DateTime))
                                {
                                    ((Newtonsoft.Json.Linq.JValue)state1).Value = Convert.ToDateTime(((Newtonsoft.Json.Linq.JValue)state1).Value).ToString("s");
                                }

                                components.Add(new ComponenteTipoTitulo() { Tipo = asNode.Name.LocalName, Titulo = titulo, EstadoToken = state1 });
                            }
                        }

                        // For every collected component, all files in DashboardWeb are scanned.
                        // Any file whose name contains dashboard + ".xml" is skipped, so with
                        // dashboard "d1" both "d1.xml" and "xd1.xml" are left out.
                        foreach (var component in components)
                        {
                            string[] Files = Directory.GetFiles(path + "/DashboardWeb");

                            foreach (string filex in Files)
                            {
                                FileInfo fi = new FileInfo(filex);

                                if (!fi.Name.Contains(dashboard + ".xml"))
                                {
                                    XDocument xDoc = XDocument.Load(filex);


                                    // Verifica se o componente foi salvo para atualizar o estado no dashboard
                                    XElement asNode = xDoc.Descendants("Dashboard").Descendants("Items").Elements().Where(d => d.Name.LocalName == component.Tipo && d.Attribute("Name").Value == component.Titulo).FirstOrDefault();
                                    if (asNode != null)
                                    {
                                        string componenteName = asNode.Attribute("ComponentName").Value;

                                        // Reads the other dashboard's saved state for the same
                                        // login. The key is built from the file name without
                                        // ".xml", so "d2.xml" gives "stateDashboard_user1_d2".
                                        string jsonString = Strings.Trim(rread(mpath("") + "/intranet/" + Session("modulo") + "/stateDashboard.ini", "stateDashboard_" + Session("login") + "_" + fi.Name.Substring(0, fi.Name.LastIndexOf(".xml")), ""));
                                        if (!string.IsNullOrEmpty(jsonString))
                                        {
                                            var jObject = Newtonsoft.Json.Linq.JObject.Parse(jsonString);

                                            // When an Items object exists, the component's token
                                            // is added, or it replaces the existing entry.
                                            // Removing and then adding moves that entry to the end
                                            // of Items.
                                            var jItem = (Newtonsoft.Json.Linq.JObject)jObject.SelectToken("Items");
                                            if (jItem != null)
                                            {
                                                var componentItem = ((Newtonsoft.Json.Linq.JObject)((Newtonsoft.Json.Linq.JToken)jObject).SelectToken("Items"))
                                                .Children()
                                                .Where(d => ((Newtonsoft.Json.Linq.JProperty)d).Name == componenteName).FirstOrDefault();
                                                if (componentItem == null)
                                                {
                                                    ((Newtonsoft.Json.Linq.JObject)jObject.SelectToken("Items")).Add(componenteName, component.EstadoToken);
                                                }
                                                else
                                                {
                                                    ((Newtonsoft.Json.Linq.JObject)jObject.SelectToken("Items")).Remove(componenteName);
                                                    ((Newtonsoft.Json.Linq.JObject)jObject.SelectToken("Items")).Add(componenteName, component.EstadoToken);
                                                }
                                            }
                                            else
                                            {
                                                // When there is no Items object yet, one is built
                                                // from the token's text with CRLF removed, then
                                                // parsed and attached.
                                                string novoItem = "{\"" + componenteName + "\":" + Strings.Replace(component.EstadoToken.ToString(), "\r\n", "", 1, -1, 0) + "}";
                                                jObject.Add("Items", Newtonsoft.Json.Linq.JObject.Parse(novoItem));
                                            }

                                            // The merged state is written back as a single trimmed
                                            // line with CRLF removed, under the same module
                                            // section and key it was read from.
                                            wwrite(mpath("") + "/intranet/" + Session("modulo") + "/stateDashboard.ini", Session("modulo"), "stateDashboard_" + Session("login") + "_" + fi.Name.Substring(0, fi.Name.LastIndexOf(".xml")), Convert.ToString(Microsoft.VisualBasic.Strings.Replace(jObject.ToString(), "\r\n", "", 1, -1, 0).Trim()), path);
                                        }
                                        else
                                        {
                                            // When that dashboard has no saved state, a new state
                                            // is started that holds only this component under
                                            // Items.
                                            string novoState = "{\"Items\":{\"" + componenteName + "\":" + Strings.Replace(component.EstadoToken.ToString(), "\r\n", "", 1, -1, 0) + "}}";
                                            wwrite(mpath("") + "/intranet/" + Session("modulo") + "/stateDashboard.ini", Session("modulo"), "stateDashboard_" + Session("login") + "_" + fi.Name.Substring(0, fi.Name.LastIndexOf(".xml")), novoState, path);
                                        }
                                    }

                                    // Verifica se o parametro foi salvo para atualizar o estado no dashboard
                                    asNode = xDoc.Descendants("Dashboard").Descendants("Parameters").Elements().Where(d => d.Name.LocalName == component.Tipo && d.Attribute("Name").Value == component.Titulo).FirstOrDefault();
                                    if (asNode != null)
                                    {
                                        string parameterName = asNode.Attribute("Name").Value;

                                        string jsonString = Strings.Trim(rread(mpath("") + "/intranet/" + Session("modulo") + "/stateDashboard.ini", "stateDashboard_" + Session("login") + "_" + fi.Name.Substring(0, fi.Name.LastIndexOf(".xml")), ""));
                                        if (!string.IsNullOrEmpty(jsonString))
                                        {
                                            var jObject = Newtonsoft.Json.Linq.JObject.Parse(jsonString);

                                            var jItem = (Newtonsoft.Json.Linq.JObject)jObject.SelectToken("Parameters");
                                            if (jItem != null)
                                            {
                                                var componentItem = ((Newtonsoft.Json.Linq.JObject)((Newtonsoft.Json.Linq.JToken)jObject).SelectToken("Parameters"))
                                                .Children()
                                                .Where(d => ((Newtonsoft.Json.Linq.JProperty)d).Name == parameterName).FirstOrDefault();

                                                if (componentItem == null)
                                                {
                                                    ((Newtonsoft.Json.Linq.JObject)jObject.SelectToken("Parameters")).Add(parameterName, component.EstadoToken);
                                                }
                                                else
                                                {
                                                    ((Newtonsoft.Json.Linq.JObject)jObject.SelectToken("Parameters")).Remove(parameterName);
                                                    ((Newtonsoft.Json.Linq.JObject)jObject.SelectToken("Parameters")).Add(parameterName, component.EstadoToken);
                                                }
                                            }
                                            else
                                            {
                                                // The parameter value is wrapped in quotes, so it is
                                                // always stored as a JSON string. For example, the
                                                // token 5 is written as "5".
                                                string novoItem = "{\"" + parameterName + "\":\"" + Strings.Replace(component.EstadoToken.ToString(), "\r\n", "", 1, -1, 0) + "\"}";
                                                jObject.Add("Parameters", Newtonsoft.Json.Linq.JObject.Parse(novoItem));
                                            }

                                            wwrite(mpath("") + "/intranet/" + Session("modulo") + "/stateDashboard.ini", Session("modulo"), "stateDashboard_" + Session("login") + "_" + fi.Name.Substring(0, fi.Name.LastIndexOf(".xml")), Convert.ToString(Microsoft.VisualBasic.Strings.Replace(jObject.ToString(), "\r\n", "", 1, -1, 0).Trim()), path);
                                        }
                                        else
                                        {
                                            // With no saved state, a new state is started that
                                            // holds only this parameter under Parameters, quoted
                                            // as above.
                                            string novoState = "{\"Parameters\":{\"" + parameterName + "\":\"" + Strings.Replace(component.EstadoToken.ToString(), "\r\n", "", 1, -1, 0) + "\"}}";
                                            wwrite(mpath("") + "/intranet/" + Session("modulo") + "/stateDashboard.ini", Session("modulo"), "stateDashboard_" + Session("login") + "_" + fi.Name.Substring(0, fi.Name.LastIndexOf(".xml")), novoState, path);
                                        }
                                    }

                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {

                // Per-machine mode uses the SalvarFiltroMestreEstacaoMachineId cookie when it is
                // present, otherwise the current context id. Both cookies are then set again. The
                // flag cookie expires after 365 days, while the id cookie has no Expires and so
                // lasts only for the browser session.
                string loginx = base.HttpContext.Request.Cookies["SalvarFiltroMestreEstacaoMachineId"] ?? Convert.ToString(ContextManager.GetCurrentCtx());
                wwrite(path + "/stateDashboard.ini", Session("modulo"), String.Format("stateDashboard_{0}_{1}", loginx, dashboard), state, path);

                base.HttpContext.Response.Cookies.Append("SalvarFiltroMestreEstacao", "sim", new Microsoft.AspNetCore.Http.CookieOptions() { Expires = DateTime.Now.AddDays(365) });
                base.HttpContext.Response.Cookies.Append("SalvarFiltroMestreEstacaoMachineId", ContextManager.GetCurrentCtx());
            }

            // Both modes end by asking ObterFiltrosPreDefinidos for the filters of this dashboard,
            // and that result is returned to the client.
            var prop = new Prop();
            prop.path = mpath("");
            prop.dashboardIdSelected = dashboard;

            var objToReturn = ObterFiltrosPreDefinidos(prop);

            return objToReturn;
        }

        /// <summary>
        /// Stores the state JSON as received under the per-login key for the dashboard. Unlike the
        /// method above, it has no per-machine mode and copies nothing to other dashboards. It then
        /// returns ObterFiltrosPreDefinidos for the same dashboard.
        /// </summary>
        [HttpPost]
        public string SalvaEstadoParametros([FromBody] Iestado iestado)
        {
            var dashboard = iestado.dashboard;
            var state = iestado.state;

            var path = mpath("") + "/intranet/" + Session("modulo");
            path = path.Replace("/", "/");

            wwrite(path + "/stateDashboard.ini", Session("modulo"), String.Format("stateDashboard_{0}_{1}", Session("login"), dashboard), state, path);

            var prop = new Prop();
            prop.path = mpath("");
            prop.dashboardIdSelected = dashboard;

            var objToReturn = ObterFiltrosPreDefinidos(prop);

            return objToReturn;
        }

        /// <summary>
        /// Saves an uploaded data-URL image to wwwroot/images under a new GUID name. The file name
        /// is recorded as dashboard-image-background in the section named after the dashboard in
        /// formatacao.ini.
        /// </summary>
        [HttpPost]
        public void SalveImagemFundoDashboard([FromBody] Prop dados)
        {
            var path = mpath("");
            var dashboard = dados.dashboard;
            var fileBase64 = dados.fileBase64;

            if (!string.IsNullOrEmpty(fileBase64))
            {
                string extensao = GetFileExtension(fileBase64);
                // Only the listed extensions proceed, compared in lower case. Any other extension
                // returns silently without writing anything.
                if (!new[] { "png", "jpeg", "jpg", "gif", "webp", "bmp" }.Contains(extensao.ToLowerInvariant())) return;

                // Drops the data-URL header up to the first comma, so "data:image/png;base64,AAAA"
                // becomes "AAAA". Without a comma, IndexOf gives -1, Substring(0) runs and the
                // whole string is kept.
                fileBase64 = fileBase64.Substring(fileBase64.IndexOf(",") + 1);

                // Text that is not valid base64 makes this throw, and no catch in this action
                // handles it.
                byte[] bytes = Convert.FromBase64String(fileBase64);

                // Each upload gets a new GUID name, so earlier images are not overwritten.
                string fileName = Guid.NewGuid().ToString() + "." + extensao;

                System.IO.Directory.CreateDirectory(mpathr() + "/wwwroot/images");
                System.IO.File.WriteAllBytes(mpathr() + "/wwwroot/" + "images/" + fileName, bytes);

                path = path + "/intranet/" + Session("modulo");
                path = path.Replace("/", "/");

                wwrite(path + @"/formatacao.ini", dashboard, "dashboard-image-background", fileName, path);

                //Se a ultima configuração foi a automatica atualizo para manual que é a imagem do proprio usuario
                var v = rread1(path + @"/formatacao.ini", dashboard, "beltaro-dashboard-background-initialized", "");
                // The auto-background flag is set to "false" only when the initialized key reads
                // "true", ignoring case and surrounding spaces.
                if (string.Equals(Strings.Trim(v), "true", StringComparison.OrdinalIgnoreCase))
                {
                    wwrite(path + @"/formatacao.ini", dashboard, "beltaro-dashboard-background-auto", "false", path);
                }

                // The user-disabled key is cleared on every successful upload, whatever the check
                // above found.
                wwrite(path + @"/formatacao.ini", dashboard, "beltaro-dashboard-background-user-disabled", string.Empty, path);
            }
        }

        /// <summary>
        /// Saves uploaded GeoJSON under a new GUID name ending in .json in wwwroot/images. The file
        /// name goes to key componente-mapa-geojson in section dashboard_componenteId of
        /// componenteId.ini inside pathformat(dashboard). The last wwrite argument is the path from
        /// the request body, not the module folder.
        /// </summary>
        [HttpPost]
        public void SalveGeoJsonMapaCalorComponente([FromBody] Prop dados)
        {
            var dashboard = dados.dashboard;
            var path = dados.path;
            var fileBase64 = dados.fileBase64;
            var componenteId = dados.componenteId;

            if (!string.IsNullOrEmpty(fileBase64) && IsPlainFileName(componenteId) && IsPlainFileName(dashboard))
            {
                // As with the image upload, the data-URL header up to the first comma is removed.
                // With no comma, the whole string is decoded.
                fileBase64 = fileBase64.Substring(fileBase64.IndexOf(",") + 1);

                byte[] bytes = Convert.FromBase64String(fileBase64);

                string fileName = Guid.NewGuid().ToString() + ".json";

                System.IO.Directory.CreateDirectory(mpathr() + "/wwwroot/images");
                System.IO.File.WriteAllBytes(mpathr() + "/wwwroot/" + "images/" + fileName, bytes);

                var pathFormatacao = pathformat(dashboard);
                pathFormatacao = pathFormatacao + "/" + componenteId + ".ini";
                pathFormatacao = pathFormatacao.Replace("/", "/");

                wwrite(pathFormatacao, dashboard + "_" + componenteId, "componente-mapa-geojson", fileName, path);
            }
        }

        /// <summary>
        /// Returns true only for a single path segment. The name must be non-empty, must not be "."
        /// or "..", and must contain neither '/' nor '\\' nor any of the platform's invalid
        /// file-name characters. For example, "vendas" passes, while "../x" and "a\\b" fail.
        /// Backslash is checked explicitly because Linux does not list it among its invalid
        /// file-name characters.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "." && name != ".."
                && name.IndexOfAny(new[] { '/', '\\' }) < 0
                && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
        }
    }
}
