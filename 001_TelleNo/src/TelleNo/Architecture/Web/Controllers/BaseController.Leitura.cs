/*
 * Reads configuration values and opens data readers for the controller. `read` builds a SELECT on
 * the `db` table and runs it through `ExecutaSQLDataTable` on the `fconexaob()` connection as
 * SQLite. It joins the `conteudo` columns of the first row into one string and caches that string
 * in `HttpContext.Items` for the rest of the request. `odatareader` runs a provider command
 * through reflection and returns that provider's reader. `snull`, `sbool` and `cnum` convert raw
 * values, `nread` scans a plain key=value text file, and `mdbpathe` returns a database path.
 */
using System;
using System.Data.OleDb;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ExcelDataReader;                                           
using System.Data;
using System.Data.Common;                          
using System.IO;
using Microsoft.Extensions.Configuration;
using System.Linq;
using System.Net.Mail;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Docnet.Core;                                           
using Docnet.Core.Models;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Net.Security;
using System.DirectoryServices;
using Hangfire;
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TelleNo.Architecture.Web.Controllers
{
    public partial class BaseController : Controller
    {
        /// <summary>
        /// Returns the open reader from the command's ExecuteReader, or null if reflection, the
        /// call or the cast fails, or if `tipo5` matches no branch that assigns a reader; the
        /// caller owns the returned reader.
        /// </summary>
        public object odatareader(object commandx, string tipo5)
        {
            try
            {
                object odatareadx = null;
                string strconn = "";
                try
                {
                    // Reads the connection string through the command's `Connection` property by
                    // reflection; if the object has no such property, the catch below reads
                    // `ConnectionString` from the object itself, and a failure there falls to the
                    // outer catch, which returns null.
                    strconn = Conversions.ToString(commandx.GetType().GetProperties().FirstOrDefault(w => w.Name == "Connection").GetValue(commandx).GetType().GetProperty("ConnectionString").GetValue(commandx.GetType().GetProperties().FirstOrDefault(w => w.Name == "Connection").GetValue(commandx)) ?? "");
                }
                catch (Exception ex)
                {
                    strconn = Conversions.ToString(commandx.GetType().GetProperty("ConnectionString").GetValue(commandx)) ?? "";
                }

                tipo5 = Strings.LCase(tipo5);
                // SQLite is chosen either by name or by the connection string alone, so "Data
                // Source=db/bancoMyBI.db" takes this branch even when `tipo5` is "sqlclient".
                if (tipo5 == "sqlite" || Strings.InStr(Strings.LCase(strconn), ".db") > 0)
                {
                    // Takes the second method named ExecuteReader that reflection returns and
                    // invokes it with no arguments, so that entry must be a parameterless overload
                    // or the invoke throws and null is returned.
                    MethodInfo method1 = (commandx.GetType().GetMethods().Where(w => w.Name == "ExecuteReader")).ToList()[1];
                    Microsoft.Data.Sqlite.SqliteDataReader odatareader4 = (Microsoft.Data.Sqlite.SqliteDataReader)method1.Invoke(commandx, BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public, Type.DefaultBinder, new object[] { }, System.Globalization.CultureInfo.CurrentCulture);

                    return odatareader4;
                }
                else if (tipo5 == "sqlclient")
                {
                    MethodInfo method = commandx.GetType().GetMethod("ExecuteReader");
                    // Each branch casts to its own provider's reader type; if the command belongs
                    // to another provider, the cast throws and the outer catch returns null.
                    Microsoft.Data.SqlClient.SqlDataReader odatareader = (Microsoft.Data.SqlClient.SqlDataReader)method.Invoke(commandx, BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public, Type.DefaultBinder, new object[] { }, System.Globalization.CultureInfo.CurrentCulture);
                    odatareadx = odatareader;
                }
                else if (tipo5 == "oracleclient")
                {
                    MethodInfo method = commandx.GetType().GetMethod("ExecuteReader");
                    Oracle.ManagedDataAccess.Client.OracleDataReader odatareader = (Oracle.ManagedDataAccess.Client.OracleDataReader)method.Invoke(commandx, BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public, Type.DefaultBinder, new object[] { }, System.Globalization.CultureInfo.CurrentCulture);
                    odatareadx = odatareader;
                }
                else if (tipo5 == "hana")
                {
                }
                else if (tipo5 == "mysqlclient" | tipo5 == "sqlite")
                {
                    MethodInfo method = commandx.GetType().GetMethod("ExecuteReader");
                    MySql.Data.MySqlClient.MySqlDataReader odatareader = (MySql.Data.MySqlClient.MySqlDataReader)method.Invoke(commandx, BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public, Type.DefaultBinder, new object[] { }, System.Globalization.CultureInfo.CurrentCulture);
                    odatareadx = odatareader;
                }
                else if (tipo5 == "db2")
                {
                    MethodInfo method = commandx.GetType().GetMethod("ExecuteReader");
                }
                else if (tipo5 == "postgreclient")
                {
                    grava_log("odatareader postgre ", "", "");
                    MethodInfo method = commandx.GetType().GetMethod("ExecuteReader");
                    Npgsql.NpgsqlDataReader odatareader = (Npgsql.NpgsqlDataReader)method.Invoke(commandx, BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public, Type.DefaultBinder, new object[] { }, System.Globalization.CultureInfo.CurrentCulture);
                    odatareadx = odatareader;

                }
                else if (tipo5 == "sybase")
                {
                    grava_log("odatareader postgre ", "", "");
                    MethodInfo method = commandx.GetType().GetMethod("ExecuteReader");
                    iAnywhere.Data.SQLAnywhere.SADataReader odatareader = (iAnywhere.Data.SQLAnywhere.SADataReader)method.Invoke(commandx, BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public, Type.DefaultBinder, new object[] { }, System.Globalization.CultureInfo.CurrentCulture);
                    odatareadx = odatareader;

                }
                else if (tipo5 == "firebirdclient")
                {
                    MethodInfo method = commandx.GetType().GetMethod("ExecuteReader");
                    FirebirdSql.Data.FirebirdClient.FbDataReader odatareader = (FirebirdSql.Data.FirebirdClient.FbDataReader)method.Invoke(commandx, BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public, Type.DefaultBinder, new object[] { }, System.Globalization.CultureInfo.CurrentCulture);
                    odatareadx = odatareader;
                }

                return odatareadx;
            }

            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the context value as a string, with "" for null or DBNull.
        /// </summary>
        public string Session(string key)
        {
            return snull(ContextManager.GetValue(key), "");
        }

        private static string ChaveLeituraBancoMyBIPorRequisicao(string iniFile, string campo, string empresa)
        {
            // Parameters arrive as file, field, company but the key is built as
            // file|company|field, all lower-cased; e.g. ("Conf.ini","Porta","Emp1") gives
            // "__BancoMyBIRead|conf.ini|emp1|porta".
            return "__BancoMyBIRead|" + (iniFile ?? "").ToLowerInvariant() + "|" + (empresa ?? "").ToLowerInvariant() + "|" + (campo ?? "").ToLowerInvariant();
        }

        private static string TextoSql(string valor)
        {
            // Doubles single quotes so a value can sit inside a quoted SQL literal; "d'ouro"
            // becomes "d''ouro", and null becomes "".
            return (valor ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Returns the joined contents of the matching row, or `pdefault` when no row matches or
        /// the query throws; only hits are cached, so a miss queries again on the next call in the
        /// same request.
        /// </summary>
        public string read(string iniFile, string searchKey, string pdefault = "", string pempresa = null, int log = 0, IHttpContextAccessor contextAccessorI = null)
        {
            string tabela = "db";
            try
            {
                // A blank company falls back to the session's "lempresa"; any exception from the
                // session lookup is swallowed and the company stays as passed.
                if (string.IsNullOrEmpty(Strings.Trim(pempresa)))
                {
                    pempresa = this.Session("lempresa");
                }

                // "geral" becomes null, which sends the lookup to the shared rows where
                // empresa='all'.
                if (pempresa == "geral")
                {
                    pempresa = null;
                }

            }
            catch (Exception ex)
            {
            }

            // Prefers the accessor's context so the per-request cache still works when the
            // controller's own HttpContext is not set; with neither, caching is skipped.
            HttpContext currentContext = contextAccessorI?.HttpContext ?? this.HttpContext;
            string chaveCache = ChaveLeituraBancoMyBIPorRequisicao(iniFile, searchKey, pempresa);
            if (currentContext != null && currentContext.Items.TryGetValue(chaveCache, out object cacheValue))
            {
                // Only a cached string is returned; any other cached type falls through to a fresh
                // query.
                if (cacheValue is string cachedString)
                {
                    return cachedString;
                }
            }
            try
            {
                string str9 = "";
                string strSQL = "";
                str9 = ",conteudo10,conteudo11,conteudo12,conteudo13,conteudo14,conteudo15,conteudo16,conteudo17,conteudo18,conteudo19,conteudo20";


                // The non-empty check matters because InStr finds an empty search string at
                // position 1, so a null company would otherwise match every file name; the `&`
                // operator evaluates both sides.
                if (Strings.InStr(Strings.LCase(iniFile), Strings.LCase(pempresa)) > 0 & !string.IsNullOrEmpty(pempresa))
                {
                    strSQL = "Select campo, conteudo, conteudo1, conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + str9 + " from " + tabela + " where empresa='" + TextoSql(pempresa) + "'";
                    if (System.IO.File.Exists(this.mpathr() + "/" + "db/bancoMyBI.db") == true)
                    {
                        strSQL = "Select campo, conteudo, conteudo1, conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + str9 + " from " + tabela + " where empresa='" + TextoSql(pempresa) + "'";
                    }
                }
                else if (pempresa == "naoconsiderar")
                {
                    // "naoconsiderar" searches the field across every company except the shared
                    // 'all' rows.
                    strSQL = "Select campo, conteudo, conteudo1, conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + str9 + " from " + tabela + " where lower(campo)='" + TextoSql(Strings.LCase(searchKey)) + "' and empresa<>'all'";
                }
                else
                {
                    strSQL = "Select campo, conteudo, conteudo1, conteudo2,conteudo3,conteudo4,conteudo5,conteudo6,conteudo7,conteudo8,conteudo9" + str9 + " from " + tabela + " where empresa='all' and lower(campo)='" + TextoSql(Strings.LCase(searchKey)) + "'";
                }

                // Appended to every branch, so the field must also match exactly; in the first
                // branch this is the only field filter.
                strSQL = strSQL + " and campo= '" + TextoSql(searchKey) + "'";
                System.Data.DataTable myresult = new System.Data.DataTable();
                myresult = ExecutaSQLDataTable(strSQL, fconexaob(), "sqlite");
                if (myresult != null && myresult.Rows.Count > 0)
                {
                    string strResult = snull(myresult.Rows[0]["conteudo"], "");
                    // Joins conteudo1 to conteudo20 after conteudo, matching the columns selected
                    // above; e.g. "ab", "cd" and nineteen empty or null columns give "abcd".
                    for (int i = 1; i <= 20; i++)
                    {
                        strResult = strResult + snull(myresult.Rows[0]["conteudo" + Strings.Trim(i.ToString())], "");
                    }

                    if (currentContext != null)
                    {
                        currentContext.Items[chaveCache] = strResult;
                    }

                    return strResult;
                }
            }
            catch (Exception e5)
            {
                grava_log("erro ao ler banco", e5.Message, "", 1);
                return pdefault;
            }

            return pdefault;
        }
        /// <summary>
        /// Matching is case-sensitive: "sim", "true", "True" and "on" give true, while "TRUE",
        /// "yes" or null give false.
        /// </summary>
        public bool sbool(string txt)
        {
            try
            {
                if (string.IsNullOrEmpty(txt))
                {
                    return false;
                }

                if (txt == "sim" || txt == "true" || txt == "True" || txt == "on")
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Null and DBNull both yield `def`, and a StringValues is turned into text through its
        /// ToString; if conversion throws, `def` is returned.
        /// </summary>
        public string snull(object txt, string def = "")
        {
            string result = def;
            try
            {
                if (txt == null)
                {
                    return def;
                }
                else if (txt == DBNull.Value)
                {
                    return def;
                }
                else
                {
                    result = Conversions.ToString(txt is Microsoft.Extensions.Primitives.StringValues ? txt.ToString() : txt) ?? def;
                }
            }

            catch (Exception ex)
            {
            }

            return result;
        }
        /// <summary>
        /// Returns the text from the first digit to the end, keeping any later non-digits: "ab12c3"
        /// gives "12c3", and text with no digit, or null, gives "".
        /// </summary>
        public string cnum(string txt)
        {
            string result = "";
            string txt1 = "";
            int i = 0;
            for (i = 1; i <= Strings.Len(txt); i++)
            {
                if (Strings.Asc(Strings.Mid(txt, i, 1)) >= Strings.Asc("0") & Strings.Asc(Strings.Mid(txt, i, 1)) <= Strings.Asc("9"))
                {
                    txt1 = Strings.Mid(txt, i) ?? "";
                    break;
                }
            }

            result = txt1;
            return result;
        }
        /// <summary>
        /// Matches by case-insensitive prefix, so key "port" also matches a line starting with
        /// "porta="; an empty key matches the first line.
        /// </summary>
        public string nread(string iniFile, string searchKey)
        {
            Int32 cTam;
            int lo;
            string strLine;
            string strLine1;
            try
            {
                // Pegando o tamanho da chave de busca do arquivo
                cTam = Strings.Len(searchKey);

                // Verificando se o arquivo existe
                if (System.IO.File.Exists(iniFile))
                {
                    // Abrindo o arquivo para leitura
                    using (StreamReader stream = new StreamReader(iniFile))
                    {
                        // Percorrendo o arquivo de texto
                        while (stream.Peek() != -1)
                        {
                            // Lendo a linha atual
                            strLine = stream.ReadLine() ?? "";
                            // Verificando se esta é a linha que está sendo procurada
                            if ((Strings.Mid(Strings.LCase(strLine), 1, cTam) ?? "") == (Strings.LCase(searchKey) ?? ""))
                            {

                                // Procurando pelo "=" para caputar o conteudo da chave
                                lo = Strings.InStr(strLine, "=");
                                // When the line has no "=", InStr returns 0 and Mid from position
                                // 1 returns the whole line.
                                strLine1 = Strings.Mid(strLine, lo + 1) ?? "";
                                // Fechando o arquivo
                                stream.Close();
                                // Retornando a String
                                return strLine1;
                            }
                        }

                        // Fechando o arquivo
                        stream.Close();
                    }
                }
                // Retornando a String vazia caso não seja localizado
                return "";
            }

            catch (Exception ex)
            { // caso exista algum problema ele retorna a string vazia
                // A read or access error returns the same "" as a missing key, so callers cannot
                // tell the two apart.
                return "";
            }
        }
        public object mdbpathe()
        {
            string configFilePath = "db/bancoMyBI.db";

            if (Strings.Trim(Strings.LCase(configFilePath)) == Strings.LCase("customizado"))
            {
                return "";
            }

            // Built from the process working directory, so the result moves if the application
            // starts from another folder.
            return Directory.GetCurrentDirectory() + "/db/estatistica.db";
        }
    }
}
