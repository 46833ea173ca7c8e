/*
 * Loads a dashboard layout, picks the SQL data source behind one fixed grid item, runs that
 * source's first query, and also defines a web client with a request timeout and a helper that
 * warms up models on a local model server. The notificacao job reads the same file twice: once as
 * a DevExpress Dashboard to reach its data source objects, once as XML to read the item's
 * DataSource attribute. For the matching source it builds a connection string from enciphered
 * settings in the company's config file, or from override strings passed in. It then runs the
 * query through ExecutaSQLDataTable on a BaseController instance, which also supplies the settings
 * reader, the decifrar step, the type lookup and the error log. The warmup methods post one small
 * JSON request each and only write the outcome to the console.
 */
using DevExpress.DashboardCommon;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Net;
using System.Xml.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using DevExpress.XtraReports.UI;
using System.Text.Json;
using System.Data;
using static TelleNo.Architecture.Web.Controllers.BaseController;
using System.Net.Mail;
using System.Net.Security;

public class Notificacao_Class
    {
    /// <summary>
    /// Hangfire takes a lock before each run so runs of this job do not overlap; a run that cannot
    /// get the lock within 1000 seconds fails.
    /// </summary>
    [Hangfire.DisableConcurrentExecutionAttribute(1000)]
    public void notificacao(string raiz, string vpathx, string login, string dashboardcurrentid, string empresa, string modulo,string ustring,string tustring, string empstring, string emptipostring)
    {
        // Every config read, decifrar, type lookup, query run and log write in this job goes
        // through this one controller instance.
        TelleNo.Architecture.Web.Controllers.BaseController venObj2 = new TelleNo.Architecture.Web.Controllers.BaseController();
        DevExpress.DashboardCommon.Dashboard dashboard1 = new DevExpress.DashboardCommon.Dashboard();
        // An empty vpathx argument falls back to this one file; when the file is missing the job
        // returns without doing anything.
        if (String.IsNullOrEmpty(vpathx)) vpathx = "C:\\FenraVel-fontes\\BIWeb5\\demo2\\intranet/dash911c\\Dashboardweb\\dashboard1.xml";
        if (System.IO.File.Exists(vpathx))
        {
            // The Dashboard object gives typed access to DataSources, while the XDocument below is
            // used to read the item's raw DataSource and DataMember attributes.
            dashboard1.LoadFromXml(vpathx);
            XDocument doc = XDocument.Load(vpathx);
            String itemname = "gridDashboardItem1";
            // The `|` operator evaluates both tests; a lowercased name containing either
            // "griddashboard" or "chartdashboard" enters the block.
            if((Strings.InStr(Strings.LCase(itemname), "griddashboard", CompareMethod.Binary)>0)| (Strings.InStr(Strings.LCase(itemname), "chartdashboard", CompareMethod.Binary) > 0))
            {
                string datasource = "";
                string datamember = "";
                // Takes the first element under any Items node whose ComponentName equals the item
                // name.
                var datasource2 = doc.Descendants("Dashboard")
                            .Descendants("Items")
                            .Elements()
                            .FirstOrDefault(x => (x.Attribute("ComponentName").Value ?? "") == (itemname ?? ""));
                if (datasource2 != null)
                {
                    // If no item matches, datasource stays "" and the loop below can only match a
                    // data source whose component name is also empty.
                    datasource = datasource2.Attribute("DataSource").Value;
                    datamember = datasource2.Attribute("DataMember").Value;
                }
                try {
                    // cnx is shared by all data sources in the loop, so a type that matches no
                    // case below leaves it null, or with the value built for an earlier matching
                    // source.
                    String cnx = null;
                    foreach (var ii in dashboard1.DataSources)
                    {
                        if (ii is DashboardSqlDataSource)
                        {
                            DashboardSqlDataSource dataSource = null;
                            dataSource = ii as DashboardSqlDataSource;
                            // The connection name is the prefix of every config key read below;
                            // for a connection named "vendas" the keys are "vendas_tipo",
                            // "vendas_servidor", "vendas_datasource", "vendas_login",
                            // "vendas_senha" and "vendas_cstring".
                            string tt1 = dataSource.ConnectionName;
                            var nomeItem = ((ii as DevExpress.DataAccess.DataComponentBase).Name);

                            // Only the SQL data source whose component name is the item's DataSource,
                            // and only one with at least one query, is processed; the first query is used.
                            if (dataSource.ComponentName == datasource && ((ii as DevExpress.DataAccess.Sql.SqlDataSource).Queries.Count > 0))
                            {
                                // The query is read through dynamic binding; if the query object
                                // has no readable sql member the runtime binder throws, and the
                                // catch falls back to the object's ToString text.
                                dynamic primeiraQuery = ((dynamic)ii).Queries[0];
                                string query;
                                try
                                {
                                    query = Conversions.ToString(primeiraQuery.sql);
                                }
                                catch (Exception)
                                {
                                    query = primeiraQuery.ToString();
                                }

                                //TIPO /CNX/
                                string tiposql = Strings.Trim(venObj2.decifrar(venObj2.rread(raiz + "/" + empresa + "/TXTs/config_" + empresa + ".ini", tt1 + "_tipo", ""), false, false));
                                string servidor= venObj2.decifrar(venObj2.rread(raiz + "/" + empresa + "/TXTs/config_" + empresa + ".ini", tt1 + "_servidor", ""), false, false);

                                
                                string servidor1 = servidor;
                                string datasource1 = venObj2.decifrar(venObj2.rread(raiz + "/" + empresa + "/TXTs/config_" + empresa + ".ini", tt1 + "_datasource", ""), false, false);
                                string usuario = venObj2.decifrar(venObj2.rread(raiz + "/" + empresa + "/TXTs/config_" + empresa + ".ini", tt1 + "_login", ""), false, false);
                                string senha = venObj2.decifrar(venObj2.rread(raiz + "/" + empresa + "/TXTs/config_" + empresa + ".ini", tt1 + "_senha", ""), false, false);
                                string cstring = Strings.Trim(venObj2.decifrar(venObj2.rread(raiz + "/" + empresa + "/TXTs/config_" + empresa + ".ini", tt1 + "_cstring", ""), false, false));
                                if (!String.IsNullOrEmpty(cstring))
                                {
                                    // The full connection string setting goes through decifrar a
                                    // second time here, then line breaks become spaces and
                                    // "#senha#" takes the password setting, so
                                    // "Server=db;Pwd=#senha#" with password "x1" becomes
                                    // "Server=db;Pwd=x1".
                                    cstring = venObj2.decifrar(cstring, false, false);
                                    cstring = Strings.Replace(cstring, "\r", " ", 1, -1, CompareMethod.Binary);
                                    cstring = Strings.Replace(cstring, "\n", " ", 1, -1, CompareMethod.Binary);
                                    cstring = Strings.Replace(cstring, "#senha#", senha, 1, -1, CompareMethod.Binary);
                                }
                                // Precedence: a non-blank ustring brings its own type tustring;
                                // otherwise a non-blank empstring and emptipostring are used;
                                // otherwise the config file's type and string stay. A string taken
                                // from ustring or empstring gets no "#senha#" replacement.
                                if (!String.IsNullOrEmpty(Strings.Trim(ustring)))
                                {
                                    tiposql = tustring;
                                }
                                if (String.IsNullOrEmpty(Strings.Trim(ustring )) &  !String.IsNullOrEmpty(Strings.Trim(empstring)))
                                {
                                    ustring = empstring;
                                    tiposql = emptipostring;
                                }
                                if (!String.IsNullOrEmpty(ustring))
                                {
                                    cstring = ustring;
                                }
                                // Cuts the final string just before its "direct" option.
                                // Example: "direct" at position 31 keeps characters 1 to 30.
                                int direct = Strings.InStr(Strings.LCase(cstring), "direct", CompareMethod.Binary);
                                if (direct>0)
                                {
                                    cstring = Strings.Mid(cstring, 1, direct - 1);
                                }

                                // Each case first builds a string from the separate server,
                                // database, login and password settings, and a non-empty cstring
                                // then replaces it, so a full connection string always wins over
                                // the parts.
                                switch (Strings.Trim(Strings.LCase(tiposql)) ?? "")
                                {

                                    case "sybase":
                                        cnx = DevExpress.Xpo.DB.AdvantageConnectionProvider.GetConnectionString(@datasource1, usuario, senha);
                                        if (!(String.IsNullOrEmpty(cstring)))
                                        {
                                            cnx = cstring;
                                        }
                                        break;
                                    case "oracle":
                                        cnx = DevExpress.Xpo.DB.OracleConnectionProvider.GetConnectionString(servidor1, usuario, senha);
                                        if (!(String.IsNullOrEmpty(cstring)))
                                        {
                                            cnx = cstring;
                                        }
                                        break;
                                    case "sqlite":
                                        cnx = DevExpress.Xpo.DB.SQLiteConnectionProvider.GetConnectionString(datasource1);
                                        if (!(String.IsNullOrEmpty(cstring)))
                                        {
                                            cnx = cstring;
                                        }
                                        break;
                                    case "sql":
                                        cnx = DevExpress.Xpo.DB.MSSqlConnectionProvider.GetConnectionString(servidor1, usuario, senha, datasource1);
                                        if (!(String.IsNullOrEmpty(cstring)))
                                        {
                                            cnx = cstring;
                                        }
                                        break;
                                    case "access":
                                        // An Access file is looked up in the company's upload
                                        // folder, with the server setting as its file name:
                                        // servidor "base.mdb" gives raiz/emp1/upload\base.mdb.
                                        string f = raiz + "/" + empresa + "/upload" + "\\" + servidor1;
                                        cnx = DevExpress.Xpo.DB.AccessConnectionProvider.GetConnectionString(f);
                                        if (!(String.IsNullOrEmpty(cstring)))
                                        {
                                            cnx = cstring;
                                        }
                                        break;
                                    case "mysql":
                                        string s1 = "";
                                        // A "host:port" server is split at the first colon:
                                        // "db1:3307" gives host "db1" and port 3307. A port that
                                        // int.Parse cannot read throws, and the outer catch logs
                                        // and rethrows it.
                                        int c = Strings.InStr(servidor1, ":", CompareMethod.Binary);
                                        if (c > 0)
                                        {
                                            s1 = Strings.Mid(servidor1, c + 1);
                                            servidor1 = Strings.Mid(servidor1, 1, c - 1);
                                        }
                                        if (String.IsNullOrEmpty(s1))
                                        {
                                            cnx = DevExpress.Xpo.DB.MySqlConnectionProvider.GetConnectionString(servidor1, usuario, senha, datasource1);
                                        }
                                        else
                                        {
                                            cnx = DevExpress.Xpo.DB.MySqlConnectionProvider.GetConnectionString(servidor1, int.Parse(s1), usuario, senha, datasource1);
                                        }
                                        if (!(String.IsNullOrEmpty(cstring)))
                                        {
                                            cnx = cstring;
                                        }
                                        break;
                                    case "firebird":
                                        cnx = DevExpress.Xpo.DB.FirebirdConnectionProvider.GetConnectionString(usuario, senha, servidor1);
                                        if (!(String.IsNullOrEmpty(cstring)))
                                        {
                                            cnx = cstring;
                                        }
                                        break;
                                    case "postgre":
                                        string s2 = "";
                                        // Same host:port split as for MySQL, but the port is used
                                        // only when IsNumeric accepts it; "db:abc" connects to
                                        // host "db" without a port.
                                        int cc = Strings.InStr(servidor1, ":", CompareMethod.Binary);
                                        if (cc > 0)
                                        {
                                            s2 = Strings.Mid(servidor1, cc + 1);
                                            servidor1 = Strings.Mid(servidor1, 1, cc - 1);
                                        }
                                        if (!Information.IsNumeric(s2))
                                        {
                                            cnx = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(servidor1, usuario, senha, datasource1);
                                            if (!(String.IsNullOrEmpty(cstring)))
                                            {
                                                cnx = cstring;
                                            }
                                        }
                                        else
                                        {
                                            cnx = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(servidor1, int.Parse(s2), usuario, senha, datasource1);
                                            if (!(String.IsNullOrEmpty(cstring)))
                                            {
                                                cnx = cstring;
                                            }
                                        }
                                        break;

                                }

                                // acha_tipoc turns the type name into the code that
                                // ExecutaSQLDataTable takes as its third argument.
                                String tiposqlc = venObj2.acha_tipoc(tiposql);

                                // These tests use the raw, case-sensitive tiposql, so "SQLite"
                                // gets the prefix while "sqlite" does not, although both select
                                // the sqlite case above.
                                if (tiposql == "mysqlclient")
                                {
                                    cnx = "Provider=MySQL;" + cnx;
                                }

                                if (tiposql == "SQLite")
                                {
                                    cnx = "Provider=SQLite;" + cnx;

                                }
                                // Removes everything up to and including the first ";" after
                                // "XpoProvider=": "XpoProvider=MSSqlServer;data source=db" becomes
                                // "data source=db". When no ";" follows, InStr gives 0 and Mid
                                // from 1 keeps the whole string.
                                int x = Strings.InStr(Strings.LCase (cnx), "xpoprovider=", CompareMethod.Binary);
                                if (x>0 )
                                {
                                    int y= Strings.InStr(x + 1, cnx, ";", CompareMethod.Binary);
                                    cnx = Strings.Mid(cnx, y + 1);
                                }

                              


                                var items = doc.Descendants("Dashboard")
                       .Descendants("Items")
                       .Elements()
                       .Where(x => (x.Attribute("ComponentName").Value ?? "") == (itemname ?? ""));

                                System.Data.DataTable SQL15 = new System.Data.DataTable();
                                // The query runs once for each matching data source, with the
                                // connection string and type code built above.
                                SQL15 = venObj2.ExecutaSQLDataTable(query, cnx, tiposqlc, "", "", 0, null, "");
                                if ( !(SQL15==null ))
                                {
                                    int qt = SQL15.Rows.Count;
                                }
                            }
                        }
                    }

                }
                catch (Exception ex ){
                    // A failure in building the connection or in reading the query is logged and
                    // fails the job; query errors are logged by ExecutaSQLDataTable, which returns null.
                    venObj2.grava_log("Erro na notificação: ", empresa, ex.Message, 1);
                    // throw rethrows the original exception with its stack, so Hangfire records
                    // the run as failed after the log entry is written.
                    throw;
                }
                }
            }

 

        }
    }



