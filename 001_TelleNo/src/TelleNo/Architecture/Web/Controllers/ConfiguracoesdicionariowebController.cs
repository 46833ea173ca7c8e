/*
 * Tests a stored database connection and, when a query is submitted, runs it against that
 * connection. The action reads the connection row chosen by the request's id and the session's
 * company, builds a provider-specific connection string from it, and then either shows the row
 * count, exports a CSV download or hands the result table to the view. The dictionary id is kept
 * through ContextManager, so a request without an id reuses the last one chosen. The last query
 * for each id is saved to a memo file, and a request that sends no query reads it back to prefill
 * the form. Failures during connection setup return JSON instead of the view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using DevExpress.AspNetCore.Reporting;
using DevExpress.Xpo;
using System.Web;
using System.Net.Mail;

using DevExpress.Xpo.DB;
using System.Data;
using System.Data.OleDb;
using System.IO;


using RestSharp;
using System.Text;

using System.Data.SqlTypes;
using DevExpress.XtraReports.UI;

using Newtonsoft.Json;
using Npgsql;
using System;
using System.Text.Json;
using Microsoft.VisualBasic;

namespace TelleNo.Architecture.Web.Controllers
{
    public class ConfiguracoesdicionariowebController : BaseController
    {
        /// <summary>
        /// Returns JSON when the type is unsupported, when the SAP HANA port is missing or when OLE
        /// DB cannot be used or opened; otherwise it returns a file download or the view.
        /// </summary>
        public IActionResult Configuracoesdicionarioweb(string tsql, string opcao, string conexao)
        {
            ViewBag.hnotificacao = "";
            string id;
            // An id in the query string replaces the stored one, so id comes from ContextManager
            // whether or not this request carries it.
            if (Request.Query["id"].Count > 0)
                ContextManager.SetValue("id_dicionario", Request.Query["id"].ToString());
            id = ContextManager.GetValue("id_dicionario");
            ViewBag.TableDatadic = null;
            string login = ContextManager.GetValue("login");
            string lempresa = ContextManager.GetValue("lempresa");
            ViewBag.ctx = ContextManager.Getctx();
            string tconexao = "", servidor = "", datasource = "", senha = "", login_senha = "", cstr = "";
            // Single quotes in id and lempresa are doubled so each value stays inside its SQL
            // string literal; only the first matching row is used, and when no row matches every
            // connection part stays empty.
            DataTable dtcon = ExecutaSQLDataTable("Select * from conexoes where nome='" + (id ?? "").Replace("'", "''") + "' and empresa='" + (lempresa ?? "").Replace("'", "''") + "'", fconexaocon(), "sqlite", "", "", 0, null, "", false);
            if (dtcon != null)
            {
                if (dtcon.Rows.Count > 0)
                {
                    tconexao = snull(dtcon.Rows[0]["tipo"], "");
                    // The server, datasource, password and login columns all pass through
                    // decifrar, while cstring is taken as stored.
                    servidor = decifrar(snull(dtcon.Rows[0]["servidor"], ""), false, false, "");
                    datasource = decifrar(snull(dtcon.Rows[0]["datasource"], ""), false, false, "");
                    senha = decifrar(snull(dtcon.Rows[0]["senha"], ""), false, false, "");
                    login_senha = decifrar(snull(dtcon.Rows[0]["login"], ""), false, false, "");
                    cstr = snull(dtcon.Rows[0]["cstring"], "");
                }
            }
            string tipo = tconexao;
            // A stored connection string can hold the #senha# placeholder, which is filled with
            // the password from the row.
            cstr = cstr.Replace("#senha#", senha);

            string tipov = "";
            string strconn = servidor;
            string userid = login_senha;
            string pass = senha;
            string schema = datasource;

            grava_log("tipo: " + tipo, "cstring=" + SanitizarConexaoParaLog(cstr), "", 0);

            // A non-empty stored cstring takes priority in most branches; otherwise the string is
            // built from the server, login, password and datasource parts. Matching is
            // case-insensitive and ignores surrounding spaces.
            switch (Microsoft.VisualBasic.Strings.Trim(tipo.ToLower()))
            {
                case "oracle":
                    if (Microsoft.VisualBasic.Strings.Trim(cstr).Length > 0)
                        tipov = cstr;
                    else
                        tipov = DevExpress.Xpo.DB.OracleConnectionProvider.GetConnectionString(strconn, userid, pass);
                    break;
                case "firebird":
                    if (cstr != "")
                        tipov = cstr;
                    else
                        tipov = DevExpress.Xpo.DB.FirebirdConnectionProvider.GetConnectionString(strconn, userid, pass, schema);
                    break;
                case "sybase":
                    if (Microsoft.VisualBasic.Strings.Trim(cstr).Length > 0)
                        tipov = cstr;
                    else
                    {
                        // InStr is 1-based, so for "host/2638" iporta is 5 and Mid keeps the first
                        // 4 characters, "host"; text after the slash is dropped.
                        int iporta = Microsoft.VisualBasic.Strings.InStr(strconn, "/"); ;
                        if (iporta > 0)
                            strconn = Microsoft.VisualBasic.Strings.Mid(strconn, 1, iporta - 1);
                        tipov = DevExpress.Xpo.DB.AsaConnectionProvider.GetConnectionString(strconn, schema, userid, pass);
                    }
                    break;
                case "access":
                    // The Access file is looked up by the servidor value under the upload folder
                    // of mpath("").
                    string fullpath = mpath("") + "/upload\\" + servidor;
                    tipov = DevExpress.Xpo.DB.AccessConnectionProvider.GetConnectionString(fullpath);
                    IDataLayer provider = XpoDefault.GetDataLayer(tipov, DevExpress.Xpo.DB.AutoCreateOption.None);
                    break;
                case "mysql":
                    {
                        string strporta = "";
                        // A "host:port" server is split here; for "db:3306" iporta is 3, strporta
                        // becomes "3306" and strconn becomes "db". Without a colon, the overload
                        // without a port is used.
                        int iporta = Microsoft.VisualBasic.Strings.InStr(strconn, ":");
                        if (iporta > 0)
                        {
                            strporta = Microsoft.VisualBasic.Strings.Mid(strconn, iporta + 1);
                            strconn = Microsoft.VisualBasic.Strings.Mid(strconn, 1, iporta - 1);
                        }

                        if (cstr != "")
                            tipov = cstr;
                        else
                        {
                            if (Microsoft.VisualBasic.Strings.Trim(strporta).Length > 0)
                                tipov = DevExpress.Xpo.DB.MySqlConnectionProvider.GetConnectionString(strconn, int.Parse(strporta), userid, pass, schema);
                            else
                                tipov = DevExpress.Xpo.DB.MySqlConnectionProvider.GetConnectionString(strconn, userid, pass, schema);
                        }
                        break;
                    }
                case "sql":
                    {
                        if (Microsoft.VisualBasic.Strings.Trim(cstr).Length > 0)
                            tipov = cstr;
                        else
                        {
                            // Only a generated string gets the certificate flag; a stored cstring
                            // is used exactly as written.
                            tipov = DevExpress.Xpo.DB.MSSqlConnectionProvider.GetConnectionString(strconn, userid, pass, schema);
                            // Adicionar TrustServerCertificate=True para evitar erro de certificado SSL
                            tipov += ";TrustServerCertificate=True;";
                        }
                        break;
                    }
                case "sap hana":
                    {
                        string strporta = "";
                        int iporta = Microsoft.VisualBasic.Strings.InStr(strconn, ":");
                        if (iporta > 0)
                        {
                            strporta = Microsoft.VisualBasic.Strings.Mid(strconn, iporta + 1);
                            strconn = Microsoft.VisualBasic.Strings.Mid(strconn, 1, iporta - 1);
                        }
                        if (Microsoft.VisualBasic.Strings.Trim(cstr).Length > 0)
                            tipov = cstr;
                        else if (Microsoft.VisualBasic.Strings.Trim(strporta).Length > 0)
                            tipov = DevExpress.Xpo.DB.HanaConnectionProvider.GetConnectionString(strconn, int.Parse(strporta), userid, pass, schema);
                        else
                            return Json(new RespostaTesteConexao<bool, string>(false, "Porta obrigatória!"));
                        break;
                    }
                case "sqlite":
                    {
                        if (string.IsNullOrEmpty(Microsoft.VisualBasic.Strings.Trim(cstr)))
                            tipov = DevExpress.Xpo.DB.SQLiteConnectionProvider.GetConnectionString(schema);
                        else
                            tipov = cstr;
                    }
                    break;
                case "postgre":
                    {
                        string strporta = "";
                        int iporta = Microsoft.VisualBasic.Strings.InStr(strconn, ":");
                        if (iporta > 0)
                        {
                            strporta = Microsoft.VisualBasic.Strings.Mid(strconn, iporta + 1);
                            strconn = Microsoft.VisualBasic.Strings.Mid(strconn, 1, iporta - 1);
                        }

                        if (Microsoft.VisualBasic.Strings.Trim(cstr).Length > 0)
                            tipov = cstr;
                        else
                        {
                            // IsNumeric guards int.Parse, so a missing or non-numeric port falls
                            // back to the overload without a port.
                            if (Microsoft.VisualBasic.Information.IsNumeric(strporta))
                                tipov = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(strconn, int.Parse(strporta), userid, pass, schema);
                            else
                                tipov = DevExpress.Xpo.DB.PostgreSqlConnectionProvider.GetConnectionString(strconn, userid, pass, schema);
                        }
                        break;
                    }
                case "oledb":
                    // OleDbConnection only works on Windows, so other platforms get an error
                    // before any connection is attempted.
                    if (!OperatingSystem.IsWindows())
                        return Json(new RespostaTesteConexao<bool, string>(false, "OLE DB está disponível apenas no Windows."));
                    OleDbConnection connection1 = new OleDbConnection(cstr);
                    try
                    {
                        connection1.Open();
                        // Reading the table schema proves that the connection works; the
                        // connection is disposed in finally whether or not opening succeeds.
                        DataTable schema1 = connection1.GetSchema("Tables");
                    }
                    catch (Exception ex)
                    {
                        return Json(new RespostaTesteConexao<bool, string>(false, "Erro ao abrir conexão: " + ex.Message));
                    }
                    finally
                    {
                        connection1.Dispose();
                    }
                    break;
                default:
                    return Json(new RespostaTesteConexao<bool, string>(false, "Testar não disponivel para esta conexão!"));
            }


            // From here tipo holds the acha_tipoc result, and that result is what the query
            // executor receives and what the postgreclient check compares.
            tipo = acha_tipoc(tipo);
            ViewBag.TableDatadic = null;
            ViewBag.conexao = tipov;

            if (Microsoft.VisualBasic.Strings.InStr(Microsoft.VisualBasic.Strings.LCase(tipov), "xpoprovider") > 0)
            {
                // Everything up to and including the first semicolon is removed. For
                // "XpoProvider=MSSqlServer;data source=x", p is 23, and 1-based Mid from 25 gives
                // "data source=x".
                int p = tipov.IndexOf(";");
                if (p > 0)
                    tipov = Microsoft.VisualBasic.Strings.Mid(tipov, p + 2);
            }

            // Sempre que for Client, garantimos UTF-8
            if (string.Equals(tipo, "postgreclient", StringComparison.OrdinalIgnoreCase))
            {
                // The builder parses the existing string and overrides both encoding keys, so any
                // other settings are kept.
                var cs = new Npgsql.NpgsqlConnectionStringBuilder(tipov)
                {
                    Encoding = "UTF8",
                    ClientEncoding = "UTF8"
                };
                tipov = cs.ConnectionString;

            }

            if (!string.IsNullOrEmpty(tsql))
            {
                // The file is overwritten on each run, so it holds only the latest query for this
                // id.
                string tnomefile = mpath("") + "/intranet/qconexao_" + id + ".memo";
                StreamWriter f1 = new StreamWriter(tnomefile, false, System.Text.Encoding.UTF8);
                f1.WriteLine(tsql);
                f1.Close();

                grava_log("testar: " + SanitizarConexaoParaLog(tipov), tipo, tsql, 0);
                DataTable d = ExecutaSQLDataTable(tsql, tipov, tipo, "", "", 0, null, "", false);
                if (d != null)
                {
                    // opcao selects the output: "linhas" shows only the row count, "csv" exports a
                    // download, and any other value, including null, passes the table to the view.
                    // A null result leaves the notification empty.
                    if (opcao == "linhas")
                        ViewBag.hnotificacao = "Linhas retornadas: " + d.Rows.Count.ToString();
                    else if (opcao == "csv")
                    {
                        // The CSV is named after the dictionary id, so a later export for the same
                        // id overwrites it.
                        string fullPath = mpathr() + "/temp/" + id + ".csv";
                        System.IO.Directory.CreateDirectory(mpathr() + "/temp");
                        ConvertDataTableToCsv(d, fullPath);
                        // The file's existence decides success, because conversion errors are
                        // reported only through the message that ConvertDataTableToCsv returns.
                        if (System.IO.File.Exists(fullPath))
                        {
                            string fileName = id + ".csv";
                            string mimeType = "text/csv";
                            byte[] fileBytes = System.IO.File.ReadAllBytes(fullPath);
                            ViewBag.hnotificacao = "Arquivo exportado!";
                            return File(fileBytes, mimeType, fileName);
                        }
                        else
                        {
                            ViewBag.hnotificacao = "Erro ao exportar!";
                            return View();
                        }
                    }
                    else
                        ViewBag.TableDatadic = d;
                }
            }
            else
            {
                string tnomefile = mpath("") + "/intranet/qconexao_" + id + ".memo";
                if (System.IO.File.Exists(tnomefile))
                {
                    StreamReader f1 = new StreamReader(tnomefile);
                    // Only the first line of the saved file is read back into the form.
                    ViewBag.tsql = f1.ReadLine();
                    f1.Close();
                }
            }
            return View();
        }


        /// <summary>
        /// Writes a header row of column names and then one comma-separated line per row. It
        /// returns a status text with the row count, or an error message if any row fails, in which
        /// case nothing is written.
        /// </summary>
        private string ConvertDataTableToCsv(DataTable dataTable, string filePath)
        {
            string val = "";
            int nlin = 0;
            int i = 0;
            try
            {
                var csvBuilder = new StringBuilder();

                // Adiciona o cabeçalho
                foreach (DataColumn column in dataTable.Columns)
                {
                    if (csvBuilder.Length > 0)
                        csvBuilder.Append(",");
                    csvBuilder.Append(column.ColumnName);
                }
                csvBuilder.AppendLine();

                // Adiciona as linhas
                foreach (DataRow row in dataTable.Rows)
                {
                    try
                    {
                        i = 0; nlin = nlin + 1;
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            val = "";
                            try
                            {
                                val = snull(row[column], "").ToString();
                            }
                            catch (Exception ex)
                            {
                                val = "";
                            }
                            // Columns that are neither strings nor dates, such as Int32 or
                            // Decimal, write "0" for empty values and otherwise use invariant
                            // culture, so a pt-BR 3,5 becomes "3.5". String columns have their
                            // commas turned into periods so that a value cannot split into extra
                            // fields. Date columns keep their snull text unchanged.
                            if (column.DataType.Name != "String" && column.DataType.Name.IndexOf("Date") == -1)
                            {
                                if (val == null || val == "")
                                    val = "0";
                                else
                                    val = Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture);
                            }
                            else if (column.DataType.Name.IndexOf("Date") < 0)
                                val = val.Replace(",", ".");
                            if (i > 0)
                                csvBuilder.Append(",");
                            csvBuilder.Append(val);
                            i++;
                        }
                        csvBuilder.AppendLine();
                    }
                    catch (Exception ex)
                    {
                        return "Erro ao converter dados: " + ex.Message;
                    }
                }
                // Salva o CSV no arquivo
                System.IO.File.WriteAllText(filePath, csvBuilder.ToString());
                return "Gerado com sucesso, total de linhas: " + nlin.ToString();
            }
            catch (Exception ex)
            {
                return "Erro ao converter dados: " + ex.Message;
            }
        }



    }
}
