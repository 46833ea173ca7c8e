/*
 * Builds offline copies of dashboard data and loads the rows behind dashboard object sources.
 * extractdatasourc is guarded by a Hangfire attribute and a lock file in the temp folder. It opens
 * a saved dashboard XML and regenerates a DevExpress extract file for each requested SQL source.
 * It then rebinds the items and parameters that used that source to the extract, while object
 * sources go to le_objetos with "atualizar". le_objetos finds the named connection in SQLite
 * tables, then pages through a JSON web API or runs a saved SQL file.
 * SQLDataSource_ConfigureDataConnection turns the context packed into each SQL connection string
 * into real connection parameters.
 */
using TelleNo.Architecture.Web.Controllers;
using TelleNo.Architecture.Web.Services;
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using Hangfire;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Reflection;
using RestSharp;

namespace BIWeb
{
    

    /// <summary>
    /// Has only static members, and each method makes its own BaseController for logging, SQL and
    /// config access, so no state is kept in the class between calls.
    /// </summary>
    public class gera_offline
    {

        /// <summary>
        /// Hangfire takes a lock on this job method with a 1000-second timeout, so a second queued
        /// run waits instead of overlapping; the lock file below adds a check based on the
        /// process's temp folder.
        /// </summary>
        [DisableConcurrentExecution(timeoutInSeconds:1000)]
        public static void extractdatasourc(string vpathx, string nomedatasource, string login, string dashboardcurrentid, string lempresa, string modulo, string raiz, string extractdir)
        {
            // ok is never changed, so the "ok | ..." test before the dashboard rewrite always
            // holds.
            bool ok = true;
            // Every call uses the same lock path under the temp folder, so only one run can hold
            // it open at a time.
            string lockfile = Path.Combine(Path.GetTempPath(), "gera_offline.lock");
            FileStream? lockstream = null;
            // par supplies logging (grava_log) and ini writing (wwrite) for the whole run, and is
            // also used by the finally block when releasing the lock fails.
            BaseController par = new BaseController();
            try

            {
                // Opening with FileShare.None throws an IOException while another handle holds the
                // file; that reaches the outer catch, which returns without doing any work. The
                // handle stays open until the finally block.
                lockstream = new FileStream(lockfile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                File.SetLastWriteTime(lockfile, DateTime.Now);
                // jsonzsempre is fixed to "true", so the "file missing or always" tests below
                // always pass and every matching source is regenerated on each run.
                string jsonzsempre = "true";
                try
                {
                    var vxc = new DevExpress.DashboardCommon.Dashboard();
                    // A missing dashboard file skips all the work, but the finish message is still
                    // logged.
                    if (File.Exists(vpathx))
                    {
                        // The caller's extract directory is created here, although the .dat paths
                        // built below come from raiz, lempresa and modulo.
                        if (!Directory.Exists(extractdir))
                        {
                            Directory.CreateDirectory(extractdir);
                        }
                        // The dashboard is read twice. vxc, the DevExpress object model, supplies
                        // the data sources and their connections. doc, the raw XML, is the copy
                        // that gets edited and saved back.
                        vxc.LoadFromXml(vpathx);
                        XDocument doc = XDocument.Load(vpathx);
                        string nomedata = nomedatasource;
                        // The requested names are comma-separated, so "Vendas,Estoque" gives two
                        // entries; an empty argument skips the whole loop at the next test.
                        string[] datas = Strings.Split(nomedata, ",", -1, CompareMethod.Binary);
                        if (!string.IsNullOrEmpty(nomedata))
                        {
                            for (int id = 0; id <= datas.Length - 1; id += 1)
                            {
                                // Object data sources are not matched against the requested names;
                                // each one found in the dashboard takes the else branch further
                                // down.
                                foreach (object item in vxc.DataSources)
                                {
                                    if (item is DashboardSqlDataSource)
                                    {
                                        DashboardSqlDataSource sqldata = item as DashboardSqlDataSource;
                                        // Only SQL sources whose Name is in the requested list are
                                        // extracted.
                                        if (datas.Contains(sqldata.Name))
                                        {
                                            string conecao = sqldata.ConnectionName;
                                            var nomedat = sqldata.Name;
                                            string path = "";
                                            // path becomes the first query's name. It names the
                                            // extract, its .dat file and the "_offline" component,
                                            // and it stays empty when the source has no queries.
                                            if (sqldata.Queries.Count > 0)
                                            {
                                                try
                                                {
                                                    path = sqldata.Queries[0].Name;
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failure reading the query name is logged and
                                                    // path stays empty, so the file name then starts
                                                    // with "_" followed by the dashboard id.
                                                    par.grava_log("Erro ao criar modo offline: Datamember não existe!", "", "", 1);
                                                }
                                            }
                                            string extension = "";
                                            // With raiz "R", lempresa "E", modulo "M", query "Q"
                                            // and dashboard id "7" it gives
                                            // "R/E/intranet/M/dados_offline/Q_7.dat".
                                            string extractfilename = raiz + "/" + lempresa + "/intranet/" + modulo + "/dados_offline/" + path + "" + extension + "_" + dashboardcurrentid + ".dat";
                                            // Logs the target file and the connection name before
                                            // the attempt.
                                            par.grava_log("extract2", extractfilename, conecao, 1);
                                            if (!File.Exists(extractfilename) | jsonzsempre == "true")
                                            {
                                                try
                                                {

                                                    // The connection string becomes nine "|"-separated
                                                    // fields: raiz/lempresa, lempresa, login and six
                                                    // empty ones. SQLDataSource_ConfigureDataConnection
                                                    // splits them back apart. With raiz "R" and lempresa
                                                    // "E" it reads "R/E/TXTs/config_E.ini", the same ini
                                                    // that is written at the end of this branch.
                                                    sqldata.Connection.ConnectionString = raiz + "/" + lempresa;
                                                    sqldata.Connection.ConnectionString += "|" + lempresa;
                                                    sqldata.Connection.ConnectionString += "|" + login;
                                                    sqldata.Connection.ConnectionString += "|";
                                                    sqldata.Connection.ConnectionString += "|";
                                                    sqldata.Connection.ConnectionString += "|";
                                                    sqldata.Connection.ConnectionString += "|";
                                                    sqldata.Connection.ConnectionString += "|";
                                                    sqldata.Connection.ConnectionString += "|";
                                                    // The handler is attached before the extract is
                                                    // filled because filling connects through this
                                                    // source, which raises ConfigureDataConnection; that
                                                    // is where the packed fields become real parameters.
                                                    sqldata.ConfigureDataConnection += new ConfigureDataConnectionEventHandler(SQLDataSource_ConfigureDataConnection);
                                                    // The extract wraps this SQL source with path as its
                                                    // data member. Its name and component name are path
                                                    // plus "_offline", and its file is extractfilename.
                                                    DashboardExtractDataSource extract = CreateExtractDataSource(path, conecao, extractfilename, sqldata, null);
                                                    if (extract != null)
                                                    {
                                                        // An existing file is refreshed with the static
                                                        // UpdateFile task, whose two callbacks do nothing,
                                                        // and Wait blocks the job until the task ends. A
                                                        // missing file is built from scratch with
                                                        // UpdateExtractFile.
                                                        if (File.Exists(extractfilename))
                                                        {
                                                            try
                                                            {

                                                                Task tarefa = DashboardExtractDataSource.UpdateFile(
                                            extract, (fileName, result) =>
                                            {
                                                return;
                                            },
                                            (fileName, result) =>
                                            {
                                                return;
                                            });
                                                                tarefa.Wait();
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                par.grava_log("erro ao gerar etl: ", path, ex.Message, 1);
                                                            }

                                                        }
                                                        else
                                                        {
                                                            extract.UpdateExtractFile();
                                                        }
                                                        par.grava_log("atualizado offline: ", path, "", 1);
                                                    }

                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failure while building the extract is logged
                                                    // with the query name, and the XML rewrite below
                                                    // still runs.
                                                    par.grava_log("erro ao gerar etl: ", path, ex.Message, 1);
                                                }
                                                try

                                                {
                                                    if (ok | jsonzsempre != "true")
                                                    {
                                                        string componentName = "";
                                                        // Finds the source's element in the XML by its Name
                                                        // attribute and reads its ComponentName, the value
                                                        // that items and parameters use to refer to it. An
                                                        // element without a Name attribute throws here, and
                                                        // the rewrite is then skipped through the catch
                                                        // below.
                                                        var xElement = doc.Descendants("Dashboard").Descendants("DataSources").Elements().FirstOrDefault(d => d.Attribute("Name").Value == nomedat);
                                                        if (xElement != null)
                                                        {
                                                            componentName = xElement.Attribute("ComponentName").Value;
                                                        }
                                                        // With raiz "R" and lempresa "E" this gives
                                                        // "R/E/TXTs/config_E.ini".
                                                        var iniPath = raiz + "/" + lempresa + "/TXTs/config_" + lempresa + ".ini";
                                                        iniPath = iniPath.Replace("/", "/");
                                                        string atdatan = "";
                                                        bool ok1 = false;

                                                        var targetItems = doc.Descendants("Dashboard").Descendants("Items").Elements();
                                                        if (targetItems != null)
                                                        {
                                                            // Every dashboard item bound to the source's
                                                            // component name is rebound to path plus "_offline",
                                                            // the component name CreateExtractDataSource gives
                                                            // the extract. atdatan keeps the old value of the
                                                            // last item that matched.
                                                            var teete = targetItems.Where(d => ((string)d.Attribute("DataSource") ?? "") == (componentName ?? ""));
                                                            if (teete != null)
                                                            {
                                                                foreach (var t in teete)
                                                                {
                                                                    atdatan = t.Attribute("DataSource").Value;
                                                                    t.Attribute("DataSource").Value = path + "_offline";
                                                                    ok1 = true;
                                                                }
                                                            }
                                                        }
                                                        // Parameters are redirected to the query name plus
                                                        // "_offline", the same basis as the items.
                                                        var parameterElement = doc.Descendants("Dashboard").Descendants("Parameters").Descendants("Parameter").Elements().Where(d => ((string)d.Attribute("DataSourceName") ?? "") == (componentName ?? ""));
                                                        if (parameterElement != null)
                                                        {
                                                            iniPath = iniPath.Replace("/", "/");
                                                            foreach (var t in parameterElement)
                                                            {
                                                                t.Attribute("DataSourceName").Value = path + "_offline";
                                                                ok1 = true;
                                                            }
                                                        }
                                                        // The XML is saved and the ini written only when at
                                                        // least one item or parameter changed. On a later
                                                        // run the items already name the "_offline"
                                                        // component, so nothing matches, ok1 stays false and
                                                        // neither file is written again.
                                                        if (ok1)
                                                        {
                                                            // Saving to vpathx changes the dashboard file
                                                            // itself. Reloading doc means later sources in this
                                                            // run edit the saved text.
                                                            doc.Save(vpathx);
                                                            doc = XDocument.Load(vpathx);
                                                            // Stores the previous component name atdatan under a
                                                            // key made from module, dashboard id and query:
                                                            // modulo "M", id "7" and query "Q" give
                                                            // "M_7_Q_offline".
                                                            par.wwrite(iniPath, modulo + "_" + dashboardcurrentid + "_" + path + "_offline", atdatan, raiz + "/" + lempresa + "/TXTs/" + modulo);
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    par.grava_log("Erro ao gerar offline: ", path, ex.Message, 1);
                                                }
                                            }
                                        }
                                    }
                                    else if (item is DashboardObjectDataSource)
                                    {
                                        // The object source's name is both the connection name
                                        // handed to le_objetos and the stem of the .dat file
                                        // checked here.
                                        DashboardObjectDataSource objdata = (DashboardObjectDataSource)item;
                                        string nomedataob = objdata.Name;
                                        string path = objdata.Name;
                                        string extension = "";
                                        string extractfilename = raiz + "/" + lempresa + "/intranet/" + modulo + "/dados_offline/" + path + "" + extension + "_" + dashboardcurrentid + ".dat";
                                        if (!File.Exists(extractfilename) || jsonzsempre == "true")
                                        {
                                            // le_objetos gets "atualizar", so it never serves its
                                            // cached file. When the module's offline list names
                                            // the source, it writes fresh rows to its own .dat
                                            // path. The returned table is not used here.
                                            var fffg = le_objetos(path, "", lempresa, modulo, login, dashboardcurrentid, "atualizar");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Logged after every run that got the lock, including runs where the dashboard
                    // file was missing.
                    par.grava_log("Finalizou geração offline: ", lempresa, modulo + "/" + dashboardcurrentid, 1);
                }
                catch (Exception ex)
                {
                    par.grava_log("Erro ao gerar offline: ", ex.Message, "", 1);
                }
                // The three-second pause keeps the lock held a little longer before the finally
                // block releases it.
                Thread.Sleep(3000);
                return;
            }
            catch (IOException ioEx)
            {
                // File is locked → another instance is running
                
                return;
            }
            finally
            {
                // Ensure lock is released
                if (lockstream != null)
                {
                    // Only a run that opened the lock reaches this cleanup. A run that failed to
                    // open it has lockstream null, so it leaves the other run's lock file in
                    // place.
                    try
                    {
                        // The stream is closed before File.Delete because the handle was opened
                        // with no sharing.
                        lockstream.Close();
                        File.Delete(lockfile);
                    }
                    catch (Exception exx)
                    {
                        par.grava_log("Erro ao liberar lock: ", exx.Message, "", 1);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the SSL check reported no errors. Used as the validation
        /// callback, it rejects any certificate with a name, chain or availability error.
        /// </summary>
        public static bool AcceptAllCertifications(object sender, X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside an SQL string literal: "d'agua" becomes
        /// "d''agua". Null becomes an empty string.
        /// </summary>
        private static string aspas(string valor)
        {
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Loads the rows of a named connection. A row of type "json" returns the cached offline
        /// table when allowed, or else pages through the web API; a row of type "ODBC" runs the SQL
        /// saved for it. Either result is written to the offline .dat file when the module's
        /// offline list names the source. A failure on a json row returns par.getj's table, and a
        /// missing connection row returns null.
        /// </summary>
        public static DataTable le_objetos(string nome, string templ, string lempresa, string modulo, string login, string dashboardCurrentId, string atualizar)
        {
            BaseController par = new BaseController();

            string repl = "";
            string conecta = "";
            string username = "";
            string password = "";
            string tipobancoweb = "";
            string tipobancoli = "";
            string usenhawebstring = "";
            string debtstring = "";
            // The company row from the SQLite empresas table. Its string, type and password fields
            // are read only by the last connection branch below, and they stay empty when no row
            // is found.
            DataTable emp = par.ExecutaSQLDataTable("Select * from empresas where empresa='" + aspas(lempresa) + "'", par.fconexaoemp(), "sqlite", "", "", 0, null, "", false);
            if (emp != null)
                if (emp.Rows.Count > 0)
                {
                    conecta = par.snull(emp.Rows[0]["empstringweb"], "");
                    usenhawebstring = par.snull(emp.Rows[0]["empsenhastringweb"], "");
                    tipobancoli = par.snull(emp.Rows[0]["emptipostring"], "");
                    debtstring = par.snull(emp.Rows[0]["empsenhastring"], "");
                }
            try
            {
                // The row for this user is tried first.
                DataTable dt = par.ExecutaSQLDataTable("Select * from conexoes where nome='" + aspas(nome) + "' and empresa='" + aspas(lempresa) + "' and usuario='" + aspas(login) + "'", par.fconexaocon(), "sqlite", "", "", 0, null, "", false);
                // The company-wide retry runs only when the first query returns null. An empty
                // table does not trigger it and leads to the no-row path.
                if (dt == null) dt = par.ExecutaSQLDataTable("Select * from conexoes where nome='" + aspas(nome) + "' and empresa='" + aspas(lempresa) + "'", par.fconexaocon(), "sqlite", "", "", 0, null, "", false);
                if (dt != null && dt.Rows.Count > 0)
                    {
                        string connome = par.snull(dt.Rows[0]["nome"], "");
                        tipobancoweb = par.snull(dt.Rows[0]["tipo"], "");
                        // Both values are decrypted. An empty autenticacao becomes "Basic", the
                        // scheme name later used for the header built from login and senha. The
                        // decrypted bget value is only compared with "True", to choose GET over
                        // POST.
                        username = par.decifrar(par.snull(dt.Rows[0]["autenticacao"], ""), false, false, "");
                        password = par.decifrar(par.snull(dt.Rows[0]["bget"], ""), false, false, "");
                        if (username == "")
                            username = "Basic";
                        // repl keeps the full original name, which is used as the offline-list
                        // key, in the .dat and .json file names and for the fallback table. nome
                        // is trimmed: "vendas_net||x" loses "_net" and is cut at "||", becoming
                        // "vendas".
                        repl = nome;
                        nome = Strings.Replace(nome, "_net", "", 1, -1, CompareMethod.Binary);

                        DataTable temp = new DataTable();
                        int pi = Strings.InStr(nome, "||", CompareMethod.Binary);
                        if (pi > 0)
                        {
                            nome = Strings.Mid(nome, 1, pi - 1);
                        }
                        // The offline list is read from the company's modulos.ini under a key such
                        // as "M_7_offline" for module "M" and dashboard "7". It is a comma list,
                        // and repl must equal one whole item.
                        string modofline = par.read(par.mpathr() + "/" + lempresa + "/modulos.ini", modulo + "_" + dashboardCurrentId + "_offline", "", lempresa, 0, null);
                        string[] modofline1 = Strings.Split(modofline, ",", -1, CompareMethod.Binary);

                        string extractot = "";
                        if (tipobancoweb == "json")
                        {
                            string Proxy = par.decifrar(par.snull(dt.Rows[0]["servidor"], ""), false, false, "");
                            // extractot comes from par.temustring, the controller's four-argument
                            // method, not the six-argument one in this class. It goes into the
                            // .dat name between repl and the dashboard id.
                            extractot = par.temustring(repl, login, lempresa, modulo).extr;
                            // The cached file is used only when the source is listed and the
                            // caller did not pass "atualizar". extractdatasourc always passes it,
                            // so it never reads from here. A missing file falls through to the
                            // live request.
                            if (modofline != "" && modofline1.Contains(repl) && atualizar != "atualizar") // verifica se é modoffline se é para atualizar
                            {
                                DataSet dafils = new DataSet();
                                string extractFilename = par.mpathr() + "/" + lempresa + "/intranet/" + modulo + "/dados_offline/" + repl + extractot + "_" + dashboardCurrentId + ".dat";
                                if (File.Exists(extractFilename))
                                {
                                    // ReadSchema restores the column types written with
                                    // WriteSchema below, and the first table is returned as it is.
                                    dafils.ReadXml(extractFilename, XmlReadMode.ReadSchema);

                                    DataTable return_table = new DataTable();
                                    return_table = dafils.Tables[0];
                                    return return_table;
                                }
                            }
                            // When JsonApiConnectionReader accepts the row, it does the whole
                            // request and its table is returned. Nothing below runs, not even the
                            // offline file write.
                            if (JsonApiConnectionReader.Enabled(dt.Rows[0]))
                            {
                                return JsonApiConnectionReader.Read(par, dt.Rows[0], lempresa, false, null, default, null);
                            }

                            // site is the decrypted servidor value. Proxy came from the same
                            // column; when it is non-empty it is decrypted once more and replaces
                            // site.
                            string site = par.decifrar(par.snull(dt.Rows[0]["servidor"], ""), false, false, "");
                            if (!string.IsNullOrEmpty(Proxy))
                            {
                                Proxy = par.decifrar(Proxy, false, false, "");
                                site = Proxy;
                            }

                            // usuariot, the token source, comes from the datasource column and is
                            // decrypted a second time when non-empty. It can be a literal bearer
                            // token, a "post:" value or a URL that returns a token.
                            string usuariot = par.decifrar(par.snull(dt.Rows[0]["datasource"], ""), false, false, "");
                            string datasource = par.decifrar(par.snull(dt.Rows[0]["datasource"], ""), false, false, "");
                            if (!string.IsNullOrEmpty(datasource))
                            {
                                datasource = par.decifrar(datasource, false, false, "");
                                par.grava_log("token", "", "", 0);
                                if (!string.IsNullOrEmpty(datasource))
                                {
                                    usuariot = datasource;
                                }
                            }
                            else if (!string.IsNullOrEmpty(usuariot))
                            {
                                usuariot = par.decifrar(usuariot, false, false, "");
                            }
                            string erroj = "";
                            string mask_data = par.snull(dt.Rows[0]["mask_data"], "");
                            string usuario_site = par.decifrar(par.snull(dt.Rows[0]["login"], ""), false, false, "");
                            string senhasite = par.decifrar(par.snull(dt.Rows[0]["senha"], ""), false, false, "");
                            // ServicePointManager settings are process-wide statics. TLS 1.2 and
                            // this callback therefore apply to every request made through it in
                            // the process, and "=" replaces any callback set before.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(AcceptAllCertifications);
                            HttpClient httpClient;
                            httpClient = new System.Net.Http.HttpClient();

                            // par.repc is applied to the URL with mask_data and login before the
                            // page loop fills its placeholders.
                            site = par.repc(site, "", mask_data, login, "", "");

                            string parametrosu = par.snull(dt.Rows[0]["parameters"], "");  
                            string phead = par.snull(dt.Rows[0]["pheader"], "");
                            // JsonApiHeaders.Split gives the header entries; the page loop later
                            // splits each one at its first comma into a name and a value.
                            string[] heads = JsonApiHeaders.Split(phead);
                            // The parameters get the same repq and repc treatment, then single
                            // quotes become double quotes, so a='x' is sent as a="x".
                            parametrosu = par.repc(par.repq(parametrosu, ""), "", mask_data, "", "", "").Replace('\''.ToString(), "\"");
                            if (!string.IsNullOrEmpty(Strings.Trim(usuariot)))
                            {
                                par.grava_log("parameters json", parametrosu, "", 0);
                                // With a "post:" prefix, the rest of the text is a personal token:
                                // "post:abc" gives "abc". It is exchanged for an access token by a
                                // POST to the cstring URL, and the first cell of the response,
                                // turned into a table, becomes the bearer token.
                                if (Strings.Mid(usuariot, 1, 5) == "post:")
                                {
                                    var urlt = par.snull(dt.Rows[0]["cstring"], "");
                                    var postt = Strings.Mid(usuariot, 6);
                                    var client = new RestClient(urlt);
                                    var request = new RestRequest();
                                    request.Method = Method.Post;
                                    request.AddHeader("personal_token", postt);
                                    request.AddHeader("Content-Type", "application/json");
                                    request.AddParameter("grant_type", "personal", true);
                                    request.AddParameter("personal_token", postt, true);
                                    var response = client.Execute<string>(request);

                                    var token_acess = JObject.Parse(response.Content);

                                    DataSet dsjs = new DataSet();
                                    DataTable tempjs = dsjs.Tables.Add();
                                    temp = par.JsonToDataTable(token_acess.ToString(), "");
                                    if (temp != null)
                                        if (temp.Rows.Count > 0)
                                        {
                                            usuariot = temp.Rows[0][0].ToString();
                                            // A token starting with "4" sets erroj, and the check
                                            // after this block then returns par.getj's table
                                            // without calling the API.
                                            if (Strings.Mid(usuariot, 1, 1) == "4")
                                            {
                                                erroj = "erroj";
                                            }
                                        }

                                }

                                else if (Strings.InStr(Strings.LCase(usuariot), "http", CompareMethod.Binary)>0)
                                {
                                    // Any other value containing "http" is fetched with GET. Its
                                    // JSON goes through the same parser chain used for page data,
                                    // and the first cell of the first row becomes the token.
                                    string output11 = httpClient.GetStringAsync(usuariot).Result;

                                    try
                                    {
                                        DataSet ds0 = JsonConvert.DeserializeObject<DataSet>(output11);
                                        temp = ds0.Tables[0];
                                    }
                                    catch (Exception e)
                                    {
                                        try
                                        {
                                            temp = JsonConvert.DeserializeObject<DataTable>(output11);
                                        }
                                        catch (Exception exa)
                                        {
                                            try
                                            {
                                                DataTable tempj = par.GetDataTableFromJsonString(output11);
                                                temp = par.AutoConvertColumnTypes(tempj);
                                            }
                                            catch (Exception eta)
                                            {
                                                // All typed parsers have failed by this point, and
                                                // temp is still the empty table created above, so
                                                // each array element, or the single object, is
                                                // merged into it.
                                                JToken jsonwt = JToken.Parse(output11);
                                                //1 verifica se é array
                                                if (jsonwt.Type == JTokenType.Array)
                                                {
                                                    JArray arrayjt = JArray.Parse(output11);

                                                    DataSet ds = new DataSet();
                                                    DataTable table = ds.Tables.Add();
                                                    foreach (var item in arrayjt)
                                                    {
                                                        DataTable tempj = par.JsonToDataTable(item.ToString(), "");
                                                        temp.Merge(tempj, false);
                                                    }
                                                }
                                                else // se não é array verifica se é um objeto
                                                {

                                                    JObject nodes = JObject.Parse(output11);
                                                    DataSet ds = new DataSet();
                                                    DataTable table = ds.Tables.Add();
                                                    DataTable tempj = par.JsonToDataTable(nodes.ToString(), "");
                                                    temp.Merge(tempj, false);
                                                }
                                            }
                                        }
                                    }

                                    if (temp != null)
                                    {
                                        if (temp.Rows.Count > 0)
                                        {
                                            usuariot = temp.Rows[0][0].ToString();
                                            if (Strings.Mid(usuariot, 1, 1) == "4")
                                            {
                                                erroj = "erroj";
                                            }
                                        }
                                        // temp is cleared after the token is taken, so it does not
                                        // carry over into the page loop.
                                        temp = null;

                                    }
                                }
                                // An error token returns the fallback table from par.getj without
                                // requesting any data page.
                                if (erroj == "erroj") return par.getj(repl, par.mpathr() + "/" + lempresa, modulo);

                                // The token becomes the Bearer header on httpClient, the client
                                // that the parameter route of the page loop uses.
                                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", usuariot);
                            }
                            // A site login replaces that Bearer header. Login "u" and password "p"
                            // give "u:p", which is Base64 "dTpw", sent under the scheme from
                            // autenticacao ("Basic" by default).
                            if (!string.IsNullOrEmpty(Strings.Trim(usuario_site)))
                            {
                                string formatm = "{0}:{1}";
                                string arq = Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format(formatm, usuario_site, senhasite)));
                                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(username, arq);
                            }
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            // This adds a second delegate to the process-wide callback instead of
                            // replacing it; the delegate has the same no-errors rule as
                            // AcceptAllCertifications.
                            ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
                            {
                                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                            };
                            // Paging settings from the row. ncontador names the total-count field
                            // and incremento is a fixed offset step. campochave names a key column
                            // whose last value fills "#" + campochave + "#". camporesult is passed
                            // to JsonToDataTable, and campoarray drives the bracket removal in the
                            // second template branch.
                            string ncontador = par.snull(dt.Rows[0]["ncontador"], "");
                            string incremento = par.snull(dt.Rows[0]["incremento"], "");
                            string campochave = par.snull(dt.Rows[0]["campochave"], "");

                            string camporesult = par.snull(dt.Rows[0]["camporesult"], "");
                            string campoarray = par.snull(dt.Rows[0]["campoarray"], "");
                            // Loop state: id is the last key seen, inrec the offset put into the
                            // URL, ixx the first page's size, qteiterar the running count
                            // (starting at -1) and ixxx the total read from ncontador.
                            int id = 0;
                            int inrec = 0;
                            int ixx = 0;
                            int qteiterar = -1;
                            int ixxx = 0;
                            temp = null;

                            DataTable temp1 = new DataTable();
                            int pik = 0;
                            string npikf = "";
                            string[] npikfs = null;
                            // Runs at least once, since qteiterar starts at -1 and ixxx at 0, and
                            // repeats while the count is below the total. With no total, one
                            // non-empty page ends it. With a total of 250, no incremento and pages
                            // of 100, 100 and 50, qteiterar goes 99, 199, 249, so a fourth request
                            // is made and its empty page breaks the loop.
                            while (qteiterar < ixxx)
                            {

                                try
                                {

                                    // "#x-inicio#" and "#page#" both take the offset inrec. With
                                    // no incremento and a first page of 100 rows, inrec is 0, then
                                    // 100, then 200.
                                    string site1 = Strings.Replace(site, "#x-inicio#", Strings.Trim(inrec.ToString()), 1, -1, CompareMethod.Binary);
                                    site1 = Strings.Replace(site1, "#page#", Strings.Trim(inrec.ToString()), 1, -1, CompareMethod.Binary);
                                    site1 = Strings.Replace(site1, '#'.ToString() + campochave + '#', id.ToString(), 1, -1, CompareMethod.Binary);
                                    // Headers go onto the shared httpClient only on the first
                                    // page, when qteiterar is -1; later pages reuse them.
                                    if (phead != "" && qteiterar == -1)
                                    {
                                        try
                                        {
                                            for (int hi = 0; hi < heads.Length; hi++)
                                            {
                                                // A count of 2 keeps later commas in the value:
                                                // "Accept, a,b" gives the name "Accept" and the
                                                // value "a,b". Entries without a comma are skipped.
                                                string[] hparts = heads[hi].Split(new char[] { ',' }, 2);
                                                if (hparts.Length >= 2)
                                                {
                                                    // The headers are added to the shared client on the
                                                    // first page only, and later pages reuse them.
                                                    httpClient.DefaultRequestHeaders.Add(hparts[0].Trim(), hparts[1].Trim());
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                    string output = "";
                                    // A non-empty parameter string selects the httpClient route;
                                    // otherwise a new client is built for each page.
                                    if (!string.IsNullOrEmpty(Strings.Trim(parametrosu)))
                                    {
                                        // Only a decrypted bget of exactly "True" selects GET.
                                        if (password != "True")
                                        {
                                            // HTTP POST - envia os parâmetros no corpo como JSON
                                            Dictionary<string, string> parametrosDict = new Dictionary<string, string>();

                                            // Each pair must split on "=" into exactly two parts.
                                            // "a=1, b=2" becomes {"a":"1","b":"2"}, while "c=d=e"
                                            // or a bare "f" is dropped, and a repeated key keeps
                                            // its last value.
                                            string[] parametrosArray = parametrosu.Split(',');
                                            foreach (string par1 in parametrosArray)
                                            {
                                                string[] chaveValor = par1.Trim().Split('=');
                                                if (chaveValor.Length == 2)
                                                {
                                                    parametrosDict[chaveValor[0]] = chaveValor[1];
                                                }
                                            }
                                            var jsonContent = JsonConvert.SerializeObject(parametrosDict);
                                            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                                            // post_json gets the shared httpClient with its auth
                                            // and first-page headers; GetAwaiter().GetResult()
                                            // blocks the thread until the body arrives.
                                            output = par.post_json(site1, httpClient, content).GetAwaiter().GetResult();
                                        }
                                        else
                                        {
                                            // HTTP GET - adiciona os parâmetros na URL
                                            site1 = site1 + "?" + parametrosu;
                                            output = par.get_json(site1, "").GetAwaiter().GetResult();
                                        }
                                    }
                                    else
                                    {
                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                        ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(AcceptAllCertifications);
                                        // A new client is made for every page on this route, so
                                        // its auth and configured headers are added each time. The
                                        // Bearer token takes precedence over the site login when
                                        // both exist.
                                        var client = new System.Net.Http.HttpClient();

                                        if (usuariot != "")
                                        {
                                            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", usuariot);
                                            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                                            client.DefaultRequestHeaders.Add("access-token", "<ACCESS_TOKEN>");
                                            client.DefaultRequestHeaders.Add("secret-access-token", "<SECRET_ACCESS_TOKEN>");
                                        }
                                        else if (!string.IsNullOrEmpty(Strings.Trim(usuario_site)))
                                        {
                                            string formatm = "{0}:{1}";
                                            string arq = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format(formatm, usuario_site, senhasite)));
                                            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(username, arq);
                                            par.grava_log("autenticacao4", username, usuario_site, 1);
                                        }
                                        if (phead != "")
                                        {
                                            try
                                            {
                                                for (int hi = 0; hi < heads.Length; hi++)
                                                {
                                                    string[] hparts = heads[hi].Split(new char[] { ',' }, 2);
                                                    if (hparts.Length >= 2)
                                                    {
                                                        client.DefaultRequestHeaders.Add(hparts[0].Trim(), hparts[1].Trim());
                                                    }
                                                }
                                            }
                                            catch { }
                                        }
                                        output = par.DownloadJsonData(client, site1, null).Result;
                                        
                                        // An empty body ends paging, and rows gathered from
                                        // earlier pages stay in temp.
                                        if (output == "")
                                        {
                                            par.grava_log("Erro ao executar JSON, sem dados!", site1, "", 0);
                                            break;
                                        }
                                    }
                                    par.grava_log("site json", site1, "", 0);
                                   
                                    // Sets the same login header on httpClient as before the loop;
                                    // it takes effect only for later requests.
                                    if (!string.IsNullOrEmpty(Strings.Trim(usuario_site)))
                                    {
                                        string formatm = "{0}:{1}";
                                        string arq = Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format(formatm, usuario_site, senhasite)));
                                        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(username, arq);
                                        par.grava_log("autenticacao5", username, usuario_site, 1);
                                    }
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(AcceptAllCertifications);

                                    // templ selects one of two named response shapes.
                                    // extractdatasourc passes an empty templ, so its calls use the
                                    // generic parser in the else branch.
                                    if (templ == "DetalhesComputadores" || templ == "Pipefy")
                                    {
                                        if (templ == "DetalhesComputadores")
                                        {
                                            // The first template deserializes a typed response.
                                            // Each record becomes one row through
                                            // adiciona_row_point, with column names prefixed
                                            // "records/".
                                            PointWareResponse podeta = JsonConvert.DeserializeObject<PointWareResponse>(output);
                                            DataTable fieldstable = new DataTable("records");
                                            foreach (var item in podeta.records)
                                            {
                                                DataRow row = fieldstable.NewRow();
                                                // The table built here is copied to temp1 after the
                                                // loop.
                                                adiciona_row_point(row, "", item, fieldstable, 0);
                                                fieldstable.Rows.Add(row);
                                            }
                                            temp1 = fieldstable;
                                        }
                                        else if (templ == "Pipefy")
                                        {
                                            PepifyResponse podeta = JsonConvert.DeserializeObject<PepifyResponse>(output);

                                            //1 verifica se é array
                                            JToken jsonw = JToken.Parse(output);
                                            // A top-level array rebuilds temp1 from scratch,
                                            // passing camporesult to JsonToDataTable for each
                                            // element.
                                            if (jsonw.Type == JTokenType.Array)
                                            {
                                                JArray arrayj = JArray.Parse(output);
                                                temp1 = new DataTable();
                                                foreach (var item in arrayj)
                                                {
                                                    // For a top-level array, each element's table is
                                                    // merged into temp1.
                                                    temp1.Merge(par.JsonToDataTable(item.ToString(), camporesult), false);
                                                }
                                            }
                                            else
                                            {
                                                if (campoarray != "")
                                                {
                                                    //caso tenha campoarray, saltar os colchetes internos entre {}

                                                    int iii = 1;
                                                    int im = 1;
                                                    // Brackets are removed from each span that runs from
                                                    // one campoarray match up to the first character of
                                                    // the next match. Nothing changes after the last
                                                    // match. With campoarray "k", {"k":[1],"k":[2]}
                                                    // becomes {"k":1,"k":[2]}.
                                                    while (im > 0)
                                                    {
                                                        im = Strings.InStr(iii, output, campoarray, CompareMethod.Binary);
                                                        if (im > 0)
                                                        {
                                                            int im1 = Strings.InStr(im + 1, output, campoarray, CompareMethod.Binary);
                                                            if (im1 > 0)
                                                            {
                                                                string if1 = Strings.Mid(output, 1, im - 1);
                                                                string if3 = Strings.Mid(output, im, im1 - im + 1);
                                                                if3 = if3.Replace("[", "").Replace("]", "");
                                                                string if2 = Strings.Mid(output, im1 + 1);
                                                                output = if1 + if3 + if2;
                                                            }
                                                        }
                                                        // The search resumes one past the current match, so
                                                        // the next pass finds the following occurrence in
                                                        // the shortened text; it stops when none is left.
                                                        iii = im + 1;

                                                    }
                                                }

                                                // 2 verifica se é um objeto
                                                JObject nodes = JObject.Parse(output);
                                                DataSet ds = new DataSet();
                                                DataTable table = ds.Tables.Add();
                                                // The object, with brackets removed, becomes temp1
                                                // through JsonToDataTable with camporesult.
                                                temp1 = par.JsonToDataTable(nodes.ToString(), camporesult);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Generic parsing tries, in order: a JSON DataSet (its
                                        // first table), a JSON DataTable,
                                        // GetDataTableFromJsonString with type conversion, and
                                        // then a JToken walk. Each step runs only if the one
                                        // before threw, and a throw in the last step reaches the
                                        // outer catch, which ends paging.
                                        try
                                        {
                                            DataSet ds0 = JsonConvert.DeserializeObject<DataSet>(output);
                                            temp1 = ds0.Tables[0];
                                        }
                                        catch (Exception e)
                                        {
                                            try
                                            {
                                                temp1 = JsonConvert.DeserializeObject<DataTable>(output);
                                            }
                                            catch (Exception exa)
                                            {
                                                try
                                                {
                                                    DataTable temp2 = par.GetDataTableFromJsonString(output);
                                                    temp1 = par.AutoConvertColumnTypes(temp2);
                                                }
                                                catch (Exception eta)
                                                {
                                                    // temp1 starts empty so that the array elements or
                                                    // the single object can be merged into it.
                                                    temp1 = new DataTable();
                                                    JToken jsonwt = JToken.Parse(output);
                                                    //1 verifica se é array
                                                    if (jsonwt.Type == JTokenType.Array)
                                                    {
                                                        JArray arrayjt = JArray.Parse(output);

                                                        DataSet ds = new DataSet();
                                                        DataTable table = ds.Tables.Add();
                                                        foreach (var item in arrayjt)
                                                        {
                                                            DataTable temp2 = par.JsonToDataTable(item.ToString(), camporesult);
                                                            temp1.Merge(temp2, false);
                                                        }
                                                    }
                                                    else // se não é array verifica se é um objeto
                                                    {
                                                        JObject nodes = JObject.Parse(output);
                                                        DataSet ds = new DataSet();
                                                        DataTable table = ds.Tables.Add();
                                                        DataTable temp2 = par.JsonToDataTable(nodes.ToString(), camporesult);
                                                        temp1.Merge(temp2, false);
                                                    }
                                                }
                                            }
                                        }
                                    }


                                    // The total is read from the first page that has it. Quotes
                                    // are removed, the text is split on commas, and the first
                                    // piece containing ncontador is cut after its first colon.
                                    // With "total" and {"total":250,...}, the piece {total:250
                                    // yields "250", so ixxx becomes 250; a non-numeric value
                                    // leaves ixxx at 0.
                                    if (!string.IsNullOrEmpty(Strings.Trim(ncontador)) & ixxx <= 0)
                                    {
                                        //encontra o número de itens da busca
                                        string[] itens = Strings.Split(output.Replace('"'.ToString(), ""), ",", -1, CompareMethod.Binary);
                                        int ultimo = itens.Length - 1;
                                        pik = 0;
                                        for (; pik <= ultimo; pik++)
                                        {
                                            if (Strings.InStr(itens[pik], ncontador, CompareMethod.Binary) > 0)
                                            {

                                                int nn = Strings.InStr(itens[pik], ":", CompareMethod.Binary);
                                                string po = Strings.Mid(itens[pik], nn + 1).Replace("}", "");
                                                if (!Information.IsNumeric(po))
                                                {
                                                    break;
                                                }
                                                ixxx = int.Parse(po);
                                                break;
                                            }
                                        }
                                    }

                                    // On the first page, temp takes temp1's columns without rows,
                                    // and the DateTime column names are gathered. npikf starts
                                    // with a comma, so with columns "data" and "venc" npikfs is
                                    // ["", "data", "venc"]; the empty entry is skipped below.
                                    if (qteiterar == -1)
                                    {
                                        temp = temp1.Clone();
                                        int ji = 0;
                                        int uti = temp.Columns.Count - 1;
                                        for (int k = ji; k <= uti; k++)
                                        {
                                            if (Strings.InStr(Strings.LCase(temp.Columns[k].DataType.ToString()), "system.datetime", CompareMethod.Binary) > 0)
                                            {
                                                npikf = npikf + "," + temp.Columns[k].ColumnName;
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(npikf))
                                        {
                                            npikfs = Strings.Split(npikf, ",", -1, CompareMethod.Binary);
                                        }
                                    }

                                    // An empty page ends the loop. When it is the first page, temp
                                    // becomes par.getj's table in place of the empty clone.
                                    if (temp1.Rows.Count == 0)
                                    {
                                        if (qteiterar == -1)
                                        {
                                            temp = par.getj(repl, par.mpathr() + "/" + lempresa, modulo);
                                        }
                                        break;
                                    }
                                    // The last row's key value is parsed as an int for the next
                                    // URL. A missing column or a non-integer value throws, and the
                                    // catch then ends paging.
                                    if (!string.IsNullOrEmpty(campochave))
                                    {
                                        id = int.Parse(temp1.Rows[temp1.Rows.Count - 1][campochave].ToString());
                                    } 

                                    // ixx is the first page's row count, and it is the offset step
                                    // when incremento is not numeric.
                                    if (qteiterar == -1)
                                    {
                                        ixx = temp1.Rows.Count;
                                    }

                                    // A numeric incremento moves both the count and the offset by
                                    // that step, rounded: with "50", qteiterar goes from -1 to 49
                                    // and inrec from 0 to 50. Otherwise the count grows by this
                                    // page's rows and the offset by ixx.
                                    if (Information.IsNumeric(incremento))
                                    {
                                        qteiterar = (int)Math.Round(qteiterar + double.Parse(incremento));
                                        inrec = (int)Math.Round(inrec + double.Parse(incremento));
                                    }
                                    else
                                    {
                                        qteiterar += temp1.Rows.Count;
                                        inrec += ixx;
                                    }
                                    // Each row is copied into temp. In the DateTime columns found
                                    // on the first page, any value that Information.IsDate rejects
                                    // is set to null before the copy.
                                    foreach (DataRow item1 in temp1.Rows)
                                    {
                                        if (npikfs != null)
                                            if (npikfs.Length > 0)
                                            {
                                                pik++;
                                                int tv = 0;
                                                int tvf = npikfs.Length - 1;
                                                for (int kur = tv; kur <= tvf; kur++)
                                                {
                                                    if (!string.IsNullOrEmpty(npikfs[kur]) && !Information.IsDate(item1[npikfs[kur]]))
                                                    {
                                                        item1[npikfs[kur]] = null;
                                                    }
                                                }
                                            }
                                        temp.ImportRow(item1);
                                    }
                                    par.grava_log("total", qteiterar.ToString(), Strings.Trim(temp.Rows.Count.ToString()), 0);

                                }
                                catch (Exception eb)
                                {
                                    // A failure on any page is logged and ends paging, and rows
                                    // already copied into temp are kept.
                                    par.grava_log("Erro ao executar JSON", eb.Message, "", 0);
                                    break;
                                }
                                // After every page, temp's column list overwrites repl.json in the
                                // module's datasources folder. Columns "id" Int32 and "nome"
                                // String give the line "id*System.Int32|nome*System.String".
                                if (temp != null)
                                {
                                    if (temp.Rows.Count > 0)
                                    {
                                        string row = "";
                                        int numCols = temp.Columns.Count - 1;
                                        int it = 0;
                                        for (int i = it; i <= numCols; i++)
                                        {
                                            if (!string.IsNullOrEmpty(row))
                                            {
                                                row = row + "|";
                                            }
                                            row = row + temp.Columns[i].ColumnName + "*" + temp.Columns[i].DataType.ToString();
                                        }

                                        if (!Directory.Exists(par.mpathr() + "/" + lempresa + "/datasources/" + modulo))
                                        {
                                            // CreateDirectory1 on par makes the module's
                                            // datasources folder when it is absent.
                                            par.CreateDirectory1(par.mpathr() + "/" + lempresa + "/datasources/" + modulo);
                                        }
                                        var filename = par.mpathr() + "/" + lempresa + "/datasources/" + modulo + "/" + repl + ".json";
                                        StreamWriter pw = new StreamWriter(filename, false, Encoding.UTF8);
                                        pw.WriteLine(row);
                                        pw.Close();
                                        if (temp != null)
                                            par.grava_log("passou..", temp.Rows.Count.ToString(), "", 0);
                                    }
                                    else if (temp == null | temp.Columns.Count == 0)
                                    {
                                        // A temp with no rows is replaced by par.getj's table only
                                        // when it also has no columns.
                                        temp = par.getj(repl, par.mpathr() + "/" + lempresa, modulo);
                                    }
                                }
                            }
                        }
                        else if (tipobancoweb == "ODBC")
                        {
                            // For this type, the decrypted servidor value is the connection string
                            // given to ExecutaSQLDataTable, and the query comes from the ini named
                            // after the trimmed nome.
                            string tipobancoli1 = par.decifrar(par.snull(dt.Rows[0]["servidor"], ""), false, false, "");
                            string ext = "";
                            try
                            {
                                // The SQL file path uses the lempresa and modulo arguments.
                                string conappath1 = par.mpathr() + "/" + lempresa + "/datasources/" + modulo;
                                conappath1 = conappath1.Replace("/", "/");
                                // Non-blank lines are joined with "\n" and blank ones are dropped;
                                // par.repc then runs on the whole text. A missing file leaves the
                                // query empty.
                                if (File.Exists(conappath1 + "/" + nome + ".ini"))
                                {
                                    StreamReader sr = new StreamReader(conappath1 + "/" + nome + ".ini", Encoding.UTF8);
                                    while (sr.Peek() != -1)
                                    {
                                        string txtq = sr.ReadLine();
                                        if (txtq.Trim() != "")
                                        {
                                            if (ext != "") ext += "\n";
                                            ext += txtq;
                                        }
                                    }
                                    sr.Close();
                                    ext = par.repc(ext, "", "", "", "", "");
                                }
                            }
                            catch (Exception ex)
                            {
                                par.grava_log("Erro ao salvar", ex.Message, "", 0);
                            }
                            // The trimmed name, not the type, is what ExecutaSQLDataTable receives
                            // as its third argument.
                            tipobancoweb = nome;
                            temp = par.ExecutaSQLDataTable(ext, tipobancoli1, tipobancoweb, "", "", 0, null, "", false);
                        }

                        // When this module and dashboard's offline list names repl, the result is
                        // written with its schema to the .dat path that the json branch reads
                        // above. An empty table is written too.
                        if (modofline != "" && temp != null)
                        {
                            if (modofline1.Contains(repl))
                            {
                                //atualizar arquivo 
                                DataSet dafil = new DataSet();
                                dafil.Tables.Add(temp);
                                XmlWriteMode xmlWriteMode = XmlWriteMode.WriteSchema;
                                string extractFilename = par.mpathr() + "/" + lempresa + "/intranet/" + modulo + "/dados_offline/" + repl + extractot + "_" + dashboardCurrentId + ".dat";
                                dafil.WriteXml(extractFilename, xmlWriteMode);
                            }
                        }
                        // A row of any type other than the two above reaches here with the empty
                        // table made before the branches, so it returns an empty table rather than
                        // null.
                        if (temp != null) return temp;
                    }
                    else if (tipobancoweb == "MariaDB")
                    {
                        // In this branch the per-login web string comes first, from modulos.ini or
                        // else the login-specific config ini. Next comes the company string from
                        // empresas with its type, and last the "_cstring" entry of the company
                        // config ini. Logins "adm" and "master" skip the per-login string.
                        string[] conne;
                        if (System.IO.File.Exists(par.mpathr() + "\\" + lempresa + "\\TXTs\\config_" + lempresa + "_" + login + ".ini"))
                        {
                            conne = System.IO.File.ReadAllLines(par.mpathr() + "\\" + lempresa + "\\TXTs\\config_" + lempresa + "_" + login + ".ini");
                        }
                        else
                        {
                            conne = null;
                        }
                        // The company config ini is read without an existence check, so a missing
                        // file throws and is caught below.
                        string[] ini_arr = System.IO.File.ReadAllLines(par.mpathr() + "\\" + lempresa + "\\TXTs\\config_" + lempresa + ".ini");

                        string conext_cstring = Strings.Trim(par.acha(ini_arr, nome + "_cstring"));

                        if (!string.IsNullOrEmpty(conext_cstring) && conne != null)
                        {
                            // #senha# in the decrypted string is replaced by the login-specific
                            // ini's "_senha" entry, and CR and LF become spaces.
                            string conext_senha = par.acha(conne, nome + "_senha");
                            conext_cstring = par.decifrar(conext_cstring, false, false, "");
                            conext_cstring = Strings.Replace(conext_cstring, "\r", " ", 1, -1, CompareMethod.Binary);
                            conext_cstring = Strings.Replace(conext_cstring, "\n", " ", 1, -1, CompareMethod.Binary);
                            conext_cstring = Strings.Replace(conext_cstring, "#senha#", conext_senha, 1, -1, CompareMethod.Binary);
                        }


                        if (conecta != "")
                        {
                            conecta = par.decifrar(conecta, false, false, "");
                            conecta = Strings.Replace(conecta, "\r", " ", 1, -1, CompareMethod.Binary);
                            conecta = Strings.Replace(conecta, "\n", " ", 1, -1, CompareMethod.Binary);
                            conecta = Strings.Replace(conecta, "#senha#", debtstring, 1, -1, CompareMethod.Binary);
                        }

                        if (!string.IsNullOrEmpty(tipobancoli))
                        {
                            tipobancoli = par.decifrar(tipobancoli, false, false, "");
                        }

                        if (conecta != "")
                        {
                            conecta = par.decifrar(conecta, false, false, "");
                            conecta = Strings.Replace(conecta, "#senha#", par.decifrar(Strings.Trim(par.read(par.mpathr() + "\\" + lempresa + "\\modulos.ini", "empsenhastringweb", "", lempresa, 0, null)), false, false, ""), 1, -1, CompareMethod.Binary);
                        }

                        string conext_cstringw = Strings.Trim(par.read(par.mpathf("") + "\\modulos.ini", Strings.Trim(login) + "_ustringWeb", "", lempresa, 0, null));

                        string conext_tipow = Strings.Trim(par.read(par.mpath("") + "\\" + lempresa + "\\modulos.ini", login + "_tconexao", "", lempresa, 0, null));
                        if (!string.IsNullOrEmpty(conext_tipow))
                        {
                            conext_tipow = par.decifrar(conext_tipow, false, false, "");
                        }

                        if (!string.IsNullOrEmpty(conext_cstringw))
                        {
                            conext_cstringw = par.decifrar(conext_cstringw, false, false, "");
                        }


                        // With no per-login web string in modulos.ini, the login-specific ini
                        // supplies both the string and the type; acha returns "" when that ini is
                        // missing.
                        if (string.IsNullOrEmpty(conext_cstringw))
                        {
                            conext_cstringw = par.acha(conne, nome + "_cstring");
                            conext_tipow = par.acha(conne, nome + "_tipo");
                        }

                        if (!string.IsNullOrEmpty(conext_cstringw))
                        {
                            conext_cstringw = par.decifrar(conext_cstringw, false, false, "");
                            conext_cstringw = Strings.Replace(conext_cstringw, "\r", " ", 1, -1, CompareMethod.Binary);
                            conext_cstringw = Strings.Replace(conext_cstringw, "\n", " ", 1, -1, CompareMethod.Binary);
                            conext_cstringw = Strings.Replace(conext_cstringw, "#senha#", par.decifrar(par.read(par.mpathr() + "\\" + lempresa + "\\modulos.ini", login + "_usenhawebstring", null, lempresa, 0, null), false, false, ""), 1, -1, CompareMethod.Binary);
                        }

                        // These two logins clear the per-login string, so the company string or
                        // the ini cstring is used instead.
                        if (login == "adm" || login == "master")
                        { conext_cstringw = ""; conext_tipow = ""; }
                        if (!string.IsNullOrEmpty(Strings.Trim(conext_cstringw)))
                        {
                            tipobancoweb = conext_tipow;
                        }
                        if (string.IsNullOrEmpty(Strings.Trim(conext_cstringw)) & !string.IsNullOrEmpty(Strings.Trim(conecta)))
                        {
                            conext_cstringw = conecta;
                            tipobancoweb = tipobancoli;
                        }
                        if (string.IsNullOrEmpty(Strings.Trim(conext_cstringw)) & !string.IsNullOrEmpty(Strings.Trim(conext_cstring)))
                        {
                            conext_cstringw = conext_cstring;
                        }

                        // The SQL comes from the ini named after repl under mpath(""), each line
                        // prefixed with a space and ended with "\n". Without that file the branch
                        // falls through, and the method returns null.
                        string Fp = par.mpath("") + "/datasources/" + modulo;
                        Fp = Fp.Replace("/", "\\");

                        string sql = "";
                        if (System.IO.File.Exists(Fp + "\\" + repl + ".ini")) // carregar o sql
                        {
                            System.IO.StreamReader sr = new System.IO.StreamReader(Fp + "\\" + repl + ".ini", Encoding.UTF8);
                            while (sr.Peek() != -1)
                            {
                                sql = sql + " " + sr.ReadLine() + "\n";
                            }
                            sr.Close();

                            DataTable fieldstable = par.ExecutaSQLDataTable(sql, conext_cstringw, "mysql", "", "", 0, null, "", false);
                            return fieldstable;
                        }
                    }
                    else
                    {
                        // A lookup that finds no connection row reaches this point and returns
                        // null.
                        return null;
                    }

            }
            catch (Exception ex)
            {
                // Failures are logged, and a json row still returns par.getj's table instead of
                // null.
                par.grava_log("Erro dataloading...", ex.Message, "", 0);
                if (tipobancoweb == "json")
                    return par.getj(repl, par.mpathr() + "/" + lempresa, modulo);  //cria tabela com erro

            }
            return null;
        }

        /// <summary>
        /// Flattens one object into fieldsrow by reflection, adding each column the first time its
        /// name appears. Properties whose type's full name contains the fixed marker text are
        /// walked as collections, and each element's properties go to addrowpoint under the
        /// element's type name. All other properties become "records/" + name when node is empty,
        /// or else node + "/" + name. Errors are swallowed per property, so a failing property
        /// leaves its column empty.
        /// </summary>
        public static DataRow adiciona_row_point(DataRow fieldsrow, string node, object obj, DataTable fieldstable, int tot)
        {
            Type type = obj.GetType();

            PropertyInfo[] pinfo = type.GetProperties();
            foreach (PropertyInfo p in pinfo)
            {
                try
                {
                    if (p.PropertyType.FullName.Contains("MyBI"))
                    {

                        object val = p.GetValue(obj);
                        if (val != null)
                        {
                            foreach (var xobj in (System.Collections.IEnumerable)val)
                            {
                                Type subtype = xobj.GetType();
                                foreach (PropertyInfo subp in subtype.GetProperties())
                                {
                                    string np = subp.Name;
                                    Type tp = subp.PropertyType;
                                    object vp = subp.GetValue(xobj, null);
                                    addrowpoint(np, tp, vp, fieldsrow, fieldstable, subtype.Name);
                                }
                            }
                        }
                        // tot is passed by value, so this increment is not seen by the caller.
                        tot++;
                    }
                    else
                    {
                        string con = "";
                        if (!string.IsNullOrEmpty(node))
                        {
                            con = "/";
                        }
                        else
                        {
                            con = "records/";
                        }

                        if (!fieldstable.Columns.Contains(node + con + p.Name))
                        {
                            Type tp = p.PropertyType;
                            Type ntype = typeof(string);
                            if (Strings.InStr(Strings.LCase(tp.FullName), "nullable", CompareMethod.Binary) > 0)
                            {
                                if (Strings.InStr(Strings.LCase(tp.FullName), "int", CompareMethod.Binary) > 0)
                                {
                                    ntype = typeof(int);
                                }
                                if (Strings.InStr(Strings.LCase(tp.FullName), "date", CompareMethod.Binary) > 0)
                                {
                                    ntype = typeof(DateTime);
                                }
                                if (Strings.InStr(Strings.LCase(tp.FullName), "double", CompareMethod.Binary) > 0)
                                {
                                    ntype = typeof(double);
                                }
                            }
                            else
                            {
                                ntype = tp;
                            }
                            fieldstable.Columns.Add(node + con + p.Name, ntype);
                        }
                        try
                        {
                            // Values are stored as their ToString text, which the DataRow converts
                            // to the column's type; a failed conversion is swallowed.
                            object val = p.GetValue(obj);
                            if (val != null && val != System.DBNull.Value)

                                fieldsrow[node + con + p.Name] = val.ToString();
                        }
                        catch (Exception e)
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                }

            }
            return fieldsrow;
        }

        /// <summary>
        /// Writes one property of a collection element into the shared row under node + "/" + name;
        /// element type "Disk" and property "Size" give "Disk/Size". Nullable types map to int,
        /// DateTime or double by text in the type name, with later checks winning and string
        /// otherwise. Every element of a collection writes the same columns into the same row, so
        /// the last element's values remain.
        /// </summary>
        public static void addrowpoint(string np, Type tp, object vp, DataRow fieldsrow, DataTable fieldstable, string node)
        {
            string con = "/";
            if (!fieldstable.Columns.Contains(node + con + np))
            {
                Type ntype = typeof(string);
                if (Strings.InStr(Strings.LCase(tp.FullName), "nullable", CompareMethod.Binary) > 0)
                {
                    if (Strings.InStr(Strings.LCase(tp.FullName), "int", CompareMethod.Binary) > 0)
                    {
                        ntype = typeof(int);
                    }
                    if (Strings.InStr(Strings.LCase(tp.FullName), "date", CompareMethod.Binary) > 0)
                    {
                        ntype = typeof(DateTime);
                    }
                    if (Strings.InStr(Strings.LCase(tp.FullName), "double", CompareMethod.Binary) > 0)
                    {
                        ntype = typeof(double);
                    }
                }
                else
                {
                    ntype = tp;
                }
                try

                {
                    fieldstable.Columns.Add(node + con + np, ntype);
                }
                catch (Exception e)
                {
                }
            }
            try
            {


                if (!(vp is System.DBNull))

                    fieldsrow[node + con + np] = vp;
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Returns ustring, or cstring when ustring is empty, joined to the login with "_": "abc"
        /// and login "u1" give "abc_u1". When both are empty it returns an empty string.
        /// </summary>
        public static string temustring(string nome, string login, string lempresa, string raiz, string ustring, string cstring)
        {
            string retorno = "";
            string rquery = lempresa;
            if (string.IsNullOrEmpty(ustring)) { ustring = cstring; }
            if (!string.IsNullOrEmpty(ustring) )
            {
                retorno = ustring + "_" + login;
            }
            return retorno;
        }

        /// <summary>
        /// Returns the decrypted, trimmed text after the first "=" on the first line that contains
        /// str and whose trimmed key equals str, ignoring case. So "vendas_tipo" skips
        /// "vendas_tipo2=x". A matching line without "=" is decrypted whole. A null array gives "",
        /// and no match gives null.
        /// </summary>
        public static string acha(string[] conne, string str)
        {
            BaseController par = new BaseController();
            if (conne == null) return "";
            int qt = Information.UBound(conne, 1);
            int i = 0;
            while (i <= qt)
            {
                if (conne[i].Contains(str))
                {
                    string campo = conne[i];
                    int p = Strings.InStr(campo, "=", CompareMethod.Binary);
                    if (p > 0)
                    {
                        if ((Strings.LCase(Strings.Trim(Strings.Mid(campo, 1, p - 1))) ?? "") != (Strings.LCase(Strings.Trim(str)) ?? ""))
                        {
                            i++;
                            continue;
                        }
                    }
                    string snn = Strings.InStr(campo, "=", CompareMethod.Binary).ToString();
                    return Strings.Trim(par.decifrar(Strings.Mid(campo, (int)Math.Round(Conversions.ToDouble(snn) + 1.0)), false, false, ""));

                }
                i++;
            }
            return null;
        }



        /// <summary>
        /// Binds the extract to the SQL source, or to the object source when dso is null, with nome
        /// as data member. Name and ComponentName are both nome + "_offline", the value
        /// extractdatasourc writes into the dashboard XML. The connection name is "extract_" +
        /// nomee, so connection "Main" gives "extract_Main".
        /// </summary>
        private static DashboardExtractDataSource CreateExtractDataSource(string nome, string nomee, string extractfilename, DashboardSqlDataSource dso, DashboardObjectDataSource dsoo)
        {
            DashboardExtractDataSource ext = new DashboardExtractDataSource(nome + "_offline");
            if (dso != null)
                ext.ExtractSourceOptions.DataSource = dso;
            else
                ext.ExtractSourceOptions.DataSource = dsoo;
            ext.ExtractSourceOptions.DataMember = nome;
            ext.FileName = extractfilename;
            ext.Name = nome + "_offline";
            ext.ComponentName = nome + "_offline";
            ext.ConnectionName = "extract_" + nomee;
            return ext;
        }

        /// <summary>
        /// Chooses the real connection for a SQL source. The context comes from the nine "|" fields
        /// packed into its connection string, and the settings come from the company config ini;
        /// without that ini, the connections screen's saved connection is used.
        /// Fewer than two fields leaves the connection unchanged.
        /// </summary>
        public static void SQLDataSource_ConfigureDataConnection(object sender, ConfigureDataConnectionEventArgs e)
        {
            DashboardSqlDataSource dso = sender as DashboardSqlDataSource;
            BaseController par = new BaseController();
            string raiz = "";
            string lempresa = "";
            string login = "";
            string usersite = "";
            string passesite = "";
            string cstringalt = "";
            string tipoalt = "";
            string conext_cstringw2 = "";
            string conext_tipow2 = "";

            // Logs the packed string, so each connection opened leaves raiz, lempresa and login in
            // the log.
            par.grava_log("string", dso.Connection.ConnectionString, "", 1);

            // Fields are read up to cs[8]. extractdatasourc's string "R/E|E|login" followed by six
            // "|" splits into exactly nine fields: raiz becomes "R/E" and fields 3 to 8 are empty.
            string[] cs = Strings.Split(dso.Connection.ConnectionString, "|", -1, CompareMethod.Binary);
            if (cs.Length > 1)
            {
                raiz = cs[0];
                lempresa = cs[1];
                login = cs[2];
                usersite = cs[3];
                passesite = cs[4];
                cstringalt = cs[5];
                tipoalt = cs[6];
                conext_cstringw2 = cs[7];
                conext_tipow2 = cs[8];
            }
            else
            {
                return;
            }

            string kstring = "";


            // The connection name prefixes every ini key: "Main" reads "Main_tipo",
            // "Main_datasource", "Main_servidor" and so on.
            string nome = Strings.Trim(e.ConnectionName);
            // carregar a string de acesso na conexão
            if (System.IO.File.Exists(raiz + "/TXTs/config_" + lempresa + ".ini"))
            {
                string[] conne = System.IO.File.ReadAllLines(raiz + "/TXTs/config_" + lempresa + ".ini");

                // Every value comes through acha, already decrypted and trimmed; a missing key
                // gives null.
                string tip = Strings.LCase(acha(conne, nome + "_tipo"));
                string ds2 = acha(conne, nome + "_datasource");
                string servp = acha(conne, nome + "_servidor");
                string loginp = acha(conne, nome + "_login");
                string senhap = acha(conne, nome + "_senha");
                string cstring = Strings.Trim(acha(conne, nome + "_cstring"));
                // #senha# in the decrypted string is replaced by the "_senha" entry, and CR and LF
                // become spaces.
                if (!string.IsNullOrEmpty(cstring))
                {
                    cstring = par.decifrar(cstring, false, false, "");
                    cstring = Strings.Replace(cstring, "\r", " ", 1, -1, CompareMethod.Binary);
                    cstring = Strings.Replace(cstring, "\n", " ", 1, -1, CompareMethod.Binary);
                    cstring = Strings.Replace(cstring, "#senha#", senhap, 1, -1, CompareMethod.Binary);
                }

                // A site user and password in the packed fields, both required, replace the web
                // string and its type; from extractdatasourc both are empty.
                if (!string.IsNullOrEmpty(usersite) & !string.IsNullOrEmpty(passesite))
                {
                    conext_cstringw2 = usersite;
                    conext_tipow2 = passesite;
                }

                // adm and master clear any web string, so the alternate string or the ini cstring
                // is used.
                if (login == "adm" | login == "master")
                {
                    conext_cstringw2 = ""; conext_tipow2 = "";
                }
                // The order is: web string with its type, then the alternate string with its type,
                // then the ini cstring with the ini type. From extractdatasourc fields 5 to 8 are
                // empty, so the ini cstring is used whenever it is present.
                if (!string.IsNullOrEmpty(Strings.Trim(conext_cstringw2)))
                {
                    tip = conext_tipow2;


                }
                if (string.IsNullOrEmpty(Strings.Trim(conext_cstringw2)) & !string.IsNullOrEmpty(Strings.Trim(cstringalt)))
                {
                    conext_cstringw2 = cstringalt;
                    tip = tipoalt;
                }
                if (string.IsNullOrEmpty(Strings.Trim(conext_cstringw2)) & !string.IsNullOrEmpty(Strings.Trim(cstring)))
                {
                    conext_cstringw2 = cstring;
                }

                if (!string.IsNullOrEmpty(conext_cstringw2))
                {
                    conext_cstringw2 = par.decifrar(conext_cstringw2, false, false, "");
                    conext_cstringw2 = Strings.Replace(conext_cstringw2, "\r", " ", 1, -1, CompareMethod.Binary);
                    conext_cstringw2 = Strings.Replace(conext_cstringw2, "\n", " ", 1, -1, CompareMethod.Binary);
                }


                // A non-empty string wins over the typed parameters and is passed as a custom
                // connection string; the switch runs only when there is none.
                if (!string.IsNullOrEmpty(conext_cstringw2))
                {
                    kstring = conext_cstringw2;
                    var server1 = new CustomStringConnectionParameters(conext_cstringw2);
                    e.ConnectionParameters = server1;
                    return;
                }


                // The type is matched in lower case, and a type not listed leaves
                // e.ConnectionParameters unchanged.
                if (!string.IsNullOrEmpty(tip))
                {
                    switch (Strings.Trim(Strings.LCase(tip)))
                    {
                        // This case uses the "_datasource" entry as the database file name.
                        case "sqlite":
                            e.ConnectionParameters = new DevExpress.DataAccess.ConnectionParameters.SQLiteConnectionParameters()
                            {
                                FileName = ds2
                            };
                            break;
                        // Server, database, login and password all come from their ini entries.
                        case "sql":

                            e.ConnectionParameters = new DevExpress.DataAccess.ConnectionParameters.MsSqlConnectionParameters()
                            {
                                ServerName = servp,
                                DatabaseName = ds2,
                                UserName = loginp,
                                Password = senhap
                            };
                            break;
                        case "mysql":
                            string port1 = "";
                            // The separator searched for is a colon. When found, the text after
                            // the colon becomes the port.
                            int iis = Strings.InStr(servp, ":");
                            if (iis > 0)
                            {
                                port1 = Strings.Mid(servp, iis + 1);
                                servp = Strings.Mid(servp, 1, iis - 1);
                            }
                            // A non-numeric text after the colon makes int.Parse throw.
                            if (!string.IsNullOrEmpty(Strings.Trim(port1)))
                            {
                                e.ConnectionParameters = new DevExpress.DataAccess.ConnectionParameters.MySqlConnectionParameters()
                                {
                                    ServerName = servp,
                                    PortNumber = int.Parse(port1),
                                    DatabaseName = ds2,
                                    UserName = loginp,
                                    Password = senhap
                                };
                            }
                            else
                            {
                                e.ConnectionParameters = new DevExpress.DataAccess.ConnectionParameters.MySqlConnectionParameters()
                                {
                                    ServerName = servp,
                                    DatabaseName = ds2,
                                    UserName = loginp,
                                    Password = senhap
                                };
                            }
                                break;
                        // This case sets no database name and uses the ODP provider, so the
                        // "_servidor" entry alone names the target.
                        case "oracle":
                            e.ConnectionParameters = new DevExpress.DataAccess.ConnectionParameters.OracleConnectionParameters()
                            {
                                ProviderType = OracleProviderType.ODP,
                                ServerName = servp,
                                UserName = loginp,
                                Password = senhap
                            };
                            break;
                        case "firebird":
                            // Uses the same colon split: "db:3050" gives server "db" and port
                            // 3050, and with no colon no port is set.
                            string port = "";
                            int i = Strings.InStr(servp, ":", CompareMethod.Binary);
                            if (i > 0)
                            {
                                port = Strings.Mid(servp, i + 1);
                                servp = Strings.Mid(servp, 1, i - 1);
                            }
                            if (string.IsNullOrEmpty(port))
                            {
                                e.ConnectionParameters = new DevExpress.DataAccess.ConnectionParameters.FireBirdConnectionParameters()
                                {
                                    ServerName = servp,
                                    DatabaseName = ds2,
                                    UserName = loginp,
                                    Password = senhap
                                };
                            }
                            else
                            {
                                e.ConnectionParameters = new DevExpress.DataAccess.ConnectionParameters.FireBirdConnectionParameters()
                                {
                                    ServerName = servp,
                                    DatabaseName = ds2,
                                    UserName = loginp,
                                    Password = senhap,
                                    PortNumber = int.Parse(port)
                                };
                            }
                            break;
                        case "postgre":
                            string port2 = "";
                            int op = Strings.InStr(servp, ":", CompareMethod.Binary);
                            if (op > 0)
                            {
                                port2 = Strings.Mid(servp, op + 1);
                                servp = Strings.Mid(servp, 1, op - 1);
                            }
                            var pgpar = new DevExpress.DataAccess.ConnectionParameters.PostgreSqlConnectionParameters()
                            {
                                ServerName = servp,
                                DatabaseName = ds2,
                                UserName = loginp,
                                Password = senhap
                            };
                            // The port is set only when a colon was found in the server text.
                            if (!string.IsNullOrEmpty(port2))
                                pgpar.PortNumber = int.Parse(port2);
                            e.ConnectionParameters = pgpar;
                            break;

                        case "sybase":
                            string port3 = "";
                            // Here the separator is "/" and the text after it goes to Hostname,
                            // not to a port: "srv/host1" gives ServerName "srv" and Hostname
                            // "host1".
                            int op2 = Strings.InStr(servp, "/", CompareMethod.Binary);
                            if (op2 > 0)
                            {
                                port3 = Strings.Mid(servp, op2 + 1);
                                servp = Strings.Mid(servp, 1, op2 - 1);
                            }

                            e.ConnectionParameters = new DevExpress.DataAccess.ConnectionParameters.AsaConnectionParameters()
                            {
                                ServerName = servp,
                                UserName = loginp,
                                Password = senhap,
                                DatabaseName = ds2,
                                Hostname = port3
                            };

                            break;

                    }
                }

            }
            else
                new DefaultWebController().SQLDataSource_ConfigureDataConnection(sender, e);

        }


    }
}
