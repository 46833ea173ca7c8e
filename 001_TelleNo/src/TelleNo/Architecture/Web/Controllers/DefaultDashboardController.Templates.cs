/*
 * Turns a named connection record into the data a dashboard reads, or into the result of
 * ErpConnectionReader.Consultar or bc.getj. le_templates loads the connection row from the local
 * SQLite config and branches on its type. Marketing types and one fixed ERP type go to
 * ErpConnectionReader.Consultar. "json" connections try a session cache, then an offline XML file,
 * then an optional token step, and finally a POST or a GET. Session values from ContextManager
 * (company, login, module, dashboard id) scope every lookup. adiciona_campos and adiciona_row
 * flatten nested objects into slash-separated column names and must walk the same property tree so
 * that values land in matching columns.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using TelleNo.Architecture.Web.Services;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class DefaultDashboardController : DevExpress.DashboardAspNetCore.DashboardController
    {
        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted SQL literal, and
        /// turns null into an empty string; for example O'Neil becomes O''Neil.
        /// </summary>
        private static string escapa_sql(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Returns a DataTable, whatever ErpConnectionReader.Consultar or bc.getj return, or null
        /// when no connection row matches or a branch ends without returning. The untouched input
        /// is kept as chave and used for cache keys, offline file names and bc.getj, while nome is
        /// trimmed of its "_net" and "||" parts.
        /// </summary>
        public object le_templates(string nome)
        {
            BaseController bc = new BaseController();

            string tipo = "";
            string chave = "";

            // These session values scope the connection lookup, the modulos.ini path and key, the
            // offline file path and the session cache key.
            string lempresa = ContextManager.GetValue<string>("lempresa");
            string login    = ContextManager.GetValue<string>("login");
            string modulo   = ContextManager.GetValue<string>("modulo");
            string mod      = modulo;

            // The row owned by the current login wins; when there is none, the query below falls
            // back to any row with the same name. Only row 0 of the result is ever read.
            var dtconn = bc.ExecutaSQLDataTable("Select * from conexoes where nome='" + escapa_sql(nome) + "' and usuario='" + escapa_sql(login) + "'",bc.fconexaocon(), "sqlite");

            if ((dtconn == null) || (dtconn.Rows.Count == 0))
            {
                dtconn = bc.ExecutaSQLDataTable("Select * from conexoes where nome='" + escapa_sql(nome) + "'", bc.fconexaocon(), "sqlite");
            }

            if ((dtconn != null) && (dtconn.Rows.Count > 0))
            {
                var Dicionario1 = bc.snull(dtconn.Rows[0]["nome"], "");
                tipo = bc.snull(dtconn.Rows[0]["tipo"], "");
                chave = nome;
                // Example: "vendas_net||x" stays whole in chave, becomes "vendas||x" here and then
                // "vendas" after the "||" cut below.
                nome = nome.Replace("_net", "");

                var dados_off_docs = new DataTable();

                // InStr is 1-based and returns 0 when "||" is absent. For "a||b", pos_mask is 2
                // and Mid(nome, 1, 1) keeps "a".
                var pos_mask = Strings.InStr(nome, "||");
                if (pos_mask > 0){
                    nome = Strings.Mid(nome, 1, pos_mask - 1);
                }

                var dashboardid = ContextManager.GetValue<string>("dashboardid");
                // Reads the comma-separated list of keys served offline, stored in modulos.ini
                // under "<modulo>_<dashboardid>_offline".
                var ofline = bc.read(bc.mpathr() + "/" + lempresa + "/modulos.ini", modulo + "_" + dashboardid + "_offline");

                var offmodules = Strings.Split(ofline, ",");

                var parametros = "";

                // Marketing connection types return straight from ErpConnectionReader.Consultar,
                // using the decrypted servidor, datasource and cstring fields.
                if (MarketingIntegrationApiService.IsMarketingConnection(tipo))
                {
                    var servidor_mkt = bc.decifrar(bc.snull(dtconn.Rows[0]["servidor"], ""));
                    var chave_mkt = bc.decifrar(bc.snull(dtconn.Rows[0]["datasource"], ""));
                    var cstring_mkt = bc.decifrar(bc.snull(dtconn.Rows[0]["cstring"], ""));

                    // For the provider checked here, date macros in the connection string are
                    // expanded with today's date as yyyy-MM-dd, and the result then goes through
                    // repc with the decrypted mask_data.
                    if (MarketingIntegrationApiService.ProviderFromConnectionType(tipo) == "cobli")
                    {
                        cstring_mkt = repc(JsonApiConnectionReader.ExpandDateMacros(cstring_mkt, System.DateTime.Today, "yyyy-MM-dd"), "", bc.decifrar(bc.snull(dtconn.Rows[0]["mask_data"], "")));
                    }

                    return ErpConnectionReader.Consultar(tipo, lempresa, bc, servidor_mkt, chave_mkt, cstring_mkt);
                }

                // This single connection type uses the same reader with the same three decrypted
                // fields.
                if (tipo == "Beltaro - Fendatra")
                {
                    var servidor_beltaro = bc.decifrar(bc.snull(dtconn.Rows[0]["servidor"], ""));
                    var chave_beltaro = bc.decifrar(bc.snull(dtconn.Rows[0]["datasource"], ""));
                    var cstring_beltaro = bc.decifrar(bc.snull(dtconn.Rows[0]["cstring"], ""));

                    return ErpConnectionReader.Consultar(tipo, lempresa, bc, servidor_beltaro, chave_beltaro, cstring_beltaro);
                }

                if (tipo == "json")
                {
                    // The session cache key is "<modulo>_<chave>", so a repeated call in the same
                    // module returns the stored table without any file or HTTP access.
                    dados_off_docs = ContextManager.GetValue<DataTable>(mod + "_" + chave);
                    if (dados_off_docs != null)
                    {
                        return dados_off_docs;
                    }

                    var servidor_user = bc.decifrar(bc.snull(dtconn.Rows[0]["servidor"], ""));

                    // The extr part from temustring(chave) becomes part of the offline file name.
                    parametros = temustring(chave).extr;

                    // Runs only when the key is in the ini list. If the file is missing, control
                    // falls through to the live request. Example path:
                    // <mpathr>/<lempresa>/intranet/<modulo>/dados_offline/<chave><extr>_<dashboardid>.dat.
                    if (!string.IsNullOrEmpty(ofline) && offmodules.Contains(chave))
                    {
                        var dados_off = new DataSet();
                        var arquivo_off = bc.mpathr() + "/" + lempresa + "/intranet/" + modulo + "/dados_offline/" + chave + parametros + "_" + dashboardid + ".dat";
                        if (System.IO.File.Exists(arquivo_off))
                        {
                            // The file is a DataSet in XML with its schema inline; only its first
                            // table is cached and returned.
                            dados_off.ReadXml(arquivo_off, XmlReadMode.ReadSchema);
                            dados_off_docs = dados_off.Tables[0];
                            ContextManager.SetValue(mod + "_" + chave, dados_off_docs);
                            return dados_off_docs;
                        }
                    }

                    var servidor = bc.decifrar(bc.snull(dtconn.Rows[0]["servidor"], ""));

                    // servidor_user already holds the servidor field decrypted once. When it is
                    // non-empty, it goes through decifrar again and replaces servidor.
                    if (!string.IsNullOrEmpty(servidor_user))
                    {
                        servidor_user = bc.decifrar(servidor_user);
                        servidor = servidor_user;

                        bc.grava_log("site user", servidor, "", 0);

                    }

                    // origem ends up as either a bearer token, a URL that yields a token, or a
                    // "post:"-prefixed token. When the decrypted datasource is non-empty, it is
                    // decrypted once more and replaces origem only if that result is non-empty.
                    var origem = bc.decifrar(bc.snull(dtconn.Rows[0]["datasource"], ""));

                    var lsite = bc.decifrar(bc.snull(dtconn.Rows[0]["datasource"], ""));

                    if (!string.IsNullOrEmpty(lsite))
                    {
                        lsite = bc.decifrar(lsite);

                        bc.grava_log("token", "", "", 0);

                        if (!string.IsNullOrEmpty(lsite))
                        {
                            origem = lsite;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(origem))
                        {
                            origem = bc.decifrar(origem);
                        }
                    }

                    bc.grava_log("templ", "", "", 1);

                    var erroj = "";
                    // The decrypted mask_data is handed to repc for both the server URL and the
                    // request parameters.
                    var mask = bc.decifrar(bc.snull(dtconn.Rows[0]["mask_data"], ""));

                    var autenticacao = bc.decifrar(bc.snull(dtconn.Rows[0]["autenticacao"], ""));
                    // An empty stored scheme falls back to "Basic" for every header built from
                    // login and password below.
                    if (autenticacao == "")
                    {
                        autenticacao = "Basic";
                    }

                    var login_api = bc.decifrar(bc.snull(dtconn.Rows[0]["login"], ""));
                    // The password is used as stored, without decifrar.
                    var senha_api = bc.snull(dtconn.Rows[0]["senha"], "");

                    // ServicePointManager.SecurityProtocol is process-wide, so this choice affects
                    // every connection the process opens afterwards.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    HttpClient httpClient = new HttpClient();

                    // The URL may still hold placeholders such as #page#, which are filled further
                    // down.
                    servidor = repc(bc.repq(servidor, ""), null, mask);
                    
                    bc.grava_log("lsite", servidor, "", 0);

                    // Turns single quotes into double quotes so a body stored as {'a':1} is sent
                    // as {"a":1}.
                    var parameters = repc(bc.repq(bc.snull(dtconn.Rows[0]["parameters"], ""), ""), null, mask).Replace("'", "\"");

                    // The token step runs only when origem has non-blank text. Without it, no
                    // bearer header is set on httpClient.
                    if (!string.IsNullOrEmpty(Strings.Trim(origem)))
                    {
                        bc.grava_log("parameters json", parameters, "", 0);

                        // With the "post:" prefix, the text from character 6 onward is the token.
                        // The token value itself is read from the JSON that DownloadJsonData
                        // returns for servidor.
                        if (Strings.Mid(origem, 1, 5) == "post:")
                        {
                            var webhookurl = bc.snull(dtconn.Rows[0]["cstring"], "");
                            var token = Strings.Mid(origem, 6);

                            var client = new RestClient(webhookurl);
                            var request = new RestRequest();
                            request.Method = Method.Post;
                            request.AddHeader("personal_token", token);
                            request.AddHeader("Content-Type", "application/json");
                            request.AddParameter("grant_type", "personal", ParameterType.GetOrPost);
                            request.AddParameter("personal_token", token, ParameterType.GetOrPost);
                            
                            // .Result blocks until the download finishes, and any failure surfaces
                            // as an exception from this call.
                            var result = bc.DownloadJsonData(httpClient, servidor, null).Result;
                            bc.grava_log("json1", result, "", 0);
                            if (!string.IsNullOrEmpty(result))
                            {
                                JObject j = JObject.Parse(result);
                                DataSet d = new DataSet();
                                DataTable table = d.Tables.Add();
                                dados_off_docs = bc.JsonToDataTable(j.ToString(), "");
                                if ((dados_off_docs != null) && (dados_off_docs.Rows.Count > 0))
                                {
                                    // The first cell becomes the token. A value starting with "4"
                                    // (for example "401") is treated as an error and sets erroj.
                                    origem = dados_off_docs.Rows[0][0].ToString();
                                    if (Strings.Mid(origem, 1, 1) == "4")
                                    {
                                        erroj = "erroj";
                                    }
                                }

                                bc.grava_log("token post", "", "", 0);
                            }
                        }
                        else
                        {
                            // Example: login "a" and password "b" give the ASCII bytes of "a:b",
                            // which Base64 turns into "YTpi", sent under the chosen scheme.
                            if (!string.IsNullOrEmpty(Strings.Trim(login_api)))
                            {
                                var authenticationString = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{login_api}:{senha_api}"));
                                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(autenticacao, authenticationString);
                                bc.grava_log("autenticacao", autenticacao, login_api, 1);
                            }

                            // An origem that contains "http" is treated as a token endpoint rather
                            // than as the token itself.
                            if (Strings.InStr(origem, "http") > 0)
                            {
                                var result = bc.DownloadJsonData(httpClient, origem, null).Result;

                                if (!string.IsNullOrEmpty(result))
                                {
                                    try
                                    {
                                        // The parsers are tried in order, each catching the last
                                        // one's failure: a DataSet, then a single DataTable, then
                                        // bc's string parser with column type conversion, and last
                                        // a manual walk of the JSON.
                                        DataSet _DataSet = JsonConvert.DeserializeObject<DataSet>(result);

                                        dados_off_docs = _DataSet.Tables[0];
                                    }
                                    catch (Exception)
                                    {
                                        try
                                        {
                                            dados_off_docs = JsonConvert.DeserializeObject<DataTable>(result);
                                        }
                                        catch (Exception)
                                        {
                                            try
                                            {
                                                var dataTable = bc.GetDataTableFromJsonString(result);
                                                dados_off_docs = bc.AutoConvertColumnTypes(dataTable);
                                            }
                                            catch (Exception)
                                            {
                                                if (dados_off_docs == null)
                                                {
                                                    dados_off_docs = new DataTable();
                                                }

                                                // If the body is not valid JSON, JToken.Parse throws
                                                // here, and nothing above catches it, so
                                                // le_templates throws. For an array, each element is
                                                // converted and merged into one table; an object is
                                                // converted once.
                                                JToken parsedJson = JToken.Parse(result);
                                                if (parsedJson.Type == JTokenType.Array)
                                                {
                                                    JArray j = JArray.Parse(result);
                                                    DataSet d = new DataSet();
                                                    DataTable table = d.Tables.Add();
                                                    foreach (JToken i in j)
                                                    {
                                                        var dtu = bc.JsonToDataTable(i.ToString(), "");
                                                        dados_off_docs.Merge(dtu);
                                                    }
                                                }
                                                else
                                                {
                                                    JObject j = JObject.Parse(result);
                                                    DataSet d = new DataSet();
                                                    DataTable table = d.Tables.Add();
                                                    var dtu = bc.JsonToDataTable(j.ToString(), "");
                                                    dados_off_docs.Merge(dtu);
                                                }
                                            }
                                        }
                                    }
                                }

                                if (dados_off_docs != null)
                                {
                                    if (dados_off_docs.Rows.Count > 0)
                                    {
                                        // As in the "post:" branch, the first cell becomes the
                                        // token and a leading "4" marks an error.
                                        origem = dados_off_docs.Rows[0][0].ToString();
                                        if (Strings.Mid(origem, 1, 1) == "4")
                                        {
                                            erroj = "erroj";
                                        }
                                    }
                                    // The token table is dropped so that it is never returned as
                                    // data.
                                    dados_off_docs = null;
                                }
                            }
                        }

                        if (erroj == "erroj")
                        {
                            // On the error marker, the result comes from bc.getj, given the key,
                            // the company folder and the module.
                            return bc.getj(chave, bc.mpathr() + "/" + lempresa, modulo);
                        }
                        else
                        {
                            bc.grava_log("Bearer-1", "", "", 0);

                            // From this point the bearer token replaces any Basic header set above
                            // on httpClient, and the data request below is sent with it.
                            httpClient.DefaultRequestHeaders.Authorization
                                   = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", origem);
                        }
                    }
                    // The data request runs with or without a token; the token only sets the header.
                    {
                        // Without a token, a login/password header is set here instead, using
                        // ASCII bytes like the earlier one.
                        if (string.IsNullOrEmpty(Strings.Trim(origem)) && !string.IsNullOrEmpty(Strings.Trim(login_api)))
                        {
                            var authenticationString = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{login_api}:{senha_api}"));
                            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(autenticacao, authenticationString);
                            bc.grava_log("autenticacao2", autenticacao, login_api, 1);
                        }

                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        // Only campochave and camporesult are used below; campochave names the
                        // placeholder for the start value.
                        var numeropaginas = bc.snull(dtconn.Rows[0]["ncontador"], "");
                        var incremento = bc.snull(dtconn.Rows[0]["incremento"], "");
                        var chavenomes = bc.snull(dtconn.Rows[0]["campochave"], "");
                        var camposresult = bc.snull(dtconn.Rows[0]["camporesult"], "");

                        var camporeg = bc.snull(dtconn.Rows[0]["campoarray"], "");
                        var iniciapag = 0;
                        var pagina = 0;

                        dados_off_docs = null;

                        var dtcombo = new DataTable();
                        var jj = "";
                        // Strings.Replace with count 1 fills only the first occurrence of each
                        // placeholder: #x-inicio# and #page# get 0, and #<campochave># gets the
                        // start value 0. Example: "...?page=#page#" becomes "...?page=0".
                        jj = Strings.Replace(servidor, "#x-inicio#", Strings.Trim(pagina.ToString()), 1);
                        jj = Strings.Replace(jj, "#page#", Strings.Trim(pagina.ToString()), 1);
                        jj = Strings.Replace(jj, "#" + chavenomes + "#", iniciapag.ToString(), 1);
                        jj = repc(jj, "", "");

                        bc.grava_log("lsite-param", jj, parameters, 0);

                        // A non-blank parameters string means a POST with that JSON body. It goes
                        // through httpClient, which carries whatever Authorization header was set
                        // above.
                        if (!string.IsNullOrEmpty(Strings.Trim(parameters)))
                        {
                            // StringContent built from a bare string defaults to text/plain with
                            // UTF-8.
                            var conteudojs = new StringContent(parameters);

                            var result = bc.post_json(jj, httpClient, conteudojs).Result;

                            // Same parse order as for the token, except that the last fallback
                            // passes camposresult to JsonToDataTable. The table is returned even
                            // when it has no rows.
                            try
                            {
                                DataSet _DataSet = JsonConvert.DeserializeObject<DataSet>(result);

                                dtcombo = _DataSet.Tables[0];
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    dtcombo = JsonConvert.DeserializeObject<DataTable>(result);
                                }
                                catch (Exception)
                                {
                                    try
                                    {
                                        var dataTable = bc.GetDataTableFromJsonString(result);
                                        dtcombo = bc.AutoConvertColumnTypes(dataTable);
                                    }
                                    catch (Exception)
                                    {
                                        // A body that is not JSON makes JToken.Parse throw, and
                                        // the exception leaves le_templates.
                                        JToken parsedJson = JToken.Parse(result);
                                        if (parsedJson.Type == JTokenType.Array)
                                        {
                                            JArray j = JArray.Parse(result);
                                            DataSet d = new DataSet();
                                            DataTable table = d.Tables.Add();
                                            foreach (JToken i in j)
                                            {
                                                var dtu = bc.JsonToDataTable(i.ToString(), camposresult);
                                                dtcombo.Merge(dtu);
                                            }
                                        }
                                        else
                                        {
                                            JObject j = JObject.Parse(result);
                                            DataSet d = new DataSet();
                                            DataTable table = d.Tables.Add();
                                            var dtu = bc.JsonToDataTable(j.ToString(), camposresult);
                                            dtcombo.Merge(dtu);
                                        }
                                    }
                                }
                            }
                            return dtcombo;
                        }
                        else
                        {
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                            // The GET uses a fresh client. It sends a bearer header when origem is
                            // non-empty, otherwise login/password under the chosen scheme. Here
                            // the bytes are UTF-8 rather than ASCII, which only differs for
                            // non-ASCII characters.
                            HttpClient httpClient2 = new HttpClient();

                            if (origem != "")
                            {
                                bc.grava_log("Bearer-2", "", "", 0);

                                httpClient2.DefaultRequestHeaders.Authorization
                                       = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", origem);
                            } 
                            else if (!string.IsNullOrEmpty(Strings.Trim(login_api)))
                            {
                                var authenticationString = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{login_api}:{senha_api}"));
                                httpClient2.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(autenticacao, authenticationString);
                                bc.grava_log("usuario/senha json", login_api, "", 0);
                            }

                            // An empty response skips the block below, and the method ends up
                            // returning null.
                            var result = bc.DownloadJsonData(httpClient2, jj, null).Result;
                            if (!string.IsNullOrEmpty(result))
                            {
                                // The body is read as IssuesResponse. Columns come from
                                // IssueResponse's public properties, and each issue fills one row
                                // through adiciona_row with the same empty root node, so column
                                // names and value paths match.
                                IssuesResponse response = JsonConvert.DeserializeObject<IssuesResponse>(result);

                                DataTable attTable = new DataTable("issues");

                                var att = new IssueResponse();
                                Type attType = att.GetType();
                                PropertyInfo[] attProperties = attType.GetProperties();

                                attTable = adiciona_campos(attTable, "", attProperties);

                                foreach (IssueResponse att2 in response.Issues)
                                {
                                    DataRow fieldsRow = attTable.NewRow();

                                    adiciona_row(fieldsRow, "", att2);

                                    attTable.Rows.Add(fieldsRow);
                                }
                                return attTable;
                            }
                        }
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Walks obj's public properties. A property whose type's full name contains the marker
        /// substring is recursed into with node extended by "/" plus its name; any other property
        /// is written to the column named by its path. Example: top-level Id goes to column "Id",
        /// and Name inside property Status goes to "/Status/Name", which matches adiciona_campos. A
        /// null nested object is skipped, leaving its columns DBNull.
        /// </summary>
        public DataRow adiciona_row(DataRow fieldsrow, string node, object obj)
        {
            Type objType = obj.GetType();

            BaseController bc = new BaseController();

            PropertyInfo[] attProperties = objType.GetProperties();
            foreach (PropertyInfo prop in attProperties)
            {
                // A failure on one property, such as a missing column or a value the column type
                // rejects, is logged and skipped, and the loop goes on.
                try
                {
                    if (prop.PropertyType.FullName.Contains("MyBI"))
                    {
                        if (prop.GetValue(obj) != null)
                        {
                            fieldsrow = adiciona_row(fieldsrow, node + "/" + prop.Name, prop.GetValue(obj));
                        }
                    }
                    else
                    {
                        string mnode = "";
                        if (!string.IsNullOrEmpty(node))
                        {
                            mnode = "/";
                        }
                        fieldsrow[node + mnode + prop.Name] = prop.GetValue(obj);
                    }
                }
                catch (Exception)
                {
                    bc.grava_log("erro ao adicionar linha","","",0);
                }

            }

            // The same row instance is returned; recursive calls write into it too.
            return fieldsrow;
        }

        /// <summary>
        /// Adds one column per leaf property, typed by the property's declared type. It recurses on
        /// declared types, so nested columns exist even when the values are later null. Column
        /// names follow the same rule as adiciona_row: "" plus Id gives "Id", and node "/Status"
        /// plus Name gives "/Status/Name".
        /// </summary>
        public DataTable adiciona_campos(DataTable fieldstable, string node, PropertyInfo[] properties)
        {
            BaseController bc = new BaseController();
            foreach (PropertyInfo prop in properties)
            {
                // A column that cannot be added, such as a duplicate name or a type DataColumn
                // rejects, is logged and skipped. adiciona_row then logs again for that property.
                try
                {
                    if (prop.PropertyType.FullName.Contains("MyBI"))
                    {
                        Type anotherObjType = prop.PropertyType;
                        PropertyInfo[] anotherObjProperties = anotherObjType.GetProperties();
                        fieldstable = adiciona_campos(fieldstable, node + "/" + prop.Name, anotherObjProperties);
                    }
                    else
                    {
                        string mnode = "";
                        if (!string.IsNullOrEmpty(node))
                        {
                            mnode = "/";
                        }
                        fieldstable.Columns.Add(node + mnode + prop.Name, prop.PropertyType);
                    }
                }
                catch (Exception)
                {
                    bc.grava_log("erro ao adicionar campo", "", "", 0);
                }

            }
            return fieldstable;
        }
    }
}
