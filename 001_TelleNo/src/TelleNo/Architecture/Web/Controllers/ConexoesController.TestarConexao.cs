/*
 * Tests a connection definition sent as JSON and dispatches on the trimmed, lower-cased tipo to
 * one probe for each kind of source. Relational databases are probed through DevExpress XPO data
 * layers or a direct MySQL command. Uploaded XML, text and Excel files are loaded, and cloud
 * drives, ERP readers, Google Sheets and JSON endpoints are reached through tokens or HttpClient.
 * Request fields are first copied to locals. An empty password is filled from the saved connection
 * with the same name and company, and the #senha# and #login# placeholders in the connection
 * string are substituted before any case runs. Every reply is a JSON object carrying bret; cases
 * ending in break fall through to a bare success reply, and exceptions not handled inside a case
 * reach one outer catch.
 */
using DevExpress.DashboardCommon;
using DevExpress.DataAccess.Excel;
using DevExpress.Security.Resources;
using GoogleApi;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using System.Web;
using System.Xml;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.MongoDB;
using Microsoft.AspNetCore.Hosting;
using Microsoft.VisualBasic;
using TelleNo.Architecture.Web.Services;



namespace TelleNo.Architecture.Web.Controllers
{
    public partial class ConexoesController : BaseController
    {
        
