/*
 * Resolves a dashboard data object into a DataTable. It first finds the object's connection record
 * in the SQLite connection store, then branches on the record's type to a reader: external service
 * readers, uploaded XML, text/CSV or Excel files, a paged JSON HTTP API, BigQuery, ODBC, or Excel
 * workbooks downloaded from SharePoint or OneDrive into a local cache. Every path ends at the
 * single label fim, which returns dt, so a null result means nothing could be produced.
 * dentro_da_pasta checks each built file path before it is read or written. Objects listed as
 * offline for the dashboard are written to and read back from .dat files.
 */
using BIWeb7.Architecture.Web;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;

using Newtonsoft.Json.Linq;

using Newtonsoft.Json;


using DevExpress.DataAccess.Web;

using Microsoft.VisualBasic;
using System.IO;
using Google.Apis.Bigquery.v2;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Bigquery.v2.Data;
using RestSharp;

using DevExpress.DashboardAspNetCore;

namespace TelleNo.Architecture.Web.Controllers {
    public partial class DefaultDashboardController : DevExpress.DashboardAspNetCore.DashboardController {
        /// <summary>
        /// Reports whether caminho resolves to pasta itself or to a path below it. Both paths are
        /// made absolute with Path.GetFullPath, which also collapses "..", and each ends with
        /// exactly one separator, so a sibling folder cannot match by prefix. For example, with
        /// pasta /data/a, the path /data/a/x becomes /data/a/x/ and passes, while /data/ab becomes
        /// /data/ab/ and fails. An empty or null pasta means the current directory.
        /// </summary>
        private static bool dentro_da_pasta(string pasta, string caminho) {
            string raiz = Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "." : pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(caminho).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The prefix test ignores case, so /DATA/A/x is accepted under /data/a on every
            // platform.
            return completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads one data object for a dashboard. nome is the object name and may carry a suffix
        /// after a space, a "_net" marker or a "||" tail. templ picks special JSON handling.
        /// lempresa and modulo choose folders under bc.mpathr(). dashboardCurrentId is part of the
        /// offline cache key. An atualizar value of "atualizar" skips reading the JSON offline
        /// cache. The result is null when no connection matches, when a path check fails, or on
        /// most errors.
        /// </summary>
        public DataTable le_objetos(string nome, string templ, string lempresa, string modulo, string login, string dashboardCurrentId, string atualizar) {
            // A fresh BaseController supplies every helper used below: SQL execution, config
            // reads, bc.decifrar, logging and the getj fallback.
            BaseController bc = new BaseController();
            string ssql, extr;
            // tipo and sjson are declared outside the try so that the catch block can choose the
            // JSON fallback and name the object it loads.
            string tipo = "";
            string sjson = "";
            string webstring = "";
            string webstring1 = "";
            string webtokenonly = "";
            string empstringweb = "";
            string empsenhastringweb = "";
            string emptipostring = "";
            string empsenhastring = "";
            DataTable dt = null;
            // This lookup runs before the try, so an exception here reaches the caller instead of
            // being logged. With no matching row the four company values stay empty strings.
            DataTable dtemp = bc.ExecutaSQLDataTable("Select * from empresas where empresa='" + escapa_sql(lempresa) + "'", bc.fconexaoemp(), "sqlite");
            if (dtemp != null && dtemp.Rows.Count > 0) {
                empstringweb = snull(dtemp.Rows[0]["empstringweb"], "");
                empsenhastringweb = snull(dtemp.Rows[0]["empsenhastringweb"], "");
                emptipostring = snull(dtemp.Rows[0]["emptipostring"], "");
                empsenhastring = snull(dtemp.Rows[0]["empsenhastring"], "");
            }
            try {
            // Rejects a lempresa or modulo that resolves outside its parent folder, such as
            // "../other". The method then returns null before any database or file access.
            if (!dentro_da_pasta(bc.mpathr() + "/", bc.mpathr() + "/" + lempresa) || !dentro_da_pasta(bc.mpathr() + "/" + lempresa + "/datasources", bc.mpathr() + "/" + lempresa + "/datasources/" + modulo)) {
                dt = null;
                goto fim;
            }
            string snome = nome;
            // Only text before the first space identifies the connection. For example, "vendas
            // mensal" looks up "vendas". Because the test is "> 0", a name that starts with a
            // space keeps its full text.
            if (nome.IndexOf(" ") > 0) {
                snome = snome.Substring(0, snome.IndexOf(" "));
            }
            // A connection owned by the current login is preferred. If none exists, the next query
            // accepts any user's connection with that name in the company.
            DataTable dt1 = bc.ExecutaSQLDataTable("Select * from conexoes where nome='" + escapa_sql(snome) + "' and empresa='" + escapa_sql(lempresa) + "' and usuario='" + escapa_sql(login) + "'", bc.fconexaocon(), "sqlite");
            if (dt1 == null || dt1.Rows.Count == 0) {
                dt1 = bc.ExecutaSQLDataTable("Select * from conexoes where nome='" + escapa_sql(snome) + "' and empresa='" + escapa_sql(lempresa) + "'", bc.fconexaocon(), "sqlite");
            }
            if (dt1 != null && dt1.Rows.Count > 0) {
                string domstring;
                domstring = bc.snull(dt1.Rows[0]["nome"], "");
                tipo = bc.snull(dt1.Rows[0]["tipo"], "");
                // autenticacao names the HTTP auth scheme used with user and password, and it
                // defaults to Basic. A bget value of "True" later switches requests to GET. A
                // btoken value of "True" sends a token with the Bearer scheme instead of Token.
                webstring = bc.decifrar(bc.snull(dt1.Rows[0]["autenticacao"], ""));
                webstring1 = bc.decifrar(bc.snull(dt1.Rows[0]["bget"], ""));
                webtokenonly = bc.decifrar(bc.snull(dt1.Rows[0]["btoken"], ""));
                if (webstring == "") {
                    webstring = "Basic";
                }
                string sres;
                extr = "";
                // sjson keeps the untouched name and is used for cache, schema and fallback file
                // names. nome is then trimmed for file lookups: "clientes_net||2" becomes
                // "clientes", while sjson stays "clientes_net||2".
                sjson = nome;
                nome = Strings.Replace(nome, "_net", "");
                // dt starts as an empty table. A branch that reads nothing and falls through
                // therefore reaches the cache step with zero rows instead of null.
                dt = new DataTable();
                int di2 = Strings.InStr(nome, "||");
                if (di2 > 0) {
                    nome = Strings.Mid(nome, 1, di2 - 1);
                }
                // The offline list is a comma-separated set of object names stored under the key
                // modulo_dashboardId_offline. Membership is tested with an exact match on sjson,
                // so "clientes" does not match "clientes_net".
                ssql = bc.read(bc.mpathr() + "/" + lempresa + "/modulos.ini", modulo + "_" + dashboardCurrentId + "_offline", "", lempresa);
                string[] ssqlq = Strings.Split(ssql, ",");
                // snome is cleared here and reused from now on as a marker. The token steps set it
                // to "erroj" to request the bc.getj fallback.
                snome = "";
                // These connection types are handled entirely by ErpConnectionReader with the
                // decoded servidor, datasource and cstring values. The result returns directly and
                // skips the offline cache write.
                if (Services.MarketingIntegrationApiService.IsMarketingConnection(tipo))
                {
                    string mservidor = bc.decifrar(bc.snull(dt1.Rows[0]["servidor"], ""));
                    string mdatasource = bc.decifrar(bc.snull(dt1.Rows[0]["datasource"], ""));
                    string mstring = bc.decifrar(bc.snull(dt1.Rows[0]["cstring"], ""));
                    // For this one provider, date macros in cstring are first expanded against
                    // today's date, and repc then applies the decoded mask_data.
                    if (Services.MarketingIntegrationApiService.ProviderFromConnectionType(tipo) == "cobli")
                    {
                        mstring = repc(Services.JsonApiConnectionReader.ExpandDateMacros(mstring, DateTime.Today), "", bc.decifrar(bc.snull(dt1.Rows[0]["mask_data"], "")));
                    }

                    DataTable odt = Services.ErpConnectionReader.Consultar(tipo, lempresa, bc,
                        mservidor, mdatasource, mstring);
                    dt = odt;
                    goto fim;
                }
                else if (string.Equals(tipo, "Beltaro - Fendatra", StringComparison.OrdinalIgnoreCase)) {
                    string svidlinx = bc.decifrar(bc.snull(dt1.Rows[0]["servidor"], ""));
                    string datasource = bc.decifrar(bc.snull(dt1.Rows[0]["datasource"], ""));
                    string sstring = bc.decifrar(bc.snull(dt1.Rows[0]["cstring"], ""));
                    DataTable odt = Services.ErpConnectionReader.Consultar(tipo, lempresa, bc,
                        svidlinx, datasource, sstring);
                    dt = odt;
                    goto fim;
                }
                else if (tipo == "xml") {
                    // servidor holds a file name under the company's upload folder. When the file
                    // is missing or outside that folder, dt stays the empty table and the flow
                    // continues to the cache step.
                    string svid = bc.decifrar(bc.snull(dt1.Rows[0]["servidor"], ""));
                    string sphysicalx = bc.mpathr() + "/" + lempresa + "/upload/" + svid;
                    if (dentro_da_pasta(bc.mpathr() + "/" + lempresa + "/upload", sphysicalx) && System.IO.File.Exists(sphysicalx)) {
                        DataSet dsx = new DataSet();
                        dsx.ReadXml(sphysicalx);
                        // Only the first table read from the XML is used.
                        dt = dsx.Tables[0];
                        goto fim;
                    }
                }
                else if (tipo == "json") {
                    // When the shared JSON reader is enabled for this row, it does the whole load.
                    // repc is passed as the callback that expands parameter text with the date
                    // mask, and the offline cache here is skipped.
                    if (Services.JsonApiConnectionReader.Enabled(dt1.Rows[0]))
                    {
                        dt = Services.JsonApiConnectionReader.Read(bc, dt1.Rows[0], lempresa, false, null, default,
                            (parametersText, dateMask) => repc(parametersText, "", dateMask));
                        goto fim;
                    }
                    sres = bc.decifrar(bc.snull(dt1.Rows[0]["servidor"], ""));
                    // extr comes from bc.temustring and is appended to the offline cache file
                    // name, so different variants of one object keep separate .dat files.
                    extr = bc.temustring(sjson, login, lempresa, modulo).extr;
                    // The cache is read only when an offline list exists, it names sjson, and no
                    // refresh was asked for. For example, module "vendas", dashboard "42" and an
                    // empty extr read intranet/vendas/dados_offline/clientes_42.dat.
                    if (ssql != "" && ssqlq.Contains(sjson) && atualizar != "atualizar") {
                        // string do dat não retirado
                        DataSet ds = new DataSet();
                        string arquiv = bc.mpathr() + "/" + lempresa + "/intranet/" + modulo + "/dados_offline/" + sjson + extr + "_" + dashboardCurrentId + ".dat";
                        if (dentro_da_pasta(bc.mpathr() + "/" + lempresa + "/intranet/" + modulo + "/dados_offline", arquiv) && System.IO.File.Exists(arquiv)) {
                            // ReadSchema restores the column types that were saved with
                            // WriteSchema at the cache write step, so dates and numbers come back
                            // typed.
                            ds.ReadXml(arquiv, System.Data.XmlReadMode.ReadSchema);
                            DataTable dtx1 = new DataTable();
                            dtx1 = ds.Tables[0];
                            dt = dtx1;
                            goto fim;
                        }
                    }
                    string wservidor = bc.decifrar(bc.snull(dt1.Rows[0]["servidor"], ""));
                    if (!string.IsNullOrEmpty(sres)) {
                        sres = bc.decifrar(sres);
                        wservidor = sres;
                    }
                    string wdatasource = bc.decifrar(bc.snull(dt1.Rows[0]["datasource"], ""));
                    string wdatasourceempresa = bc.decifrar(bc.snull(dt1.Rows[0]["datasource"], ""));
                    if (!string.IsNullOrEmpty(wdatasourceempresa)) {
                        wdatasourceempresa = bc.decifrar(wdatasourceempresa);
                        if (!string.IsNullOrEmpty(wdatasourceempresa)) {
                            wdatasource = wdatasourceempresa;
                        }
                    }
                    else if (!string.IsNullOrEmpty(wdatasource)) {
                        wdatasource = bc.decifrar(wdatasource);
                    }
                    // mask_data is the date format that repc and bc.repc use when they expand date
                    // placeholders in the URL and the parameters.
                    string smask_data = bc.snull(dt1.Rows[0]["mask_data"], "");
                    string wuser = bc.decifrar(bc.snull(dt1.Rows[0]["login"], ""));
                    string wpassword = bc.decifrar(bc.snull(dt1.Rows[0]["senha"], ""));
                    // This sets a process-wide static, so every later ServicePointManager-based
                    // connection in the application also uses TLS 1.2.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // This client is shared beyond the token step. The auth header set on it below
                    // is reused by the POST requests inside the page loop.
                    HttpClient client = new HttpClient();
                    wservidor = bc.repc(wservidor, "", smask_data, login);
                    string sparameters = bc.snull(dt1.Rows[0]["parameters"], "");

                    string spheader = bc.snull(dt1.Rows[0]["pheader"], "");
                    // pheader is the header text split by JsonApiHeaders.Split. Each entry is
                    // later read as a "name,value" pair.
                    string[] pheader = Services.JsonApiHeaders.Split(spheader);
                    string av_cstring = bc.snull(dt1.Rows[0]["cstring"], "");
                    // Parameters pass through bc.repq and then repc, and single quotes become
                    // double quotes. This lets the stored text write JSON-like values with single
                    // quotes.
                    sparameters = repc(bc.repq(sparameters, ""), "", smask_data).Replace("'", "\"");

                    // Autenticação
                    if (!string.IsNullOrEmpty(Strings.Trim(wdatasource))) {
                        if (Strings.Mid(wdatasource, 1, 5) == "post:") {
                            var content = new StringContent("", System.Text.Encoding.UTF8, "application/json"); ;
                            if (!string.IsNullOrEmpty(Strings.Trim(sparameters)) && webstring1 != "True") {
                                var keyValuePairs = new Dictionary<string, string>();
                                var pairs = sparameters.Split(',');
                                foreach (var pair in pairs) {
                                    var keyValue = pair.Trim().Split('=');
                                    if (keyValue.Length == 2) {
                                        keyValuePairs[keyValue[0]] = keyValue[1];
                                    }
                                }
                                // Serializar o dicionário em formato JSON
                                string json = Newtonsoft.Json.JsonConvert.SerializeObject(keyValuePairs);
                                content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                            }
                            var newurl = Strings.Mid(wdatasource, 6);
                            RestSharp.RestResponse response = new RestSharp.RestResponse();
                            // With no cstring, the decoded login and password are posted as JSON
                            // to the token URL.
                            if (string.IsNullOrEmpty(av_cstring))
                            {var klient = new HttpClient();
                                var wpost = new HttpRequestMessage(HttpMethod.Post, newurl);
                                var pairs = new List<KeyValuePair<string, string>>();
                                if (pheader.Length != 0) //testa para nao passar nulo
                                {
                                    foreach (var par in pheader)
                                    {
                                        var keyValue = par.Trim().Split(',');
                                        if (keyValue.Length == 2)
                                        {
                                            pairs.Add(new KeyValuePair<string, string>(keyValue[0], keyValue[1]));
                                        }
                                    }

                                    // Verifica se há pares antes de definir o conteúdo
                                    if (pairs.Count > 0) //se tiver algum param valido
                                    {var content_keyvalue = new FormUrlEncodedContent(pairs);
                                    wpost.Content = content_keyvalue;

                                    }
                                }
                                // The request body actually sent is the JSON serialization of
                                // CredenciaisLogin built from wuser and wpassword, labelled
                                // application/json.
                                CredenciaisLogin<string, string> jsonData = new(wuser, wpassword );
                                string jsonString = System.Text.Json.JsonSerializer.Serialize(jsonData);
                                wpost.Headers.Clear();
                                wpost.Content = new StringContent(jsonString, System.Text.Encoding.UTF8);
                                wpost.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                                var responsep = klient.Send(wpost);
                                // A non-success status throws here. The method's catch then
                                // applies the JSON fallback through bc.getj.
                                responsep.EnsureSuccessStatusCode();
                                using (var reader = new StreamReader(responsep.Content.ReadAsStream()))
                                {
                                    var responseText = reader.ReadToEnd();
                                    JObject respond = JObject.Parse(responseText);
                                    // Capturar o valor, verificando os dois nomes possíveis
                                    wdatasource = respond["access_token"]?.ToString();
                                    if (string.IsNullOrEmpty(wdatasource))
                                    {
                                        wdatasource = respond["access"]?.ToString();
                                    }
                                }
                            }
                            else
                            {
                                // With a cstring, it is the base URL, and the text after "post:"
                                // is sent as a personal token in both a header and a parameter,
                                // with grant_type set to personal.
                                var client1 = new RestSharp.RestClient(av_cstring);
                                var request1 = new RestSharp.RestRequest();
                                request1.Method = RestSharp.Method.Post;
                                request1.AddHeader("personal_token", newurl);
                                request1.AddHeader("Content-Type", "application/json");
                                request1.AddParameter("grant_type", "personal");
                                request1.AddParameter("personal_token", newurl);
                                response = client1.Execute<string>(request1);
                                JObject jsonObjectz = JObject.Parse(response.Content);
                                DataSet dszz = new DataSet();
                                DataTable t_chave = dszz.Tables.Add();
                                dt = bc.JsonToDataTable(jsonObjectz.ToString(), "");
                                // The first cell of the parsed response becomes the token. A value
                                // starting with "4" sets the erroj marker, so the data comes from
                                // bc.getj instead.
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    wdatasource = dt.Rows[0][0].ToString();
                                    if (Strings.Mid(wdatasource, 1, 1) == "4") { snome = "erroj"; }
                                }
                            }
                        }
                        else if (Strings.InStr(Strings.LCase(wdatasource), "http") > 0) {
                            //pode ser qualquer api incrustado na propria string
                            string responseFromServer = client.GetStringAsync(wdatasource).Result;
                            try {
                                // Deserialize the JSON string into a DataSet object
                                DataSet dataSet = JsonConvert.DeserializeObject<DataSet>(responseFromServer);
                                dt = dataSet.Tables[0];
                            }
                            catch (Exception ex) {
                                try {
                                    // Deserialize the JSON string into a DataTable object
                                    DataTable table = JsonConvert.DeserializeObject<DataTable>(responseFromServer);
                                    dt = table;
                                }
                                catch (Exception ex1) {
                                    try {
                                        DataTable table = bc.GetDataTableFromJsonString(responseFromServer);
                                        dt = bc.AutoConvertColumnTypes(table);
                                    }
                                    catch (Exception ex2) {
                                        JToken token = JToken.Parse(responseFromServer);
                                        if (token.Type == JTokenType.Array) {
                                            JArray jsonArray = JArray.Parse(responseFromServer);
                                            DataSet dataSet = new DataSet();
                                            DataTable dataTable = dataSet.Tables.Add();
                                            foreach (JToken jsonObject in jsonArray) {
                                                DataTable dtw = bc.JsonToDataTable(jsonObject.ToString(), "");
                                                dt.Merge(dtw);
                                            }
                                        }
                                        else if (token.Type == JTokenType.Object) {
                                            // Parse the given JSON object and create a dataset
                                            JObject jsonObject = JObject.Parse(responseFromServer);
                                            DataSet pdataSet = new DataSet();
                                            DataTable pdataTable = pdataSet.Tables.Add();
                                            DataTable ptabela01 = bc.JsonToDataTable(jsonObject.ToString(), "");
                                            dt.Merge(ptabela01);
                                        }
                                    }
                                }
                            }
                            // The parsed table only carries the token. Its first cell replaces
                            // wdatasource, and dt is cleared so the token table is never returned
                            // as data.
                            if (dt != null) {
                                if (dt.Rows.Count > 0) {
                                    wdatasource = dt.Rows[0][0].ToString();
                                    if (Strings.Mid(wdatasource, 1, 1) == "4") { snome = "erroj"; }
                                }
                                dt = null;
                            }
                        }
                        // On the erroj marker the previously stored data for sjson is loaded
                        // through bc.getj instead of calling the API.
                        if (snome == "erroj") {
                            dt = bc.getj(sjson, bc.mpathr() + "/" + lempresa, modulo);
                            goto fim;
                        }
                        // Every request made through the shared client now carries this value as a
                        // Bearer token.
                        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", wdatasource);
                    }
                    // Without a token, a login produces a header of scheme webstring with Base64
                    // of "user:password". For example, "ana" and "x1" give "YW5hOngx".
                    if (!string.IsNullOrEmpty(Strings.Trim(wuser)) && string.IsNullOrEmpty(wdatasource)) {
                        string embed = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(wuser + ":" + wpassword));
                        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(webstring, embed);
                    }

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // These paging settings are stored on the connection. ncontador is the
                    // response field that holds the total, incremento the page step, campochave
                    // the key field copied into the URL, camporesult the result field for
                    // JsonToDataTable, and campoarray a marker used to flatten arrays.
                    string scont = bc.snull(dt1.Rows[0]["ncontador"], "");
                    string sincre = bc.snull(dt1.Rows[0]["incremento"], "");
                    string scampo = bc.snull(dt1.Rows[0]["campochave"], "");
                    string scampores = bc.snull(dt1.Rows[0]["camporesult"], "");//campo resultado
                    string sarray = bc.snull(dt1.Rows[0]["campoarray"], "");//campo inicio do array

                    // Paging state: n_cont is the offset or page number put into the URL, and
                    // n_cont1 counts advanced positions, where -1 means the first page. mtotal is
                    // the total read from a response, vini the last key value, ld the first page's
                    // row count, dres the accumulated result, and scdata the date columns.
                    int vini = 0;
                    int acont = 0;
                    int n_cont = 0;
                    int n_cont1 = -1;
                    int mtotal = 0;
                    DataTable dtt = new DataTable();
                    DataTable dres = null;
                    int ld = 0;
                    string scampdata = ""; // nome dos campos data e data/hora na string
                    // nome dos campos tipo data/hora
                    string[] scdata = null;

                    // The loop continues while n_cont1 < mtotal. With no total found, mtotal stays
                    // 0, so one page ends the loop. With incremento 100 and a total of 500,
                    // n_cont1 goes -1, 99, ..., 499, 599, which fetches six pages.
                    while (n_cont1 < mtotal) {
                        try {
                            // Placeholders are filled per page. For example,
                            // "...?start=#x-inicio#" with n_cont 100 becomes "...?start=100", and
                            // "#id#" takes vini when campochave is "id". When campochave is empty,
                            // the token replaced is "##".
                            string ssurl = Strings.Replace(wservidor, "#x-inicio#", Strings.Trim(n_cont.ToString()));
                            ssurl = Strings.Replace(ssurl, "#page#", Strings.Trim(n_cont.ToString()));
                            ssurl = Strings.Replace(ssurl, "#" + scampo + "#", vini.ToString());//campo que vai controlar os dados proximo de retornar

                            string jsql = "";
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            using HttpClient httpClient1 = new HttpClient();
                            // A token with no cstring uses the Bearer scheme when btoken is "True"
                            // and the Token scheme otherwise, and asks for JSON. Without a token,
                            // a login uses scheme webstring with UTF-8 Base64 credentials.
                            if (wdatasource != "" && av_cstring == "") //verifica antes se achave configurada tem, pois algumas apis ela não existe.
                            {
                                if (webtokenonly == "True") {
                                    httpClient1.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", wdatasource);
                                }
                                else {
                                    httpClient1.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Token", wdatasource);
                                }
                                httpClient1.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                            }
                            else if (!string.IsNullOrEmpty(Strings.Trim(wuser))) {
                                string siwpass = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(wuser + ":" + wpassword));
                                httpClient1.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(webstring, siwpass);
                            }
                            Task<string> task;
                            // Token requests go through bc.DownloadJsonData. An empty reply logs
                            // an error and leaves the loop, keeping the pages already gathered.
                            if (!string.IsNullOrWhiteSpace(wdatasource) && string.IsNullOrEmpty(av_cstring)) {
                                jsql = bc.DownloadJsonData(httpClient1, ssurl, wdatasource).Result;
                                if (jsql == "") {
                                    bc.grava_log("Erro ao executar JSON, sem dados!", ssurl);
                                    break;
                                }
                            }
                            else {
                            bc.grava_log("bget", webstring1);
                            // Without bget, the page is fetched by POST through bc.post_json on
                            // the shared client. The body is built from "k=v" pairs separated by
                            // commas.
                            if (webstring1 != "True") {
                                if (!string.IsNullOrEmpty(sparameters)) {
                                    // For example, "a=1, b=2" becomes {"a":"1","b":"2"}. A piece
                                    // without exactly one "=" is dropped, and a repeated key keeps
                                    // its last value.
                                    var keyValuePairs = new Dictionary<string, string>();
                                    var pairs = sparameters.Split(',');
                                    foreach (var pair in pairs) {
                                        var keyValue = pair.Trim().Split('=');
                                        if (keyValue.Length == 2) {
                                            keyValuePairs[keyValue[0]] = keyValue[1];
                                        }
                                    }
                                    // Serializar o dicionário em formato JSON
                                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(keyValuePairs);
                                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                                    // Send POST request
                                    bc.grava_log("site2", "");
                                    task = bc.post_json(ssurl, client, content);
                                    jsql = task.GetAwaiter().GetResult();
                                }
                                else {
                                    bc.grava_log("site2a", "");
                                    var httpclient1 = client;
                                    task = bc.post_json(ssurl, httpclient1, null);
                                    jsql = task.GetAwaiter().GetResult();
                                    bc.grava_log("site2a1", "");
                                }
                            }
                            else {
                                // With bget, the parameters are appended as a query string. For
                                // example, "a=1&b=2" gives url?a=1&b=2.
                                ssurl = ssurl + "?" + sparameters;
                                task = bc.get_json(ssurl, "");
                                jsql = task.GetAwaiter().GetResult();
                            }
                            }
                            // A blank page body sets the result to null and exits at once, so
                            // pages gathered earlier are not returned.
                            if (string.IsNullOrWhiteSpace(jsql)) {
                                bc.grava_log("json nulo","");
                                dt = null;
                                goto fim;
                            }

                            bc.grava_log("json retornado", jsql);
                            // Two template names replace the generic decoders with their own
                            // parsing, and both jump to fim1 or fall to it with dtt filled.
                            if (templ == "DetalhesComputadores" || templ == "Pipefy") {
                                if (templ == "DetalhesComputadores") {
                                    // For DetalhesComputadores, each record of the deserialized
                                    // response becomes one row, filled by adiciona_row_point.
                                    PointWareResponse jsont = JsonConvert.DeserializeObject<PointWareResponse>(jsql);
                                    DataTable dataTable = new DataTable("records");
                                    foreach (var record in jsont.records) {
                                        var row = dataTable.NewRow();
                                        adiciona_row_point(row, "", record, dataTable, 0);
                                        dataTable.Rows.Add(row);
                                    }
                                    // The table built here becomes this page's result.
                                    dtt = dataTable;
                                    goto fim1;
                                }
                                else {
                                    PepifyResponse json = JsonConvert.DeserializeObject<PepifyResponse>(jsql);
                                    JToken token = JToken.Parse(jsql);
                                    // For the other template, a top-level JSON array is turned
                                    // into one table by merging each element's table, with
                                    // camporesult as the result field.
                                    if (token.Type == JTokenType.Array) {
                                        JArray jsonArray = JArray.Parse(jsql);
                                        dtt = new DataTable();
                                        foreach (JToken jsonObject in jsonArray) {
                                            // Each array element is merged into this page's table.
                                            dtt.Merge(bc.JsonToDataTable(jsonObject.ToString(), scampores));
                                        }
                                        goto fim1;
                                    }
                                    //if json for vetor com itens em cada registro, de algum array que segue um padrão, necessario usar o ].[ partindo int.index().
                                    if (sarray != "") {
                                        int ni = 1;
                                        int nj = 1;
                                        while (nj > 0) {
                                            nj = Strings.InStr(ni, jsql, sarray);
                                            if (nj > 0) {
                                                var ni2 = Strings.InStr(nj + 1, jsql, sarray);
                                                if (ni2 > 0) {
                                                    var ni1 = Strings.Mid(jsql, 1, nj - 1);
                                                    var ni3 = Strings.Mid(jsql, nj, ni2 - nj + 1);
                                                    ni3 = ni3.Replace("[", "").Replace("]", "");
                                                    var ni4 = Strings.Mid(jsql, ni2 + 1);
                                                    jsql = ni1 + ni3 + ni4;
                                                }
                                            }
                                            ni = nj + 1;
                                        }
                                    }
                                    JObject pipejson = JObject.Parse(jsql);
                                    DataSet pdataSet = new DataSet();
                                    DataTable pdataTable = pdataSet.Tables.Add();
                                    dtt = bc.JsonToDataTable(pipejson.ToString(), scampores);
                                }
                            }
                            else {
                                // The generic path tries the same four decoders in order. Each
                                // failure falls to the next one, and an exception from the last is
                                // caught by the page handler, which ends the loop.
                                try {
                                    // Deserialize the JSON string into a DataSet object
                                    DataSet dataSet = JsonConvert.DeserializeObject<DataSet>(jsql);

                                    // Assign the first table of the DataSet to a DataTable variable
                                    dtt = dataSet.Tables[0];
                                }
                                catch (Exception kex) {
                                    try {
                                        // Deserialize the JSON string into a DataTable object
                                        DataTable table = JsonConvert.DeserializeObject<DataTable>(jsql);
                                        dtt = table;
                                    }
                                    catch (Exception rex) {
                                        try {
                                            DataTable table = bc.GetDataTableFromJsonString(jsql);
                                            dtt = bc.AutoConvertColumnTypes(table);
                                        }
                                        catch (Exception tex) {
                                            JToken token = JToken.Parse(jsql);
                                            if (token.Type == JTokenType.Array) {
                                                JArray jsonArray = JArray.Parse(jsql);
                                                DataSet dataSet = new DataSet();
                                                DataTable dataTable = dataSet.Tables.Add();
                                                foreach (JToken jsonObject in jsonArray) {
                                                    DataTable dtw = bc.JsonToDataTable(jsonObject.ToString(), scampores);
                                                    dtt.Merge(dtw);
                                                }
                                            }
                                            else if (token.Type == JTokenType.Object) {
                                                // Parse the given JSON object and create a dataset
                                                JObject jsonObject = JObject.Parse(jsql);
                                                DataSet pdataSet = new DataSet();
                                                DataTable pdataTable = pdataSet.Tables.Add();
                                                DataTable ptabela01 = bc.JsonToDataTable(jsonObject.ToString(), scampores);
                                                dtt.Merge(ptabela01);
                                            }
                                        }
                                    }
                                }
                            }
                        fim1:

                            if (!string.IsNullOrEmpty(Strings.Trim(scont)) & mtotal <= 0) {
                                string jsq = jsql;
                                char aspas = '"';
                                string[] parties = jsq.Replace(aspas.ToString(), "").Split(",");
                                int tt = parties.Length - 1;
                                for (int w = 0; w <= tt; w++) {
                                    if (Strings.InStr(parties[w], scont) > 0) {
                                        int ix = Strings.InStr(parties[w], ":");
                                        string acha = Strings.Mid(parties[w], ix + 1).Replace("}", "");
                                        if (!Information.IsNumeric(acha)) {
                                            break;
                                        }
                                        mtotal = int.Parse(acha);
                                        break;
                                    }
                                }
                            }
                            // The first page fixes the result schema. dres copies dtt's columns,
                            // and every DateTime column name is collected. The list starts with a
                            // comma, as in ",data,hora", so the split gives an empty first entry
                            // that is skipped later.
                            if (n_cont1 == -1) {
                                dres = dtt.Clone();
                                for (int w = 0; w <= dres.Columns.Count - 1; w++) {
                                    if (Strings.InStr(Strings.LCase(dres.Columns[w].DataType.ToString()), "system.datetime") > 0) {
                                        scampdata = scampdata + "," + dres.Columns[w].ColumnName;
                                    }
                                }
                                if (!string.IsNullOrEmpty(scampdata)) {
                                    scdata = Strings.Split(scampdata, ",");
                                }
                            }
                            // An empty page ends paging. If it is the first page, the stored data
                            // for sjson from bc.getj becomes the result.
                            if (dtt.Rows.Count == 0) {
                                if (n_cont1 == -1) {
                                    dres = bc.getj(sjson, bc.mpathr() + "/" + lempresa, modulo);
                                }
                                break;
                            }
                            //verifica se tem um campo principal de numeração
                            if (!string.IsNullOrEmpty(scampo)) {
                                // The last row's key value becomes vini for the next URL. A
                                // non-integer value throws, which logs an error and ends paging
                                // with the rows gathered so far.
                                vini = int.Parse(dtt.Rows[dtt.Rows.Count - 1][scampo].ToString());
                            }
                            if (n_cont1 == -1) {
                                ld = dtt.Rows.Count;
                            }
                            // A numeric incremento moves both counters by that step, rounded.
                            // Otherwise n_cont1 grows by this page's row count and n_cont by the
                            // first page's count. For example, with 50-row pages, n_cont goes 0,
                            // 50, 100 and n_cont1 goes -1, 49, 99.
                            if (Information.IsNumeric(sincre)) {
                                n_cont1 = (int)Math.Round(n_cont1 + double.Parse(sincre));
                                n_cont = (int)Math.Round(n_cont + double.Parse(sincre));
                            }
                            else {
                                n_cont1 = n_cont1 + dtt.Rows.Count;
                                n_cont = n_cont + ld;
                            }
                            foreach (DataRow row in dtt.Rows) {
                                if (scdata != null && scdata.Length != 0) {
                                    acont++;
                                    for (int fz = 0; fz <= scdata.Length - 1; fz++) {
                                        if (!string.IsNullOrEmpty(scdata[fz])) {
                                            // Values in date columns that Information.IsDate
                                            // rejects become DBNull before import, so one bad
                                            // value does not break the typed column.
                                            if (!Information.IsDate(row[scdata[fz]])) {
                                                row[scdata[fz]] = DBNull.Value;
                                            }
                                        }
                                    }
                                }
                                // ImportRow copies each row into dres, which has the first page's
                                // columns.
                                dres.ImportRow(row);
                            }
                            bc.grava_log("total", n_cont1.ToString(), Strings.Trim(dres.Rows.Count.ToString()));
                        }
                        catch (Exception e) {
                            // Any failure inside a page, such as a network, parse or key error, is
                            // logged and ends paging. dres keeps the earlier pages.
                            bc.grava_log("Erro ao executar JSON",e.Message);
                            break;
                        }
                        // After each page that leaves rows in dres, its column layout is saved to
                        // datasources/modulo/sjson.json, overwriting any earlier copy. Each entry
                        // is name*type and entries are joined by "|", as in
                        // "id*System.Int32|data*System.DateTime".
                        if (dres != null && dres.Rows.Count > 0) {
                            string sestru = "";
                            for (int w = 0; w <= dres.Columns.Count - 1; w++) {
                                if (!string.IsNullOrEmpty(sestru)) {
                                    sestru = sestru + "|";
                                }
                                sestru = sestru + dres.Columns[w].ColumnName + "*" + dres.Columns[w].DataType.ToString();
                            }
                            if (!System.IO.Directory.Exists(bc.mpathr() + "/" + lempresa + "/datasources/" + modulo)) {
                                bc.CreateDirectory1(bc.mpathr() + "/" + lempresa + "/datasources/" + modulo);
                            }
                            string filePath = bc.mpathr() + "/" + lempresa + "/datasources/" + modulo + "/" + sjson + ".json";
                            if (dentro_da_pasta(bc.mpathr() + "/" + lempresa + "/datasources/" + modulo, filePath)) {
                                using StreamWriter writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8);
                                writer.WriteLine(sestru);
                                writer.Close();
                            }
                            if (dres != null) {
                                bc.grava_log("passou..", dres.Rows.Count.ToString());
                            }
                        }
                        else if (dres == null | dres.Columns.Count == 0) {
                            dres = bc.getj(sjson, bc.mpathr() + "/" + lempresa, modulo);
                        }
                    }
                    // The collected pages become the result and then go on to the offline cache
                    // step below.
                    dt = dres;
                }
                else if (tipo == "BigQuery") {
                    string svid = bc.decifrar(bc.snull(dt1.Rows[0]["servidor"], ""));
                    string sql1 = "";
                    try {
                        // The query file path comes from the session's company and module, not
                        // from the lempresa and modulo parameters. A read failure is only logged,
                        // and the query stays as far as it was read.
                        string path = bc.mpathr() + "/" + bc.Session("lempresa") + "/datasources/" + bc.Session("modulo");/*datasource*/
                        path = path.Replace(@"/", @"/");
                        // Open the file to read from.
                        if (dentro_da_pasta(path, path + "/" + nome + ".ini") && System.IO.File.Exists(path + "/" + nome + ".ini")) {
                            using (StreamReader sr = new StreamReader(path + "/" + nome + ".ini", Encoding.UTF8)) {
                                while (sr.Peek() != -1) {
                                    // Each line gets a leading space, and the newlines are removed
                                    // next. For example, "select a" and "from t" become " select a
                                    // from t".
                                    sql1 = sql1 + " " + sr.ReadLine() + "\n";
                                }
                                sr.Close();
                            }
                        }
                    }
                    catch (Exception exx) {
                        bc.grava_log("Erro ao salvar", exx.Message);
                    }
                    sql1 = sql1.Replace("\n", "");
                    sql1 = repc(bc.repq(sql1, ""), "", "");
                    // The Google client id, secret and redirect URI are decoded from the company
                    // config file.
                    string g_cod_clientid = bc.decifrar(bc.cread(bc.mpathr() + "/" + lempresa + "/TXTs/config_" + lempresa + ".ini", "google-clientid", ""));
                    string g_cod_clientsecret = bc.decifrar(bc.cread(bc.mpathr() + "/" + lempresa + "/TXTs/config_" + lempresa + ".ini", "google-clientsecret", ""));
                    string g_cod_urlredirect = bc.decifrar(bc.cread(bc.mpathr() + "/" + lempresa + "/TXTs/config_" + lempresa + ".ini", "google-urlredirect", ""));
                    // These assignments go through the DashboardConfig type, so they are shared
                    // static state visible to every request in the process.
                    DashboardConfig.ClientID = g_cod_clientid;/*Informa ClientID criado ao solicitar as API's do google*/
                    DashboardConfig.ClientSecret = g_cod_clientsecret;/*Informa ClientSecret criado ao solicitar as API's do google*/
                    DashboardConfig.RedirectUri = g_cod_urlredirect;/*Informa Redirecionameto para obter permissão no momento de autenticar*/
                    DashboardConfig.State = bc.mpathr() + login + lempresa + modulo;
                    string[] scopes = new string[] { BigqueryService.Scope.Bigquery }; /*Cria variável com permissões solicitadas na solicitação de acesso*/
                    Services.GoogleTokenService.Log("bigquery", lempresa, "clientid configurado: " + !string.IsNullOrEmpty(g_cod_clientid));
                    // The access token from GoogleTokenService is wrapped as a GoogleCredential
                    // that authorizes the BigQuery client. The query then runs through
                    // ExecutaQueryBigQuery with the decoded servidor value.
                    string accessToken = Services.GoogleTokenService.GetAccessToken(lempresa, g_cod_clientid, g_cod_clientsecret, g_cod_urlredirect);
                    GoogleCredential credential = GoogleCredential.FromAccessToken(accessToken);
                    // Create Big Query Client.
                    BigqueryService bigqueryService = new BigqueryService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = credential,
                        ApplicationName = "BigQuery"
                    });
                    //cria toke então vai consultar os dados na stringql e retornar para o dataTable dt
                    dt = ExecutaQueryBigQuery(bigqueryService, svid, sql1);
                }
                else if (tipo == "ODBC") {
                    string svid = bc.decifrar(bc.snull(dt1.Rows[0]["servidor"], ""));
                    string sql1 = "";
                    try {
                        // ODBC queries are read from the dashboard-specific file
                        // dashboardCurrentId_nome.ini. When the file is missing, dt stays the
                        // empty table.
                        string path = bc.mpathr() + "/" + bc.Session("lempresa") + "/Datasources/" + bc.Session("modulo");
                        path = path.Replace(@"/", @"/");
                        bc.grava_log("path", path + "/" + dashboardCurrentId + "_" + nome + ".ini",nome);
                        // Open the file to read from.
                        if (dentro_da_pasta(path, path + "/" + dashboardCurrentId + "_" + nome + ".ini") && System.IO.File.Exists(path + "/" + dashboardCurrentId + "_" + nome + ".ini")) {
                            using (StreamReader sr = new StreamReader(path + "/" + dashboardCurrentId + "_" + nome + ".ini", Encoding.UTF8)) {
                                while (sr.Peek() != -1) {
                                    string ssr = sr.ReadLine();
                                    // Blank lines are dropped and the others are joined with
                                    // newlines. For example, "select a", "" and "from t" give
                                    // "select a\nfrom t".
                                    if (ssr.Trim() != "") {
                                        if (sql1 != "") {
                                            sql1 += "\n";
                                        }
                                        sql1 += ssr;
                                    }
                                }
                                sr.Close();
                                sql1 = repc(sql1, "", "");
                                tipo = nome;
                                bc.grava_log("odbc", sql1, "");
                                // The decoded servidor value is the ODBC connection string for the
                                // query.
                                dt = bc.ExecutaSQLDataTable(sql1, svid, "odbc");
                            }
                        }
                    }
                    catch (Exception exx) {
                        bc.grava_log("Erro ao salvar", exx.Message);
                    }
                }
                else if (tipo == "txt" || tipo == "csv") {

                    string mservidor = bc.decifrar(bc.snull(dt1.Rows[0]["servidor"], ""));
                    string mphysical = bc.mpathr() + "/" + lempresa + "/upload/" + mservidor;
                    // The separator defaults to ";" when blank, and the first line to read
                    // defaults to 1. A non-numeric linhainicial throws at int.Parse, and the
                    // method's catch turns that into null.
                    string separador = Strings.Trim(bc.decifrar(bc.snull(dt1.Rows[0]["separador"], "")));
                    string linhainic = bc.snull(dt1.Rows[0]["linhainicial"], "");
                    if (string.IsNullOrEmpty(Strings.Trim(separador))) {
                        separador = ";";
                    }
                    if (string.IsNullOrEmpty(linhainic)) {
                        int dri = 1;
                        linhainic = dri.ToString();
                    }
                    if (dentro_da_pasta(bc.mpathr() + "/" + lempresa + "/upload", mphysical)) {
                        // The file is read with its first line treated as column headers.
                        dt = LoadTextFromFileToDataTable(mphysical, separador, true, int.Parse(linhainic));
                    }
                    else {
                        dt = null;
                    }
                }
                else if (tipo == "Excel") {
                    // By default the workbook is upload/servidor and the sheet name is in
                    // datasource.
                    string svid = bc.decifrar(bc.snull(dt1.Rows[0]["servidor"], ""));
                    string sresult = bc.decifrar(bc.snull(dt1.Rows[0]["datasource"], ""));
                    string sphysical = bc.mpathr() + "/" + lempresa + "/upload/" + svid;
                    bc.grava_log("objeto", domstring + "//" + svid + "//" + sresult, sphysical, 1);
                    try {
                        // If the user's row names a workbook in arquivoex, other than "undefined",
                        // the file from upload/login is used together with the sheet in
                        // planilhaex. When that file is missing, the result is null.
                        DataTable dtu = bc.ExecutaSQLDataTable("Select * from usuarios where usuario='" + escapa_sql(login) + "' and empresa='" + escapa_sql(lempresa) + "'", bc.fconexaou(), "sqlite");
                        if (dtu != null && dtu.Rows.Count > 0) {
                            svid = bc.decifrar(bc.snull(dtu.Rows[0]["arquivoex"], ""));
                            bc.grava_log("arq excel", svid);
                            if (svid != "" && svid != "undefined") {
                                string sphysical1 = bc.mpathr() + "/" + lempresa + "/upload/" + login + "/" + svid;
                                if (!dentro_da_pasta(bc.mpathr() + "/" + lempresa + "/upload", sphysical1) || !System.IO.File.Exists(sphysical1)) {
                                    dt = null;
                                    goto fim;
                                }
                                sphysical = sphysical1;
                                sresult = bc.decifrar(bc.snull(dtu.Rows[0]["planilhaex"], ""));
                            }
                        }
                    }
                    catch {
                        dt = null;
                        goto fim;
                    }
                    bc.grava_log("plan excel", sresult);
                    // A blank sheet name gives null. All Excel branches jump to fim, so they never
                    // reach the offline cache write.
                    if (sresult == "" || !dentro_da_pasta(bc.mpathr() + "/" + lempresa + "/upload", sphysical)) {
                        dt = null;
                        goto fim;
                    }
                    try {
                        bc.grava_log("excel2", sphysical);
                        // A read error is only logged, so the result is then the empty table
                        // created earlier, not null.
                        dt = exceltodatatable(sphysical, sresult);
                    }
                    catch (Exception ex5) {
                        bc.grava_log("erro ao ler excel ", ex5.ToString());
                    }
                    goto fim;
                }
                else if (tipo == "Excel - SharePoint") {
                    // Le dados da planilha que foi baixada localmente em cache e atualizada
                    // antes da consulta. O campo 'datasource' guarda a aba da planilha.
                    string spsheetName = bc.decifrar(bc.snull(dt1.Rows[0]["datasource"], ""));
                    // Baixa a planilha Excel do SharePoint
                    // antes de consultar, para que o relatorio use dados atualizados.
                    string spcachedir = bc.mpathr() + "/" + lempresa + "/cache/sharepoint";
                    // The cached workbook is named after nome. The download below refreshes it,
                    // and when the download is skipped or fails, the existing cached copy is read.
                    string sppath = spcachedir + "/" + nome + ".xlsx";
                    bc.grava_log("excel-sharepoint objeto", nome + "//" + spsheetName, sppath, 1);
                    if (!dentro_da_pasta(spcachedir, sppath)) {
                        dt = null;
                        goto fim;
                    }
                    try {
                        string spcstring = bc.decifrar(bc.snull(dt1.Rows[0]["cstring"], ""));
                        if (!string.IsNullOrEmpty(spcstring)) {
                            string spconfig = bc.mpath(lempresa) + "/TXTs/config_" + lempresa + ".ini";
                            string sptenantid = bc.decifrar(bc.cread(spconfig, "sp-tenantid", "", 0));
                            string spclientid = bc.decifrar(bc.cread(spconfig, "sp-clientid", "", 0));
                            string spclientsecret = bc.decifrar(bc.cread(spconfig, "sp-clientsecret", "", 0));
                            // cstring holds JSON with siteId, driveId and itemPath. A missing
                            // siteId or driveId comes from the company config, and the download
                            // runs only when a tenant id and itemPath exist.
                            Newtonsoft.Json.Linq.JObject spparams = Newtonsoft.Json.Linq.JObject.Parse(spcstring);
                            string spsiteid = (string)spparams["siteId"] ?? "";
                            string spdriveid = (string)spparams["driveId"] ?? "";
                            string spitempath = (string)spparams["itemPath"] ?? "";
                            if (string.IsNullOrWhiteSpace(spsiteid)) {
                                spsiteid = bc.decifrar(bc.cread(spconfig, "sp-siteid", "", 0));
                            }
                            if (string.IsNullOrWhiteSpace(spdriveid)) {
                                spdriveid = bc.decifrar(bc.cread(spconfig, "sp-driveid", "", 0));
                            }
                            if (!string.IsNullOrEmpty(sptenantid) && !string.IsNullOrEmpty(spitempath)) {
                                Services.SharePointExcelService spexcel = new Services.SharePointExcelService(
                                    sptenantid, spclientid, spclientsecret);
                                // Baixa a planilha para o cache (generico, pasta cache/sharepoint)
                                if (!System.IO.Directory.Exists(spcachedir)) {
                                    System.IO.Directory.CreateDirectory(spcachedir);
                                }
                                spexcel.BaixarPlanilhaAsync(spsiteid, spdriveid, spitempath, sppath)
                                    .GetAwaiter()
                                    .GetResult();
                                bc.grava_log("excel-sharepoint download ok", nome, sppath, 1);
                            }
                        }
                    }
                    catch (Exception exsp) {
                        bc.grava_log("erro download sharepoint objeto", exsp.Message, sppath, 1);
                    }
                    if (spsheetName == "") {
                        dt = null;
                        goto fim;
                    }
                    try {
                        if (System.IO.File.Exists(sppath)) {
                            // A read error is only logged and leaves the empty table as the
                            // result, while a missing cached file gives null.
                            dt = exceltodatatable(sppath, spsheetName);
                        } else {
                            bc.grava_log("excel-sharepoint arquivo não encontrado", nome, sppath, 1);
                            dt = null;
                            goto fim;
                        }
                    }
                    catch (Exception ex6) {
                        bc.grava_log("erro ao ler excel-sharepoint", ex6.ToString(), "", 0);
                    }
                    goto fim;
                }
                else if (tipo == "Excel - OneDrive") {
                    string odsheetName = bc.decifrar(bc.snull(dt1.Rows[0]["datasource"], ""));
                    string odcachedir = bc.mpathr() + "/" + lempresa + "/cache/onedrive";
                    // The same cache scheme is used here under cache/onedrive. cstring JSON
                    // supplies driveId and itemPath, and a missing driveId comes from the company
                    // config.
                    string odpath = odcachedir + "/" + nome + ".xlsx";
                    bc.grava_log("excel-onedrive objeto", nome + "//" + odsheetName, odpath, 1);
                    if (!dentro_da_pasta(odcachedir, odpath)) {
                        dt = null;
                        goto fim;
                    }
                    try {
                        string odcstring = bc.decifrar(bc.snull(dt1.Rows[0]["cstring"], ""));
                        if (!string.IsNullOrEmpty(odcstring)) {
                            string odconfig = bc.mpath(lempresa) + "/TXTs/config_" + lempresa + ".ini";
                            string odtenantid = bc.decifrar(bc.cread(odconfig, "od-tenantid", "", 0));
                            string odclientid = bc.decifrar(bc.cread(odconfig, "od-clientid", "", 0));
                            string odclientsecret = bc.decifrar(bc.cread(odconfig, "od-clientsecret", "", 0));
                            Newtonsoft.Json.Linq.JObject odparams = Newtonsoft.Json.Linq.JObject.Parse(odcstring);
                            string oddriveid = (string)odparams["driveId"] ?? "";
                            string oditempath = (string)odparams["itemPath"] ?? "";
                            if (string.IsNullOrWhiteSpace(oddriveid)) {
                                oddriveid = bc.decifrar(bc.cread(odconfig, "od-driveid", "", 0));
                            }
                            if (!string.IsNullOrEmpty(odtenantid) && !string.IsNullOrEmpty(oditempath)) {
                                Services.OneDriveExcelService odexcel = new Services.OneDriveExcelService(
                                    odtenantid, odclientid, odclientsecret);
                                if (!System.IO.Directory.Exists(odcachedir)) {
                                    System.IO.Directory.CreateDirectory(odcachedir);
                                }
                                odexcel.BaixarPlanilhaAsync(oddriveid, oditempath, odpath)
                                    .GetAwaiter()
                                    .GetResult();
                                bc.grava_log("excel-onedrive download ok", nome, odpath, 1);
                            }
                        }
                    }
                    catch (Exception exod) {
                        bc.grava_log("erro download onedrive objeto", exod.Message, odpath, 1);
                    }
                    if (odsheetName == "") {
                        dt = null;
                        goto fim;
                    }
                    try {
                        if (System.IO.File.Exists(odpath)) {
                            // As with SharePoint, a read error leaves the empty table as the
                            // result and a missing cached file gives null.
                            dt = exceltodatatable(odpath, odsheetName);
                        } else {
                            bc.grava_log("excel-onedrive arquivo não encontrado", nome, odpath, 1);
                            dt = null;
                            goto fim;
                        }
                    }
                    catch (Exception exod2) {
                        bc.grava_log("erro ao ler excel-onedrive", exod2.ToString(), "", 0);
                    }
                    goto fim;
                }
                else if (tipo == "Excel - OneDrive Pessoal") {
                    string odpsheetName = bc.decifrar(bc.snull(dt1.Rows[0]["datasource"], ""));
                    string odpcachedir = bc.mpathr() + "/" + lempresa + "/cache/onedrive-pessoal";
                    string odpath = odpcachedir + "/" + nome + ".xlsx";
                    bc.grava_log("excel-onedrive-pessoal objeto", nome + "//" + odpsheetName, odpath, 1);
                    if (!dentro_da_pasta(odpcachedir, odpath)) {
                        dt = null;
                        goto fim;
                    }
                    // Tenta renovar refresh_token do INI e baixar planilha.
                    try {
                        string odpcstring = bc.decifrar(bc.snull(dt1.Rows[0]["cstring"], ""));
                        string odpconfig = bc.mpath(lempresa) + "/TXTs/config_" + lempresa + ".ini";
                        string odpclientid = bc.decifrar(bc.cread(odpconfig, "odpessoal-clientid", "", 0));
                        string odpclientsecret = bc.decifrar(bc.cread(odpconfig, "odpessoal-clientsecret", "", 0));
                        string odpredirecturi = bc.decifrar(bc.cread(odpconfig, "odpessoal-redirecturi", "", 0));
                        string odprefreshtoken = bc.decifrar(bc.cread(odpconfig, "odpessoal-refreshtoken", "", 0));
                        // The download needs a stored refresh token and an itemPath in cstring.
                        // Without them the current cached file, if any, is read.
                        if (!string.IsNullOrEmpty(odprefreshtoken) && !string.IsNullOrEmpty(odpcstring)) {
                            Newtonsoft.Json.Linq.JObject odpparams = Newtonsoft.Json.Linq.JObject.Parse(odpcstring);
                            string odpitempath = (string)odpparams["itemPath"] ?? "";
                            if (!string.IsNullOrEmpty(odpitempath)) {
                                Services.OneDrivePersonalService odppers = new Services.OneDrivePersonalService(
                                    odpclientid, odpclientsecret, odpredirecturi);
                                (string newAccess, string newRefresh) odptokens = odppers.RefreshAccessTokenAsync(odprefreshtoken)
                                    .GetAwaiter()
                                    .GetResult();
                                // The new token pair is encrypted and saved before the download,
                                // so the stored refresh token is the new one even if the download
                                // then fails.
                                bc.cwrite(odpconfig, "odpessoal-accesstoken", bc.Cifra(odptokens.newAccess, ""), bc.mpath(lempresa) + "/TXTs/");
                                bc.cwrite(odpconfig, "odpessoal-refreshtoken", bc.Cifra(odptokens.newRefresh, ""), bc.mpath(lempresa) + "/TXTs/");
                                if (!System.IO.Directory.Exists(odpcachedir)) {
                                    System.IO.Directory.CreateDirectory(odpcachedir);
                                }
                                odppers.BaixarPlanilhaAsync(odptokens.newAccess, odpitempath, odpath)
                                    .GetAwaiter()
                                    .GetResult();
                                bc.grava_log("excel-onedrive-pessoal objeto download inicial ok", nome, odpath, 1);
                            } else {
                                bc.grava_log("excel-onedrive-pessoal itemPath vazio", nome, "", 1);
                            }
                        } else {
                            bc.grava_log("excel-onedrive-pessoal sem refreshtoken - authorize primeiro via /OneDrivePersonalRedirect", nome, odpconfig, 1);
                        }
                    }
                    catch (Exception exodp) {
                        bc.grava_log("erro download inicial onedrive-pessoal objeto", exodp.Message, odpath, 1);
                    }
                    if (odpsheetName == "") {
                        dt = null;
                        goto fim;
                    }
                    try {
                        if (System.IO.File.Exists(odpath)) {
                            // The sheet is read from the cached file, whether it was just
                            // downloaded or left from an earlier run.
                            dt = exceltodatatable(odpath, odpsheetName);
                        } else {
                            bc.grava_log("excel-onedrive-pessoal cache não encontrado", nome, odpath, 1);
                            dt = null;
                            goto fim;
                        }
                    }
                    catch (Exception exodp2) {
                        bc.grava_log("erro ao ler excel-onedrive-pessoal", exodp2.ToString(), "", 0);
                    }
                    goto fim;
                }
                // Results of the XML, JSON, BigQuery, ODBC and text branches are saved to the
                // offline .dat file when the object is in the offline list. The path matches the
                // one the JSON cache read uses.
                if (ssql != "" && dt != null && ssqlq.Contains(sjson)) {
                    DataSet ds = new DataSet();
                    ds.Tables.Add(dt);
                    // The schema is written with the data so that the later ReadSchema call
                    // restores the column types.
                    XmlWriteMode mode = System.Data.XmlWriteMode.WriteSchema; // To include schema in the *.dat file
                    string filePath = bc.mpathr() + "/" + lempresa + "/intranet/" + modulo + "/dados_offline/" + sjson + extr + "_" + dashboardCurrentId + ".dat";
                    if (dentro_da_pasta(bc.mpathr() + "/" + lempresa + "/intranet/" + modulo + "/dados_offline", filePath)) {
                        ds.WriteXml(filePath, mode);
                    }
                }
                goto fim;
                //fim se existir conexão
            }

            if (tipo == "MariaDB") {
                string[] mconfig = null;
                if (System.IO.File.Exists(bc.mpathr() + "/" + lempresa + "/TXTs/config_" + lempresa + "_" + login + ".ini")) {
                    mconfig = System.IO.File.ReadAllLines(bc.mpathr() + "/" + lempresa + "/TXTs/config_" + lempresa + "_" + login + ".ini");
                }
                string[] mconfigemp = System.IO.File.ReadAllLines(bc.mpathr() + "/" + lempresa + "/TXTs/config_" + lempresa + ".ini");
                string mconf = Strings.Trim(bc.acha(mconfigemp, nome + "_cstring"));
                if (!string.IsNullOrEmpty(mconf)) {
                    if (mconfig != null) {
                        string apass = bc.acha(mconfig, nome + "_senha");
                        mconf = bc.decifrar(mconf);
                        mconf = Strings.Replace(mconf, "\r", " ", 1, -1);
                        mconf = Strings.Replace(mconf, "\n", " ", 1, -1);
                        mconf = Strings.Replace(mconf, "#senha#", apass);
                    }
                }
                if (empstringweb != "") {
                    empstringweb = bc.decifrar(empstringweb);
                    empstringweb = Strings.Replace(empstringweb, "\r", " ", 1, -1);
                    empstringweb = Strings.Replace(empstringweb, "\n", " ", 1, -1);
                    empstringweb = Strings.Replace(empstringweb, "#senha#", empsenhastring);
                }
                if (!string.IsNullOrEmpty(emptipostring)) {
                    emptipostring = bc.decifrar(emptipostring);
                }
                if (empstringweb != "") {
                    empstringweb = bc.decifrar(empstringweb);
                    empstringweb = Strings.Replace(empstringweb, "#senha#", bc.decifrar(Strings.Trim(bc.read(bc.mpathr() + "/" + lempresa + "/modulos.ini", "empsenhastringweb", "", lempresa))));
                }
                //Verificar se tem conexão para esse menu
                string uconf = Strings.Trim(bc.read(bc.mpathf("") + "/modulos.ini", Strings.Trim(login) + "_ustringWeb", "", lempresa));
                string tconf = Strings.Trim(bc.read(bc.mpath("") + "/" + lempresa + "/modulos.ini", login + "_tconexao", "", lempresa));
                if (!string.IsNullOrEmpty(tconf)) {
                    tconf = bc.decifrar(tconf);
                }
                if (!string.IsNullOrEmpty(uconf)) {
                    uconf = bc.decifrar(uconf);
                }
                if (string.IsNullOrEmpty(uconf)) {
                    uconf = bc.acha(mconfig, nome + "_cstring");
                    tconf = bc.acha(mconfig, nome + "_tipo");
                }
                if (!string.IsNullOrEmpty(uconf)) {
                    uconf = bc.decifrar(uconf);
                    uconf = Strings.Replace(uconf, "\r", " ", 1, -1);
                    uconf = Strings.Replace(uconf, "\n", " ", 1, -1);
                    uconf = Strings.Replace(uconf, "#senha#", bc.decifrar(bc.read(bc.mpathr() + "/" + lempresa + "/modulos.ini", login + "_usenhawebstring", null, lempresa)));
                }
                if (login == "adm" || login == "master") {
                    uconf = "";
                    tconf = "";
                }
                if (!string.IsNullOrEmpty(Strings.Trim(uconf))) {
                    tipo = tconf;
                }
                if (string.IsNullOrEmpty(Strings.Trim(uconf)) & !string.IsNullOrEmpty(Strings.Trim(empstringweb))) {
                    uconf = empstringweb;
                    tipo = emptipostring;
                }
                if (string.IsNullOrEmpty(Strings.Trim(uconf)) & !string.IsNullOrEmpty(Strings.Trim(mconf))) {
                    uconf = mconf;
                }
                //fim Verificar

                string spath = bc.mpath("") + "/datasources/" + modulo;
                spath = spath.Replace(@"/", @"\");
                string textFromFile = "";
                if (!dentro_da_pasta(spath, spath + "/" + sjson + ".ini") || !System.IO.File.Exists(spath + "/" + sjson + ".ini")) {
                    dt = null;
                    goto fim;
                }
                using (StreamReader sr = new StreamReader(spath + "/" + sjson + ".ini", Encoding.UTF8)) {
                    while (sr.Peek() != -1) {
                        textFromFile = textFromFile + " " + sr.ReadLine() + "\n";
                    }
                    sr.Close();
                }

                DataTable dts = bc.ExecutaSQLDataTable(textFromFile, uconf, "mysql");
                dt = dts;
                goto fim;
            }
            // No connection record matched the name, so the result is null.
            dt = null;
            goto fim;
            }
            catch (Exception ex) {
                bc.grava_log("Erro dataloading...",ex.Message);
                // These two reader exception types are logged and then rethrown with their stack,
                // so the caller sees them instead of a null.
                if (ex is Services.JsonApiConnectionReader.OfflineUnavailableException
                    || ex is Services.JsonApiConnectionReader.LoadException)
                {
                    throw;
                }
                // For JSON connections any other error falls back to the data stored for sjson
                // through bc.getj. All other types return null.
                if (tipo == "json") {
                    dt = bc.getj(sjson, bc.mpathr() + "/" + lempresa, modulo);
                    goto fim;
                }
                dt = null;
            }
        // Every branch ends here, so dt holds the result or null.
        fim:
            return dt;
        }

    }
}