/// <summary>
/// Applies a timeout to every request that WebClient creates.
/// </summary>
public class WebClientEx : WebClient
    {
        /// <summary>
        /// Milliseconds, copied unchanged into WebRequest.Timeout; it starts at 0, so callers set
        /// it before the first request.
        /// </summary>
        private int m_Timeout;

        public int Timeout
        {
            get
            {
                return m_Timeout;
            }

            set
            {
                m_Timeout = value;
            }
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest w = base.GetWebRequest(address);
            w.Timeout = Timeout;
            return w;
        }
    }

public static class WarmupHelperx
{
    /// <summary>
    /// Set only after the embeddings call gets any reply, even one with an error status; later
    /// calls in the same process then return at once. A caught failure leaves it false, so the next
    /// call tries again.
    /// </summary>
    private static bool _jaAquecido = false;

    public static async Task WarmupEmbeddingModelAsync(string modelo)
    {
        if (_jaAquecido)
            return;

        try
        {
            // A new HttpClient is made for each warmup and disposed when the method ends.
            using var client = new HttpClient();

            // O payload pode ser pequeno, só para o modelo responder
            var payload = new
            {
                model = modelo,
                prompt = "warmup" // só para não parar em erro
            };

            // PostAsJsonAsync serializes the anonymous object with the property names as written,
            // giving a body of model and prompt.
            var response = await client.PostAsJsonAsync("http://localhost:11434/api/embeddings", payload);
            var body = await response.Content.ReadAsStringAsync();

            Console.WriteLine("[WARMUP OK] " + body);
            _jaAquecido = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARMUP ERRO] {ex.Message}");
        }
    }

    public static async Task WarmupChatModelAsync(string modelo)
    {
        // Unlike the embeddings warmup this keeps no flag, so every call sends a request.
        using var client = new HttpClient();

        // Vai ser simples e direto, só pra gerar algo, usando stream:false pra sair rápido.
        var payload = new
        {
            model = modelo,
            stream = false,
            messages = new[]
            {
            new { role = "user", content = "Olá, você está online?" }
        }
        };

        try
        {
            var response = await client.PostAsJsonAsync("http://localhost:11434/api/chat", payload);
            var body = await response.Content.ReadAsStringAsync();
            // The success message is printed whenever a reply arrives, whatever its HTTP status;
            // only exceptions reach the failure message.
            Console.WriteLine($"✅ Warmup do modelo {modelo} concluído.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Warmup do modelo {modelo} falhou: {ex.Message}");
        }
    }


}