        [HttpPost]
        public ActionResult btntestar([FromBody] IConexoesInput IConexoes)
        {
            // The company key comes from ContextManager and defaults to an empty string, so the
            // quote escaping in the lookup below never runs on null.
            string vempresa = ContextManager.GetValue("lempresa") ?? string.Empty;
            string vnome = IConexoes.nome;
            string vtipo = IConexoes.tipo;
            // Only servidor is URL-decoded. A host sent as db%3A5432 becomes db:5432 before the
            // colon-based port splitting used by several cases below.
            string vservidor = HttpUtility.UrlDecode(IConexoes.servidor);
            string vdatasource = IConexoes.datasource;
            string vlogin = IConexoes.login;
            string vsenha = IConexoes.senha;
            string vlinhainicial = IConexoes.linhainicial;
            string vncontador = IConexoes.ncontador;
            string vtemplate = IConexoes.template;
            string vcampochave = IConexoes.campochave;
            string vcamporesult = IConexoes.camporesult;
            string vcampoarray = IConexoes.campoarray;
            string vincremento = IConexoes.incremento;
            string vseparador = IConexoes.separador;
            string vparameters = IConexoes.parameters;
            string vpheader = IConexoes.pheader;
            string vcstring = IConexoes.cstring;
            string vmask_data = IConexoes.mask_data;
            string vdepara = IConexoes.depara;
            // bget chooses GET over POST in the json case. mysql_ssl_none is only passed to the
            // MySQL connector string builder.
            bool vbGet = IConexoes.bget;
            bool vmysql_ssl_none = IConexoes.mysql_ssl_none;
            // Only an exact empty string triggers the lookup. A null senha skips it and stays
            // null. When the lookup runs, the password of the saved row with the same nome and
            // empresa is used instead.
            if (vsenha =="")
            {
                // Single quotes are doubled before being embedded in the SQL literals, so a name
                // such as O'Neil is sent as O''Neil. The query runs on the connection returned by
                // fconexaocon with the sqlite dialect argument. Only the first matching row is
                // read.
                DataTable tb = ExecutaSQLDataTable("Select * from conexoes where nome='" + (vnome ?? "").Replace("'", "''") + "' and empresa='"+ vempresa.Replace("'", "''") + "'", fconexaocon(), "sqlite");
                if (tb != null && tb.Rows.Count > 0)
                {
                    // ViewBag keeps the stored column value as read, while vsenha receives it
                    // after it passes through decifrar. snull is given an empty-string fallback in
                    // both calls.
                    ViewBag.senha = snull(tb.Rows[0]["senha"],"");
                    vsenha = decifrar(snull(tb.Rows[0]["senha"], ""));
                }
            }
            // From here on, any exception not caught inside a case is turned into a bret = false
            // reply by the outer catch at the end. This includes a NullReferenceException raised
            // by a null tipo.
            try
            {
                string lempresa = Session("lempresa");
                string lnome;
                lnome = vnome;
                // Placeholders in a user-written connection string are replaced with the resolved
                // credentials, so Password=#senha# becomes Password=123456 when the saved password
                // is 123456. The Visual Basic Replace defaults to binary comparison, so #SENHA# is
                // left as is.
                vcstring = Microsoft.VisualBasic.Strings.Replace(vcstring, "#senha#", vsenha);
                vcstring = Microsoft.VisualBasic.Strings.Replace(vcstring, "#login#", vlogin);
                string lservidor = vservidor;
                string lusuario;
                lusuario = vlogin;
                string lsenha;
                lsenha = vsenha;
                string ldatabase;
                ldatabase = vdatasource;
                // The log receives the tipo and the connection string exactly as it arrived in the
                // request, before placeholder substitution.
                grava_log("tipo: " + vtipo, "cstring=" + IConexoes.cstring);
                // Because the selector is lower-cased and trimmed, ' MySQL ' matches the mysql
                // case. Labels with inner spaces, such as sap hana or excel - onedrive, must match
                // exactly, including every inner space.
                switch (Microsoft.VisualBasic.Strings.Trim(vtipo.ToLower()))
                {
                    case "mongodb":
                        {
                            // The database name is required because it is trimmed and used both to
                            // resolve collections and as the database of the probe query below.
                            if (string.IsNullOrWhiteSpace(ldatabase))
                            {
                                return Json(new { bret = false, cmensagem = "Informe o Database do MongoDB." });
                            }
                            // When parameters is filled, it replaces the database argument here
                            // and in collection resolution. ldatabase is still passed separately
                            // to ResolveCollectionNames as the database to inspect.
                            var connectionParameters = MongoDbEndpointParser.CreateConnectionParameters(
                                lservidor,
                                lusuario,
                                lsenha,
                                string.IsNullOrWhiteSpace(vparameters) ? ldatabase : vparameters);
                            var collectionNames = MongoDbEndpointParser.ResolveCollectionNames(
                                lservidor,
                                lusuario,
                                lsenha,
                                string.IsNullOrWhiteSpace(vparameters) ? ldatabase : vparameters,
                                ldatabase.Trim(),
                                vcstring);
                            // An empty list ends the test here, because the probe below reads
                            // collectionNames[0].
                            if (collectionNames.Count == 0)
                            {
                                return Json(new { bret = false, cmensagem = "O database não possui coleções disponíveis." });
                            }
                            // validarTodas is true for a blank connection string or a lone
                            // asterisk. It only chooses the success message; the probe always
                            // reads the first resolved collection.
                            var validarTodas = string.IsNullOrWhiteSpace(vcstring) || vcstring.Trim() == "*";
                            var dataSource = new MongoDBDataSource(connectionParameters)
                            {
                                Name = string.IsNullOrWhiteSpace(vnome) ? "MongoDB" : vnome
                            };
                            // A single query over the first collection makes Fill perform a real
                            // read. Any failure throws and is reported by the outer catch.
                            dataSource.Queries.Add(new MongoDBQuery
                            {
                                DatabaseName = ldatabase.Trim(),
                                CollectionName = collectionNames[0]
                            });
                            dataSource.Fill();
                            // Replies directly, so the mongodb case never reaches the shared
                            // reply. For example, three collections with the first named clientes
                            // give a message counting 3 and naming clientes.
                            return Json(new
                            {
                                bret = true,
                                cmensagem = validarTodas
                                    ? $"Conexão com MongoDB testada com sucesso. {collectionNames.Count} coleção(ões) encontrada(s); a leitura da coleção '{collectionNames[0]}' também foi validada."
                                    : "Conexão com MongoDB testada com sucesso. Coleção: " + vcstring.Trim() + "."
                            });
                        }

                    case "postgre":
                        {
                            string ldatabase1 = "";
                            int linha;
                            ldatabase1 = "";
                            linha = Microsoft.VisualBasic.Strings.InStr(lservidor, ":");
                                if (linha > 0)
                                {
                                    ldatabase1 = Microsoft.VisualBasic.Strings.Mid(lservidor, linha + 1);
                                    lservidor = Microsoft.VisualBasic.Strings.Mid(lservidor, 1, linha - 1);
                                }
                            if (string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vcstring)))
                            { 
                                // If IsNumeric rejects the text after the colon, including an
                                // empty remainder, the overload without a port is used. So db:abc
                                // connects to host db with no port given and abc discarded.
                                if (!Information.IsNumeric(ldatabase1))
                                {
                                    string lconn = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(lservidor, lusuario, lsenha, ldatabase);
                                    // The data layer is not used further. The test passes when
                                    // creating it does not throw, and any failure goes to the
                                    // outer catch. The same pattern repeats in the database cases
                                    // below.
                                    DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(lconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                                }
                                else //porta informada
                                {
                                    string lconn = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(lservidor, Int32.Parse(ldatabase1), lusuario, lsenha, ldatabase);
                                    DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(lconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                                }
                            }
                            else { 
                                // A non-blank connection string bypasses the host, port and
                                // credential fields entirely. Its placeholders were already
                                // replaced above.
                                string lconn = vcstring;
                                DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(lconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                            }
                        }
                        // Falls through to the bare success reply at the end of the method.
                        break;


                    // These three types share one path. Only mariadb is tested with the mysql
                    // dialect; oledb and odbc both use odbc.
                    case "mariadb":
                    case "oledb":
                    case "odbc":
                        {
                            string testar_com = "odbc";
                            if (Microsoft.VisualBasic.Strings.Trim(vtipo.ToLower()) == "mariadb") testar_com = "mysql";
                            // Only the exact empty string takes this branch, so a null connection
                            // string goes to oconexao. servidor is passed as the connection
                            // argument and datasource becomes the table after From; for example,
                            // datasource clientes runs Select * From clientes.
                            if (vcstring == "")
                            {
                                var tb = ExecutaSQLDataTable("Select * From " + ldatabase, lservidor, testar_com);
                            }
                            else
                            {
                                // oconexao receives servidor and the dialect. A null result is the
                                // only failure reported inside this case; an exception goes to the
                                // outer catch.
                                var lret = oconexao(lservidor, testar_com);
                                if (lret == null)
                                {
                                    return Json(new { bret = false, cmensagem = "Erro ao abrir conexão, ative e consulte o LOG!" });
                                }
                            }
                        }
                        break;
                    case "sql":
                        {
                            //lservidor ex: 192.168.0.100
                            //lusuario ex: usr
                            //lsenha ex: 123456
                            //ldatabase ex: test

                            if (string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vcstring)))
                            {
                                string lconn = DevExpress.Xpo.DB.MSSqlConnectionProvider.GetConnectionString(lservidor, lusuario, lsenha, ldatabase);
                                // TrustServerCertificate=True is appended only to the generated
                                // string. A user-supplied connection string is used unchanged.
                                lconn += ";TrustServerCertificate=True";
                                DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(lconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                            }
                            else
                            {
                                string lconn = vcstring;
                                DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(lconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                            }
                        }
                      
                        break;
                    case "access":
                        {
                            // Both paths are normalised with GetFullPath and compared ordinally,
                            // so a servidor like ../../x.mdb that resolves outside the upload
                            // folder is refused before anything is opened. uploadDir keeps its
                            // trailing separator, so a sibling folder such as upload2 does not
                            // pass the prefix test.
                            var uploadDir = Path.GetFullPath(mpath("") + @"/upload/");
                              var path = mpath("") + @"/upload/" + vservidor;
                            if (!Path.GetFullPath(path).StartsWith(uploadDir, StringComparison.Ordinal))
                            {
                                return Json(new { bret = false, cmensagem = "Caminho inválido!" });
                            }
                            var connectionString = DevExpress.Xpo.DB.AccessConnectionProvider.GetConnectionString(path);
                            DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(
                                connectionString, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                            // Access replies directly instead of breaking to the shared success
                            // reply.
                            return Json(new { bret = true, cmensagem = "Teste com sucesso!" });
                        }
                    case "db2":
                    {
                        string ldatabase1 = "";
                        if (string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vcstring)))
                        {
                            //lservidor ex: 192.168.0.100
                            //lusuario ex: DB2INST1
                            //lsenha ex: 123456
                            //ldatabase ex: banco_test

                            string ldataconn;
                            ldataconn = "";
                            // DB2 uses the same colon split as postgre, but only a non-blank
                            // remainder selects the port overload. A non-numeric port makes
                            // Int32.Parse throw a FormatException, which the outer catch reports.
                            // For example, dbhost:50000 passes port 50000.
                            int linha = Microsoft.VisualBasic.Strings.InStr(lservidor, ":");
                            if (linha > 0)
                            {
                                ldatabase1 = Microsoft.VisualBasic.Strings.Mid(lservidor, linha + 1);
                                lservidor = Microsoft.VisualBasic.Strings.Mid(lservidor, 1, linha - 1);
                            }
                            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(ldatabase1)))
                            {
                                ldataconn = DevExpress.Xpo.DB.DB2ConnectionProvider.GetConnectionString(lservidor, Int32.Parse(ldatabase1), ldatabase, lusuario, lsenha);
                                // The password is masked in the logged string by plain substring
                                // replacement of lsenha with ****.
                                grava_log("testar", Microsoft.VisualBasic.Strings.Replace(ldataconn, lsenha, "****"));
                                DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                            }
                            else
                            {
                                ldataconn = DevExpress.Xpo.DB.DB2ConnectionProvider.GetConnectionString(lservidor, ldatabase, lusuario, lsenha);
                                grava_log("testar", Microsoft.VisualBasic.Strings.Replace(ldataconn, lsenha, "****"), ldatabase1);
                                DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                            }
                        }
                        else
                            { 
                            string ldataconn;
                            ldataconn = vcstring;
                            DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                            }
                    }

                    break;
                case "oracle":
                    {
                        // A non-blank connection string is used as is. Otherwise servidor goes
                        // verbatim into Data Source of a managed ODP string and is not split at a
                        // colon as in the other cases.
                        if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vcstring)))
                        {
                            string ldataconn = vcstring;
                            DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                        }
                        else
                        {
                            string ldataconn = $"XpoProvider=ODPManaged;User Id={lusuario};Password={lsenha};Data Source={lservidor};";
                            DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                        }
                        // Replies directly with bret = true whenever creating the data layer did
                        // not throw.
                        return Json(new { bret = true, cmensagem = "Porta obrigatória!" });
                    }
                case "sybase":
                    {
                        if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vcstring)))
                        {
                            string ldataconn = vcstring;
                            DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                        }
                        else
                        {
                            // Only the part before the first slash is kept, so server/instance
                            // becomes server. A servidor without a slash is passed whole.
                            int linha = Microsoft.VisualBasic.Strings.InStr(lservidor, "/");
                            if (linha > 0)
                            {
                                lservidor = Microsoft.VisualBasic.Strings.Mid(lservidor, 1, linha - 1);
                            }
                            string ldataconn = DevExpress.Xpo.DB.AsaConnectionProvider.GetConnectionString(lservidor, ldatabase, lusuario, lsenha);
                            DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                        }
                        return Json(new { bret = true, cmensagem = "Teste com sucesso!" });
                    }
                case "sqlite":
                        {
                            //lservidor ex: /test/database.sqlite;
                          
                            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vcstring)))
                            {
                                string ldataconn;
                                ldataconn = vcstring;
                                DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                            }
                            else
                            {
                                // servidor is used as the SQLite database file path, so an empty
                                // one is refused before any provider call.
                                if (string.IsNullOrEmpty(lservidor))
                                {
                                    return Json(new { bret = false, cmensagem = "Servidor requerido!" });
                                }
                                else
                                    { 
                                    string ldataconn;
                                     
                                    ldataconn = DevExpress.Xpo.DB.SQLiteConnectionProvider.GetConnectionString(lservidor);
                                    DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                                    }

                            }
                        }
                    break;
                         
                    // This case compares with the literal empty string, unlike most others. A
                    // whitespace-only connection string therefore counts as given and is passed
                    // straight to GetDataLayer.
                    case "firebird":
                        {
                            //lservidor ex: 192.168.0.100;
                            //luuario ex: sysdba
                            //lsenha ex: masterkey
                            //ldatabase ex: test
                            if (vcstring != "")
                            { 
                              
                                string ldataconn = vcstring;
                                DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                            }

                            else
                                { 
                                string ldataconn = DevExpress.Xpo.DB.FirebirdConnectionProvider.GetConnectionString(lservidor, lusuario, lsenha, ldatabase);
                                DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                                }
                        }


                            break;
                case "sap hana":
                    {
                        //lservidor ex: 192.168.0.100
                        //lusuario ex: SYSTEM
                        //lsenha ex: manager
                        //ldatabase ex: test

                        string ldatabase1 = "";
                        // Port is taken from the text after the colon and is mandatory unless a
                        // connection string is given. For example, hana01:30015 yields host hana01
                        // and port 30015, while hana01 alone is refused with Porta obrigatória.
                        int linha = Microsoft.VisualBasic.Strings.InStr(lservidor, ":");

                        if (linha > 0)
                        {
                            ldatabase1 = Microsoft.VisualBasic.Strings.Mid(lservidor, linha + 1);
                            lservidor = Microsoft.VisualBasic.Strings.Mid(lservidor, 1, linha - 1);
                        }

                        string ldataconn;

                        if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vcstring)))
                        {
                            ldataconn = vcstring;
                        }
                        else if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(ldatabase1)))
                        {
                            // A non-numeric port makes Int32.Parse throw, and the outer catch
                            // reports it.
                            ldataconn = DevExpress.Xpo.DB.HanaConnectionProvider.GetConnectionString(lservidor, Int32.Parse(ldatabase1), lusuario, lsenha, ldatabase);
                        }
                        else
                        {
                            return Json(new { bret = false, cmensagem = "Porta obrigatória!" });
                        }

                        DevExpress.Xpo.IDataLayer dLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(ldataconn, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
                    }
                    break;

                    case "xml":
                         {
                             string csv = mpath("") + @"/upload/" + vservidor;
                             string sheet=vdatasource;
                             // Applies the same upload-folder confinement as access, with the
                             // prefix recomputed through GetFullPath.
                             if (!Path.GetFullPath(csv).StartsWith(Path.GetFullPath(mpath("") + @"/upload/"), StringComparison.Ordinal))
                             {
                                 return Json(new { bret = false, cmensagem = "Caminho inválido!" });
                             }

                                DataSet ds = new DataSet();
                                try
                                {
                                   // ReadXml infers tables from the file. A parse failure is
                                   // answered inside this case with the full exception text.
                                   ds.ReadXml(csv);
                                }
                                catch (Exception ex)
                                {
                                      return Json(new { bret = false, cmensagem = "Erro ao abrir conexão: " + ex.ToString() });
                                }
                            break;
                        }




                    case "txt":
                    case "csv":
                    {
                        string localCaminho = mpath("") + @"/upload/" + vservidor;
                        string ltype = vdatasource;
                        // Applies the same confinement check as xml before the text file is
                        // touched.
                        if (!Path.GetFullPath(localCaminho).StartsWith(Path.GetFullPath(mpath("") + @"/upload/"), StringComparison.Ordinal))
                        {
                            return Json(new { bret = false, cmensagem = "Caminho inválido!" });
                        }
                        DataTable dttxt;
                        try
                        {
                            // datasource is passed as the second argument of
                            // LoadTextFromFileToDataTable. linhainicial is parsed to int inside
                            // the try, so a non-numeric value is reported as Erro ao abrir conexão
                            // rather than by the outer catch.
                            dttxt = LoadTextFromFileToDataTable(localCaminho, ltype, true, int.Parse(vlinhainicial));
                        }
                        catch (Exception ex)
                        {
                            return Json(new { bret = false, cmensagem = "Erro ao abrir conexão: " + ex.ToString() });
                        }
                    }
                    break;

                    case "excel":
                        {
                            string localCaminho = vservidor;
                            string nome_conexao = vnome;

                            try
                            {
                                // Registers DevExpress data resource rules allowing the upload
                                // directory and URLs. Any exception from SetRules is swallowed,
                                // and the test still goes on to load the workbook.
                                DevExpress.Security.Resources.AccessSettings.DataResources.SetRules(
                                                    DevExpress.Security.Resources.DirectoryAccessRule.Allow(mpath("") + "/upload"),
                                                    DevExpress.Security.Resources.UrlAccessRule.Allow()
                                );
                            }
                            catch (Exception ex)
                            {

                            }

                        // The worksheet named by datasource is read as xlsx from servidor, which
                        // is used as the full file name without the upload prefix. Fill throws on
                        // a missing file or sheet, and the outer catch reports it.
                        DashboardExcelDataSource dItemExcel = new DashboardExcelDataSource()
                            {
                                Name = nome_conexao,
                                SourceOptions = new ExcelSourceOptions(new DevExpress.DataAccess.Excel.ExcelWorksheetSettings(vdatasource)),
                                StreamDocumentFormat = ExcelDocumentFormat.Xlsx
                            };
                            string webRootPath = localCaminho;
                            dItemExcel.FileName = webRootPath;
                            dItemExcel.Fill();
                        if (dItemExcel != null)
                        {
                        }
                        else
                        {
                            return Json(new { bret = false, cmensagem = "Erro ao abrir conexão!" });
                        }

                    }
                    break;
                    case "excel - sharepoint":
                        {
                            try
                            {
                                string empresa = Session("lempresa");
                                // Credentials come from the company's config ini under TXTs. Each
                                // key is read separately and passed through decifrar.
                                string memParametros = mpath(empresa) + "/TXTs/config_" + empresa + ".ini";
                                string spTenant = decifrar(cread(memParametros, "sp-tenantid", "", 0), false, false, "");
                                string spClient = decifrar(cread(memParametros, "sp-clientid", "", 0), false, false, "");
                                string spSecret = decifrar(cread(memParametros, "sp-clientsecret", "", 0), false, false, "");

                                // The form fields take over only when no tenant is configured and
                                // a login was typed: servidor becomes the tenant, login the client
                                // id and senha the secret. Once a tenant is configured, these form
                                // fields are ignored even if filled.
                                if (string.IsNullOrWhiteSpace(spTenant) && !string.IsNullOrWhiteSpace(vlogin))
                                {
                                    spTenant = vservidor;
                                    spClient = vlogin;
                                    spSecret = vsenha;
                                }

                                // All three values are required after the fallback, or no token
                                // request is made.
                                if (string.IsNullOrWhiteSpace(spTenant) || string.IsNullOrWhiteSpace(spClient) || string.IsNullOrWhiteSpace(spSecret))
                                {
                                    return Json(new { bret = false, cmensagem = "Configure o SharePoint na tela Integrações." });
                                }

                                var sp = new TelleNo.Architecture.Web.Services.SharePointExcelService(spTenant, spClient, spSecret);
                                // Blocks on the async token request. A non-empty token is the only
                                // success condition; no file is opened.
                                var token = sp.ObterAccessTokenAsync().GetAwaiter().GetResult();
                                if (string.IsNullOrEmpty(token))
                                {
                                    return Json(new { bret = false, cmensagem = "Token não retornado pelo Azure AD." });
                                }
                            }
                            catch (Exception ex)
                            {
                                return Json(new { bret = false, cmensagem = "Erro ao autenticar SharePoint: " + ex.ToString() });
                            }
                            // Success breaks to the shared reply.
                            break;
                        }

                    case "excel - onedrive":
                        {
                            try
                            {
                                string empresa = Session("lempresa");
                                string memParametros = mpath(empresa) + "/TXTs/config_" + empresa + ".ini";
                                // Follows the SharePoint pattern, using the od- keys and
                                // OneDriveExcelService.
                                string odTenant = decifrar(cread(memParametros, "od-tenantid", "", 0), false, false, "");
                                string odClient = decifrar(cread(memParametros, "od-clientid", "", 0), false, false, "");
                                string odSecret = decifrar(cread(memParametros, "od-clientsecret", "", 0), false, false, "");

                                if (string.IsNullOrWhiteSpace(odTenant) && !string.IsNullOrWhiteSpace(vlogin))
                                {
                                    odTenant = vservidor;
                                    odClient = vlogin;
                                    odSecret = vsenha;
                                }

                                if (string.IsNullOrWhiteSpace(odTenant) || string.IsNullOrWhiteSpace(odClient) || string.IsNullOrWhiteSpace(odSecret))
                                {
                                    return Json(new { bret = false, cmensagem = "Configure o OneDrive Empresarial na tela Integrações." });
                                }

                                var sp = new TelleNo.Architecture.Web.Services.OneDriveExcelService(odTenant, odClient, odSecret);
                                var token = sp.ObterAccessTokenAsync().GetAwaiter().GetResult();
                                if (string.IsNullOrEmpty(token))
                                {
                                    return Json(new { bret = false, cmensagem = "Token não retornado pelo Azure AD." });
                                }
                            }
                            catch (Exception ex)
                            {
                                return Json(new { bret = false, cmensagem = "Erro ao autenticar OneDrive: " + ex.ToString() });
                            }
                            break;
                        }

                    case "excel - onedrive pessoal":
                        {
                            try
                            {
                                string empresa = Session("lempresa");
                                string memParametros = mpath(empresa) + "/TXTs/config_" + empresa + ".ini";
                                // The stored token is read from the personal OneDrive key. There
                                // is no fallback to form fields, so an empty value asks for a
                                // login first.
                                string encToken = decifrar(cread(memParametros, "odpessoal-accesstoken", "", 0), false, false, "");

                                if (string.IsNullOrEmpty(encToken))
                                {
                                    return Json(new { bret = false, cmensagem = "Faça login no OneDrive Pessoal primeiro." });
                                }

                                // A GET on the Graph me/drive resource validates the token. Any
                                // non-2xx status, including an expired token, returns the response
                                // body as the detail.
                                var client = new RestClient("https://graph.microsoft.com/v1.0/me/drive");
                                var request = new RestRequest("", Method.Get);
                                request.AddHeader("Authorization", "Bearer " + encToken);

                                var resp = client.ExecuteAsync(request).GetAwaiter().GetResult();
                                if (!resp.IsSuccessful)
                                {
                                    return Json(new { bret = false, cmensagem = "Token inválido ou expirado. Refaça o login. Detalhe: " + resp.Content });
                                }
                            }
                            catch (Exception ex)
                            {
                                return Json(new { bret = false, cmensagem = "Erro ao testar OneDrive Pessoal: " + ex.ToString() });
                            }
                            break;
                        }

                    // All six ERP types go through ErpConnectionReader.Consultar, with servidor
                    // and datasource passed along. The test succeeds when a table comes back.
                    case "bling":
                    case "cobli":
                    case "conta azul":
                    case "omie":
                    case "olist tiny":
                    case "nuvemshop":
                        {
                            try
                            {
                                var conflinx = vcstring;
                                // When present, the JSON config loses only its top-level
                                // mapeamento property and is re-serialised without indentation. A
                                // cstring that is not a JSON object makes JObject.Parse throw, and
                                // this case reports it.
                                if (!string.IsNullOrWhiteSpace(conflinx))
                                {
                                    var jsonConfig = JObject.Parse(conflinx);
                                    jsonConfig.Remove("mapeamento");
                                    conflinx = jsonConfig.ToString(Newtonsoft.Json.Formatting.None);
                                }
                                var tbBeltaro = TelleNo.Architecture.Web.Services.ErpConnectionReader.Consultar(
                                    vtipo, Session("lempresa"), this, vservidor, vdatasource, conflinx);
                                var anterior = "";
                                var offline = TelleNo.Architecture.Web.Services.ErpConnectionReader.IsOffline(conflinx, out anterior);
                                var diagnostico = offline
                                    ? "\nModo: SQLite offline" +
                                      "\nEmpresa: " + Session("lempresa") +
                                      "\nBanco: " + TelleNo.Architecture.Web.Services.ErpOfflineService.DatabasePath(
                                          this,
                                          Session("lempresa"),
                                          TelleNo.Architecture.Web.Services.MarketingIntegrationApiService.ProviderFromConnectionType(vtipo)) +
                                      "\nTabela: " + anterior
                                    : "\nModo: API online" +
                                      "\nRecurso: " + vservidor;
                                // The reply carries row and column counts plus the column names.
                                // For example, 25 rows over 4 columns gives 25 registro(s) e 4
                                // campo(s).
                                return Json(new
                                {
                                    bret = true,
                                    cmensagem = "Conexão " + vtipo + " validada. " + tbBeltaro.Rows.Count +
                                                " registro(s) e " + tbBeltaro.Columns.Count +
                                                " campo(s) retornado(s).",
                                    campos = tbBeltaro.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray()
                                });
                            }
                            catch (Exception ex)
                            {
                                return Json(new { bret = false, cmensagem = "Erro ao testar " + vtipo + ": " + ex.ToString() });
                            }
                        }

                    case "beltaro - fendatra":
                        {
                            try
                            {
                                string empresa = Session("lempresa");
                                var tbBeltaro = TelleNo.Architecture.Web.Services.ErpConnectionReader.Consultar(
                                    vtipo, empresa, this, vservidor, vdatasource, vcstring);
                                return Json(new { bret = true, cmensagem = "Conexão Beltaro validada. " + tbBeltaro.Rows.Count + " registro(s) retornado(s)." });
                            }
                            catch (Exception ex)
                            {
                                return Json(new { bret = false, cmensagem = "Erro ao testar Beltaro Fendatra: " + ex.ToString() });
                            }
                        }

                    case "excel - google drive spreadsheet":
                    case "googledrive":
                    {
                        try
                        {
                            string empresa = Session("lempresa");
                            // Both type labels share one test. datasource is the spreadsheet ID
                            // and servidor is the tab name, both trimmed and both required before
                            // any credential is read.
                            string spreadsheetId = Microsoft.VisualBasic.Strings.Trim(vdatasource);
                            string sheetNameToTest = Microsoft.VisualBasic.Strings.Trim(lservidor);

                            if (string.IsNullOrWhiteSpace(spreadsheetId))
                            {
                                return Json(new { bret = false, cmensagem = "Informe o ID da planilha do Google Drive." });
                            }

                            if (string.IsNullOrWhiteSpace(sheetNameToTest))
                            {
                                return Json(new { bret = false, cmensagem = "Informe a aba da planilha do Google Drive." });
                            }

                            string memParametros = mpath(empresa) + "/TXTs/config_" + empresa + ".ini";
                            // The OAuth client id, secret and redirect URI come from the company's
                            // ini, and all three must be non-blank.
                            string clientId = decifrar(cread(memParametros, "google-clientid", "", 0), false, false, "");
                            string clientSecret = decifrar(cread(memParametros, "google-clientsecret", "", 0), false, false, "");
                            string redirectUri = decifrar(cread(memParametros, "google-urlredirect", "", 0), false, false, "");

                            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret) || string.IsNullOrWhiteSpace(redirectUri))
                            {
                                return Json(new { bret = false, cmensagem = "Configure o Client ID, Client Secret e a URL de redirecionamento do Google Drive." });
                            }

                            // The first token request passes false. Only a failure accepted by the
                            // filter below triggers a second request that passes true.
                            string accessToken = TelleNo.Architecture.Web.Services.GoogleTokenService.GetAccessToken(empresa, clientId, clientSecret, redirectUri, false);
                            ClientAuthenticationInfo cInfo = TelleNo.Architecture.Web.Services.GoogleTokenService.BuildClientInfo(clientId, clientSecret, redirectUri);
                            Stream stream;

                            try
                            {
                                using (var gservice = new GoogleSheetsService(cInfo, accessToken))
                                {
                                    stream = gservice.GetFileStream(spreadsheetId);
                                }
                            }
                            catch (Exception ex) when (TokenGoogleRecusado(ex))
                            {
                                // The exception filter runs before unwinding and decides whether
                                // the failure counts as a refused token. Only then is a new token
                                // requested and the download retried once. A second failure, or
                                // any exception the filter rejects, propagates to this case's
                                // catches.
                                string accessTokenAtualizado = TelleNo.Architecture.Web.Services.GoogleTokenService.GetAccessToken(empresa, clientId, clientSecret, redirectUri, true);
                                using (var gservice = new GoogleSheetsService(cInfo, accessTokenAtualizado))
                                {
                                    stream = gservice.GetFileStream(spreadsheetId);
                                }
                            }

                            // The downloaded stream is parsed as an xlsx workbook with NPOI and
                            // disposed with it. GetSheet returns null for an unknown tab, and that
                            // is the only content check made.
                            using (stream)
                            using (var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook(stream))
                            {
                                if (workbook.GetSheet(sheetNameToTest) == null)
                                {
                                    return Json(new { bret = false, cmensagem = "A planilha foi acessada, mas a aba '" + sheetNameToTest + "' não foi encontrada." });
                                }
                            }

                            // Success breaks to the shared reply.
                            break;
                        }
                        catch (TelleNo.Architecture.Web.Services.GoogleAuthException ex)
                        {
                            // This catch is listed before the general one, so authentication
                            // failures keep their short Message. When RequiresReauth is set, a
                            // prompt to log in again is added.
                            string acao = ex.RequiresReauth ? " Faça login no Google Drive novamente." : "";
                            return Json(new { bret = false, cmensagem = "Erro de autenticação no Google Drive: " + ex.Message + acao });
                        }
                        catch (Exception ex)
                        {
                            return Json(new { bret = false, cmensagem = "Erro ao testar Google Drive: " + ex.ToString() });
                        }
                    }
                    case "mysql":
                    {
                            try
                            {
                                string lporta = "";
                                // The port split works as in postgre, but the remainder is passed
                                // as text: db:3307 gives host db and port 3307. Without a colon
                                // the port is empty.
                                int linha_porta = Microsoft.VisualBasic.Strings.InStr(lservidor, ":");
                                if (linha_porta > 0)
                                {
                                    lporta = Microsoft.VisualBasic.Strings.Mid(lservidor, linha_porta + 1);
                                    lservidor = Microsoft.VisualBasic.Strings.Mid(lservidor, 1, linha_porta - 1);
                                }
                                
                                string lconn;
                                // Here both null and empty count as having no connection string. A
                                // given string goes through StripXpoProvider before reaching the
                                // MySQL connector; otherwise CreateConnectorString builds one,
                                // with mysql_ssl_none as its last argument.
                                if (vcstring != null && vcstring != "")
                                {
                                    lconn = TelleNo.Architecture.Web.Services.MySqlConnectionOptions.StripXpoProvider(vcstring);
                                }
                                else
                                {
                                    lconn = TelleNo.Architecture.Web.Services.MySqlConnectionOptions.CreateConnectorString(lservidor, ldatabase, lusuario, lsenha, lporta, vmysql_ssl_none);
                                }

                                // Opens a real MySqlConnection and runs SELECT 1, so both the
                                // login and a round trip are checked. The using blocks close the
                                // connection on success and on failure.
                                using (var conn = new MySql.Data.MySqlClient.MySqlConnection(lconn))
                                {
                                    conn.Open();
                                    using (var cmd = new MySql.Data.MySqlClient.MySqlCommand("SELECT 1 AS Resultado", conn))
                                    {
                                        cmd.ExecuteScalar();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The failure is logged with the full exception text before being
                                // returned with bret = false.
                                grava_log("Erro teste MySQL", ex.ToString(), "", 1);
                                return Json(new { bret = false, cmensagem = "Erro ao abrir conexão: " + ex.ToString() });
                            }
                    }
                    break;

                    case "json":
                    {
                        // json_options is parsed by JsonApiOptions. When Enabled, the paged reader
                        // handles the test and the path below is skipped.
                        var apiOptions = TelleNo.Architecture.Web.Services.JsonApiOptions.Parse(IConexoes.json_options);
                        if (apiOptions.Enabled)
                        {
                            // Paged extraction accepts only GET. This exception is not caught in
                            // the case, so it comes back through the outer catch as Erro ao
                            // testar.
                            if (!vbGet)
                                throw new InvalidOperationException("A extração paginada exige GET.");
                            // Parameters are prepared with mask_data and the date format from the
                            // options. The read is awaited synchronously and is cancelled if the
                            // HTTP request is aborted.
                            var parameters = TelleNo.Architecture.Web.Services.JsonApiConnectionReader.PrepareParameters(this, vparameters, vmask_data, apiOptions.DateFormat);
                            var table = TelleNo.Architecture.Web.Services.JsonApiConnectionReader.ReadAsync(
                                vservidor, vpheader, parameters, apiOptions, HttpContext.RequestAborted).GetAwaiter().GetResult();
                            // Counts and column names come from the first page only.
                            return Json(new
                            {
                                bret = true,
                                cmensagem = "Conexão validada (primeira página).",
                                registros = table.Rows.Count,
                                campos = table.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray()
                            });
                        }

                        // On this path servidor is the request URL and datasource is the bearer
                        // token.
                        string lsite = vservidor;
                        string token_json = vdatasource;

                           
                            var usarGet = vbGet;
                            System.Net.Http.HttpClient httpClient;
                            // This local function captures httpClient, which is assigned only by
                            // the using statement further down. It may only be called inside that
                            // block, where the client is set.
                            string EnviarRequisicaoJson(bool get, string conteudo)
                            {
                                using (var request = new System.Net.Http.HttpRequestMessage(get ? System.Net.Http.HttpMethod.Get : System.Net.Http.HttpMethod.Post, lsite))
                                {
                                    // Only POST carries a body, sent as UTF-8 application/json. A
                                    // null body becomes an empty string.
                                    if (!get)
                                    {
                                        request.Content = new System.Net.Http.StringContent(conteudo ?? string.Empty, System.Text.Encoding.UTF8, "application/json");
                                    }

                                    if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(token_json)))
                                    {
                                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token_json);
                                    }
                                        if (!string.IsNullOrEmpty(vpheader))
                                        {
                                            // Extra headers come from pheader via
                                            // JsonApiHeaders.Split. Each entry is split at its
                                            // first comma into a name and a value, so 'X-Key, a,b'
                                            // gives name X-Key and value 'a,b'. Entries without a
                                            // comma are skipped.
                                            var headers = TelleNo.Architecture.Web.Services.JsonApiHeaders.Split(vpheader);
                                            try
                                            {
                                                for (int i = 0; i < headers.Length; i++)
                                                {
                                                    var parts = headers[i].Split(new[] { ',' }, 2);
                                                    if (parts.Length < 2)
                                                    {
                                                        continue;
                                                    }

                                                    string headerName = parts[0].Trim();
                                                    string headerValue = parts[1].Trim();
                                                    // A name rejected as a request header, such as
                                                    // Content-Type, is retried on the content headers. A
                                                    // GET has no content, so such a header is dropped.
                                                    // Any exception while adding headers is swallowed,
                                                    // and the request goes out with whatever was added.
                                                    if (!request.Headers.TryAddWithoutValidation(headerName, headerValue) && request.Content != null)
                                                    {
                                                        request.Content.Headers.TryAddWithoutValidation(headerName, headerValue);
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }

                                    // Send is synchronous. EnsureSuccessStatusCode throws on any
                                    // non-2xx status, so only a successful body is returned as
                                    // text.
                                    using (var response = httpClient.Send(request))
                                    {
                                        response.EnsureSuccessStatusCode();
                                        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                    }
                                }
                            }
                            //lservidor ex: https://www.website.com;
                            //lusuario ex: test
                            //lsenha ex: 123456
                            //ldatabase ex: test

                            var lemail = vlogin;
                            var lemailpassword = vsenha;

                            // Network credentials are attached to the handler when a login is
                            // given and either the token or the parameters is blank. When both
                            // token and parameters are filled, the login is ignored.
                            System.Net.Http.HttpClientHandler handler = new System.Net.Http.HttpClientHandler();
                            if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(lemail)))
                            {
                                if (string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(token_json)) || string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vparameters)))
                                {
                                    handler.Credentials = new NetworkCredential(lemail, lemailpassword);
                                }

                            }

                            // The client owns the handler and disposes it at the end of this
                            // block.
                            using (httpClient = new System.Net.Http.HttpClient(handler))
                            {
                                // With a token, the parameters decide the method regardless of
                                // bget. Non-blank parameters are POSTed as the body; otherwise a
                                // GET is sent.
                                if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(token_json)))
                                {
                                    try
                                    {
                                        DataTable dataTable = new DataTable();
                                        if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(vparameters)))
                                        {
                                            var json = EnviarRequisicaoJson(false, vparameters);
                                            dataTable = GetDataTableJsonTeste(json);
                                        }
                                        else
                                        {
                                            var json = EnviarRequisicaoJson(true, string.Empty);
                                            DataSet ds;
                                            try
                                            {
                                                // The GET response is tried against successively
                                                // looser shapes: a JSON DataSet using its first
                                                // table, a single DataTable,
                                                // GetDataTableFromJsonString, and finally a manual
                                                // conversion. Text that none of them accept, such as
                                                // non-JSON, makes JToken.Parse throw, and the catch
                                                // below reports it.
                                                ds = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(json);
                                                dataTable = ds.Tables[0];
                                            }
                                            catch (Exception ex)
                                            {
                                                try
                                                {
                                                    dataTable = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(json);
                                                }
                                                catch (Exception ex1)
                                                {
                                                    try
                                                    {
                                                        dataTable = GetDataTableFromJsonString(json);

                                                    }
                                                    catch (Exception ex2)
                                                    {
                                                        var jsonObject = JToken.Parse(json);
                                                        // For a top-level array, each element is converted
                                                        // by JsonToDataTable and merged into one table, so
                                                        // elements with different fields add columns. A
                                                        // single object is converted once in the same way.
                                                        if (jsonObject.Type == JTokenType.Array)
                                                        {
                                                            JArray arraylet = JArray.Parse(json);
                                                            foreach (JToken objet in arraylet)
                                                            {
                                                                DataSet ds1 = new DataSet();
                                                                DataTable dt = ds1.Tables.Add();
                                                                var jsonString = objet.ToString();
                                                                DataTable dt2 = JsonToDataTable(jsonString);
                                                                dataTable.Merge(dt2, false);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            var obj = JObject.Parse(json);
                                                            DataSet ds1 = new DataSet();
                                                            DataTable dt = ds1.Tables.Add();
                                                            var jsonString = obj.ToString();
                                                            DataTable dt2 = JsonToDataTable(jsonString);
                                                            dataTable.Merge(dt2, false);
                                                        }

                                                    }
                                                }

                                            }




                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure in the token path, whether HTTP or parsing,
                                        // is reported here as Erro ao abrir conexão.
                                        return Json(new { bret = false, cmensagem = "Erro ao abrir conexão: " + ex.ToString() });
                                    }

                                }
                                else
                                {




                                    // Without a token, bget picks the method, and POST sends the
                                    // parameters or an empty body. The request runs outside the
                                    // try below, so an HTTP failure is reported by the outer catch
                                    // as Erro ao testar, while a parse failure gets Erro ao abrir
                                    // conexão.
                                    string json = usarGet
                                        ? EnviarRequisicaoJson(true, string.Empty)
                                        : EnviarRequisicaoJson(false, vparameters ?? string.Empty);
                                    try
                                    {
                                        DataTable dataTable;
                                        dataTable = GetDataTableJsonTeste(json);
                                    }
                                    catch (Exception ex)
                                    {
                                        return Json(new { bret = false, cmensagem = "Erro ao abrir conexão: " + ex.ToString() });
                                    }
                                }



                            }

                        }

                            // Reached after the client is disposed, and falls through to the
                            // shared success reply.
                            break;
                        default:
                            {
                                // Any tipo not listed, including a blank one, is refused with bret
                                // = false.
                                return Json(new { bret = false, cmensagem = "Testar não disponivel para esta conexão!" });
                            }


                }

                  // Shared success reply for every case that ends with break. It carries no
                  // message.
                  return Json(new { bret = true});
            }

            catch (Exception ex)
                {
                    // Catches everything not handled inside a case and returns the full exception
                    // text with bret = false.
                    return Json(new { bret = false, cmensagem = "Erro ao testar: " + ex.ToString() });
                }

           
        }
    }
}
