/*
 * Authenticates a user from query-string credentials, fills in a stored DevExpress dashboard's
 * parameters and exports that dashboard to an Excel file in a local temp folder, answering with
 * the saved path as plain text. Credentials are checked first against an external query read
 * through obtem_externo and then, if that fails, against a local SQLite usuarios table. Parameter
 * values come, in this order, from a value rotation held in ContextManager, from placeholder
 * substitution, from relative-date rules in a paramConexao.ini file, and from query-string values
 * named in the aplicativos table. DentroDaPasta guards every path built from request values. The
 * file also holds a PDF-to-PNG renderer, a chart tweak applied during export, and string constants
 * for a borderless appearance.
 */
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using DevExpress.AspNetCore.Reporting;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.Web;
using DevExpress.Utils;
using DevExpress.XtraCharts;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.ReportDesigner;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using RestSharp;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using ioPdf = iText.Kernel.Pdf; 
namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>
    /// MVC controller whose Index action exports a dashboard to a file; it relies on inherited
    /// helpers such as obtem_externo, ExecutaSQLDataTable, grava_log and respwrite.
    /// </summary>
    public class DadosBI : BaseController
    {
        /// <summary>
        /// Runs the whole flow in one pass: set up context, authenticate, check paths, set
        /// parameters, export and save. It returns Content on success or on a path or export error,
        /// and null after writing an error or login message through respwrite.
        /// </summary>
        public IActionResult Index()
        {
            // modulo, login, senha and lempresa come straight from the query string; login and
            // senha go through ValidaDados, and quotes in login are doubled before they reach any
            // SQL.
            string code = Request.Query["modulo"];
            string login = Request.Query["login"];
            string senha = Request.Query["senha"];

            var lempresa = Request.Query["lempresa"];
            // The inherited empresa field gets the same value as lempresa; d_path and the
            // connection loading further down read the field, not the local.
            empresa = lempresa;

            string newRequestID = Guid.NewGuid().ToString("N");
            var accessor = ProgramGlobal.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
            // A fresh DefaultHttpContext carrying a new hex request id in Items["ctx"] replaces
            // the accessor's context, before any ContextManager call in this request.
            accessor.HttpContext = new DefaultHttpContext { Items = { ["ctx"] = newRequestID } };

            ContextManager.SetValue("modulo", code);
            try
            {
              
                // The three settings depend on the company and describe an external login query,
                // its connection string and its database type.
                string datasource = obtem_externo("sql_externo", lempresa);
                string constring = obtem_externo("conexao_externo", lempresa);
                string conntype = obtem_externo("tipo_externo", lempresa);
             
                // Adds a provider to the connection string from the database type, but only when
                // the string has none yet. For example, tipo "mysqlclient" with no "direct" in the
                // string gets ";Direct=True;provider=mysql". The postgre and sqlite branches check
                // for "provider=" instead.
                if ((Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(conntype), "postgre") > 0 | Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(conntype), "postgreclient") > 0) & Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(constring), "provider=") == 0)
                    constring = constring + ";provider=postgreSQL";
                else
                if (Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(conntype), "sqlite") > 0 & Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(constring), "provider=") == 0)
                    constring = constring + ";provider=SQLite";
                else
                if ((Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(conntype), "oracle") > 0 | Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(conntype), "oracleclient") > 0 | Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(conntype), "mysql") > 0 | Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(conntype), "mysqlclient") > 0) & Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(constring), "direct") == 0)
                    constring = constring + ";Direct=True;provider=" + Microsoft.VisualBasic.Strings.Replace(conntype, "client", "");

                ValidaDados(login, 0);
                ValidaDados(senha, 0);
                ValidaDados(datasource, 0);
                // The provider suffix above matched the raw type text. The value converted by
                // acha_tipoc is the one the emptiness test and ExecutaSQLDataTable receive.
                conntype = acha_tipoc(conntype);

                bool innerlogin = false;

                // The external login is tried only when query, connection string and type are all
                // non-blank after trimming; otherwise the code falls straight to the local user
                // table.
                if (!string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(datasource)) & !string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(constring)) & !string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(conntype)))
                {
                    // #login# and #senha# are placeholders in the configured SQL. Single quotes
                    // are doubled so that a value such as O'Brien stays inside its string literal.
                    datasource = Microsoft.VisualBasic.Strings.Replace(datasource, "#login#", Microsoft.VisualBasic.Strings.Replace(login, "'", "''"));

                    // When the chavecripto setting is exactly "true", the password goes in as
                    // passwordEncryptSHA(senha) instead of as plain text with doubled quotes.
                    string ch = obtem_externo("chavecripto", "nao");
                    if (ch != "true")
                       datasource = Microsoft.VisualBasic.Strings.Replace(datasource, "#senha#", Microsoft.VisualBasic.Strings.Replace(senha, "'", "''"));
                    else
                       datasource = Microsoft.VisualBasic.Strings.Replace(datasource, "#senha#", passwordEncryptSHA(senha));

                    // Every "path" in the connection string becomes mpath(""), so a connection
                    // string can name a file relative to the application's data root.
                    DataTable doc = ExecutaSQLDataTable(datasource, Microsoft.VisualBasic.Strings.Replace(constring, "path", mpath("")), conntype, "", "", 0, null, "", false);
                    // Any returned row counts as a successful login, and the first row supplies
                    // the session values.
                    if (doc != null && doc.Rows.Count > 0)
                    {

                        innerlogin  = true;

                       
                   
                        ContextManager.SetValue("login", login);
                        ContextManager.SetValue("amodulo", null);
                        // The empresa and adm columns must exist; a missing one throws and ends in
                        // the outer catch. perfil is optional and defaults to "".
                        ContextManager.SetValue("lempresa", Microsoft.VisualBasic.Strings.Trim(doc.Rows[0]["empresa"].ToString()));
                        ContextManager.SetValue("adm", Microsoft.VisualBasic.Strings.Trim(doc.Rows[0]["adm"].ToString()));
                        ContextManager.SetValue("perfil", doc.Columns.Contains("perfil") ? Microsoft.VisualBasic.Strings.Trim(snull(doc.Rows[0]["perfil"], "")) : "");
                        // conexaodashweb and tipobanco are optional columns; if either is absent,
                        // the exception is swallowed and those context values stay unset.
                        try
                        {
                            ContextManager.SetValue("uustring", Microsoft.VisualBasic.Strings.Trim(doc.Rows[0]["conexaodashweb"].ToString()));
                            ContextManager.SetValue("ttustring", Microsoft.VisualBasic.Strings.Trim(doc.Rows[0]["tipobanco"].ToString()));
                        }
                        catch
                        {
                        }
                        innerlogin = true;
                    }
                    else
                    {
                        // Writes a message but does not return; innerlogin stays false, so the
                        // local table below is still tried.
                        Response_Write("Usuário não autorizado! (h)");

                    }
                }
               
               
               
                if (!innerlogin)
                {
                // Fallback login against the local SQLite usuarios table from fconexaou(), looked
                // up by user name only.
                DataTable doc = ExecutaSQLDataTable("Select * from usuarios where usuario='" + Microsoft.VisualBasic.Strings.Replace(login, "'", "''") + "'", fconexaou(), "sqlite", "", "", 0, null, "", false);

                if (doc!=null)
                if (doc.Rows.Count>0)
                {
                    // The password is compared only when the "multi" session value isn't "true";
                    // otherwise innerlogin keeps its false value from above.
                    if (Session("multi") != "true")
                    {
                       // The stored pass is decoded with decifrar and compared with the plain
                       // query password by exact, case-sensitive string equality.
                       if (senha!= decifrar(snull(doc.Rows[0]["pass"], ""),false,false)) { innerlogin = false;  } else { innerlogin = true; }
                    }
                }
                else
                      innerlogin = false;

                }

               



                // A failed login writes the message, skips the export block and reaches the final
                // return null.
                if (!innerlogin)
                {
                    respwrite("<h2>Login inválido.</h2>");
                }

                if (innerlogin)
                {

                    string aba =  Request.Query["aba"];
                    if (string.IsNullOrEmpty(aba))
                    {
                        aba = "1";
                    }



                    // The dashboard title names the XML file, the ini section, the temp xlsx file
                    // and the dashboard id given to the exporter.
                    string dashboardTitle =   Request.Query["dashboard"];
                    // The expected layout is
                    // <root>/<empresa>/intranet/<modulo>/DashboardWeb/<title>.xml under mpathr().
                    string xmlPath = mpathr()+"/"+lempresa + "/intranet/" + code + "/DashboardWeb/" + dashboardTitle + ".xml";
                    string d_path = mpathr() + "/" + empresa + "/intranet/" + code;

                    string empresaPath = mpathr() + "/" + lempresa;
                    string moduloPath = empresaPath + "/intranet/" + code;
                    // Each of lempresa, modulo and the title must resolve inside its own parent
                    // folder. A value such as "../x" leaves its parent, and the request is
                    // answered as if the dashboard did not exist.
                    if (!DentroDaPasta(mpathr(), empresaPath) ||
                        !DentroDaPasta(empresaPath + "/intranet", moduloPath) ||
                        !DentroDaPasta(moduloPath + "/DashboardWeb", xmlPath))
                    {
                        return Content("Dashboard nao existe: "+ dashboardTitle, "text/plain");
                    }



                    if (!System.IO.File.Exists(xmlPath))
                    {
                        return Content("Dashboard nao existe: "+ dashboardTitle, "text/plain");
                    }

                    // The dashboard is loaded here only so its parameter list can be walked and
                    // assigned below.
                    var dashboard = new Dashboard();
                    dashboard.LoadFromXml(xmlPath);
                    // The ini file sits in the module folder under mpath(lempresa), not under the
                    // mpathr() root used for the XML.
                    string ini_p = mpath(lempresa) + "/intranet/" + code + "/paramConexao.ini";
                    int mstep = 0;

                    // Collects the values of the direct query-string parameters as
                    // DashboardParameterState entries.
                    DashboardState state = new DashboardState();

                    // Each parameter has its own try; a failure is logged with the last mstep and
                    // the loop moves on to the next parameter.
                    for (var i = 0; i <= dashboard.Parameters.Count - 1; i++)
                    {


                        try
                        {
                            DashboardParameter dashboardParameter = dashboard.Parameters[i];
                            
                            //rotacionar os valores
                            try {
                                // mstep records the stage reached, so the logs in the catch blocks
                                // show where a parameter failed.
                                mstep = 2;
                                // With rodiziodados set to "A,B,C" and rr "2", this parameter gets
                                // "C" and rr wraps to "0". A non-numeric rr starts at index 0.
                                // Each parameter in the loop consumes the next value in turn.
                                if (ContextManager.GetValue("rodiziodados") != null & ContextManager.GetValue("rodiziodados")!= "")
                                {
                                    string[] rodizio = Strings.Split(ContextManager.GetValue("rodiziodados"), ",");
                                    string irr =ContextManager.GetValue("rr");
                                    int ir = 0;
                                    if (Information.IsNumeric(irr)) { ir = int.Parse(irr); }

                                    dashboardParameter.Value = rodizio[ir];

                                    ir = ir + 1;
                                    if (ir >= rodizio.Length) { ir = 0; }
                                    ContextManager.SetValue("rr",ir.ToString());

                                }

                                mstep = 3;

                                // Only a value that is exactly the placeholder is replaced. If
                                // Value is null, this ToString throws, and the empty catch skips
                                // the remaining placeholder checks while the ini and direct steps
                                // still run.
                                if (dashboardParameter.Value.ToString () == "#login#")
                                {
                                    dashboardParameter.Value = Strings.Replace(dashboardParameter.Value.ToString(), "#login#", login);
                                }

                                // The friendly name comes from the "amigavel" context value and
                                // falls back to the login when that is blank.
                                if (dashboardParameter.Value.ToString() == "#login_amigavel#")
                                {   
                                    string amigavel =  ContextManager.GetValue ("amigavel");
                                    if (string.IsNullOrEmpty(Strings.Trim(amigavel)))
                                    {
                                        amigavel = login;
                                    }
                                    dashboardParameter.Value = Strings.Replace(dashboardParameter.Value.ToString(), "#login_amigavel#", amigavel);
                                    // continue skips the ini date rule and the direct query values
                                    // for this parameter, so the friendly name cannot be
                                    // overridden.
                                    continue;
                                }


                                // The group placeholder is left unchanged when no grupousuario
                                // value is in context.
                                if (dashboardParameter.Value?.ToString()=="#grupousuario#")
                               { 
                                      
                                    string rr =  ContextManager.GetValue ("grupousuario");

                                    if (!string.IsNullOrEmpty(rr))
                                    {
                                         
                                        dashboardParameter.Value = Strings.Replace(dashboardParameter.Value.ToString(), "#grupousuario#", rr);
                                    }
                                }

                                // The profile placeholder becomes the perfil stored at login, or
                                // an empty string.
                                if (dashboardParameter.Value?.ToString() == "#perfil#")
                                {
                                    dashboardParameter.Value = ContextManager.GetValue("perfil") ?? string.Empty;
                                }
                            }
                            catch (Exception eb) { }

                            mstep = 5;
                            string conteudo_param = rread1(ini_p, dashboardTitle, string.Format("param_{0}", dashboardParameter.Name),"");
                                if(conteudo_param!="") {

                                // The format is "mode|n". The second field is read whether or not
                                // the mode uses it, so a setting with no '|' throws and is logged
                                // by the outer catch at step 5.
                                var datasdashboard = conteudo_param.Split("|");
                                // A non-integer mode leaves the parameter untouched. A non-integer
                                // n becomes 0.
                                if (int.TryParse(datasdashboard[0], out int modo1))
                                {
                                    int modo = int.Parse(datasdashboard[0]);
                                    var nvalor = 0;
                                    if (int.TryParse(datasdashboard[1], out int modo2)) nvalor = int.Parse(datasdashboard[1]);
                                    bool colocou = false;
                                    var novadata = DateTime.MinValue;
                                    switch (modo)
                                    {
                                        case 0:
                                            novadata = DateTime.Now.Date;
                                            colocou = true;
                                            break;
                                        case 1:
                                            novadata = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                                            colocou = true;
                                            break;
                                        case 2:
                                            // Weekday with FirstDayOfWeek.System gives 1 for the
                                            // system's first day of the week, so subtracting it
                                            // and adding 1 lands on the start of the current week.
                                            int dayOfWeek = DateAndTime.Weekday(System.DateTime.Today, FirstDayOfWeek.System);
                                            novadata = DateTime.Now.AddDays(-dayOfWeek + 1).Date;
                                            colocou = true;
                                            break;
                                        case 3:
                                            novadata = new DateTime(DateTime.Now.Year, 1, 1);
                                            colocou = true;
                                            break;
                                        case 4:
                                            // Mode 4 with n = 7 gives today's date minus seven
                                            // days, at midnight.
                                            novadata = DateTime.Now.AddDays(-nvalor).Date;
                                            colocou = true;
                                            break;
                                        case 5:
                                            // Mode 5 with n = 2 gives the first day of the month
                                            // two months back.
                                            var newdate2 = DateTime.Now.AddMonths(-nvalor);
                                            novadata = new DateTime(newdate2.Year, newdate2.Month, 1);
                                            colocou = true;
                                            break;
                                        case 6:
                                            // Mode 6 is the last day of the current month, and
                                            // mode 10 below the last day of the previous month,
                                            // both through ultimo_dia.
                                            novadata = new DateTime(DateTime.Now.Year, DateTime.Now.Month, ultimo_dia(DateTime.Now));
                                            colocou = true;
                                            break;
                                        case 7:
                                            novadata = new DateTime(DateTime.Now.Year, 12, 31);
                                            colocou = true;
                                            break;
                                        case 8:
                                            var newdate5 = DateTime.Now.AddYears(-1);
                                            novadata = new DateTime(newdate5.Year, 1, 1);
                                            colocou = true;
                                            break;
                                        case 9:
                                            var newdate6 = DateTime.Now.AddYears(-1);
                                            novadata = new DateTime(newdate6.Year, 12, 31);
                                            colocou = true;
                                            break;
                                        case 10:
                                            var newdate7 = DateTime.Now.AddMonths(-1);
                                            novadata = new DateTime(newdate7.Year, newdate7.Month, ultimo_dia(newdate7));
                                            colocou = true;
                                            break;
                                        case 11:
                                            // Mode 11 is the start of the week computed as in mode
                                            // 2 plus six days, which is the last day of that week.
                                            novadata = System.DateTime.Today.AddDays(-DateAndTime.Weekday(System.DateTime.Today, FirstDayOfWeek.System) + 1);
                                            novadata = novadata.AddDays(6);
                                            colocou = true;
                                            break;
                                        case 12:
                                            novadata = System.DateTime.Today;
                                            colocou = true;
                                            break;
                                        case 13:
                                            novadata = System.DateTime.Today.AddDays(nvalor);
                                            colocou = true;
                                            break;
                                        case 14:
                                            novadata = System.DateTime.Today.AddMonths(nvalor);
                                            colocou = true;
                                            break;
                                        case 15:
                                            novadata = System.DateTime.Today.AddYears(nvalor);
                                            colocou = true;
                                            break;
                                    }

                                    // Modes outside 0 to 15 leave colocou false, so the parameter
                                    // keeps its earlier value.
                                    if (colocou)
                                    {
                                        dashboardParameter.Value = novadata;
                                    }

                                    
                                }
                                }

                                mstep = 6;
                                try
                                {

                                    string ip = "";
                                    // Reads the parametrosdireto list for the current module from
                                    // the SQLite database given by fconexaoap(). The lookup runs
                                    // again for every parameter.
                                    var da_p = ExecutaSQLDataTable("Select * from aplicativos where modulo='" + Strings.Replace(ContextManager.GetValue("modulo"), "'", "''") + "'", (fconexaoap()).ToString(), "sqlite", "", "", 0, null, "", false);
                                    if (da_p != null)
                                        if (da_p.Rows.Count > 0)
                                        {
                                            ip = snull(da_p.Rows[0]["parametrosdireto"], "");
                                        }



                                    if (!string.IsNullOrEmpty(Strings.Trim(ip)))
                                    {
                                        // Names in the list are comma-separated; each is trimmed
                                        // before it is compared with the parameter name.
                                        string[] da_par = Strings.Split(ip, ",");
                                        for (int ii = 0; ii <= da_par.Length-1; ii ++)
                                        {
                                            mstep = 66;
                                            if (dashboardParameter.Name==Strings.Trim(da_par[ii]))
                                            {
                                                string valor = Request.Query[da_par[ii]];

                                                if (!string.IsNullOrEmpty(Strings.Trim(valor)))
                                                {
                                                    mstep = 67;
                                                    // A value that IsDate accepts is stored as a
                                                    // DateTime, parsed with the current culture.
                                                    // Anything else is stored as the raw string, and
                                                    // blank values leave the parameter unchanged.
                                                    if (Information.IsDate(valor))
                                                    {
                                                        DateTime dataParsed = DateTime.Parse(valor);
                                                        dashboardParameter.Value = dataParsed;

                                                    }
                                                    else
                                                    {
                                                        dashboardParameter.Value = valor;

                                                    }

                                                }

                                                // A state entry is added for every matching name,
                                                // even when the query value is empty, using the raw
                                                // string and the parameter's declared type.
                                                state.Parameters.Add(new DashboardParameterState(dashboardParameter.Name, valor, dashboardParameter.Type));

                                             
                                                grava_log("custom param3",dashboardParameter.Name.ToString (),valor,1);
                                            }

                                        }
                                    }
                                    mstep = 68;


                                }
                                catch (System.Exception excccc)
                                {
                                    // Failures in the direct-parameter step are logged with the
                                    // step number, and the remaining steps for this parameter are
                                    // skipped.
                                    grava_log("Erro em parametros direto..: "+ mstep.ToString(),excccc.Message,"",0);
                                }


                                mstep = 71;

                            }
                        catch (Exception ee) {
                            grava_log("Erro em parametros..: " + (mstep).ToString(), ee.Message, "", 0);
                        }


                     

                    }


                    var tipoRelatorio = dashboardTitle;
                    if (!string.IsNullOrEmpty(tipoRelatorio))
                    {
                        var stream = new MemoryStream();
                           
                        // Cria um caminho para a pasta 'temp'
                        string tempPath = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "temp"));
                        // CreateDirectory does nothing when the temp folder already exists.
                        Directory.CreateDirectory(tempPath);
                        // Gera o nome do arquivo dinamicamente
                        string fileName = dashboardTitle + ".xlsx";

                        string filePath = Path.Combine(tempPath, fileName);
                        // The title also names the output file, so it must not resolve outside the
                        // temp folder.
                        if (!DentroDaPasta(tempPath, filePath))
                        {
                            return Content("Dashboard nao existe: " + dashboardTitle, "text/plain");
                        }

                           
                        // A new configurator is built on every request, so connections and storage
                        // are loaded for this company and module each time.
                        DashboardConfigurator configurator = new DashboardConfigurator();
                        CustomProvider customProvider = new CustomProvider();
                        // CarregaConexoes_whats fills customProvider with the connections for this
                        // company, module and login; only then is it registered as the
                        // connection-string provider.
                        CarregaConexoes_whats(configurator, this.empresa, code, customProvider, login);
                        configurator.SetConnectionStringsProvider(customProvider);

                        // Storage reads dashboards from the module's DashboardWeb folder, the same
                        // folder whose XML was checked above.
                        configurator.SetDashboardStorage(new UserSpecificDataSourceStorageExported(d_path + "/DashboardWeb", empresa,code));
                        
                        
                        configurator.AllowExecutingCustomSql = true;
                        // Custom_Export adjusts chart axes before the charts are exported.
                        configurator.CustomExport += new CustomExportWebEventHandler(Custom_Export);
                        
                        // Only connection names the custom provider knows get parameters; any
                        // other name keeps what the dashboard defines.
                        configurator.ConfigureDataConnection += (s, e) =>
                        {
                            Dictionary<string, string> connectionDescriptions = customProvider.GetConnectionDescriptions();

                            if (connectionDescriptions.ContainsKey(e.ConnectionName))
                            {

                                DataConnectionParametersBase parameters = customProvider.GetDataConnectionParameters(e.ConnectionName);
                                if (parameters is MsSqlConnectionParameters sqlParameters)
                                {
                                    string connectionString = $"Server={sqlParameters.ServerName};Database={sqlParameters.DatabaseName};User ID={sqlParameters.UserName};Password={sqlParameters.Password};";
                                }
                                else if (parameters is MySqlConnectionParameters mySqlParameters)
                                {
                                    string connectionString = $"Server={mySqlParameters.ServerName};Database={mySqlParameters.DatabaseName};User ID={mySqlParameters.UserName};Password={mySqlParameters.Password};";
                                }
                                else if (parameters is OracleConnectionParameters oracleParameters)
                                {
                                    string connectionString = $"Data Source={oracleParameters.ServerName};User Id={oracleParameters.UserName};Password={oracleParameters.Password};";
                                }
                                else if (parameters is CustomStringConnectionParameters customparameters)
                                {
                                    string connectionString = customparameters.ConnectionString;
                                }
                                // The provider's parameter object is assigned unchanged, whichever
                                // type branch matched.
                                e.ConnectionParameters = parameters;
                            }
                        };

                        WebDashboardExporter exporter = new WebDashboardExporter(configurator);
                      
                        // Logs the name of each data source as the exporter loads it.
                        configurator.DataLoading += (s, e) =>
                        {
                            grava_log("DataLoading", "DataSource: " + e.DataSourceName, "",1);
                        };


                        DashboardState state3 = new DashboardState();
                        try
                        {
                            // The exporter loads the dashboard by title through the storage set
                            // above and receives the new, empty state3. An export failure is
                            // logged and answered as plain text.
                            exporter.ExportToExcel(dashboardTitle, stream,state3);
                        }
                        catch (System.Exception eex)
                        {
                            grava_log("Erro ao exportar: " + eex.Message, "", "",0);
                            return Content("Erro ao exportar: " + eex.Message, "text/plain");

                        }
                        // SaveFile copies from the stream's current position, so the stream is
                        // rewound first; after writing, the position is at the end.
                        stream.Position = 0;
                        byte[] excelBytes = stream.ToArray();

                          
                        var resposta = "Salvo em: "+ filePath;
                        // File.Create overwrites an existing file of the same name; a write error
                        // propagates to the outer catch.
                        SaveFile (stream, filePath);

                        return Content(resposta, "text/plain");
                    }
                 }

            }
            catch (Exception e2) {
                grava_log("Erro ao processar: " + e2.Message, "", "", 0);
                respwrite("Erro ao processar: " + e2.Message);
            }

            // Reached after a login failure or a caught exception, once the message has already
            // been written through respwrite.
            return null;
        }





        /// <summary>
        /// Renders the first page of a PDF to a PNG stream positioned at 0, which the caller owns.
        /// exportSize is in 96-dpi units and is scaled to the requested dpi.
        /// </summary>
        public static MemoryStream PdfToPng_Windows(MemoryStream pdfStream, System.Drawing.Size exportSize, int dpi = 300)
        {
            // Reseta a posição do stream
            pdfStream.Position = 0;

            // Para garantir alta qualidade no PNG, vamos aumentar o tamanho da renderização
            int scaledWidth = (int)(exportSize.Width * dpi / 96f);  // Padrão de DPI para tela é 96
            // With 800 x 600 at 300 dpi, the scaled size is 2500 x 1875.
            int scaledHeight = (int)(exportSize.Height * dpi / 96f); // Renderiza com DPI configurado (padrão 300 DPI)
            // A wider-than-tall size is a landscape target. The page is then rendered with the
            // dimensions swapped, here 1875 x 2500, and rotated afterwards.
            bool verticalmode = (scaledWidth > scaledHeight);
            int minWidth  = (verticalmode ? scaledHeight : scaledWidth) * 1;
            int minHeight = (verticalmode ? scaledWidth : scaledHeight) * 1;
            // Docnet fits the page inside these dimensions; GetPageReader(0) reads only the first
            // page.
            using (var docReader = Docnet.Core.DocLib.Instance.GetDocReader(pdfStream.ToArray(), new PageDimensions(minWidth, minHeight)))
            {
                using (var pageReader = docReader.GetPageReader(0))
                {
                    int xPageWidth = pageReader.GetPageWidth();
                    int xPageHeight = pageReader.GetPageHeight();
                    // GetImage returns raw BGRA bytes, four per pixel, for the page size the
                    // reader reports.
                    byte[] rawBytes = pageReader.GetImage();

                    // MemoryMarshal.Cast reinterprets the byte buffer as Bgra32 pixels in place;
                    // LoadPixelData then copies them into the image.
                    var pixels = MemoryMarshal.Cast<byte, Bgra32>(rawBytes);
                    using (var image = Image.LoadPixelData<Bgra32>(pixels, xPageWidth, xPageHeight))
                    {
                       // A 90-degree turn makes the portrait render match the landscape target.
                       if (verticalmode)  image.Mutate(x => x.Rotate(RotateMode.Rotate90));

                        var memoryStream = new MemoryStream();
                        var pngEncoder = new PngEncoder
                        {
                            CompressionLevel = PngCompressionLevel.Level3 // Compressão nível 3; o PNG mantém a qualidade total
                        };

                        // PNG is lossless, so compression level 3 only changes file size and
                        // encoding time.
                        image.Save(memoryStream, pngEncoder);
                        memoryStream.Position = 0;
                        return memoryStream;
                    }
                }
            }
        }



        /// <summary>
        /// Export handler registered in Index. For every XY-diagram chart, it turns off automatic
        /// range on the primary Y axis and, if there is one, turns off the forced zero level on the
        /// first secondary Y axis.
        /// </summary>
        public void Custom_Export(object sender,   CustomExportWebEventArgs    e) 
        {
            foreach (KeyValuePair<string, XRControl> item in e.GetPrintableControls())
            {
                string key = item.Key;
                if (item.Value is XRChart)
                {
                    var xRChart = item.Value as XRChart;
                    if (xRChart != null)
                    {
                        // Charts with other diagram kinds, such as pie charts, are left unchanged.
                        if (xRChart.Diagram is  XYDiagram ) { 
                        XYDiagram diagram = (XYDiagram)xRChart.Diagram;
                        SecondaryAxisY secondaryAxisY = diagram.SecondaryAxesY.Count > 0 ? diagram.SecondaryAxesY[0] : null;
                        diagram.AxisY.WholeRange.Auto = false; 
                        if (secondaryAxisY != null) secondaryAxisY.WholeRange.AlwaysShowZeroLevel = false; 

                        }
                    }
                }
            }

        }




        // Função para determinar o último dia de um mês
        public int ultimo_dia(DateTime data)
        {
            // Modes 6 and 10 use this to build the month's last day; for a February in a leap year
            // it returns 29.
            return DateTime.DaysInMonth(data.Year, data.Month);
        }



        /// <summary>
        /// Tells whether a path resolves to somewhere inside a folder, comparing without regard to
        /// case.
        /// </summary>
        private static bool DentroDaPasta(string pasta, string caminho)
        {
            // The trailing "/" keeps a sibling such as "/data/emp2" from matching the root
            // "/data/emp". It also means the folder itself does not count as inside.
            string raiz = Path.GetFullPath(pasta + "/");
            string completo = Path.GetFullPath(caminho);
            // GetFullPath resolves ".." first, so "/data/emp/../x.xml" becomes "/data/x.xml" and
            // fails the check.
            return completo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the stream from its current position into a new or overwritten file at path.
        /// </summary>
        private void SaveFile(MemoryStream stream, string path)
        {
            try
            {
                using (var fileStream = System.IO.File.Create(path))
                {
                    stream.CopyTo(fileStream);
                }
                
            }
            catch
            {
                // The bare throw rethrows the original exception with its stack trace, so the
                // caller sees the real failure.
                throw;
              
            }
        }

    }
    /// <summary>
    /// Constants describing a borderless dashboard look, and a check for whether a given box-shadow
    /// value matches that look.
    /// </summary>
    internal static class DashboardAppearanceDefaults
    {
        internal const string BorderRadius = "0";
        /// <summary>
        /// The value holds more than a shadow: the CSS declarations after "none" also remove
        /// border, outline and rounding when it is inserted into a style.
        /// </summary>
        internal const string BoxShadow = "none !important; border: 0 !important; outline: none !important; border-radius: 0 !important;";
        internal const string BackgroundColor = "#FFFFFF";

        /// <summary>
        /// True only when the value equals BoxShadow once whitespace is removed and case is
        /// ignored. null is treated as "" and so returns false.
        /// </summary>
        internal static bool UsesBorderlessAppearance(string boxShadow)
        {
            // Removing all whitespace lets "NONE !important;border:0 !important" match the spaced
            // constant.
            static string Normalize(string value) =>
                Regex.Replace(value, @"\s+", string.Empty).ToLowerInvariant();

            return Normalize(boxShadow ?? string.Empty) == Normalize(BoxShadow);
        }
    }
}
