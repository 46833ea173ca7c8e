/*
 * Builds the dashboard connections and data sources available to one company and user. It reads
 * the company's rows from a conexoes table in an SQLite store and the optional company defaults
 * from Empresas.db. For each row it settles one connection string: the row's own string first,
 * then the company string, and a per-user string read by readu overrides both. It then branches on
 * the connection type, either adding connection parameters to nn or registering a named data
 * source in an in-memory storage. Only after every row is processed are the storage and nn
 * installed on the DashboardConfigurator, and a failing row is skipped without stopping the
 * others.
 */
using Microsoft.AspNetCore.Mvc;
using DevExpress.AspNetCore.Reporting;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Excel;
using DevExpress.DataAccess.Web;
using DevExpress.DashboardCommon;
using System.IO;
using RestSharp;
using DevExpress.DashboardWeb;
using DevExpress.DataAccess.Sql;
using System.Data;
using DevExpress.Xpo.DB;
using System.Net.Http;
using System;
using System.Linq;
using System.Data.SQLite;
using System.Web;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using TelleNo.Architecture.Web.Services;
using System.Dynamic;
using Microsoft.VisualBasic;
using System.Net.Mail;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication; 
using System.Runtime;
using Microsoft.AspNetCore.Authorization;

using BIWeb7.Architecture.Web;
namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Controller
    {

        
        
        /// <summary>
        /// Works entirely through side effects and returns nothing. Connections are added to nn,
        /// data sources go into a new storage, and both are set on configurator at the end. The
        /// login selects the per-user override and is written to each log entry. If an exception
        /// escapes the row loop, or the conexoes query returns no rows, the configurator is left
        /// untouched for this call.
        /// </summary>
        public void CarregaConexoes_whats(DashboardConfigurator configurator, string empresa, string projeto, CustomProvider nn, string login)
        {
            try 
            {
                string empr = empresa;

                string urispa = mpathr() + "/";
                urispa = mpath("") + "/intranet/" + projeto;
                urispa = urispa.Replace("/", "/");






                // The storage is created fresh on each call and only holds what the loop below
                // registers. In the branches that use it, the key under which each entry is
                // registered is the name the dashboard will see.
                DevExpress.DashboardWeb.DataSourceInMemoryStorage dataSourceStorage = new DevExpress.DashboardWeb.DataSourceInMemoryStorage();
                // A null company becomes an empty string, and single quotes are doubled so the
                // value stays inside the SQL literal. For example, a'b is sent as 'a''b'. The
                // third argument selects the sqlite engine for this query.
                DataTable dtconexoes = ExecutaSQLDataTable("Select * from conexoes where empresa='" + (empr ?? "").Replace("'", "''") + "'", fconexaocon(), "sqlite");
                // A null result and an empty table are handled the same way: no connections are
                // built, and neither the storage nor the provider is replaced.
                if (dtconexoes != null && dtconexoes.Rows.Count > 0)
                    
                {
                    // These company-wide defaults stay empty unless Empresas.db exists and has a
                    // row for the company. When they are empty, the company fallback further down
                    // has no effect.
                    string empstringweb = "";
                    string empsenhastringweb = "";
                    string emptipostring = "";
                    // The database file is checked before it is queried, so a missing file means
                    // no company defaults rather than an exception.
                    DataTable dtempresas = System.IO.File.Exists(mpathr() + "/../BIWebIAdb/Empresas.db") ? ExecutaSQLDataTable("Select * from empresas where empresa='" + (empresa ?? "").Replace("'", "''") + "'", fconexaoemp(), "sqlite") : null;
                    if (dtempresas != null && dtempresas.Rows.Count > 0)
                    {
                        empstringweb = snull(dtempresas.Rows[0]["empstringweb"], "");
                        empsenhastringweb = snull(dtempresas.Rows[0]["empsenhastringweb"], "");
                        emptipostring = snull(dtempresas.Rows[0]["emptipostring"], "");

                    }
                    // Holds the current row's name. It is declared outside the loop but reassigned
                    // at the start of each iteration.
                    string vcon=""; 
                    for (int i = 0; i <= dtconexoes.Rows.Count - 1; i++)
                    {
                        // Each row has its own try block. An exception from parsing, decoding or
                        // the DevExpress constructors abandons only this row. The loop then
                        // continues with the next one, and whatever earlier rows registered is
                        // kept.
                        try
                        {
                            vcon = snull(dtconexoes.Rows[i]["nome"], "");
                            string ds_name = vcon;
                            // dt_name never changes from "nova", so every later check against
                            // "nova" passes. In those branches provider is replaced by the
                            // connection's own name before it is passed on.
                            string dt_name = "nova";
                            string provider = snull(dtconexoes.Rows[i]["tipo"], "");
                          
                           
                            // A row needs both a type and a name. Rows missing either are skipped
                            // silently. The non-short-circuit & still evaluates both tests, which
                            // is harmless here because both are plain string checks.
                            if (!string.IsNullOrEmpty(provider) & !string.IsNullOrEmpty(vcon)
                            )
                            {




                                string codbanco = "";
                                string base_name = "";
                                // The stored password and login both pass through decifrar before
                                // use. They are only used when a case builds typed parameters, or
                                // to fill the #senha# placeholder below.
                                string passworda = decifrar(snull(dtconexoes.Rows[i]["senha"], ""));
                                string username = decifrar(snull(dtconexoes.Rows[i]["login"], ""));


                                // cstring is the row's own connection string. An empty value skips
                                // the block, and the company fallback is considered further down.
                                var custominterno = snull(dtconexoes.Rows[i]["cstring"], "");
                                if (!string.IsNullOrEmpty(custominterno))
                                {
                                    custominterno = decifrar(custominterno);
                                    // Line breaks become spaces so a string stored over several
                                    // lines still reads as one connection string.
                                    custominterno = custominterno.Replace("\r", " ");
                                    custominterno = custominterno.Replace("\n", " ");
                                    // The #senha# placeholder is filled with the row's password.
                                    // For example, "Server=h;Password=#senha#" with password p
                                    // becomes "Server=h;Password=p". Only the row's own string
                                    // gets this substitution, not the company string or the user
                                    // string.
                                    custominterno = custominterno.Replace("#senha#", passworda);
                                }
                                string custome = "";
                                string tipoce = "";

                                // custome starts empty, so this branch always runs. It takes the
                                // row's string, and tipoce takes the row's type.
                                if (string.IsNullOrEmpty(custome))
                                {
                                    custome = custominterno; tipoce = provider;
                                }

                                if (!string.IsNullOrEmpty(custome))
                                {
                                    custome = custome.Replace("\r", " ");
                                    custome = custome.Replace("\n", " ");


                                }
                                // When a row string exists, the switch keeps following the row's
                                // own type.
                                if (!string.IsNullOrEmpty(Strings.Trim(custome)))
                                {
                                    provider = tipoce;
                                }

                                // When the row string is blank, the company-wide string is used
                                // instead, and the company type replaces the row type. For
                                // example, a row typed sql with no cstring, under a company whose
                                // type is postgre, is handled by the postgre case. If the company
                                // string is set but its type is blank, the switch falls to default
                                // and the row registers nothing.
                                if (string.IsNullOrEmpty(Strings.Trim(custome)))
                                {

                                    if (!string.IsNullOrEmpty(Strings.Trim(empstringweb)))
                                    {
                                        custome = empstringweb;
                                        provider = emptipostring;
                                    }
                                    if (string.IsNullOrEmpty(Strings.Trim(custome)) & !string.IsNullOrEmpty(Strings.Trim(custominterno))) {
                                        custome = custominterno;
                                    }

                                }

                                    
                                
                                
                                









                                // The meaning of these two columns depends on the type. datasource
                                // is the database name, worksheet name or spreadsheet id. servidor
                                // is the host, file path or a list of table names.
                                base_name = decifrar(snull(dtconexoes.Rows[i]["datasource"], ""));
                                codbanco = decifrar(snull(dtconexoes.Rows[i]["servidor"], ""));
                                // The Google settings come from a per-company ini file under TXTs.
                                // For example, company x reads config_x.ini. They are read on
                                // every row, but only the googledrive cases use them.
                                var google_clientid = decifrar(cread(mpath(empr) + "/TXTs/config_" + empr + ".ini", "google-clientid"));
                                var google_clientsecret = decifrar(cread(mpath(empr) + "/TXTs/config_" + empr + ".ini", "google-clientsecret"));
                                var google_urlredirect = decifrar(cread(mpath(empr) + "/TXTs/config_" + empr + ".ini", "google-urlredirect"));

                                
                                
                                
                                
                              
                                // A non-empty per-user string replaces the connection string for
                                // every row in this loop, after all fallbacks have been applied.
                                // It does not change provider, so the switch still follows the row
                                // or company type.
                                string ustringWeb = snull(readu("ustringWeb", login), "");
                                if (!string.IsNullOrEmpty(ustringWeb))
                                {
                                    custome = ustringWeb;
                                }
                                // Each processed row is logged with its name. The second field is
                                // "ustringWeb" only when the user override replaced the string,
                                // which makes the override visible in the log.
                                grava_log("vcon:" + vcon, string.IsNullOrEmpty(ustringWeb) ? "" : "ustringWeb", login, 1);





                                // The type is compared trimmed and lower-cased, so " SQL " selects
                                // the sql case. The ?? guards against a null result. Unknown types
                                // reach default and register nothing.
                                switch (Strings.Trim(Strings.LCase(provider)) ?? "")
                                {
                                    case "access":

                                        // For Access, the servidor column holds the database file
                                        // path.
                                        string path = codbanco;
                                        Access2007ConnectionParameters oConn_a = new DevExpress.DataAccess.ConnectionParameters.Access2007ConnectionParameters();
                                        oConn_a.FileName = path;
                                        if (dt_name == "nova") { provider = ds_name; }
                                        nn.AddConnectionParameter(ds_name, provider, oConn_a);
                                        break;
                                    // The txt, json and csv cases register an object data source
                                    // under the row name only. No connection parameters are added
                                    // for them.
                                    case "txt":

                                        string namedsource = ds_name;
                                        DashboardObjectDataSource dashboardObjectDataSource = new DevExpress.DashboardCommon.DashboardObjectDataSource(namedsource);
                                        dataSourceStorage.RegisterDataSource(namedsource, dashboardObjectDataSource.SaveToXml());

                                        break;
                                    case "json":

                                        string namedsource_js = ds_name;
                                        DashboardObjectDataSource dashboardObjectDataSource_js = new DevExpress.DashboardCommon.DashboardObjectDataSource(namedsource_js);
                                        dataSourceStorage.RegisterDataSource(namedsource_js, dashboardObjectDataSource_js.SaveToXml());

                                        break;

                                    case "json_nativo":

                                        // Nothing is registered for json_nativo unless a non-blank
                                        // connection string was resolved.
                                        if (dt_name == "nova") { provider = ds_name; }
                                        if (string.IsNullOrEmpty(Strings.Trim(custome))) { break; }
                                        CustomStringConnectionParameters connn = new DevExpress.DataAccess.ConnectionParameters.CustomStringConnectionParameters(custome);
                                        nn.AddConnectionParameter(ds_name, provider, connn);
                                        break;

                                    case "sql":
                                        // Among the database types, only sql also registers a
                                        // DashboardSqlDataSource in the storage, in addition to
                                        // its connection parameters.
                                        if (dt_name == "nova") { provider = ds_name; }


                                        if (!string.IsNullOrEmpty(Strings.Trim(custome)))
                                        {

                                            if (Strings.InStr(Strings.LCase(custome), "xpoprovider", CompareMethod.Binary) == 0)
                                            {
                                                // Strings without an XpoProvider key are rewritten
                                                // for DevExpress: the server key is renamed to Data
                                                // Source and the database key to Initial Catalog,
                                                // ignoring case, and values keep their case. For
                                                // example, "Server=h;Database=d" becomes
                                                // "XpoProvider=MSSqlServer;Data Source=h;Initial Catalog=d".
                                                custome = "XpoProvider=MSSqlServer;" + System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(custome, @"(^|;)\s*server\s*=", "$1Data Source=", System.Text.RegularExpressions.RegexOptions.IgnoreCase), @"(^|;)\s*database\s*=", "$1Initial Catalog=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                            }



                                            CustomStringConnectionParameters conn = new CustomStringConnectionParameters(custome);
                                            nn.AddConnectionParameter(ds_name, provider, conn);
                                        }
                                        else
                                        {
                                            // Without a connection string, typed parameters are
                                            // built from the row. Here servidor is the server and
                                            // datasource is the database, and the server
                                            // certificate is trusted.
                                            MsSqlConnectionParameters oConn = new MsSqlConnectionParameters
                                            {
                                                ServerName = codbanco,
                                                DatabaseName = base_name,
                                                UserName = username,
                                                Password = passworda,
                                                TrustServerCertificate = DevExpress.Utils.DefaultBoolean.True
                                            };
                                            nn.AddConnectionParameter(ds_name, provider, oConn);
                                        }
                                        // The data source and the connection share the row name,
                                        // and the data source is registered in both branches
                                        // above. That shared name is how the dashboard links the
                                        // source to its connection.
                                        DashboardSqlDataSource newSqlDataSource = new DashboardSqlDataSource(ds_name, ds_name);
                                        dataSourceStorage.RegisterDataSource(ds_name, newSqlDataSource.SaveToXml());
                                        break;
                                    case "sqlite":

                                        // For sqlite the name replaces provider unconditionally,
                                        // not through the dt_name check.
                                        provider = ds_name;
                                        if (!string.IsNullOrEmpty(Strings.Trim(custome)))
                                        {
                                            CustomStringConnectionParameters connx = new CustomStringConnectionParameters(custome);
                                            nn.AddConnectionParameter(ds_name, provider, connx);
                                        }
                                        else
                                        {
                                            // With no connection string, the servidor column is
                                            // used as the SQLite file name.
                                            nn.AddConnectionParameter(ds_name, provider, new DevExpress.DataAccess.ConnectionParameters.SQLiteConnectionParameters
                                            {
                                                FileName = codbanco
                                            });
                                        }
                                        break;
                                    case "mysql":
                                        string porta = "";
                                        // Strings.InStr and Strings.Mid are 1-based. For "h:3307"
                                        // the colon is at 2, so the port is Mid from 3 ("3307")
                                        // and the host is Mid(1, 1) ("h"). The split happens even
                                        // when a connection string wins, but the split values are
                                        // then unused.
                                        int inds = Strings.InStr(codbanco, ":");
                                        if (inds > 0)
                                        {
                                            // A MySQL server value is split into host and port
                                            // at its first colon. int.Parse
                                            // throws on a non-numeric port, and the per-row catch
                                            // then skips this connection.
                                            porta = Strings.Mid(codbanco, inds + 1);
                                            codbanco = Strings.Mid(codbanco, 1, inds - 1);
                                        }
                                        if (dt_name == "nova") { provider = ds_name; }
                                        // A resolved connection string takes precedence over the
                                        // typed MySQL parameters in this case.
                                        if (!string.IsNullOrEmpty(Strings.Trim(custome)))
                                        {
                                            CustomStringConnectionParameters connx = new CustomStringConnectionParameters(custome);
                                            nn.AddConnectionParameter(ds_name, provider, connx);
                                        }

                                        else
                                                if (!string.IsNullOrEmpty(Strings.Trim(porta)))
                                        {
                                            // MySqlConnectionOptions.DisableSsl, applied to the
                                            // row, decides the SSL mode. When it returns false,
                                            // SSL is Required.
                                            nn.AddConnectionParameter(ds_name, provider, new DevExpress.DataAccess.ConnectionParameters.MySqlConnectionParameters
                                            {
                                                ServerName = codbanco,
                                                
                                                PortNumber = int.Parse(porta),
                                                DatabaseName = base_name,
                                                UserName = username,
                                                Password = passworda
                                                , SslMode = MySqlConnectionOptions.DisableSsl(dtconexoes.Rows[i])
                                                    ? MySqlSslMode.None
                                                    : MySqlSslMode.Required
                                            });

                                        }
                                        else
                                        {
                                            // Without a port in servidor, PortNumber is left at
                                            // its default.
                                            nn.AddConnectionParameter(ds_name, provider, new DevExpress.DataAccess.ConnectionParameters.MySqlConnectionParameters
                                            {
                                                ServerName = codbanco,
                                               
                                                DatabaseName = base_name,
                                                UserName = username,
                                                Password = passworda
                                                , SslMode = MySqlConnectionOptions.DisableSsl(dtconexoes.Rows[i])
                                                    ? MySqlSslMode.None
                                                    : MySqlSslMode.Required
                                            });
                                        }
                                        break;
                                    case "firebird":
                                        if (dt_name == "nova") { provider = ds_name; }



                                        // For Firebird the host and port are split only when no
                                        // connection string is used.
                                        if (!string.IsNullOrEmpty(Strings.Trim(custome)))
                                        {
                                            CustomStringConnectionParameters connx = new CustomStringConnectionParameters(custome);
                                            nn.AddConnectionParameter(ds_name, provider, connx);
                                        }
                                        else
                                        {
                                            string port = "";
                                            // Same 1-based split as for MySQL. For example,
                                            // "db:3050" gives host "db" and port 3050. A
                                            // non-numeric port makes int.Parse throw, and the row
                                            // is skipped by its catch.
                                            int ind = Strings.InStr(codbanco, ":");
                                            if (ind > 0)
                                            {
                                                port = Strings.Mid(codbanco, ind + 1);
                                                codbanco = Strings.Mid(codbanco, 1, ind - 1);
                                            }
                                            if (string.IsNullOrEmpty(port)) { nn.AddConnectionParameter(ds_name, provider, new DevExpress.DataAccess.ConnectionParameters.FireBirdConnectionParameters
                                            {
                                                ServerName = codbanco,
                                                DatabaseName = base_name,
                                                UserName = username,
                                                Password = passworda
                                            });

                                            }
                                            else
                                            {
                                                nn.AddConnectionParameter(ds_name, provider, new DevExpress.DataAccess.ConnectionParameters.FireBirdConnectionParameters
                                                {
                                                    ServerName = codbanco,
                                                    DatabaseName = base_name,
                                                    UserName = username,
                                                    Password = passworda,
                                                    PortNumber = int.Parse(port)
                                                });
                                            }
                                        }
                                        break;
                                    case "oracle":
                                        if (dt_name == "nova") { provider = ds_name; }






                                        if (!string.IsNullOrEmpty(Strings.Trim(custome)))
                                        {
                                            CustomStringConnectionParameters connx = new CustomStringConnectionParameters(custome);
                                            nn.AddConnectionParameter(ds_name, provider, connx);
                                        }
                                        else
                                        {
                                            // Oracle uses the managed ODP provider. servidor alone
                                            // is passed as the server name, and the datasource
                                            // column is not used.
                                            nn.AddConnectionParameter(ds_name, provider, new DevExpress.DataAccess.ConnectionParameters.OracleConnectionParameters
                                            {
                                                ProviderType = OracleProviderType.ODPManaged,
                                                 ServerName= codbanco,
                                                UserName = username,
                                                Password = passworda
                                            });
                                        } 
                                        break;
                                    case "sybase":
                                        string codbancox = "";
                                        if (dt_name == "nova") { provider = ds_name; }


                                        if (!string.IsNullOrEmpty(Strings.Trim(custome)))
                                        {
                                            CustomStringConnectionParameters connx = new CustomStringConnectionParameters(custome);
                                            nn.AddConnectionParameter(ds_name, provider, connx);
                                        }
                                        else
                                        {
                                            // servidor is split at its first slash. "srv/box"
                                            // gives ServerName "srv" and Hostname "box". Without a
                                            // slash, Hostname stays an empty string.
                                            int indx = Strings.InStr(codbanco, "/");
                                            if (indx > 0)
                                            {
                                                codbancox = Strings.Mid(codbanco, indx + 1);
                                                codbanco = Strings.Mid(codbanco, 1, indx - 1);
                                            }
                                            nn.AddConnectionParameter(ds_name, provider, new DevExpress.DataAccess.ConnectionParameters.AsaConnectionParameters
                                            {
                                                ServerName = codbanco,
                                                UserName = username,
                                                Password = passworda,
                                                DatabaseName= base_name,
                                                Hostname= codbancox
                                            });
                                        }
                                        break;
                                    case "postgre":
                                        string porta2 = "";
                                        
                                        // The split runs before the connection-string check, as in
                                        // the MySQL case.
                                        int ind_codbanco = Strings.InStr(codbanco, ":");
                                        if (ind_codbanco > 0)
                                        {
                                            porta2 = Strings.Mid(codbanco, ind_codbanco + 1);
                                            codbanco = Strings.Mid(codbanco, 1, ind_codbanco - 1);
                                        }
                                        if (dt_name == "nova") { provider = ds_name; }





                                        if (!string.IsNullOrEmpty(Strings.Trim(custome)))
                                        {
                                            CustomStringConnectionParameters connx = new CustomStringConnectionParameters(custome);
                                            nn.AddConnectionParameter(ds_name, provider, connx);
                                        }
                                        else
                                        {


                                            // Unlike MySQL and Firebird, the port is first checked
                                            // with IsNumeric. A port that is missing or not a
                                            // number, such as in "pg:abc", falls back to the
                                            // default port instead of failing the row. "pg:5432"
                                            // gives host "pg" and port 5432.
                                            if (Information.IsNumeric(porta2))

                                            {
                                                nn.AddConnectionParameter(ds_name, provider, new PostgreSqlConnectionParameters
                                                {
                                                    ServerName = codbanco,
                                                    PortNumber = int.Parse(porta2),
                                                    DatabaseName = base_name,
                                                    UserName = username,
                                                    Password = passworda


                                            });
                                            }
                                            else
                                            {
                                                nn.AddConnectionParameter(ds_name, provider, new PostgreSqlConnectionParameters
                                                {
                                                    ServerName = codbanco,
                                                    DatabaseName = base_name,
                                                    UserName = username,
                                                    Password = passworda


                                                });
                                            }
                                        }

                                        break;
                                    // The workbook is read from the upload folder, using the file
                                    // name held in servidor. The worksheet is the one named in
                                    // datasource. The same path is given both to the connection
                                    // parameters and to the Xlsx data source registered in
                                    // storage.
                                    case "excel":
                                        string excelds_name = ds_name;
                                        DevExpress.DashboardCommon.DashboardExcelDataSource excelDataSource = new DevExpress.DashboardCommon.DashboardExcelDataSource { Name = excelds_name, SourceOptions = new DevExpress.DataAccess.Excel.ExcelSourceOptions(new DevExpress.DataAccess.Excel.ExcelWorksheetSettings(base_name)), StreamDocumentFormat = DevExpress.DataAccess.Excel.ExcelDocumentFormat.Xlsx };
                                        string filename_excel = mpath("") + "/upload/" + codbanco;
                                        nn.AddConnectionParameter(ds_name, provider, new DevExpress.DashboardCommon.ExcelDataSourceConnectionParameters(filename_excel));
                                        excelDataSource.FileName = filename_excel;
                                        if (excelDataSource != null) { dataSourceStorage.RegisterDataSource(excelds_name, excelDataSource.SaveToXml()); };


                                        break;

                                    case "googledrive":
                                    case "excelgoogledrivespreadsheet":
                                        {
                                            // This inner try keeps a Google failure from reaching
                                            // the row catch. The error is logged with its message,
                                            // and the loop continues with the next row.
                                            try
                                            {
                                                string namedsource_googleo = ds_name;
                                                string id_spreadsheet = base_name;
                                                string nomearquivo = (codbanco);

                                                // When a connection string was resolved, it becomes
                                                // the worksheet name instead of servidor, and the
                                                // spreadsheet id in datasource is passed through
                                                // decifrar. Because the user override feeds custome,
                                                // it can also change the worksheet.
                                                if (!string.IsNullOrEmpty(custome))
                                                {
                                                    nomearquivo = custome;

                                                    if (!string.IsNullOrEmpty(id_spreadsheet))
                                                    {
                                                        id_spreadsheet = decifrar(id_spreadsheet);
                                                    }
                                                }

                                                // All three Google settings must be non-empty. If
                                                // any is missing, no Google source is registered and
                                                // nothing is logged. When they are all present, they
                                                // are written to DashboardConfig before the source
                                                // is built.
                                                if (!string.IsNullOrEmpty(google_clientid) & !string.IsNullOrEmpty(google_clientsecret) & !string.IsNullOrEmpty(google_urlredirect))
                                                {
                                                    DashboardConfig.ClientID = google_clientid;
                                                    DashboardConfig.ClientSecret = google_clientsecret;
                                                    DashboardConfig.RedirectUri = google_urlredirect;

                                                    // The worksheet is taken from nomearquivo, and the
                                                    // spreadsheet id goes into FileName.
                                                    DevExpress.DashboardCommon.DashboardExcelDataSource excelDataSourcegoog = new DevExpress.DashboardCommon.DashboardExcelDataSource { Name = namedsource_googleo, SourceOptions = new DevExpress.DataAccess.Excel.ExcelSourceOptions(new DevExpress.DataAccess.Excel.ExcelWorksheetSettings(nomearquivo)), StreamDocumentFormat = DevExpress.DataAccess.Excel.ExcelDocumentFormat.Xlsx, FileName = id_spreadsheet };
                                                    
                                                    
                                                    
                                                    
                                                    
                                                    
                                                    if (excelDataSourcegoog != null) { dataSourceStorage.RegisterDataSource(namedsource_googleo, excelDataSourcegoog.SaveToXml()); }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                grava_log("Erro ao abrir conexao excel google...", ex.Message, "", 0);
                                            }
                                            break;

                                        }
                                    case "csv":

                                        string nameds = ds_name;
                                        DashboardObjectDataSource object_csv = new DevExpress.DashboardCommon.DashboardObjectDataSource(nameds);
                                        dataSourceStorage.RegisterDataSource(nameds, object_csv.SaveToXml());
                                        break;
                                    case "odbc":
                                    case "oledb":
                                        string namedsource_odbc = ds_name;
                                        // An empty servidor ends this case without registering
                                        // anything.
                                        if (string.IsNullOrEmpty(codbanco)) { break; }
                                        // servidor holds table names separated by semicolons. Each
                                        // non-blank entry becomes its own object data source,
                                        // named as the connection name, then "||", then the entry.
                                        // For example, connection c with "a;;b" registers "c||a"
                                        // and "c||b". Entries are not trimmed, so " b" would give
                                        // "c|| b".
                                        string[] tabelasc = Strings.Split(codbanco, ";");
                                        for (int ix = 0, loopTo = tabelasc.Length - 1; ix <= loopTo; ix++)
                                        {
                                            if (!string.IsNullOrEmpty(Strings.Trim(tabelasc[ix])))
                                            {
                                                string namedsource_odbc2 = ds_name + "||" + tabelasc[ix];
                                                DashboardObjectDataSource dataset_odbc = new DevExpress.DashboardCommon.DashboardObjectDataSource(namedsource_odbc2);
                                                dataSourceStorage.RegisterDataSource(namedsource_odbc2, dataset_odbc.SaveToXml());

                                            }
                                        }


                                        break;
                                    // Types not listed above produce no connection and no data
                                    // source.
                                    default:
                                     


                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The row's error message is only kept in this local variable.
                            // Processing goes on with the next row.
                            string erros2 =  ex.Message;

                        }

                    }
                    // Both are set only after the loop. The configurator therefore receives every
                    // row that succeeded, in a single step.
                    configurator.SetDataSourceStorage(dataSourceStorage);
                    configurator.SetConnectionStringsProvider(nn);
                }



            }
            catch (Exception ex)
            {
                // A failure outside the per-row handling, such as in the initial queries, ends the
                // call with its message kept only in this local. The configurator keeps whatever
                // it had before.
                string erro = ex.Message;
            }
        }





    }

}
